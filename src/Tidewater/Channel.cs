/*
 * Samples the ground under a fixed rectangle with downward raycasts into a 2 m grid, finds the
 * deep cells joined to the culvert fire exit, and answers bed, depth, channel and path lookups on
 * that grid. The component made by Create waits for a round, then Build runs once. Its results
 * live in statics, so every lookup reads what the last build left. With no grid, the lookups fall
 * back to NaN, 0, false or null, and RandomPoint falls back to Den. The lookups reach cells
 * through CellAt, the inverse of World.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Tidewater
{
    /// <summary>A grid of the ground under the bay and the deep channel that runs from the
    /// culvert fire exit out to the sea, built once a few seconds after the round is up.</summary>
    internal partial class Channel : MonoBehaviour
    {
        /// <summary>
        /// Only this instance's OnDestroy clears the shared grid.
        /// </summary>
        public static Channel Current;
        /// <summary>
        /// Cleared by Create so the new instance's Update builds; while true, every instance's
        /// Update returns at once.
        /// </summary>
        public static bool Built;
        public static Vector3 Centre;
        public static int Cells;
        /// <summary>
        /// Lowest channel bed, measured from Datum rather than as a world height; NaN for an empty
        /// channel.
        /// </summary>
        public static float Deepest;
        /// <summary>
        /// Channel width over grid columns in metres: columns 40 to 49 give 10 × 2 = 20.
        /// </summary>
        public static float Span;
        public static float FromCulvert;
        /// <summary>
        /// World point of the channel cell with the highest bed, which is its shallowest; zero for
        /// an empty channel.
        /// </summary>
        public static Vector3 Den;
        public static string Info = "";

        /// <summary>
        /// Beds are stored relative to Datum, so deep means ground at or below world height -9.6.
        /// </summary>
        public const float ChannelBed = -2.6f;
        public const float SwimDepth = 1.8f;
        private const float Step = 2f;
        private const int MouthRows = 4;
        private const float X0 = -135f;
        private const float X1 = 115f;
        private const float Y0 = -66f;
        private const float Y1 = 10f;

        // Grid space to world: both axes mirrored about these, and beds kept relative to the datum.
        private const float OffsetX = -77.3f;
        private const float OffsetZ = 16f;
        private const float Datum = -7f;
        private const float WindowHeight = -0.55f;

        private static int _nx;
        private static int _ny;
        /// <summary>
        /// Bed height per cell relative to Datum, indexed j * _nx + i; NaN where the ray missed or
        /// hit only narrow colliders.
        /// </summary>
        private static float[] _bed;
        private static bool[] _chan;
        /// <summary>
        /// Starts empty so RandomPoint falls back to Den before any build.
        /// </summary>
        private static List<int> _cells = new List<int>();
        private float _wait;

        public static void Create(Transform host)
        {
            var go = new GameObject("TidewaterChannel");
            go.transform.SetParent(host, false);
            // A channel that is replaced is destroyed later, and its OnDestroy leaves the statics alone.
            Built = false;
            Current = go.AddComponent<Channel>();
        }

        private void OnDestroy()
        {
            if (Current != this)
                return;
            Current = null;
            Built = false;
            _bed = null;
            _chan = null;
            _cells = new List<int>();
            Cells = 0;
            Info = "";
        }

        private void Update()
        {
            if (Built)
                return;
            // The null test short-circuits, so _wait only grows once a round exists and the 3 s
            // count from then.
            if (StartOfRound.Instance == null || (_wait += Time.deltaTime) < 3f)
                return;
            Build();
        }

        private static int Mask
        {
            get { return StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1; }
        }

        private static void Build()
        {
            float started = Time.realtimeSinceStartup;
            _nx = Mathf.CeilToInt((X1 - X0) / Step);
            _ny = Mathf.CeilToInt((Y1 - Y0) / Step);
            _bed = new float[_nx * _ny];
            _chan = new bool[_nx * _ny];
            int mask = Mask;

            for (int j = 0; j < _ny; j++)
            {
                for (int i = 0; i < _nx; i++)
                {
                    float lx = X0 + (i + 0.5f) * Step;
                    float ly = Y0 + (j + 0.5f) * Step;
                    float bed = float.NaN;
                    // Rays fall from height 40 for 120 m, down to -80. Both x and z are mirrored
                    // about the offsets, so column 0's centre at lx -134 lands at world x 56.7.
                    if (Physics.Raycast(new Vector3(OffsetX - lx, 40f, OffsetZ - ly), Vector3.down, out RaycastHit hit, 120f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // When the collider is under 40 m on both x and z, the hit leaves the cell
                        // NaN, just like a miss.
                        Vector3 size = hit.collider.bounds.size;
                        if (Mathf.Max(size.x, size.z) >= 40f) // only broad ground counts
                            bed = hit.point.y - Datum;
                    }
                    _bed[j * _nx + i] = bed;
                }
            }

            // The open sea: the first run of rows that are mostly deep; seaTop is its last row.
            int seaTop = -1;
            for (int j = 0; j < _ny; j++)
            {
                int deep = 0;
                int ground = 0;
                for (int i = 0; i < _nx; i++)
                {
                    int k = j * _nx + i;
                    if (!float.IsNaN(_bed[k]))
                    {
                        ground++;
                        if (Deep(k))
                            deep++;
                    }
                }
                // Mostly means over half the cells with ground: 6 of 10 counts, 5 does not. Rows
                // before the run are skipped and the first failing row after it ends the scan.
                // With no run, seaTop stays -1, which opens every row to the channel.
                if (ground > 0 && deep > ground / 2)
                    seaTop = j;
                else if (seaTop >= 0)
                    break;
            }

            // The channel: every deep cell joined to the one nearest the culvert, beyond the sea.
            var cells = new List<int>();
            int start = -1;
            // The first entrance found that leads in with entranceId 2; without one, start stays
            // -1 and the channel is empty.
            Vector3? culvert = Culvert();
            if (culvert.HasValue)
            {
                float best = float.MaxValue;
                for (int k = 0; k < _bed.Length; k++)
                {
                    // Nearest by full 3D distance, so the bed's height counts as well as the map
                    // position.
                    if (k / _nx > seaTop && Deep(k))
                    {
                        float d = (World(k) - culvert.Value).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            start = k;
                        }
                    }
                }
            }

            if (start >= 0)
            {
                var seen = new bool[_nx * _ny];
                var queue = new Queue<int>();

                // A four-way fill that never enters rows at or below seaTop; seen keeps each cell
                // from being queued twice.
                void Visit(int ni, int nj)
                {
                    if (ni < 0 || nj <= seaTop || ni >= _nx || nj >= _ny)
                        return;
                    int k = nj * _nx + ni;
                    if (seen[k] || !Deep(k))
                        return;
                    seen[k] = true;
                    queue.Enqueue(k);
                }

                seen[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int k = queue.Dequeue();
                    cells.Add(k);
                    int ci = k % _nx;
                    int cj = k / _nx;
                    Visit(ci + 1, cj);
                    Visit(ci - 1, cj);
                    Visit(ci, cj + 1);
                    Visit(ci, cj - 1);
                }

                // The mouth: the deep cells of the sea's last rows in front of the channel's end.
                if (seaTop >= 0 && cells.Count > 0)
                {
                    // This is the row nearest the sea; its channel columns, widened by 2 cells on
                    // each side, pick the sea columns that join.
                    int lowRow = cells.Min(c => c / _nx);
                    List<int> columns = cells.Where(c => c / _nx == lowRow).Select(c => c % _nx).ToList();
                    int left = columns.Min() - 2;
                    int right = columns.Max() + 2;
                    // Takes up to MouthRows rows from seaTop downward, stopping at row 0. All of
                    // them lie at or below seaTop, so no cell from the fill is added twice.
                    for (int j = seaTop; j > seaTop - MouthRows && j >= 0; j--)
                    {
                        for (int i = Mathf.Max(0, left); i <= Mathf.Min(_nx - 1, right); i++)
                        {
                            int k = j * _nx + i;
                            if (Deep(k))
                                cells.Add(k);
                        }
                    }
                }
            }

            Vector3 sum = Vector3.zero;
            float deepest = float.MaxValue;
            foreach (int k in cells)
            {
                _chan[k] = true;
                sum += World(k);
                deepest = Mathf.Min(deepest, _bed[k]);
            }
            Cells = cells.Count;
            Deepest = Cells > 0 ? deepest : float.NaN;
            _cells = cells;
            Den = Cells > 0 ? World(cells.OrderByDescending(c => _bed[c]).First()) : Vector3.zero;
            Span = Cells > 0 ? (cells.Max(c => c % _nx) - cells.Min(c => c % _nx) + 1) * Step : 0f;
            // Horizontal distance only, to the nearest channel cell centre.
            FromCulvert = Cells > 0 && culvert.HasValue
                ? cells.Min(c => Vector2.Distance(new Vector2(World(c).x, World(c).z), new Vector2(culvert.Value.x, culvert.Value.z)))
                : float.NaN;
            Centre = Cells > 0 ? sum / Cells : Vector3.zero;
            Built = true;
            // For an empty channel, the culvert is searched for again to tell which step came up
            // short.
            Info = Cells > 0
                ? string.Format("{0} cells ({1:F0} m²) at or below {2:F1} m, deepest {3:F1} m, {4:F0} m across, {5:F0} m from the culvert, centre {6}",
                    Cells, Cells * Step * Step, ChannelBed, deepest, Span, FromCulvert, Centre)
                : Culvert().HasValue
                    ? string.Format("no ground at or below {0:F1} m by the culvert", ChannelBed)
                    : "culvert fire exit not found";
            Plugin.Log.LogInfo(string.Format("Tidewater: deep channel {0}; {1:F0} ms", Info, (Time.realtimeSinceStartup - started) * 1000f));
        }

        /// <summary>
        /// Writes a header of _nx, _ny, Step, X0, Y0 and the culvert's column and row (-1 -1 when
        /// unknown). Then comes one line per row of beds, to two places or nan, with * after
        /// channel cells. Nothing is written before a build.
        /// </summary>
        internal static void Dump(string path)
        {
            if (_bed == null)
                return;
            Vector3? culvert = Culvert();
            int at = culvert.HasValue ? CellAt(culvert.Value) : -1;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("{0} {1} {2} {3} {4} {5} {6}",
                _nx, _ny, Step, X0, Y0, at >= 0 ? at % _nx : -1, at >= 0 ? at / _nx : -1));
            for (int j = 0; j < _ny; j++)
            {
                for (int i = 0; i < _nx; i++)
                {
                    int k = j * _nx + i;
                    sb.Append(float.IsNaN(_bed[k]) ? "nan" : _bed[k].ToString("F2", CultureInfo.InvariantCulture));
                    if (_chan[k])
                        sb.Append('*');
                    sb.Append(i + 1 < _nx ? ' ' : '\n');
                }
            }
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Tidewater: channel dump " + path + "; culvert " + (culvert.HasValue ? culvert.Value.ToString() : "not found"));
        }

        internal static Vector3? Culvert()
        {
            foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>())
            {
                if (entrance.isEntranceToBuilding && entrance.entranceId == 2)
                    return entrance.transform.position;
            }
            return null;
        }

        private static bool Deep(int k)
        {
            // NaN never counts as deep, so cells without broad ground wall off the fill.
            return !float.IsNaN(_bed[k]) && _bed[k] <= ChannelBed;
        }

        private static Vector3 World(int k)
        {
            int i = k % _nx;
            int j = k / _nx;
            float lx = X0 + (i + 0.5f) * Step;
            float ly = Y0 + (j + 0.5f) * Step;
            // Cell centre at its bed's world height; y is NaN where no ground was found.
            return new Vector3(OffsetX - lx, _bed[k] + Datum, OffsetZ - ly);
        }

        private static int CellAt(Vector3 world)
        {
            if (_bed == null)
                return -1;
            // Undoes World: world x 56.7 gives lx -134, and (-134 + 135) / 2 = 0.5 floors to
            // column 0. Points off the rectangle, or any point before a build, give -1.
            float lx = OffsetX - world.x;
            float ly = OffsetZ - world.z;
            int i = Mathf.FloorToInt((lx - X0) / Step);
            int j = Mathf.FloorToInt((ly - Y0) / Step);
            if (i < 0 || j < 0 || i >= _nx || j >= _ny)
                return -1;
            return j * _nx + i;
        }

        public static bool InWindow()
        {
            return Tide.Today.Valid && Tide.HeightNow() >= WindowHeight;
        }

        public static Vector3 RandomPoint(System.Random rnd)
        {
            if (_cells.Count == 0)
                return Den;
            // Uniform over channel cells, mouth included, jittered up to ±1 m on x and z; y stays
            // at the bed.
            return World(_cells[rnd.Next(_cells.Count)])
                + new Vector3((float)rnd.NextDouble() - 0.5f, 0f, (float)rnd.NextDouble() - 0.5f) * Step;
        }

        public static float BedAt(Vector3 world)
        {
            // World height of the ground, or NaN off the grid or where no broad ground was found.
            int k = CellAt(world);
            if (k >= 0 && !float.IsNaN(_bed[k]))
                return _bed[k] + Datum;
            return float.NaN;
        }

        public static bool InChannel(Vector3 world)
        {
            int k = CellAt(world);
            return k >= 0 && _chan[k];
        }

        public static float DepthAt(Vector3 world)
        {
            int k = CellAt(world);
            if (k < 0 || float.IsNaN(_bed[k]))
                return 0f;
            // For example, a surface at -5 over a bed stored as -4 (world -11) gives 6 m. No
            // surface gives 0, and so does a bed above the water.
            float surface = Water.OutsideSurface;
            if (!float.IsNaN(surface))
                return Mathf.Max(0f, surface - (_bed[k] + Datum));
            return 0f;
        }

        public static bool RandomWet(System.Random rnd, Vector3 from, float maxDist, float minDepth, out Vector3 point)
        {
            point = from;
            float surface = Water.OutsideSurface;
            if (_bed == null || float.IsNaN(surface))
                return false;
            int at = CellAt(from);
            if (at < 0)
                return false;
            // Samples a square of ±reach cells: maxDist 10 gives reach 5, an 11 × 11 square. The
            // distance test then trims its corners and anything nearer than 4 m.
            int reach = Mathf.CeilToInt(maxDist / Step);
            int ci = at % _nx;
            int cj = at / _nx;
            // At most 24 draws; on failure, point stays at from.
            for (int tries = 0; tries < 24; tries++)
            {
                int i = ci + rnd.Next(-reach, reach + 1);
                int j = cj + rnd.Next(-reach, reach + 1);
                if (i < 0 || j < 0 || i >= _nx || j >= _ny)
                    continue;
                int k = j * _nx + i;
                if (float.IsNaN(_bed[k]) || surface - (_bed[k] + Datum) < minDepth)
                    continue;
                Vector3 p = World(k);
                float dist = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(from.x, from.z));
                if (dist <= maxDist && dist >= 4f)
                {
                    point = p;
                    return true;
                }
            }
            return false;
        }

        public static List<Vector3> WetPath(Vector3 from, Vector3 to, float surf, float minDepth)
        {
            if (_bed == null || float.IsNaN(surf))
                return null;
            int start = CellAt(from);
            int goal = CellAt(to);
            if (start < 0 || goal < 0)
                return null;
            // Start and goal always count as wet, so a path may begin or end on dry or groundless
            // cells; every other cell needs ground with at least minDepth below surf.
            Func<int, bool> wet = k => k == start || k == goal
                || (!float.IsNaN(_bed[k]) && surf - (_bed[k] + Datum) >= minDepth);
            List<int> path = Dredger.DredgerRules.Simplify(_nx, wet, Dredger.DredgerRules.GridPath(_nx, _ny, wet, start, goal, 20000));
            if (path == null)
                return null;
            var points = new List<Vector3>(path.Count);
            foreach (int k in path)
                points.Add(float.IsNaN(_bed[k]) ? new Vector3(World(k).x, from.y, World(k).z) : World(k));
            return points;
        }
    }
}
