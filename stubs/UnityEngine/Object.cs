// Stand-in for Unity's UnityEngine.Object: a named engine object that reads as null once it is
// destroyed ("fake null"), with Instantiate, Destroy and FindObjectsOfType.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";

        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        // Keys in dictionaries and sets stay findable after a destroy, as in Unity.
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                Engine.Destroy(obj, t);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, null, null, parent);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                return Engine.sceneObjects.SelectMany(go => go.components).OfType<T>().Where(c => c).ToArray();
            }
            return Engine.sceneObjects.OfType<T>().Where(o => o).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject; this stub only constructs it,
        /// so neither runs.
        /// </summary>
        public static ScriptableObject CreateInstance(System.Type type) => (ScriptableObject)System.Activator.CreateInstance(type, true);
    }
}
