// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object lifetime and null semantics, GameObject,
// Component, Transform, Behaviour, MonoBehaviour and its messages, ScriptableObject and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Object, object> every = new System.Runtime.CompilerServices.ConditionalWeakTable<Object, object>();
        public Object() { every.Add(this, null); }
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => id;
        /// <summary>
        /// Unity prints the type's full name here, as in "Cube (UnityEngine.GameObject)"; this stub
        /// uses the short type name without its namespace.
        /// </summary>
        public override string ToString() => (name ?? "") + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.Schedule(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so prefabs and other assets are
        /// destroyed too; Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) obj.DestroyNow(); }
        /// <summary>
        /// The body is empty here. Unity keeps the target's root alive across scene loads, but
        /// EngineLoop.Reset in this stub destroys it like any other root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => destroyed = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                found.AddRange(go.components.Where(c => c && type.IsInstanceOfType(c)));
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var clone = (T)Clone(original, null);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go && parent) go.transform.SetParent(parent, worldPositionStays);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = (T)Clone(original, null);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go)
            {
                if (parent) go.transform.SetParent(parent, false);
                go.transform.position = position; go.transform.rotation = rotation;
            }
            return clone;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        static Object Clone(Object original, Dictionary<Object, Object> map)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component component)
            {
                var copy = (GameObject)Clone(component.gameObject, null);
                return copy.components[component.gameObject.components.IndexOf(component)];
            }
            if (original is GameObject source)
            {
                map = new Dictionary<Object, Object>();
                var root = CopyHierarchy(source, null, map);
                foreach (var pair in map) if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
                root.name = source.name + "(Clone)";
                root.Awaken();
                return root;
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<Object, Object>());
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, tag = source.tag };
            copy.activeSelf = source.activeSelf;
            if (source.transform is RectTransform rect) ((RectTransform)copy.AddComponent(typeof(RectTransform))).CopyRect(rect);
            map[source] = copy; map[source.transform] = copy.transform;
            if (parent) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.gameObject = copy; copy.components.Add(added);
                map[c] = added;
            }
            foreach (Transform child in source.transform.children.ToArray()) CopyHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type == typeof(Transform)) break;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null && !EngineProperty(field))) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
        }

        // The engine's own components keep their settings in properties; here those are auto-properties.
        static bool EngineProperty(FieldInfo field) => field.Name.StartsWith("<") && field.DeclaringType.Namespace is string ns && (ns.StartsWith("UnityEngine") || ns == "TMPro");

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Unity.Netcode.NetworkVariableBase variable) return variable.Copy();
            if (value is Array array && !array.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is Array values) return values.Clone();
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Any other reference, including an instance of a plain serializable class, is shared
            // between the original and the clone here. Unity's Instantiate gives the clone its own
            // copy of such serializable fields.
            return value;
        }
    }

    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { internal readonly Type type; public RequireComponent(Type type) { this.type = type; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static class Resources
    {
        /// <summary>Every live object of the type, scene objects (active or not), prefabs and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.every.Select(e => e.Key).OfType<T>().Where(o => o).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No message is sent here, whereas Unity calls Awake and OnEnable on a newly created
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true, asset;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var type in components) AddComponent(type); }
        internal GameObject(string name, bool awake)
        {
            this.name = name;
            var t = new Transform { gameObject = this };
            components.Add(t);
            all.Add(this);
        }
        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag that is not defined in the
        /// project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => !destroyed && !asset && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public SceneManagement.Scene scene => asset ? default : SceneManagement.SceneManager.GetActiveScene();
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToArray();
            activeSelf = value;
            // Awaken sends OnEnable only to behaviours that have never had it, so a reactivated
            // object gets no second OnEnable here. Unity sends OnEnable every time a behaviour
            // becomes active and enabled.
            if (value) Awaken();
            else foreach (var b in before) b.Message("OnDisable");
        }
        // Awake (and OnEnable) for every component of an active hierarchy that has not had it yet.
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (var b in Behaviours(true).ToArray())
            {
                if (!b || !b.gameObject.activeInHierarchy) continue;
                if (!b.awoken) { b.awoken = true; b.Message("Awake"); }
                if (b && b.isActiveAndEnabled && !b.enabledSent) { b.enabledSent = true; b.Message("OnEnable"); }
            }
        }
        IEnumerable<Behaviour> Behaviours(bool children) => children ? GetComponentsInChildren<Behaviour>(true) : components.OfType<Behaviour>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type.IsInstanceOfType(transform)) return transform;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.type) == null) AddComponent(r.type);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is Transform t)
            {
                var old = transform;
                t.CopyFrom(old);
                components[0] = t; old.destroyed = true;
                return t;
            }
            components.Add(component);
            if (activeInHierarchy && component is Behaviour b)
            {
                b.awoken = true; b.Message("Awake");
                if (b && b.isActiveAndEnabled) { b.enabledSent = true; b.Message("OnEnable"); }
            }
            return component;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) return;
                found.AddRange(go.components.Where(c => c).OfType<T>());
                foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too. In Unity, the default
        /// call returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null && !found.Equals(null)) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            // includeInactive is ignored here as well, so components of inactive parents are
            // always included, unlike Unity's default.
            for (var t = transform; t; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // A new Mesh that only carries the primitive's name is assigned here, rather than the
            // built-in geometry Unity gives primitives.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
        public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray().Reverse()) if (c && !(c is Transform)) c.DestroyNow();
            if (transform.parent) transform.parent.children.Remove(transform);
            transform.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Unity refuses to destroy a Transform and logs an error, but here destroying a
            // Transform destroys the whole GameObject.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b)
            {
                if (b.enabledSent && b.isActiveAndEnabled) b.Message("OnDisable");
                if (b.awoken) b.Message("OnDestroy");
            }
            destroyed = true;
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true, awoken, enabledSent, started;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                bool was = isActiveAndEnabled; enabledSelf = value;
                if (!was && isActiveAndEnabled) { if (!awoken) { awoken = true; Message("Awake"); } enabledSent = true; Message("OnEnable"); }
                else if (was && !isActiveAndEnabled) Message("OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledSelf && gameObject && gameObject.activeInHierarchy;

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var method)) return method;
            for (var t = type; t != null && method == null && t != typeof(Behaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = method;
        }
        internal bool Has(string message) => Find(GetType(), message) != null;
        // Calls a Unity message by name; like the engine, an exception is logged and does not stop the frame.
        internal void Message(string message)
        {
            var method = Find(GetType(), message);
            if (method == null) return;
            try
            {
                var result = method.Invoke(this, null);
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            routines.Add(coroutine);
            coroutine.Step(this);
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var r in routines) r.done = true; }
        public void Invoke(string methodName, float time) => EngineLoop.Later(this, time, () => Find(GetType(), methodName)?.Invoke(this, null));
        public void CancelInvoke() => EngineLoop.Cancel(this);
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float waitUntil;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
        internal void Step(MonoBehaviour owner)
        {
            if (done || Time.time < waitUntil) return;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (top.Current is CustomYieldInstruction wait && wait.keepWaiting) return;
                bool next;
                try { next = top.MoveNext(); }
                catch (Exception error) { Debug.LogException(error); done = true; return; }
                if (!next) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds seconds: waitUntil = Time.time + seconds.seconds; return;
                    case Coroutine other when !other.done: return;
                    // WaitForEndOfFrame falls into this case and resumes at the next frame's
                    // coroutine step, whereas Unity resumes it at the end of the same frame.
                    default: return;
                }
            }
            done = true;
        }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => !predicate(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> predicate; public WaitWhile(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => predicate(); }

    /// <summary>The engine's player loop as the host program drives it: Start before a behaviour's first Update, then
    /// FixedUpdate, Update, coroutines, LateUpdate and OnGUI each frame, and delayed destruction at the frame's end.</summary>
    public static class EngineLoop
    {
        static readonly List<(Object target, float at)> pending = new List<(Object, float)>();
        static readonly List<(MonoBehaviour owner, float at, Action call)> invokes = new List<(MonoBehaviour, float, Action)>();
        static bool inFrame;
        public static int Frames { get; private set; }

        internal static void Schedule(Object target, float delay)
        {
            // With no delay and outside a frame, the object is destroyed at once. Unity always
            // defers Destroy until after the current update loop.
            if (delay <= 0 && !inFrame) { target.DestroyNow(); return; }
            pending.Add((target, Time.time + Math.Max(0, delay)));
        }
        internal static void Later(MonoBehaviour owner, float delay, Action call) => invokes.Add((owner, Time.time + delay, call));
        internal static void Cancel(MonoBehaviour owner) => invokes.RemoveAll(i => i.owner == owner);

        static IEnumerable<MonoBehaviour> Live()
        {
            foreach (var go in GameObject.all.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b && b.isActiveAndEnabled) yield return b;
        }
        static IEnumerable<MonoBehaviour> Ordered() => Live().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();
        static void Send(string message) { foreach (var b in Ordered()) if (b.isActiveAndEnabled) b.Message(message); }

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60)
        {
            inFrame = true;
            try
            {
                Time.Advance(deltaTime);
                foreach (var b in Ordered()) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
                // FixedUpdate runs exactly once per frame here, whatever fixedDeltaTime is, and
                // Time.deltaTime keeps the frame's value inside it. Unity runs as many fixed steps
                // as fit in the elapsed time and reports fixedDeltaTime during them.
                Time.inFixedTimeStep = true; Send("FixedUpdate"); Time.inFixedTimeStep = false;
                Send("Update");
                foreach (var i in invokes.Where(i => i.at <= Time.time).ToArray()) { invokes.Remove(i); if (i.owner) i.call(); }
                // Only active, enabled behaviours step their coroutines, so disabling a behaviour
                // pauses its coroutines and re-enabling it resumes them. In Unity, disabling a
                // behaviour leaves its coroutines running, and deactivating its GameObject stops
                // them.
                foreach (var b in Live()) foreach (var r in b.routines.ToArray()) { r.Step(b); if (r.done) b.routines.Remove(r); }
                Send("LateUpdate");
                Send("OnGUI");
            }
            finally
            {
                inFrame = false;
                foreach (var p in pending.Where(p => p.at <= Time.time).ToArray()) { pending.Remove(p); if (p.target) p.target.DestroyNow(); }
                Frames++;
            }
        }
        public static void Run(int frames, float deltaTime = 1f / 60) { for (int i = 0; i < frames; i++) Frame(deltaTime); }
        public static void RunSeconds(float seconds, float deltaTime = 1f / 60) => Run(Math.Max(1, (int)Math.Ceiling(seconds / deltaTime)), deltaTime);

        /// <summary>A prefab: an asset outside the scene that gets no messages; its clones are scene objects.</summary>
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name, false) { asset = true };
            GameObject.all.Remove(go);
            return go;
        }

        /// <summary>Destroys every object, as unloading the scene would.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) if (go && !go.transform.parent) go.DestroyNow();
            pending.Clear(); invokes.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        /// <summary>
        /// This value advances only with the frames run here, whereas Unity's is real wall-clock
        /// time since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; private set; } = 1f / 60;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60;
        /// <summary>
        /// Unity's default fixed timestep is 0.02 seconds, not a sixtieth of a second.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60;
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta; deltaTime = delta * timeScale;
            unscaledTimeAsDouble += delta; unscaledTime = (float)unscaledTimeAsDouble; time += deltaTime; frameCount++;
        }
    }
}
