// Stand-in for the Unity engine's scenes, physics queries (rays, sphere casts and overlaps against the colliders' world bounds), NavMesh, native arrays and jobs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public class AsyncOperation
    {
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) { h = handle; }
        SceneManager.Data D => SceneManager.Get(h);
        public int handle => h;
        public string name => D?.name;
        public bool isLoaded => D != null && D.loaded;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects()
        {
            int me = h;
            return Life.GameObjects.Where(g => g.transform.parent == null && g.sceneHandle == me).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
    }

    // Scenes by name. The host makes a scene with LoadScene(name, mode, build): build fills it with objects
    // (new objects go to the active scene, which the new scene is); as when Unity loads a scene, they wake
    // (Awake, OnEnable) only once build has returned and their fields are set; then sceneLoaded is raised.
    public static class SceneManager
    {
        internal sealed class Data { internal int handle; internal string name; internal bool loaded, building; }
        static readonly List<Data> _all = new List<Data>();
        static readonly List<Data> _loaded = new List<Data>();
        static int _next = 1, _active;
        internal const int DontDestroyHandle = -1;
        static readonly Data _dontDestroy = new Data { handle = DontDestroyHandle, name = "DontDestroyOnLoad", loaded = true };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static Data Get(int h) => h == DontDestroyHandle ? _dontDestroy : _all.FirstOrDefault(d => d.handle == h);
        internal static bool IsLoadedHandle(int h)
        {
            if (h == DontDestroyHandle) return true;
            foreach (var d in _loaded) if (d.handle == h) return true;
            return false;
        }
        internal static int ActiveHandle { get { if (_active == 0 || !(IsLoadedHandle(_active) || Get(_active).building)) _active = _loaded.Count > 0 ? _loaded[0].handle : CreateScene("SampleScene").handle; return _active; } }

        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(_loaded[index].handle);
        public static Scene GetSceneByName(string name) => new Scene(_loaded.FirstOrDefault(d => d.name == name)?.handle ?? 0);

        public static Scene CreateScene(string sceneName)
        {
            var d = new Data { handle = _next++, name = sceneName, loaded = true };
            _all.Add(d);
            _loaded.Add(d);
            return new Scene(d.handle);
        }

        // Host side: a scene loading. Single unloads the other scenes first.
        public static Scene LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, Action<Scene> build = null)
        {
            if (mode == LoadSceneMode.Single) foreach (var x in _loaded.ToList()) Unload(x);
            var d = new Data { handle = _next++, name = sceneName, building = true };
            _all.Add(d);
            var s = new Scene(d.handle);
            _active = d.handle;
            try { build?.Invoke(s); }
            finally { d.building = false; d.loaded = true; _loaded.Add(d); }
            foreach (var root in s.GetRootGameObjects()) if (root.Live) Life.HierarchyActivity(root, true);
            sceneLoaded?.Invoke(s, mode);
            return s;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        /// <summary>
        /// The scene is unloaded and its root objects destroyed before this returns, and the
        /// returned operation carries no progress, unlike Unity, where the unload finishes over
        /// later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = _loaded.FirstOrDefault(x => x.handle == scene.handle);
            if (d == null) return null;
            Unload(d);
            return new AsyncOperation();
        }

        static void Unload(Data d)
        {
            foreach (var go in new Scene(d.handle).GetRootGameObjects()) Life.DestroyNow(go);
            d.loaded = false;
            _loaded.Remove(d);
            if (_active == d.handle) _active = 0;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (!scene.isLoaded && !(Get(scene.handle)?.building ?? false)) throw new ArgumentException("Scene is not loaded");
            bool was = go.Live;
            go.sceneHandle = scene.handle;
            if (was != go.Live) Life.HierarchyActivity(go, !was);
        }
    }
}

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point, normal;
        public float distance;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider is null ? null : m_Collider.transform;
        public int colliderInstanceID => m_Collider is null ? 0 : m_Collider.GetInstanceID();
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;
        internal override void Attached() { lock (All) All.Add(this); }
        internal override void Detached() { lock (All) All.Remove(this); }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World axis-aligned box around a box given in the transform's local frame.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var e = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBox(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get { var s = transform.lossyScale; float m = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * m)); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get { var s = Vector3.one * (2f * radius); s[direction] = Mathf.Max(height, 2f * radius); return WorldBox(transform, center, s); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds => sharedMesh == null ? base.bounds : WorldBox(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        // Set by the host (standing on the ground or not).
        public bool isGrounded { get; set; }
        public override Bounds bounds => WorldBox(transform, center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
        /// <summary>
        /// Move shifts the transform by the whole motion and always returns CollisionFlags.None, so
        /// nothing blocks the controller and no sides, ceiling or ground contact is ever reported,
        /// unlike Unity's CharacterController, which slides along colliders and sets those flags.
        /// </summary>
        public CollisionFlags Move(Vector3 motion) { transform.position += motion; return CollisionFlags.None; }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing reads these fields: no gravity or motion is ever simulated for a body, unlike
        /// Unity, where a non-kinematic Rigidbody moves its object.
        /// </summary>
        public bool isKinematic, useGravity = true;
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }

    public class TerrainData : Object { public Vector3 size; }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static bool queriesHitTriggers = true;

        /// <summary>
        /// The body is empty: Unity uses this call to push transform changes to the physics scene,
        /// but this stub needs no such step because Candidates reads each collider's bounds from
        /// its transform at query time.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(Candidates(layerMask, queryTriggerInteraction), origin, direction, 0f, maxDistance, out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(Candidates(layerMask, queryTriggerInteraction), origin, direction, radius, maxDistance, out hitInfo);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.b.SqrDistance(position) <= radius * radius).Select(c => c.c).ToArray();

        // The colliders a query can hit, with their world bounds.
        internal static List<(Collider c, Bounds b)> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider[] all;
            lock (Collider.All) all = Collider.All.ToArray();
            var list = new List<(Collider, Bounds)>();
            foreach (var c in all)
                if (!c.destroyed && c.enabled && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.Live)
                    list.Add((c, c.bounds));
            return list;
        }

        // The nearest box entered along the ray (boxes grown by radius for sphere casts); a ray that
        // starts inside a box does not hit it.
        internal static bool Cast(List<(Collider c, Bounds b)> candidates, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            float best = maxDistance;
            bool any = false;
            foreach (var (c, b) in candidates)
            {
                Vector3 lo = b.min - Vector3.one * radius, hi = b.max + Vector3.one * radius;
                float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f) { if (origin[i] < lo[i] || origin[i] > hi[i]) miss = true; continue; }
                    float ta = (lo[i] - origin[i]) / d[i], tb = (hi[i] - origin[i]) / d[i];
                    float near = Math.Min(ta, tb), far = Math.Max(ta, tb);
                    if (near > t0) { t0 = near; axis = i; }
                    if (far < t1) t1 = far;
                    if (t0 > t1) miss = true;
                }
                if (miss || axis < 0 || t0 < 0f || t0 > best) continue;
                best = t0;
                any = true;
                var n = Vector3.zero;
                n[axis] = d[axis] > 0 ? -1f : 1f;
                hit = new RaycastHit { m_Collider = c, distance = t0, normal = n, point = origin + d * t0 - n * radius };
            }
            return any;
        }
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces, hitBackfaces;
        public QueryTriggerInteraction hitTriggers;
        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        { this.layerMask = layerMask; this.hitMultipleFaces = hitMultipleFaces; this.hitTriggers = hitTriggers; this.hitBackfaces = hitBackfaces; }
    }

    public struct RaycastCommand
    {
        public Vector3 from, direction;
        public float distance;
        public QueryParameters queryParameters;
        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        { this.from = from; this.direction = direction; this.queryParameters = queryParameters; this.distance = distance; }

        // Runs the whole batch at once, on the calling thread; the handle is already complete.
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands, Unity.Collections.NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, Unity.Jobs.JobHandle dependsOn = default)
        {
            var cache = new Dictionary<(int, QueryTriggerInteraction), List<(Collider, Bounds)>>();
            for (int i = 0; i < commands.Length; i++)
            {
                var c = commands[i];
                var key = (c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                if (!cache.TryGetValue(key, out var cands)) cache[key] = cands = Physics.Candidates(key.Item1, key.Item2);
                Physics.Cast(cands, c.from, c.direction, 0f, c.distance, out var hit);
                // Only the nearest hit is written, into the first of each command's maxHits slots,
                // and the other slots keep what they held; Unity can fill several of them.
                // minCommandsPerJob, dependsOn, hitMultipleFaces and hitBackfaces are ignored.
                results[i * Math.Max(1, maxHits)] = hit;
            }
            return default;
        }
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands, Unity.Collections.NativeArray<RaycastHit> results,
            int minCommandsPerJob, Unity.Jobs.JobHandle dependsOn = default) => ScheduleBatch(commands, results, minCommandsPerJob, 1, dependsOn);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _a;
        /// <summary>
        /// The allocator and options arguments are ignored, so the memory always starts zeroed,
        /// even with UninitializedMemory, and no allocation is ever tracked or reported as leaked,
        /// unlike Unity.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { _a = new T[length]; }
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public int Length => _a?.Length ?? 0;
        public void Dispose() { _a = null; }
    }
}

namespace Unity.Jobs
{
    // Jobs run at once where they are scheduled, so every handle is complete.
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    // There is no baked mesh: every point is on it, and paths are straight lines.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = areaMask, hit = true };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float radius = 0.5f, height = 2f, speed = 3.5f;
        public bool updatePosition = true, updateRotation = true;
    }
}
