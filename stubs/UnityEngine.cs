// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, MonoBehaviour) and its frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object o)
        {
            if (!Dead(o)) Engine.PendingDestroy.Add(o);
        }

        /// <summary>
        /// Results come in the order the objects were created; Unity does not guarantee any order
        /// for FindObjectsOfType.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.Objects.OfType<GameObject>().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public override string ToString() => name;
    }

    public enum PrimitiveType { Sphere, Capsule, Cube }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelfValue = true;

        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            var before = Behaviours();
            var wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (wasActive == activeInHierarchy) return;
            // Every behaviour under this object gets Awake and OnEnable or OnDisable here, even
            // one on a child whose own activeSelf is false. Unity only notifies objects whose
            // activeInHierarchy actually changes.
            foreach (var b in before)
            {
                if (value) Engine.Awaken(b);
                if (b.enabled) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        private List<Behaviour> Behaviours() => GetComponentsInChildren<Behaviour>(true).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // RequireComponent attributes are ignored in this stub, while Unity also adds the
            // components that a type requires.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Collider col) Physics.Colliders.Add(col);
            if (c is Rigidbody rb) Physics.Bodies.Add(rb);
            if (c is Behaviour b)
            {
                Engine.Behaviours.Add(b);
                if (activeInHierarchy)
                {
                    Engine.Awaken(b);
                    Engine.Send(b, "OnEnable");
                }
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed);
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => !((Component)(object)c).destroyed).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.GetComponents<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Only a MeshRenderer and a collider are added; Unity's primitives also get a
            // MeshFilter that holds the mesh.
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public virtual Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledValue && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// This stub has no coroutines, no Invoke and no other MonoBehaviour members; only the messages
    /// that Engine sends by name reach a script.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public override Transform transform => this;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = parent == null ? p : parent.InverseTransformPoint(p);
            var s = localScale;
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (local - localPosition), new Vector3(1f / s.x, 1f / s.y, 1f / s.z));
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // localScale is left as it was, unlike Unity, which with worldPositionStays also
            // adjusts the local scale to keep the world scale.
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always done at once in this stub, while Unity's asynchronous operations finish over
        /// later frames.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }

    /// <summary>The frame loop the host drives: one fixed step per frame.</summary>
    public static class Engine
    {
        internal static readonly List<Object> Objects = new();
        internal static readonly List<Behaviour> Behaviours = new();
        internal static readonly List<Object> PendingDestroy = new();
        private static readonly HashSet<Behaviour> Awoken = new();
        private static readonly HashSet<Behaviour> Started = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Runs one frame: Start, FixedUpdate, the physics step, Update, OnGUI, then destroys.</summary>
        public static void Step()
        {
            // deltaTime always equals fixedDeltaTime here, because each frame runs exactly one
            // fixed step. In Unity the frame time varies, and a frame can run no fixed step or
            // several.
            Time.time += Time.fixedDeltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            InputSystem.Keyboard.BeginFrame();
            for (var pending = Live().Where(b => !Started.Contains(b)).ToList(); pending.Count > 0;
                 pending = Live().Where(b => !Started.Contains(b)).ToList())
                foreach (var b in pending)
                {
                    Started.Add(b);
                    Send(b, "Start");
                }
            foreach (var b in Live()) Send(b, "FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            foreach (var b in Live()) Send(b, "Update");
            GUI.BeginFrame();
            Event.current = new Event { type = EventType.Repaint };
            // OnGUI is sent once per frame, with a Repaint event only, and this loop has no
            // LateUpdate. Unity calls OnGUI several times per frame, with a Layout event before
            // Repaint.
            foreach (var b in Live()) Send(b, "OnGUI");
            GUI.EndFrame();
            FlushDestroys();
        }

        public static void Run(int frames)
        {
            for (var i = 0; i < frames; i++) Step();
        }

        /// <summary>Destroys every object at once: a new scene for the next level.</summary>
        public static void Clear()
        {
            foreach (var o in Objects.ToList()) PendingDestroy.Add(o);
            FlushDestroys();
            Objects.Clear();
        }

        private static List<Behaviour> Live() => Behaviours.Where(b => b.isActiveAndEnabled).ToList();

        internal static void Awaken(Behaviour b)
        {
            if (Awoken.Add(b)) Send(b, "Awake");
        }

        internal static void Send(Object target, string message, params object[] args)
        {
            var method = Find(target.GetType(), message, args.Length);
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"{target.GetType().Name}.{message}: {e.InnerException}");
            }
        }

        private static MethodInfo Find(Type type, string message, int args)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args);
            return Messages[(type, message)] = found;
        }

        private static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.Distinct().ToList();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToList()) DestroyNow(c);
                g.transform.SetParent(null, false);
                g.destroyed = true;
                Objects.Remove(g);
                return;
            }
            if (o is Behaviour b)
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                if (Awoken.Contains(b)) Send(b, "OnDestroy");
                Behaviours.Remove(b);
                Awoken.Remove(b);
                Started.Remove(b);
            }
            if (o is Collider col) Physics.Colliders.Remove(col);
            if (o is Rigidbody rb) Physics.Bodies.Remove(rb);
            if (o is Component comp) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }
    }
}
