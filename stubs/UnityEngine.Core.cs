// Stand-in for the Unity engine core: objects, game objects, components, transforms, the component life cycle, Time, Debug, and the frame driver Frames.Step(dt) the host calls once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        static int _nextId;
        // Every live object that is neither a game object nor a component (materials, clips, meshes, ...).
        internal static readonly List<Object> Assets = new List<Object>();
        internal int id;
        internal bool destroyed;
        string _name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { InitIdentity(); }
        internal void InitIdentity()
        {
            id = Interlocked.Increment(ref _nextId);
            destroyed = false;
            if (!(this is GameObject) && !(this is Component)) lock (Assets) Assets.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => id;
        internal virtual void AfterClone() { }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && destroyed);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f) { if (!(obj is null)) Life.QueueDestroy(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so an asset is destroyed at once here. Unity refuses
        /// to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Life.DestroyNow(obj);
        /// <summary>
        /// Unity applies this only to root objects and only warns when given a child. Here a child
        /// or component moves its whole root to the DontDestroyHandle scene instead.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go = go.transform.root.gameObject;
            bool was = go.Live;
            go.sceneHandle = SceneManager.DontDestroyHandle;
            if (was != go.Live) Life.HierarchyActivity(go, !was);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Life.Instantiate(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Life.Instantiate(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Life.Instantiate(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Life.Instantiate(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Life.Instantiate(original, parent, false, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Life.Find(typeof(T), includeInactive, false).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeSelfValue = true;
        internal int sceneHandle;   // read on roots only; 0 = in no scene (an asset, such as a bundle's prefab)
        public int layer;
        string _tag = "Untagged";
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            Setup(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform(), true);
            foreach (var t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, Transform t, bool inScene) { Setup(name, t, inScene); }

        void Setup(string n, Transform t, bool inScene)
        {
            name = n;
            transform = t;
            t.gameObject = this;
            comps.Add(t);
            if (inScene)
            {
                sceneHandle = SceneManager.ActiveHandle;
                Life.GameObjects.Add(this);
            }
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        internal bool InScene => SceneManager.IsLoadedHandle(transform.root.gameObject.sceneHandle);
        // Taking part in the life cycle: active, in a loaded scene and not destroyed.
        internal bool Live => activeInHierarchy && InScene;
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = Live;
            activeSelfValue = value;
            if (was != Live) Life.HierarchyActivity(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            comps.Add(c);
            c.Attached();
            if (Live && c is MonoBehaviour b) Life.Awaken(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var go in Life.Tree(this))
                if (includeInactive || go.activeInHierarchy)
                    foreach (var c in go.comps) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
        /// <summary>
        /// includeInactive is ignored, and inactive parents are always searched. Unity skips
        /// components on inactive game objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public bool CompareTag(string t) => tag == t;

        /// <summary>
        /// Only the object's own name is compared. A name containing '/' is not read as a hierarchy
        /// path, as Unity does, so it matches only an object whose name itself contains the slash.
        /// </summary>
        public static GameObject Find(string name) => Life.Find(typeof(GameObject), false, false).Cast<GameObject>().FirstOrDefault(g => g.name == name);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Life.Find(typeof(GameObject), false, false).Cast<GameObject>().Where(g => g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        internal virtual void Attached() { }
        internal virtual void Detached() { }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (value == enabledValue) return; enabledValue = value; if (this is MonoBehaviour b) Life.EnabledChanged(b); }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;
        internal bool done;
        internal object wait;
        internal float until;
        internal int steppedFrame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal bool Ready => wait is Coroutine c ? c.done : !(wait is WaitForSeconds) || Time.time >= until;
        internal void Step()
        {
            steppedFrame = Time.frameCount;
            try { if (!routine.MoveNext()) { done = true; return; } }
            catch (Exception e) { done = true; Frames.Report(e); return; }
            wait = routine.Current;
            if (wait is WaitForSeconds w) until = Time.time + w.seconds;
            else if (wait is IEnumerator inner) wait = owner.StartCoroutine(inner);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (gameObject == null || !gameObject.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
        internal void StepCoroutines()
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) { routines.Remove(c); continue; }
                if (c.steppedFrame != Time.frameCount && c.Ready) c.Step();
                if (c.done) routines.Remove(c);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Neither Awake nor OnEnable is called on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Transform : Component, IEnumerable
    {
        Vector3 _lp;
        Quaternion _lr = Quaternion.identity;
        Vector3 _ls = Vector3.one;
        internal Transform parentT;
        internal List<Transform> kids = new List<Transform>();

        internal override void AfterClone() { parentT = null; kids = new List<Transform>(); }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => parentT == null ? _lp : parentT.TransformPoint(_lp);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? _lr : parentT.rotation * _lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? _ls : Vector3.Scale(parentT.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;

        public Vector3 TransformPoint(Vector3 p)
        {
            var l = _lp + _lr * Vector3.Scale(_ls, p);
            return parentT == null ? l : parentT.TransformPoint(l);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = parentT == null ? p : parentT.InverseTransformPoint(p);
            var q = Quaternion.Inverse(_lr) * (l - _lp);
            return new Vector3(Div(q.x, _ls.x), Div(q.y, _ls.y), Div(q.z, _ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            for (var a = p; a != null; a = a.parentT) if (a == this) return;   // would make a loop
            var go = gameObject;
            bool was = go.Live;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            int scene = root.gameObject.sceneHandle;
            parentT?.kids.Remove(this);
            parentT = p;
            p?.kids.Add(this);
            if (p == null) go.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p != null) { var s = p.lossyScale; localScale = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z)); }
                else localScale = ws;
            }
            if (was != go.Live) Life.HierarchyActivity(go, !was);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.kids.FirstOrDefault(k => k.name == part);
                if (t == null) return null;
            }
            return t;
        }
        /// <summary>
        /// A root always reports 0, and SetSiblingIndex leaves a root unchanged. Unity gives each
        /// root its position among the scene's root objects and lets that position be changed.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.kids.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.kids.Remove(this);
            parentT.kids.Insert(Math.Max(0, Math.Min(index, parentT.kids.Count)), this);
        }
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public struct LayerMask
    {
        // The layer names this stand-in knows; NameToLayer gives -1 for any other.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", null, null, "Room", null, null,
            "Colliders", null, null, null, null, null, null, null, "Enemies", null, null, "ScanNode", null, null, "Terrain" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public class AudioListener : Behaviour { }

    public static class Resources
    {
        /// <summary>
        /// Only game objects in Life.GameObjects that sit in a loaded scene are searched, along
        /// with their components and any non-component assets. So a prefab game object held outside
        /// every scene is never returned, while Unity's call also lists loaded prefab assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Life.Find(typeof(T), true, true).Cast<T>().ToArray();
    }

    public static class Time
    {
        static double _time, _unscaled;
        public static float time => (float)_time;
        public static float unscaledTime => (float)_unscaled;
        public static double unscaledTimeAsDouble => _unscaled;
        /// <summary>
        /// This follows the stepped game time and moves only when Frames.Step advances it. Unity's
        /// value counts real seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup => (float)_unscaled;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            _time += deltaTime;
            _unscaled += dt;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        static void Write(string level, object message) => Console.Out.WriteLine("[" + level + ":Unity] " + message);
    }

    // The host's frame loop: Step advances Time by dt, then runs Start (once, before the first Update),
    // Update, the coroutines and LateUpdate on every enabled behaviour of every active game object in the
    // loaded scenes, in creation order, and finally the destroys queued by Object.Destroy.
    // Exceptions thrown by the behaviours are logged like Unity does and kept in Frames.Exceptions.
    public static class Frames
    {
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static void Step(float deltaTime = 1f / 60f)
        {
            Life.FlushDestroys();
            Time.Advance(deltaTime);
            var gos = Life.GameObjects.ToArray();
            // Only Start, Update, the coroutines and LateUpdate are run. FixedUpdate and OnGUI,
            // which Unity also calls, are never called here.
            for (int phase = 0; phase < 4; phase++)
                foreach (var go in gos)
                {
                    if (!go.Live) continue;
                    foreach (var c in go.comps.ToArray())
                    {
                        // A disabled behaviour is skipped in every phase, so its coroutines pause
                        // until it is enabled again. Unity keeps stepping the coroutines of a
                        // disabled MonoBehaviour and stops them only when its game object is
                        // deactivated or the behaviour is destroyed.
                        if (!(c is MonoBehaviour b) || b.destroyed || !b.enabledValue || !b.awoken || !go.Live) continue;
                        if (phase == 0) { if (!b.started) { b.started = true; if (Life.Call(b, "Start") is IEnumerator e) b.StartCoroutine(e); } }
                        else if (!b.started) continue;
                        else if (phase == 1) Life.Call(b, "Update");
                        else if (phase == 2) b.StepCoroutines();
                        else Life.Call(b, "LateUpdate");
                    }
                }
            Life.FlushDestroys();
        }
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < n; i++) Step(deltaTime);
        }
        internal static void Report(Exception e)
        {
            lock (Exceptions) Exceptions.Add(e);
            Console.Out.WriteLine("[Error:Unity] " + e);
        }
    }

    // The life cycle's bookkeeping: live game objects, message calls, activation, destruction and cloning.
    internal static class Life
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<(Object o, float at)> _pending = new List<(Object, float)>();

        internal static MethodInfo Message(Type type, string name)
        {
            lock (_methods)
            {
                if (_methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
                return _methods[(type, name)] = m;
            }
        }

        internal static object Call(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Frames.Report(e.InnerException ?? e); }
            return null;
        }

        internal static void Awaken(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabledValue && !b.destroyed && b.gameObject.Live) Call(b, "OnEnable");
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.awoken || !b.gameObject.Live) return;
            Call(b, b.enabledValue ? "OnEnable" : "OnDisable");
        }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var k in root.transform.kids.ToArray())
                foreach (var g in Tree(k.gameObject)) yield return g;
        }

        // The subtree of root changed between live and not live.
        internal static void HierarchyActivity(GameObject root, bool live)
        {
            foreach (var go in ActiveTree(root).ToList())
                foreach (var c in go.comps.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.destroyed) continue;
                    if (live) { if (!b.awoken) Awaken(b); else if (b.enabledValue) Call(b, "OnEnable"); }
                    else { if (b.awoken && b.enabledValue) Call(b, "OnDisable"); b.StopAllCoroutines(); }
                }
        }

        static IEnumerable<GameObject> ActiveTree(GameObject go)
        {
            if (!go.activeSelfValue) yield break;
            yield return go;
            foreach (var k in go.transform.kids.ToArray())
                foreach (var g in ActiveTree(k.gameObject)) yield return g;
        }

        internal static void QueueDestroy(Object o, float delay) { lock (_pending) _pending.Add((o, Time.time + delay)); }

        internal static void FlushDestroys()
        {
            List<Object> due;
            lock (_pending)
            {
                due = _pending.Where(p => p.at <= Time.time).Select(p => p.o).ToList();
                _pending.RemoveAll(p => p.at <= Time.time);
            }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                if (go.Live) HierarchyActivity(go, false);
                var tree = Tree(go).ToList();
                foreach (var g in tree)
                    foreach (var c in g.comps.ToArray())
                    {
                        if (c is MonoBehaviour b) { if (b.awoken) Call(b, "OnDestroy"); b.StopAllCoroutines(); }
                        c.destroyed = true;
                        c.Detached();
                    }
                foreach (var g in tree) { g.destroyed = true; GameObjects.Remove(g); }
                go.transform.parentT?.kids.Remove(go.transform);
            }
            else if (o is Transform) Debug.LogError("Can't destroy Transform component of '" + o.name + "'.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.awoken && b.enabledValue && b.gameObject.Live) Call(b, "OnDisable");
                    if (b.awoken) Call(b, "OnDestroy");
                    b.StopAllCoroutines();
                }
                c.destroyed = true;
                c.gameObject.comps.Remove(c);
                c.Detached();
            }
            else { o.destroyed = true; lock (Object.Assets) Object.Assets.Remove(o); }
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive, bool includeAssets)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return GameObjects.Where(g => g.InScene && (includeInactive || g.activeInHierarchy)).Cast<Object>().ToList();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                return GameObjects.Where(g => g.InScene && (includeInactive || g.activeInHierarchy))
                    .SelectMany(g => g.comps).Where(c => !c.destroyed && type.IsInstanceOfType(c)).Cast<Object>().ToList();
            if (!includeAssets) return new List<Object>();
            lock (Object.Assets) return Object.Assets.Where(a => !a.destroyed && type.IsInstanceOfType(a)).ToList();
        }

        // --- Instantiate -------------------------------------------------------------------

        internal static Object Instantiate(Object original, Transform parent, bool stays, bool posed, Vector3 pos, Quaternion rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = Fresh(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            Vector3 wp = srcGo.transform.position;
            Quaternion wr = srcGo.transform.rotation;
            if (parent != null) { t.parentT = parent; parent.kids.Add(t); }
            else root.sceneHandle = SceneManager.ActiveHandle;
            if (posed) { t.position = pos; t.rotation = rot; }
            else if (parent == null || stays) { t.position = wp; t.rotation = wr; }
            foreach (var g in Tree(root)) GameObjects.Add(g);
            if (root.Live) HierarchyActivity(root, true);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var t = (Transform)Fresh(src.transform);
            var go = new GameObject(src.name, t, false) { activeSelfValue = src.activeSelfValue, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go;
            map[src.transform] = t;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Fresh(c);
                n.gameObject = go;
                go.comps.Add(n);
                n.Attached();
                map[c] = n;
            }
            foreach (var k in src.transform.kids)
            {
                var kg = CloneTree(k.gameObject, map);
                kg.transform.parentT = t;
                t.kids.Add(kg.transform);
            }
            return go;
        }

        // A new instance carrying the original's state: every field of the stand-in classes, and the
        // fields Unity would serialize (public or [SerializeField]) of the plug-in's own classes.
        static Object Fresh(Object original)
        {
            var type = original.GetType();
            Object copy;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                copy = (Object)Activator.CreateInstance(type, true);
            else
            {
                copy = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                copy.InitIdentity();
            }
            var stubs = typeof(Object).Assembly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(GameObject)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t.Assembly != stubs && (f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic && !f.IsInitOnly || f.IsDefined(typeof(SerializeField)))
                        || typeof(Delegate).IsAssignableFrom(f.FieldType))) continue;
                    f.SetValue(copy, CopyValue(f.GetValue(original)));
                }
            }
            if (!(original is Component)) copy.name = original.name;
            copy.hideFlags = original.hideFlags;
            copy.AfterClone();
            return copy;
        }

        /// <summary>
        /// Arrays, List, Dictionary and HashSet get a new container holding the same elements, and
        /// every other reference is shared with the original. Unity instead gives the clone its own
        /// copy of each serializable class instance, elements included, and does not serialize
        /// Dictionary or HashSet at all.
        /// </summary>
        static object CopyValue(object v)
        {
            if (v is Array a) return a.Clone();
            if (v != null && v.GetType().IsGenericType)
            {
                var g = v.GetType().GetGenericTypeDefinition();
                if (g == typeof(List<>) || g == typeof(Dictionary<,>) || g == typeof(HashSet<>)) return Activator.CreateInstance(v.GetType(), v);
            }
            return v;
        }

        // References to objects inside the cloned hierarchy point to their clones.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Object[] arr)
                    {
                        for (int i = 0; i < arr.Length; i++)
                            if (arr[i] is Object e && map.TryGetValue(e, out var n)) arr[i] = n;
                    }
                    else if (v is IList list && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is Object e && map.TryGetValue(e, out var n)) list[i] = n;
                    }
                }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour { public InputActionAsset actions; }

    public class InputActionAsset : ScriptableObject
    {
        public readonly List<InputAction> actions = new List<InputAction>();
        /// <summary>
        /// Only an exact action name is matched. The real FindAction also accepts an action's id
        /// and a "map/action" path.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => actions.FirstOrDefault(a => a.name == actionNameOrId) ?? (throwIfNotFound ? throw new ArgumentException(actionNameOrId) : null);
    }

    public class InputAction
    {
        public string name;
        // Held down: set by the host to play a player's input.
        public bool pressed;
        public InputAction(string name = null) { this.name = name; }
        public bool IsPressed() => pressed;
    }
}
