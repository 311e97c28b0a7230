// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): names, ids, destruction, the message methods and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string v) => objectName = v;
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => id;

        // A copy of a plain object (not a GameObject or Component): fields copied.
        protected internal virtual Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, ++lastId);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Copy(original, null);
            (o as GameObject ?? (o as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return o;
        }

        static Object Copy(Object original, Transform parent, bool worldStays = false)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.Clone(go, parent, worldStays);
            if (original is Component c)
            {
                var copy = Cloner.Clone(c.gameObject, parent, worldStays);
                return copy.GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)];
            }
            var clone = original.CloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static void Destroy(Object o) => Destroy(o, 0f);
        /// <summary>
        /// The delay t is ignored: the object is queued at once no matter what t is. Unity destroys
        /// it t seconds later, and with t of 0 after the current update.
        /// </summary>
        public static void Destroy(Object o, float t)
        {
            if (Dead(o)) return;
            EngineLoop.doomed.Add(o);
        }
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        public static void DestroyImmediate(Object o, bool allowAssets)
        {
            if (Dead(o)) return;
            if (o is GameObject g) g.Kill();
            else if (o is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            else if (o is Component c) c.Kill();
            else o.destroyed = true;
        }
        /// <summary>
        /// This stub flags the root of any object it is given. Unity applies this only to root
        /// GameObjects, or to components on them, and logs a warning for anything else.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.gameObject;
            if (g) g.transform.root.gameObject.keep = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored. Results come in creation order, GameObjects with their
        /// components first and then ScriptableObjects. Unity sorts by instance ID when InstanceID
        /// is requested.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => Live(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Live(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().FirstOrDefault();

        static IEnumerable<Object> Live(Type t, bool includeInactive)
        {
            foreach (var g in GameObject.all.ToList())
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.components)
                    if (!c.destroyed && t.IsInstanceOfType(c)) yield return c;
            }
            foreach (var s in ScriptableObject.all)
                if (!s.destroyed && t.IsInstanceOfType(s)) yield return s;
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true, keep;
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        /// <summary>
        /// This is always the active scene here. Unity returns the scene the object actually
        /// belongs to, which can differ when more than one scene is loaded.
        /// </summary>
        public Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            all.Add(this);
            AddComponent(types.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool bare) { this.name = name; all.Add(this); }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool on)
        {
            if (on == active) return;
            var before = transform.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            bool wasActive = activeInHierarchy;
            active = on;
            if (on && !wasActive && activeInHierarchy)
                foreach (var b in transform.GetComponentsInChildren<Component>(true).ToList()) b.Activated();
            if (!on) foreach (var b in before) if (!b.isActiveAndEnabled) b.Message("OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (activeInHierarchy) c.Activated();
            return c;
        }
        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform tr) transform = tr;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> into) { into.Clear(); into.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) => transform.GetComponentsInChildren(includeInactive, into);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);

        /// <summary>
        /// Only exact whole names are matched here, and the first active match in creation order
        /// wins. Unity also accepts a path with '/' separators that walks the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            destroyed = true;
            transform.SetParent(null);
            all.Remove(this);
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal override string GetName() => gameObject ? gameObject.name : "";
        internal override void SetName(string v) => gameObject.name = v;
        [NonSerialized] internal bool awoken;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> into) => gameObject.GetComponents(into);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindIn<T>(includeInactive, true).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindIn<T>(includeInactive, true).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) { into.Clear(); into.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> into) => GetComponentsInChildren(false, into);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindUp<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.FindUp<T>(includeInactive).ToArray();
        public bool CompareTag(string t) => gameObject.tag == t;

        // The object became active in the hierarchy: Awake once, then OnEnable.
        internal virtual void Activated()
        {
            if (!awoken) { awoken = true; Message("Awake"); }
        }

        internal virtual void Kill()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.isActiveAndEnabled) Message("OnDisable");
            if (awoken) Message("OnDestroy");
            destroyed = true;
            gameObject?.components.Remove(this);
        }

        static readonly Dictionary<(Type, string, Type), MethodInfo> messages = new Dictionary<(Type, string, Type), MethodInfo>();
        internal static MethodInfo MessageOf(Type t, string name, Type arg = null)
        {
            if (messages.TryGetValue((t, name, arg), out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(Component); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
            return messages[(t, name, arg)] = m;
        }

        // Calls a message method as the engine does; an exception is logged, as the engine logs it.
        internal bool Message(string name) => CallMessage(MessageOf(GetType(), name), null);

        // A physics message, which takes the collider or the collision as its one argument.
        internal bool Message<T>(string name, T arg) => CallMessage(MessageOf(GetType(), name, typeof(T)), new object[] { arg });

        bool CallMessage(MethodInfo m, object[] args)
        {
            if (m == null) return false;
            try
            {
                if (m.Invoke(this, args) is IEnumerator e && this is MonoBehaviour mb && m.Name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }
    }

    public partial class Behaviour : Component
    {
        internal bool on = true;
        [NonSerialized] internal bool started;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                bool was = isActiveAndEnabled;
                on = value;
                if (!was && isActiveAndEnabled) { if (!awoken) Activated(); else Message("OnEnable"); }
                if (was && !isActiveAndEnabled) Message("OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject && gameObject.activeInHierarchy;

        internal override void Activated()
        {
            base.Activated();
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (on) Message("OnEnable");
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float resume;
        internal bool done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            routines.Add(c);
            EngineLoop.Step(c);
            return c;
        }
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; routines.Remove(c); } }
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) StopCoroutine(c); }

        internal override void Kill() { StopAllCoroutines(); base.Kill(); }
    }

    public partial class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> all = new List<ScriptableObject>();
        public ScriptableObject() { all.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Activator.CreateInstance(t, true);
            t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(s, null);
            t.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(s, null);
            return s;
        }
        protected internal override Object CloneObject() { var c = (ScriptableObject)base.CloneObject(); all.Add(c); return c; }
    }
}
