// Stand-in for Unity's GameObject: a named object holding a Transform and components, with
// children through the transform. Prefabs (placeholder assets) get no messages until copied.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;

        public int layer;

        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool isPrefab)
        {
            this.name = name;
            this.isPrefab = isPrefab;
            transform = new Transform();
            Attach(transform);
            if (!isPrefab)
            {
                Engine.sceneObjects.Add(this);
            }
        }

        // A blank asset: components added to it stay inert until Instantiate copies it.
        internal static GameObject CreatePrefab(string name) => new GameObject(name, true);

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Attributes on the type are ignored: RequireComponent adds nothing, and
        /// DisallowMultipleComponent does not stop a second copy, unlike Unity.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!isPrefab)
            {
                Engine.Awake(component);
            }
            return component;
        }

        private IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => transform.SelfAndDescendants().SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        // Every object is active here, so inactive children are never left out.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>();
    }
}
