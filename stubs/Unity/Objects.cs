// Stands in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// and the engine loop (StubEngine) that calls the behaviours' message methods as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private static int _nextId;
        private readonly int _id = ++_nextId;
        public virtual string name { get; set; } = "";

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destruction is immediate here (Unity defers it to the frame end); simpler and the same to callers.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // A Transform is silently left in place here; Unity refuses to destroy a Transform and
            // logs an error.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { if (c is not Transform) c.gameObject.RemoveComponent(c); }
            else obj.destroyed = true;
        }
        /// <summary>
        /// Does nothing here, as the stub has no scene loading; Unity keeps the object alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            StubEngine.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && gameObject.activeInHierarchy) StubEngine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int bornFrame;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when assigning a tag that is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            components.Add(tr);
            StubEngine.objects.Add(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool before = activeInHierarchy;
            _active = value;
            if (before != activeInHierarchy) HierarchyChanged(!before);
        }

        // Awake on first activation, then OnEnable/OnDisable for this object and its active children.
        internal void HierarchyChanged(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && !b.destroyed) Activate(b, nowActive);
            foreach (Transform ch in transform.children.ToArray())
                if (ch.gameObject._active) ch.gameObject.HierarchyChanged(nowActive);
        }

        static void Activate(Behaviour b, bool on)
        {
            if (on && !b.awoken) { b.awoken = true; StubEngine.Send(b, "Awake"); }
            if (b.enabled && !b.destroyed) StubEngine.Send(b, on ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(RectTransform).IsAssignableFrom(t))
            {
                if (transform is not RectTransform) ReplaceTransform();
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Canvas && transform is not RectTransform) ReplaceTransform();
            if (c is MonoBehaviour m) { m.bornFrame = Time.frameCount; StubEngine.behaviours.Add(m); }
            if (c is Behaviour b && activeInHierarchy) Activate(b, true);
            return c;
        }

        // A Canvas (or an added RectTransform) turns the plain Transform into a RectTransform, keeping its place and children.
        void ReplaceTransform()
        {
            Transform old = transform;
            RectTransform rt = new RectTransform { gameObject = this };
            rt.CopyFrom(old);
            components[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> list, bool inactive)
        {
            if (!inactive && !g.activeInHierarchy) return;
            list.AddRange(g.components.OfType<T>());
            foreach (Transform ch in g.transform.children) Collect(ch.gameObject, list, inactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public bool CompareTag(string t) => tag == t;

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) Finish(b);
            c.destroyed = true;
            components.Remove(c);
        }

        void Finish(Behaviour b)
        {
            if (b.awoken && b.enabled && activeInHierarchy) StubEngine.Send(b, "OnDisable");
            if (b.awoken) StubEngine.Send(b, "OnDestroy");
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Component c in components.ToArray()) if (c is Behaviour b) Finish(b);
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
            foreach (Component c in components) c.destroyed = true;
            StubEngine.objects.Remove(this);
        }
    }

    // The engine loop the host and the tests drive.
    public static class StubEngine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<GameObject> All => objects.ToArray();

        /// <summary>
        /// Sends only Start, Update and LateUpdate; Unity's loop also runs FixedUpdate, coroutines
        /// and other callbacks, none of which happen here.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] now = behaviours.Where(b => b.bornFrame < Time.frameCount).ToArray();
            foreach (MonoBehaviour b in now)
                if (Runs(b))
                {
                    if (!b.started) { b.started = true; Send(b, "Start"); }
                    if (Runs(b)) Send(b, "Update");
                }
            foreach (MonoBehaviour b in now) if (Runs(b) && b.started) Send(b, "LateUpdate");
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) if (g.transform.parent == null) Object.Destroy(g);
            foreach (GameObject g in objects.ToArray()) Object.Destroy(g);
            objects.Clear();
            behaviours.Clear();
            Time.Reset();
            Random.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
        }

        // Calls a message method by name as Unity does (any visibility, most derived first); exceptions are logged.
        internal static void Send(Component c, string method)
        {
            Type t = c.GetType();
            if (!_methods.TryGetValue((t, method), out MethodInfo m))
            {
                for (Type k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(t, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
