// Stand-in for Unity's Component, Behaviour and MonoBehaviour: parts of a game object. A
// MonoBehaviour's messages (Awake, OnEnable, Start, FixedUpdate, Update, OnDisable, OnDestroy)
// are called by the frame loop in Engine.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(System.Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (this is MonoBehaviour behaviour)
                {
                    Engine.EnabledChanged(behaviour);
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject && !gameObject.isPrefab;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        // Calls the method of that name after the delay, in seconds.
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
        // Runs the routine up to its first yield now, and on from there in the frames that follow
        // (see Engine); it ends with its game object.
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            Engine.StartCoroutine(this, routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine
    {
    }

    // A coroutine that yields one resumes once that many seconds have passed.
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
