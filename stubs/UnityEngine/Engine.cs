// Stand-in for Unity's player loop. The host (the example or a test) steps the frames; each
// frame runs Start, FixedUpdate and Update on the live behaviours, the Invoke calls that are due,
// the server's sends and then the destroys that are due. Exceptions from messages are logged and
// kept, and the loop goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        private static readonly List<(MonoBehaviour behaviour, string method, float time)> pendingInvokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, float resumeAt)> coroutines = new List<(MonoBehaviour, IEnumerator, float)>();

        public static readonly List<Exception> exceptions = new List<Exception>();

        // One fixed step and one frame. What the host destroyed between frames, as in the Update
        // of the frame before, is gone before this one starts.
        public static void Step()
        {
            DestroyDue();
            // Each step is exactly one frame and one fixed step, and the clock moves by
            // fixedDeltaTime; in Unity a frame may run no fixed step or several, and Time.time in
            // Update follows the frame's real length.
            Time.time += Time.fixedDeltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToList())
            {
                if (!behaviour.started && IsRunning(behaviour))
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (string message in new[] { "FixedUpdate", "Update" })
            {
                foreach (MonoBehaviour behaviour in behaviours.ToList())
                {
                    if (behaviour.started && IsRunning(behaviour))
                    {
                        Send(behaviour, message);
                    }
                }
            }
            foreach ((MonoBehaviour behaviour, string method, float _) in TakeDue(pendingInvokes, entry => entry.time))
            {
                if (!behaviour.destroyed)
                {
                    Send(behaviour, method);
                }
            }
            Networking.NetworkServer.Update();
            ResumeCoroutines();
            DestroyDue();
        }

        public static void Run(float seconds)
        {
            for (int steps = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); steps > 0; steps--)
            {
                Step();
            }
        }

        // Starts afresh, as a new process would: every scene object is destroyed, the clock is
        // back at zero, and every static event and hook of the stand-ins has no subscriber.
        public static void Reset()
        {
            foreach (GameObject go in sceneObjects.ToList())
            {
                DestroyNow(go);
            }
            pendingDestroys.Clear();
            pendingInvokes.Clear();
            Networking.NetworkServer.connections.Clear();
            coroutines.Clear();
            exceptions.Clear();
            Time.time = 0f;
            foreach (FieldInfo field in typeof(Engine).Assembly.GetTypes().SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType) && !field.IsInitOnly && !field.DeclaringType.ContainsGenericParameters)
                {
                    field.SetValue(null, null);
                }
            }
            On.HookList.ClearAll();
        }

        private static bool IsRunning(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.enabled;

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Add(behaviour);
                behaviour.awoken = true;
                Send(behaviour, "Awake");
                if (IsRunning(behaviour))
                {
                    Send(behaviour, "OnEnable");
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour behaviour)
        {
            if (behaviour.awoken && !behaviour.destroyed)
            {
                Send(behaviour, behaviour.enabled ? "OnEnable" : "OnDisable");
            }
        }

        internal static void Invoke(MonoBehaviour behaviour, string method, float delay) => pendingInvokes.Add((behaviour, method, Time.time + delay));
        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine) => Resume(owner, routine);

        // The routines that are due, as they stood at the start of the frame; one started or
        // resumed now waits at least for the next frame.
        private static void ResumeCoroutines()
        {
            foreach ((MonoBehaviour owner, IEnumerator routine, float _) in TakeDue(coroutines, entry => entry.resumeAt))
            {
                if (owner && owner.gameObject)
                {
                    Resume(owner, routine);
                }
            }
        }

        private static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext())
                {
                    // Only WaitForSeconds sets a wait; any other yielded value, such as a nested
                    // Coroutine or WaitForEndOfFrame, waits only until the next step, whereas
                    // Unity waits for a yielded Coroutine to finish.
                    float wait = routine.Current is WaitForSeconds seconds ? seconds.seconds : 0f;
                    coroutines.Add((owner, routine, Time.time + Mathf.Max(wait, Time.fixedDeltaTime / 2f)));
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void Destroy(Object obj, float delay)
        {
            pendingDestroys.Add((obj, Time.time + delay));
        }

        private static void DestroyDue()
        {
            foreach ((Object obj, float _) in TakeDue(pendingDestroys, entry => entry.time))
            {
                DestroyNow(obj);
            }
        }

        // Takes the entries whose time has come out of the list, as they stand now.
        private static List<T> TakeDue<T>(List<T> pending, Func<T, float> time)
        {
            List<T> due = pending.Where(entry => time(entry) <= Time.time).ToList();
            pending.RemoveAll(entry => time(entry) <= Time.time);
            return due;
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component component in go.components.Where(c => !(c is Transform)).ToList())
                {
                    DestroyNow(component);
                }
                go.transform.destroyed = true;
                go.destroyed = true;
                go.transform.parent = null;
                sceneObjects.Remove(go);
            }
            else if (obj is Transform transform)
            {
                DestroyNow(transform.gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    if (behaviour.enabled)
                    {
                        Send(behaviour, "OnDisable");
                    }
                    Send(behaviour, "OnDestroy");
                    behaviours.Remove(behaviour);
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        // The most derived method of that name, public or not, as Unity finds it.
        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Only methods with no parameters are found, so a message method that takes an
                    // argument, such as OnCollisionEnter(Collision), is never called here, unlike
                    // Unity.
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            return method;
        }

        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            if (original is ScriptableObject)
            {
                var copy = (T)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.position = position ?? source.transform.position;
            clone.transform.rotation = rotation ?? source.transform.rotation;
            clone.transform.parent = parent;
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            foreach (Transform t in clone.transform.SelfAndDescendants().ToList())
            {
                foreach (Component component in t.gameObject.components.ToList())
                {
                    Awake(component);
                }
            }
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { layer = source.layer };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            foreach (Component component in source.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                CloneHierarchy(child.gameObject, map).transform.parent = clone.transform;
            }
            return clone;
        }

        // Copies the public fields, as Unity copies serialized ones. References to objects of the
        // copied hierarchy point at their copies; lists and arrays are copied, not shared.
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                // Only public fields are copied, including those marked NonSerialized, which Unity
                // leaves out; private fields marked SerializeField, which Unity copies, keep their
                // defaults in the clone.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out Object copy) ? copy : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case System.Collections.IList list when value.GetType().IsGenericType:
                    var listCopy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(CopyValue(item, map));
                    }
                    return listCopy;
                default:
                    // Other values are shared, not copied: a plain serializable class held in a
                    // field is the same instance in both objects, whereas Unity's clone gets its
                    // own copy.
                    return value;
            }
        }
    }
}
