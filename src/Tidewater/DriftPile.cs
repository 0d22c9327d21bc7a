/*
 * Builds a fixed driftwood pile of logs and stumps as children of a host object, once a scan finds
 * low ground that does not rise ahead. Create adds the component and publishes it through the
 * static Current. Start then retries FindSpot, and Build places every piece by downward raycasts,
 * each with its own seeded procedural mesh from LogMesh. Colliders of logs and stumps are
 * collected in cols, which Owns, ColliderIds and Touching query from outside. Built, Centre, Logs
 * and Info describe the current pile and are reset by Create and by the current pile's OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tidewater
{
    internal class DriftPile : MonoBehaviour
    {
        internal const float CatchRadius = 40f;
        public static DriftPile Current;
        public static bool Built;
        public static Vector3 Centre;
        public static int Logs;
        public static string Info = "";
        /// <summary>
        /// Each log's ground samples sit at ±0.4 of its length from the middle, spanning 80% of it,
        /// which matches the 0.8 run used for the tilt.
        /// </summary>
        private const float EndFraction = 0.4f;
        /// <summary>
        /// Radius of the Touching overlap sphere, and also the lower bound of a stump's length.
        /// </summary>
        private const float SnagReach = 1.1f;
        private const bool AddWeed = false;

        private static Texture2D _grain, _weedTex;

        public static bool Owns(Collider c)
            => c != null && Current != null && Current.cols.Contains(c);

        /// <summary>
        /// Snapshot of the live pile colliders' instance IDs: destroyed colliders compare equal to
        /// null and are dropped, and with no pile the set is empty.
        /// </summary>
        public static HashSet<int> ColliderIds()
            => new(Current != null ? Current.cols.Where(c => c != null).Select(c => c.GetInstanceID())
                                   : System.Linq.Enumerable.Empty<int>());

        public static void Create(Transform host)
        {
            var go = new GameObject("TidewaterDriftPile");
            go.transform.SetParent(host, false);
            // A pile that is replaced is destroyed later, and its OnDestroy leaves the statics alone.
            Built = false; Logs = 0;
            // Start runs later as a coroutine and looks for a spot.
            Current = go.AddComponent<DriftPile>();
        }

        internal static bool Touching(Vector3 p)
        {
            var pile = Current;
            if (!Built || pile == null) return false;
            var d = p - Centre;
            // Cheap reject first: a point more than 12 units away horizontally (144 is 12 squared)
            // skips the physics query.
            if (new Vector3(d.x, 0, d.z).sqrMagnitude > 144f) return false;
            // The sphere is raised 0.1 above p, spans all layers and ignores triggers; the method
            // returns true at the first hit that belongs to this pile.
            foreach (var c in Physics.OverlapSphere(p + Vector3.up * 0.1f, SnagReach, -1, QueryTriggerInteraction.Ignore))
                if (pile.cols.Contains(c)) return true;
            return false;
        }

        private readonly HashSet<Collider> cols = new();
        private readonly List<Mesh> meshes = new();
        private Material wood;
        private int _seed = 101;

        void OnDestroy()
        {
            foreach (var m in meshes) Destroy(m);
            if (wood != null) Destroy(wood);
            // Statics are cleared only while this pile is still Current, so a pile replaced
            // through Create cannot wipe its successor's state.
            if (Current == this) { Current = null; Built = false; Logs = 0; }
        }

        IEnumerator Start()
        {
            // Retries every 0.25 s up to 40 times, about 10 s in all; a successful Build sets
            // Built and ends the loop.
            for (int i = 0; i < 40 && !Built; i++)
            {
                yield return new WaitForSeconds(0.25f);
                if (!FindSpot(out var at)) continue;
                Build(at);
            }
            if (!Built)
            {
                Info = "no spot found";
                Plugin.Log.LogWarning("Tidewater: no spot for the driftwood pile");
            }
        }

        /// <summary>
        /// Falls back to all layers when there is no round instance.
        /// </summary>
        static int Mask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

        private static float GroundAt(float x, float z, float from = 60f)
        {
            // Casts from y = from straight down over 200 units; NaN on a miss lets callers skip
            // that point.
            return Physics.Raycast(new Vector3(x, from, z), Vector3.down, out var h, 200f, Mask,
                QueryTriggerInteraction.Ignore) ? h.point.y : float.NaN;
        }

        /// <summary>
        /// Scans four x columns, x = -77.3 - zs[i] (-112 gives 34.7), stepping z from 11 to 90.5 by
        /// 0.5. Points with no ground or above ridgeY are skipped. The first low point is accepted
        /// unless the ground 6 units further along +z is more than 0.2 higher; in that case the
        /// whole column is abandoned, not just that point.
        /// </summary>
        private static bool FindSpot(out Vector3 at)
        {
            at = default;
            const float ridgeY = -6.6f;
            float[] zs = { -112, -104, -120, -96 };
            for (int i = 0; i < zs.Length; i++)
            {
                float x = -77.3f - zs[i];
                for (float z0 = 5f; z0 > -75f; z0 -= 0.5f)
                {
                    float z = 16f - z0;                        // design z
                    float ground = GroundAt(x, z);
                    if (float.IsNaN(ground) || ground > ridgeY) continue;
                    float ahead = GroundAt(x, z + 6f);
                    if (float.IsNaN(ahead) || ahead > ground + 0.2f) break;
                    at = new Vector3(x, ground, z);
                    return true;
                }
            }
            return false;
        }

        private void Build(Vector3 c)
        {
            Centre = c;
            transform.position = c;

            int room = LayerMask.NameToLayer("Room");
            if (room < 0) room = 0;
            wood = WoodMat();

            // Fixed seed, so the same ground always yields the same layout; every R call consumes
            // the stream, so the call order below decides every value.
            var rnd = new System.Random(4711);
            float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

            for (int i = 0; i < 14; i++)
            {
                // The first four logs are big, and their offsets are shrunk to 0.55 to keep them
                // near the centre.
                bool big = i < 4;
                float len = big ? R(4.2f, 6.2f) : R(1.6f, 3.8f);
                float rad = big ? R(0.20f, 0.30f) : R(0.08f, 0.19f);
                // About 70% of logs run along x and the rest are turned 90 degrees, each jittered
                // by up to 28 degrees.
                float yaw = (rnd.NextDouble() < 0.7 ? 0f : 90f) + R(-28f, 28f);
                var lean = Quaternion.Euler(0, yaw, 0);
                var off = new Vector3(R(-3.4f, 3.4f), 0f, R(-1.5f, 1.5f)) * (big ? 0.55f : 1f);
                var lx = lean * Vector3.right;
                var mid = c + off;
                var endA = Rest(mid - lx * len * EndFraction, c.y);
                var endB = Rest(mid + lx * len * EndFraction, c.y);
                var midY = Rest(mid, c.y);
                // Slope over 0.8 of the length, clamped to ±14 degrees: ends 1 unit apart on a
                // 5-unit log give atan2(1, 4) ≈ 14.04, clamped to 14.
                var tilt = Mathf.Clamp(Mathf.Atan2(endB - endA, len * 0.8f) * Mathf.Rad2Deg, -14, 14);
                // The log rests on the higher of the middle ground and the mean end ground, lifted
                // by 0.8 of its radius so it sinks slightly in.
                var restY = Mathf.Max(midY, (endA + endB) * 0.5f) + rad * 0.8f;
                var dir = (lx * Mathf.Cos(tilt * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(tilt * Mathf.Deg2Rad)).normalized;
                Piece($"Log{i}", new Vector3(mid.x, restY, mid.z),
                    dir, rad, len, wood, room, R(0, 360), true);
                // Pushes the new collider into the physics scene before the next Rest raycasts, so
                // later pieces can land on earlier ones.
                Physics.SyncTransforms();
                // Counts logs only; stumps and roots do not add to it.
                Logs++;
            }

            // Two stumps, one each side of centre; their axis is horizontal, so each lies on its
            // side with its centre 0.85 radius above the sampled ground.
            for (int n = 0; n < 2; n++)
            {
                float yaw = R(0, 360);
                var dir = Quaternion.Euler(0, yaw, 0) * Vector3.right;
                var foot = c + new Vector3(n == 0 ? -4.2f : 3.9f, 0, R(-1.8f, 1.8f));
                float sr = R(0.34f, 0.44f);
                float sh = R(SnagReach, 1.5f);
                float centreY = Rest(foot, c.y) + sr * 0.85f;
                var centre = new Vector3(foot.x, centreY, foot.z);
                Piece($"Stump{n}", centre, dir,
                    sr, sh, wood, room, R(0, 360), true);
                // Roots sprout from the stump's +dir end, four of them about 90 degrees apart
                // around the axis, pointing outward and slightly down; they get no collider and a
                // steeper taper.
                var roots = centre + dir * sh * 0.5f;
                for (int k = 0; k < 4; k++)
                {
                    var lat = Quaternion.AngleAxis(k * 90f + R(-25f, 25f), dir) * Vector3.Cross(dir, Vector3.up).normalized;
                    var rd = (dir * R(0.9f, 1.4f) + lat + Vector3.down * 0.35f).normalized;
                    float rlen = R(0.45f, 0.85f);
                    Piece($"Root{n}{k}", roots + rd * rlen * 0.5f, rd, R(0.06f, 0.10f), rlen, wood, room, 0f, false);
                }
                Physics.SyncTransforms();
            }

            var weed = AddWeed ? WeedMat() : null;
            if (weed != null)
                for (int w = 0; w < 9; w++)
                {
                    // Nine tufts about 40 degrees apart.
                    float yaw = w * 40f + R(-15f, 15f);
                    var p = c + Quaternion.Euler(0, yaw, 0) * new Vector3(R(2.2f, 4.6f), 0, 0);
                    p.z = c.z + (p.z - c.z) * 0.55f;
                    Weed(p, R(1.2f, 2.6f), R(0, 360), weed);
                }

            // Set only after every piece exists, so Touching and Start see a finished pile.
            Built = true;
            Info = $"at {c} (design y {16f - c.z:F0}, ground {c.y - Water.Datum:+0.0;-0.0} m), {Logs} logs, {cols.Count} colliders, wood '{wood?.name}'";
            Plugin.Log.LogInfo("Tidewater: driftwood pile " + Info);
        }

        private float Rest(Vector3 p, float near)
        {
            // The ray covers near + 6 down to near - 14, and a miss returns near itself.
            var from = new Vector3(p.x, near + 6f, p.z);
            return Physics.Raycast(from, Vector3.down, out var h, 20f, Mask,
                    QueryTriggerInteraction.Ignore)
                ? h.point.y : near;
        }

        private GameObject Piece(string name, Vector3 at, Vector3 axis, float rad, float len,
                                 Material m, int layer, float roll, bool collide)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, true);
            go.transform.position = at;
            // The mesh axis is local Y: FromToRotation maps it onto axis, and the roll then spins
            // the piece about that same axis.
            go.transform.rotation = Quaternion.AngleAxis(roll, axis)
                                  * Quaternion.FromToRotation(Vector3.up, axis);
            go.layer = layer;
            // Unity throws when a tag is not defined in the project, so the tag is applied only
            // where it exists.
            try { go.tag = "Wood"; } catch { }

            // The seed increments per piece, so no two meshes match; colliding pieces taper 30%
            // and roots 50%.
            go.AddComponent<MeshFilter>().sharedMesh = LogMesh(rad, len, collide ? 0.30f : 0.50f, _seed++);
            // Kept so OnDestroy can free the generated mesh.
            meshes.Add(go.GetComponent<MeshFilter>().sharedMesh);
            var mr = go.AddComponent<MeshRenderer>();
            if (m != null) mr.sharedMaterial = m;

            if (collide)
            {
                var col = go.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis, matching the mesh; the radius is 0.9 of the nominal
                // radius, ignoring taper and wobble.
                col.direction = 1;
                col.radius = rad * 0.9f;
                col.height = len;
                cols.Add(col);
            }
            return go;
        }

        /// <summary>
        /// Builds a tube of 10 rings along local Y from -len/2 to +len/2. Each ring has 12
        /// vertices, the last repeating the first for the UV seam. The centre line bows sideways by
        /// up to warp (1.5–4.5% of len) in a seeded direction.
        /// </summary>
        internal static Mesh LogMesh(float rad, float len, float taper, int seed)
        {
            var rnd = new System.Random(seed);
            float ang = (float)rnd.NextDouble() * 6.2832f;
            float warp = len * (0.015f + 0.030f * (float)rnd.NextDouble());
            var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // One value per ring and segment: indices r * segs + s % segs stay within 0..109.
            var noise = new float[110];
            for (int i = 0; i < noise.Length; i++) noise[i] = (float)rnd.NextDouble();

            var v = new List<Vector3>(); var uv = new List<Vector2>();
            const int rings = 10, segs = 11;
            for (int r = 0; r < rings; r++)
            {
                float u = r / (float)(rings - 1);
                float edge = Mathf.Min(u, 1f - u);
                // Only the end rings (u = 0 and 1) get 0.8 and the next ones (u = 1/9 and 8/9) get
                // 0.94, so the ends narrow.
                float flare = edge < 0.06f ? 0.8f : edge < 0.14f ? 0.94f : 1f;
                // With taper 0.3, the top ring shrinks to 0.7 of rad before noise and flare.
                float rr = rad * (1f - taper * u) * (0.9f + 0.2f * noise[r * segs]) * flare;
                var ctr = new Vector3(0f, -len * 0.5f + u * len, 0f) + dir * warp * Mathf.Sin(Mathf.PI * u);
                for (int s = 0; s <= segs; s++)
                {
                    float a = s * 6.2832f / segs;
                    float wob = 1f + 0.08f * (noise[r * segs + s % segs] - 0.5f);
                    v.Add(ctr + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr * wob);
                    // V advances half a texture repeat per unit of length, so longer logs repeat
                    // the grain more.
                    uv.Add(new Vector2(s / (float)segs, u * len * 0.5f));
                }
            }
            var tri = new List<int>();
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < segs; s++)
                {
                    int a = r * (segs + 1) + s, b = a + 1, d = a + segs + 1, e = d + 1;
                    tri.AddRange(new[] { a, d, b, b, d, e });
                }
            // Cap centres sit 0.04 radius past the ends, giving slightly domed triangle fans.
            int capL = v.Count; v.Add(new Vector3(0f, -len * 0.5f - rad * 0.04f, 0f)); uv.Add(new Vector2(0.5f, 0f));
            int capU = v.Count; v.Add(new Vector3(0f, len * 0.5f + rad * 0.04f, 0f)); uv.Add(new Vector2(0.5f, len * 0.5f));
            int last = (rings - 1) * (segs + 1);
            for (int s = 0; s < segs; s++)
            {
                tri.AddRange(new[] { capL, s, s + 1 });
                tri.AddRange(new[] { capU, last + s + 1, last + s });
            }
            var m = new Mesh { name = "TidewaterLog" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            // A side vertex: if its normal points back at the axis, the winding is flipped.
            int vi = 62;
            // Vertex 62 is ring 5, segment 2 (12 vertices per ring), and 1.7453294 equals PI * 5 /
            // 9, that ring's bow angle, so on is the ring's centre.
            var on = new Vector3(0f, v[vi].y, 0f) + dir * warp * Mathf.Sin(1.7453294f);
            if (m.normals.Length > 0 && Vector3.Dot(m.normals[vi], v[vi] - on) < 0f)
                m.SetTriangles(tri.Select((x, ix) => tri[ix - (ix % 3) + 2 - (ix % 3)]).ToList(), 0);
            // Recalculated again so normals follow the final winding.
            m.RecalculateNormals();
            return m;
        }

        private void Weed(Vector3 p, float size, float yaw, Material m)
        {
            if (!Physics.Raycast(new Vector3(p.x, Centre.y + 6f, p.z), Vector3.down, out var h, 20f,
                                 Mask, QueryTriggerInteraction.Ignore)) return;
            if (cols.Contains(h.collider)) return;       // never on a log

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Weed";
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, true);
            go.transform.position = h.point + h.normal * 0.03f;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.forward, -h.normal)
                                  * Quaternion.Euler(0, 0, yaw);
            go.transform.localScale = new Vector3(size, size * 0.6f, 1f);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        private static Material WoodMat()
        {
            var m = Sea.LiveLit(false, false, out _);
            // With no lit material, Piece leaves its renderers without a material.
            if (m == null) return null;
            m.name = "TidewaterDriftwood";
            Sea.Neutral(m);
            // The grain texture is built once and shared by later piles; OnDestroy frees only the
            // material.
            if (_grain == null) _grain = Grain(128);
            m.SetTexture("_BaseColorMap", _grain);
            m.SetTextureScale("_BaseColorMap", Vector2.one);
            var colour = new Color(0.4f, 0.375f, 0.335f);
            m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
            Sea.SetF(m, "_Smoothness", 0.16f);
            Sea.SetF(m, "_SmoothnessRemapMin", 0.10f);
            Sea.SetF(m, "_SmoothnessRemapMax", 0.2f);
            return m;
        }

        private static Material WeedMat()
        {
            if (_weedTex == null) _weedTex = Sea.NoiseTex(128, 4, 4, 31, Color.white, 0.6f);
            return Sea.CutoutMat("TidewaterPileWeed", new Color(0.11f, 0.10f, 0.05f), 0.35f, _weedTex, 0.5f);
        }

        /// <summary>Dead timber: broad ringed grain with a coarse pore and knot-noise underneath, soft, no specks.</summary>
        internal static Texture2D Grain(int n)
        {
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = y / (float)n;
                float pore = Mathf.PerlinNoise(v * 3f + 5f, Mathf.Sin(u * 6.2832f) * 0.6f + 3f) * 0.9f;
                float ring = 0.5f + 0.5f * Mathf.Sin(6.2832f * (13f * u + 2f * pore));
                // Knots darken only where |sin| exceeds 0.94, by up to 0.3 off the base tone of
                // about 0.82.
                float knot = Mathf.SmoothStep(0, 1, (Mathf.Abs(Mathf.Sin(6.2832f * (3f * u + pore * 0.7f))) - 0.94f) / 0.06f);
                float fine = Mathf.PerlinNoise(u * 7f + 11f, v * 2f + 1f);
                float vessel = Mathf.PerlinNoise(u * 40f + 3f, v * 6f + 7f);
                float v0 = 0.82f + 0.05f * ring + 0.07f * (vessel - 0.5f) + 0.12f * (fine - 0.5f) - 0.3f * knot;
                px[y * n + x] = new Color(v0, v0 * 0.98f, v0 * 0.95f, 1f);
            }
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "TidewaterGrain", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            t.SetPixels(px);
            // Builds mipmaps and drops the CPU copy, so pixels cannot be read back afterwards.
            t.Apply(true, true);
            return t;
        }
    }
}
