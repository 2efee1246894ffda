// Stand-in for UnityEngine's object model, clock and frame loop: Unity can't be had here. Written
// from the mod's calls: objects that compare equal to null once destroyed, game objects with
// components, a transform hierarchy that composes local and world placement, and a loop that calls
// FixedUpdate, Update and LateUpdate of live MonoBehaviours by reflection, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string ownName = "";
        internal bool destroyed;

        public virtual string name { get => ownName; set => ownName = value; }
        public int GetInstanceID() => instanceId;

        /// <summary>
        /// Destruction takes effect at once here: the object, a game object's components and its
        /// children are flagged immediately, and a destroyed component stays in its owner's list,
        /// only marked. Unity instead defers destruction to the end of the current frame's update
        /// loop and removes the component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components) c.destroyed = true;
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                GameObject.all.Remove(go);
            }
        }

        /// <summary>
        /// Inactive game objects and their components are included here, unlike Unity's
        /// FindObjectsOfType, which leaves out inactive objects by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.SelectMany(g => g.components.Cast<Object>().Prepend(g)).OfType<T>().Where(o => o != null).ToArray();

        // Scenes are not loaded here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object compares equal to null, as Unity's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// This matches the whole name only, while Unity also treats a name containing '/' as a
        /// path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
        public T GetComponent<T>() where T : Component => (T)(object)components.FirstOrDefault(c => c is T && c != null);

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // This object's components of type T, then its children's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
            {
                if (c is T match && c != null) found.Add(match);
            }
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    /// <summary>
    /// This transform keeps no scale, so position, rotation composition and the point conversions
    /// below ignore it; Unity's Transform applies scale as well.
    /// </summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// The unscaled delta equals the scaled one, and the realtime clock is just game time,
        /// because this stub has no time scale or wall clock; in Unity both follow real elapsed
        /// time.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Debug
    {
        // Every line logged, for the host to show or check.
        public static readonly List<string> History = new List<string>();

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("WRN ", message);
        public static void LogError(object message) => Write("ERR ", message);

        private static void Write(string level, object message)
        {
            History.Add(level + message);
            Console.WriteLine(level + message);
        }
    }

    // The engine's player loop: fixed steps with physics, then Update and LateUpdate, frame by frame.
    public static class PlayerLoop
    {
        public const float FrameSeconds = 1f / 30f;
        private static float fixedDue;

        public static void Run(float seconds)
        {
            for (float left = seconds; left > 1e-4f; left -= FrameSeconds)
            {
                Frame(Math.Min(FrameSeconds, left));
            }
        }

        private static void Frame(float dt)
        {
            Time.deltaTime = dt;
            for (fixedDue += dt; fixedDue >= Time.fixedDeltaTime - 1e-5f; fixedDue -= Time.fixedDeltaTime)
            {
                Call("FixedUpdate");
                foreach (Rigidbody rb in Live<Rigidbody>()) rb.Step(Time.fixedDeltaTime);
            }
            Time.time += dt;
            Call("Update");
            Call("LateUpdate");
        }

        private static IEnumerable<T> Live<T>() where T : Component =>
            GameObject.all.ToArray().SelectMany(g => g.components.OfType<T>().ToArray()).Where(c => c != null && c.gameObject.activeInHierarchy);

        private static void Call(string message)
        {
            var order = Live<MonoBehaviour>().Where(b => b.enabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0).ToArray();
            foreach (MonoBehaviour b in order)
            {
                if (b == null) continue;
                MethodInfo method = Find(b.GetType(), message);
                try
                {
                    method?.Invoke(b, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Unity finds the message on the class or any base, whatever its access; looked up once a type.
        private static MethodInfo Find(Type type, string message)
        {
            if (!messages.TryGetValue((type, message), out MethodInfo found)) messages[(type, message)] = found = Search(type, message);
            return found;
        }

        private static MethodInfo Search(Type type, string message)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
