// Stand-in for UnityEngine (engine, not rebuilt): Object, GameObject, components, MonoBehaviour lifecycle and the host's Engine loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed, dying;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Destroys at once, running OnDestroy and detaching the object before the call returns,
        /// unlike Unity, which does this at the end of the current frame, so that the object still
        /// tests as alive until then.
        /// </summary>
        public static void Destroy(Object obj) => Engine.DestroyObject(obj);
        /// <summary>
        /// Does nothing here, since there are no scene loads for an object to survive.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void AfterCopy() { }
        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            copy.destroyed = copy.dying = false;
            copy.AfterCopy();
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.GameObjects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Engine.GameObjects.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is not Transform p || p.gameObject.activeInHierarchy);

        /// <summary>
        /// Reactivating wakes behaviours that were never awoken, but neither this nor
        /// Behaviour.enabled ever calls OnEnable or OnDisable, unlike Unity, which calls them on
        /// every such switch.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) Engine.WakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && transform is not RectTransform) transform.ReplaceWithRect();
                return transform;
            }
            if (Engine.NeedsRect(type) && transform is not RectTransform) transform.ReplaceWithRect();
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb)
            {
                Engine.Behaviours.Add(mb);
                // Only Awake runs here; Unity also calls OnEnable right after Awake for an active,
                // enabled component.
                if (activeInHierarchy) Engine.Awaken(mb);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => ((Component)(object)c));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
        internal void SetActiveQuiet(bool value) => _activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain property that the host sets, unlike Unity, which finds the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }

    // The host's side of the engine: frames, and a fresh start between tests.
    public static class Engine
    {
        internal static readonly List<GameObject> GameObjects = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();
        // Exceptions thrown by lifecycle methods (Unity logs them and carries on; so does this).
        public static readonly List<Exception> Errors = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Frame(float deltaTime = 1f)
        {
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            // Only Start, Update and LateUpdate are called; FixedUpdate, OnEnable and the other
            // messages Unity sends each frame never run here.
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
                if (Runs(mb) && !mb.started) { mb.started = true; Call(mb, "Start"); }
            foreach (MonoBehaviour mb in live) if (Runs(mb) && mb.started) Call(mb, "Update");
            foreach (MonoBehaviour mb in live) if (Runs(mb) && mb.started) Call(mb, "LateUpdate");
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObjects.ToArray())
                if (go && go.transform.parent == null) DestroyObject(go);
            GameObjects.Clear();
            Behaviours.Clear();
            Errors.Clear();
            RenderTexture.active = null;
            Camera.main = null;
            Screen.width = 1920;
            Screen.height = 1080;
            Application.lastOpenedURL = null;
            GUI.ResetState();
            Time.Reset();
        }

        private static bool Runs(MonoBehaviour mb) => mb && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static bool NeedsRect(Type type) =>
            typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type);

        internal static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            MethodInfo m;
            lock (Methods)
                if (!Methods.TryGetValue((type, method), out m))
                {
                    for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Methods[(type, method)] = m;
                }
            if (m == null) return;
            // A method that returns IEnumerator, such as a Start written as a coroutine, is
            // stepped to its end before the call returns, ignoring what it yields, unlike Unity,
            // which runs it as a coroutine over later frames.
            try { object result = m.Invoke(mb, null); if (result is IEnumerator routine) while (routine.MoveNext()) { } }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        private static int _suspendWake;
        internal static void WakeHierarchy(GameObject go)
        {
            if (_suspendWake > 0 || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb && mb) Awaken(mb);
            foreach (Transform child in go.transform.children.ToArray()) WakeHierarchy(child.gameObject);
        }

        internal static void DestroyObject(Object obj)
        {
            if (!obj || obj.dying) return;
            obj.dying = true;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyObject(child.gameObject);
                    for (int i = go.components.Count - 1; i >= 1; i--) DestroyObject(go.components[i]);
                    go.transform.DetachFromParent();
                    go.transform.destroyed = true;
                    go.destroyed = true;
                    GameObjects.Remove(go);
                    break;
                case Transform t:
                    t.dying = false;
                    Console.Error.WriteLine("Destroying the transform component is not allowed; destroy its GameObject.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.awoken) Call(mb, "OnDestroy");
                        Behaviours.Remove(mb);
                    }
                    c.gameObject?.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        // Instantiate: clones a GameObject with its children and components. Like Unity's serializer it
        // copies what Unity would serialize (for engine types all their state; for other components
        // public and [SerializeField] fields, lists and arrays as new copies), and points references
        // into the copied hierarchy at the copies. Other fields keep their initial values.
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
                return original.ShallowCopy();
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            _suspendWake++;
            try
            {
                copy = CopyTree(source, map);
                copy.name = source.name + "(Clone)";
                copy.transform.SetParent(parent, worldPositionStays);
                foreach (var pair in map)
                    if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
            }
            finally { _suspendWake--; }
            WakeHierarchy(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveQuiet(source.activeSelf);
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            source.transform.CopyTo(copy.transform);
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
            {
                if (!c) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) Behaviours.Add(mb);
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToArray())
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            to.hideFlags = from.hideFlags;
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!engineType && (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType))) continue;
                    object value = f.GetValue(from);
                    if (value is Object o) value = map.TryGetValue(o, out Object m) ? m : o;
                    else if (value is Events.UnityEventBase e) value = e.Fresh();
                    else if (value is Array a)
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object x && map.TryGetValue(x, out Object m)) na.SetValue(m, i);
                        value = na;
                    }
                    else if (value is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (object x in list) nl.Add(x is Object xo && map.TryGetValue(xo, out Object m) ? m : x);
                        value = nl;
                    }
                    f.SetValue(to, value);
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && !t.IsGenericType) || (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
