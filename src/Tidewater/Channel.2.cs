using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Tidewater
{
    // The deep channel outside the building: a grid of ground heights scanned by raycasts,
    // and the deep cells joined to the fire exit, widened at their mouth into the sea rows.
    internal class Channel : MonoBehaviour
    {
        public static Channel Current;
        public static bool Built;

        public const float ChannelBed = -2.6f; // bed this low or lower, above the -7 m floor, is the channel
        public const float SwimDepth = 1.8f;   // water this deep over the bed is dangerous

        public static Vector3 Centre;     // where the channel cells lie, averaged
        public static int Cells;
        public static float Deepest;      // the lowest bed among them
        public static float Span;         // across the channel, in metres
        public static float FromCulvert;  // the nearest of them to the fire exit
        public static Vector3 Den;        // the highest-bed cell of the channel

        // the scan grid, in the grid's own coordinates
        const float Step = 2f;
        const int MouthRows = 4; // sea rows joined to the channel's open end
        const float X0 = -135f, X1 = 115f, Y0 = -66f, Y1 = 10f;

        static int _nx, _ny;
        static float[] _bed;   // metres above the -7 m floor, per cell; NaN none
        static bool[] _chan;   // cells joined to the culvert through deep cells
        static List<int> _cells = new List<int>();

        float _wait;

        public static string Info = "";

        public static void Create(Transform host)
        {
            var go = new GameObject("TidewaterChannel");
            go.transform.SetParent(host, false);
            Current = go.AddComponent<Channel>();
        }

        void OnDestroy()
        {
            // Only the registered instance clears the shared static state. A second, stray
            // component being destroyed leaves the live one intact.
            if (Current != this) return;
            Current = null;
            Built = false;
            _bed = null;
            _chan = null;
            _cells = new List<int>();
            Cells = 0;
            Info = "";
        }

        void Update()
        {
            if (Built) return;
            // Build waits at least 3 s after a round instance exists, giving the level's colliders
            // time to load. It runs only once per component until OnDestroy clears Built.
            if (StartOfRound.Instance == null || (_wait += Time.deltaTime) < 3f) return;
            Build();
        }

        /// <summary>
        /// With no round loaded, every layer is hit.
        /// </summary>
        static int Mask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : unchecked((int)~0u);

        static void Build()
        {
            var t0 = Time.realtimeSinceStartup;
            _nx = Mathf.CeilToInt((X1 - X0) / Step);
            _ny = Mathf.CeilToInt((Y1 - Y0) / Step);
            _bed = new float[_nx * _ny];
            _chan = new bool[_nx * _ny];
            int mask = Mask;

            // the ground under each cell: only large colliders count as ground
            for (int y = 0; y < _ny; y++)
                for (int x = 0; x < _nx; x++)
                {
                    float bx = X0 + (x + .5f) * Step, by = Y0 + (y + .5f) * Step;
                    // Grid coordinates run opposite to world x and z: world x = -77.3 - bx, world
                    // z = 16 - by. Cell (0,0) has centre bx = -134, by = -65, so world (56.7, 81).
                    // World and CellAt use the same mapping and must change with it.
                    float wx = -77.3f - bx, wz = 16f - by;
                    float bed = float.NaN;
                    if (Physics.Raycast(new Vector3(wx, 40f, wz), Vector3.down, out RaycastHit hit, 120f, mask, QueryTriggerInteraction.Ignore))
                    {
                        Vector3 size = hit.collider.bounds.size;
                        // Small colliders such as crates and props are skipped, so the cell stays
                        // NaN instead of taking their tops as ground. A hit 1 m above the floor at
                        // y = -6 is stored as bed 1.
                        if (Mathf.Max(size.x, size.z) >= 40f) bed = hit.point.y - -7f;
                    }
                    _bed[y * _nx + x] = bed;
                }

            // the sea: the last of the leading rows where most of the known cells are deep
            int seaTop = -1;
            for (int y = 0; y < _ny; y++)
            {
                int deep = 0, known = 0;
                for (int x = 0; x < _nx; x++)
                {
                    int k = y * _nx + x;
                    if (float.IsNaN(_bed[k])) continue;
                    known++;
                    if (Deep(k)) deep++;
                }
                // The sea is the run of leading rows, from y = 0, where more than half of the
                // known cells are deep. The first row that fails after the run ends the search. If
                // row 0 fails, seaTop stays -1 and no rows count as sea.
                if (known > 0 && deep > known / 2) seaTop = y;
                else if (seaTop >= 0) break;
            }

            List<int> hole = new List<int>();
            int seed = -1;
            Vector3? cul = Culvert();
            if (cul.HasValue)
            {
                float best = float.MaxValue;
                for (int k = 0; k < _bed.Length; k++)
                {
                    // The seed is the deep cell nearest the fire exit in three dimensions, outside
                    // the sea rows. If no such cell exists, seed stays -1 and the channel is
                    // empty.
                    if (k / _nx <= seaTop) continue; // the channel lies beyond the sea rows
                    if (!Deep(k)) continue;
                    float d = (World(k) - cul.Value).sqrMagnitude;
                    if (d < best) { best = d; seed = k; }
                }
            }

            if (seed >= 0)
            {
                // the channel is joined to its culvert through deep cells
                var seen = new bool[_nx * _ny];
                var queue = new Queue<int>();
                void Visit(int x, int y)
                {
                    // The flood fill never enters the sea rows, so the fill reaches the sea only
                    // through the mouth step below.
                    if (x < 0 || y <= seaTop || x >= _nx || y >= _ny) return;
                    int k = y * _nx + x;
                    if (seen[k] || !Deep(k)) return;
                    seen[k] = true;
                    queue.Enqueue(k);
                }
                seen[seed] = true;
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int k = queue.Dequeue();
                    hole.Add(k);
                    int x = k % _nx, y = k / _nx;
                    Visit(x + 1, y);
                    Visit(x - 1, y);
                    Visit(x, y + 1);
                    Visit(x, y - 1);
                }

                // .. and joined to the sea through its own open end
                if (seaTop >= 0 && hole.Count > 0)
                {
                    // The channel's open end is its lowest grid row. Its x range, widened by two
                    // cells each side, is carried down into the top MouthRows sea rows. For
                    // example, row cells 10..14 give sea columns 8..16 in rows seaTop..seaTop-3.
                    int by = hole.Min(c => c / _nx);
                    List<int> row = hole.Where(c => c / _nx == by).Select(c => c % _nx).ToList();
                    int x0 = row.Min() - 2, x1 = row.Max() + 2;
                    for (int y = seaTop; y > seaTop - MouthRows && y >= 0; y--)
                        for (int x = Mathf.Max(0, x0); x <= Mathf.Min(_nx - 1, x1); x++)
                        {
                            int k = y * _nx + x;
                            // Mouth cells are added to the list without marking them seen, so a
                            // mouth cell can appear in the list only once because this loop visits
                            // each cell once. Centre, Span and Den include these sea cells.
                            if (Deep(k)) hole.Add(k);
                        }
                }
            }

            Vector3 sum = Vector3.zero;
            float deepest = float.MaxValue;
            foreach (int k in hole)
            {
                _chan[k] = true;
                sum += World(k);
                deepest = Mathf.Min(deepest, _bed[k]);
            }

            Cells = hole.Count;
            Deepest = Cells > 0 ? deepest : float.NaN;
            _cells = hole;
            // This is the highest bed among the channel cells, so it is the shallowest spot, not
            // the deepest one.
            Den = Cells > 0 ? World(hole.OrderByDescending(k => _bed[k]).First()) : Vector3.zero;
            // Span is the full x extent of the channel cells in grid columns, times Step. Mouth
            // cells widen it by up to two cells each side.
            Span = Cells > 0 ? (hole.Max(c => c % _nx) - hole.Min(c => c % _nx) + 1) * Step : 0f;
            FromCulvert = Cells > 0 && cul.HasValue ? hole.Min(c => Vector2.Distance(new Vector2(World(c).x, World(c).z), new Vector2(cul.Value.x, cul.Value.z))) : float.NaN;
            Centre = Cells > 0 ? sum / Cells : Vector3.zero;
            Built = true;
            Info = Cells > 0
                ? $"{Cells} cells ({Cells * Step * Step:F0} m²) at or below {ChannelBed:F1} m, deepest {Deepest:F1} m, {Span:F0} m across, {FromCulvert:F0} m from the culvert, centre {Centre}"
                : cul.HasValue ? $"no ground at or below {ChannelBed:F1} m by the culvert" : "culvert fire exit not found";
            Plugin.Log.LogInfo($"Tidewater: deep channel {Info}; {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms");
        }

        // the whole grid as text, with the culvert's cell in the header and channel cells starred
        internal static void Dump(string path)
        {
            if (_bed == null) return;
            Vector3? cul = Culvert();
            int k0 = cul.HasValue ? CellAt(cul.Value) : -1;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{_nx} {_ny} {Step} {X0} {Y0} {(k0 >= 0 ? k0 % _nx : -1)} {(k0 >= 0 ? k0 / _nx : -1)}");
            for (int y = 0; y < _ny; y++)
                for (int x = 0; x < _nx; x++)
                {
                    int k = y * _nx + x;
                    // Invariant culture keeps the decimal point a '.' whatever the machine locale,
                    // so the dump parses the same everywhere.
                    sb.Append(float.IsNaN(_bed[k]) ? "nan" : _bed[k].ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                    if (_chan[k]) sb.Append('*');
                    // Cells are separated by spaces, and each grid row ends in a newline. The rows
                    // run in increasing y.
                    sb.Append(x + 1 < _nx ? ' ' : '\n');
                }
            System.IO.File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Tidewater: channel dump " + path + "; culvert " + (cul.HasValue ? cul.Value.ToString() : "not found"));
        }

        // the fire door's own teleport, by the two properties that single it out
        internal static Vector3? Culvert()
        {
            foreach (EntranceTeleport e in FindObjectsOfType<EntranceTeleport>())
                if (e.isEntranceToBuilding && e.entranceId == 2) return e.transform.position;
            return null;
        }

        static bool Deep(int k) => !float.IsNaN(_bed[k]) && _bed[k] <= ChannelBed;

        // cell to world, on the ground the cell's bed was read from
        static Vector3 World(int k)
        {
            int gx = k % _nx, gy = k / _nx;
            float bx = X0 + (gx + .5f) * Step, by = Y0 + (gy + .5f) * Step;
            return new Vector3(-77.3f - bx, _bed[k] + -7f, 16f - by);
        }
        // the cell holding a world point, or -1 off the grid
        static int CellAt(Vector3 world)
        {
            if (_bed == null) return -1;
            float bx = -77.3f - world.x, by = 16f - world.z;
            // Floor, not truncation, so points just below X0 or Y0 give a negative index and fall
            // off the grid.
            int gx = Mathf.FloorToInt((bx - X0) / Step), gy = Mathf.FloorToInt((by - Y0) / Step);
            return gx < 0 || gy < 0 || gx >= _nx || gy >= _ny ? -1 : gy * _nx + gx;
        }

        // the tide window: while the tide stands at or above -0.55 m
        public static bool InWindow() => Tide.Today.Valid && Tide.HeightNow() >= -0.55f;
        public static void Window(TideDay t, out float from, out float to)
        {
            // Both ends are searched between minute 360 and 1440, which is 06:00 to midnight, at
            // the same -0.55 m level as InWindow.
            from = Tide.Crossing(t, -0.55f, true, 360f, 1440f);
            to = Tide.Crossing(t, -0.55f, false, 360f, 1440f);
        }

        public static Vector3 RandomPoint(System.Random rnd)
        {
            // With no channel cells, this returns Den, which is Vector3.zero in that case.
            if (_cells.Count == 0) return Den;
            int k = _cells[rnd.Next(_cells.Count)];
            // The jitter is up to half a cell either way in x and z, so the point stays inside its
            // 2 m cell. y stays on the bed.
            return World(k) + new Vector3((float)rnd.NextDouble() - .5f, 0f, (float)rnd.NextDouble() - .5f) * Step;
        }
        public static float BedAt(Vector3 world)
        {
            int k = CellAt(world);
            return k >= 0 && !float.IsNaN(_bed[k]) ? _bed[k] + -7f : float.NaN;
        }
        public static bool InChannel(Vector3 world) { int k = CellAt(world); return k >= 0 && _chan[k]; }

        // water over the bed at a place; 0 where there is no bed or no outside water
        public static float DepthAt(Vector3 world)
        {
            int k = CellAt(world);
            if (k < 0 || float.IsNaN(_bed[k])) return 0f;
            float s = Water.OutsideSurface;
            // Depth is never negative. A bed above the surface reads as 0, not as a dry height.
            return float.IsNaN(s) ? 0f : Mathf.Max(0f, s - (_bed[k] + -7f));
        }
        // the day's danger: in the window, in the channel, under water of real depth
        public static bool Danger(Vector3 world) => Built && Plugin.ChannelThreat.Value && InWindow() && InChannel(world) && DepthAt(world) >= SwimDepth;
    }

    // Scales the kit's lamp lights and glowing materials, and the sun and fog multipliers,
    // by the hour of the day and the water outside.
    internal class Daylight : MonoBehaviour
    {
        public static Daylight Current;

        public static string Info = "";
        public static float TestHour = float.NaN;

        class Lamp
        {
            public Light l;
            public HDAdditionalLightData hd;
            public float lumen;
            public string kind;  // the name between "KitLamp_" and its last suffix
            public float phase;
        }
        readonly List<Lamp> lamps = new List<Lamp>();
        readonly List<(Material m, Color glow)> glows = new List<(Material, Color)>();
        bool found;
        float nextFind;
        float lastLamps = -1f;

        public static void Create(Transform host) { Current = host.gameObject.AddComponent<Daylight>(); }

        void Find()
        {
            var kit = GameObject.Find("TidewaterKit");
            if (kit == null) return;
            // The search stops after the first time the kit is found. Lamps added to the kit later
            // are never picked up.
            found = true;
            foreach (var l in kit.GetComponentsInChildren<Light>(true))
                if (l.name.StartsWith("KitLamp_"))
                {
                    var hd = l.GetComponent<HDAdditionalLightData>();
                    // The kind runs from after the 8 characters of "KitLamp_" to the last '_'. For
                    // "KitLamp_lamp_red_03", that is "lamp_red". A name with no further '_' after
                    // the prefix makes the length negative and throws.
                    string kind = l.name.Substring(8, l.name.LastIndexOf('_') - 8);
                    lamps.Add(new Lamp { l = l, hd = hd, lumen = hd != null ? hd.intensity : l.intensity, kind = kind, phase = UnityEngine.Random.value * 10f });
                }
            var done = new HashSet<Material>();
            foreach (var r in kit.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name.StartsWith("Kit_lamp_") || m.name.StartsWith("Kit_glass_lit")) && done.Add(m) && m.HasProperty("_EmissiveColor"))
                        glows.Add((m, m.GetColor("_EmissiveColor")));
            Plugin.Log.LogInfo($"Tidewater: daylight: {lamps.Count} lamp lights ({string.Join(", ", lamps.GroupBy(x => x.kind).Select(g => g.Key + " " + g.Count()))}), {glows.Count} glowing materials");
        }

        /// <summary>
        /// This is smoothstep on a clamped input. At 0.5 it gives 0.5; at 0.25 it gives 0.15625.
        /// </summary>
        static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        void Update()
        {
            if (!found)
            {
                // While the kit is missing, the search is retried once per second of unscaled
                // time.
                if (Time.unscaledTime < nextFind) return;
                nextFind = Time.unscaledTime + 1f;
                Find();
                if (!found) return;
            }
            TimeOfDay t = TimeOfDay.Instance;
            float v = !float.IsNaN(TestHour) ? TestHour : t != null ? Tide.MinuteOf(t.normalizedTimeOfDay, t.numberOfHours) / 60f : 12f;
            SelectableLevel lvl = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            bool fog = lvl != null && lvl.currentWeather == LevelWeatherType.Foggy;
            bool dressed = Sea.On;

            float mist = 1f - Smooth((v - 8.5f) / 1.5f);        // fades out by 10:00
            float late = Smooth((v - 14.75f) / 1f) * (1f - Smooth((v - 17.5f) / 1f)); // 14:45-18:30
            float dusk = Smooth((v - 17.75f) / 1.25f);          // 17:45-19:00
            // how much water is outside the building (NaN where there is none)
            float inside = Water.OutsideSurface;
            // The high value rises from 0 at a surface of -6 m to 1 at -4.8 m. It only chooses
            // between 0.5 and 0.4 for the fog multiplier at dusk.
            float high = float.IsNaN(inside) ? 0f : Smooth((inside - -6f) / 1.2f);
            if (dressed)
            {
                Sea.SunMul = Mathf.Lerp(1f, 0.7f, mist) * Mathf.Lerp(1f, 1.25f, late);
                Sea.SunTempAdd = 2500f + 700f * mist - 1400f * late;
                Sea.ThinMul = Mathf.Lerp(1f, 0.7f, mist) * Mathf.Lerp(1f, 1.1f, late) * Mathf.Lerp(1f, Mathf.Lerp(0.5f, 0.4f, high), dusk);
            }
            else { Sea.SunMul = 1f; Sea.SunTempAdd = 2500f; Sea.ThinMul = 1f; }

            // Lamps run full before about 06:36, fade out by about 07:36, and come back up from
            // 17:45. In fog they never go below 0.6. When the sea is not dressed, they stay at
            // full.
            float lamps = Mathf.Max(dusk, 1f - Smooth((v - 6.6f) / 1f), fog ? 0.6f : 0f);
            if (!dressed) lamps = 1f;
            float t0 = Time.time;
            foreach (var x in this.lamps)
            {
                if (x.l == null) continue;
                float band = x.kind == "lamp_door" ? Mathf.Max(lamps, 0.5f) : lamps; // door lamps never drop below half
                // White lamps flash once per 6 s period. Each rises over 0.25 s, holds until 0.9
                // s, and fades over 0.35 s. The random phase staggers the lamps.
                if (x.kind == "lamp_white") band *= Flash(t0 + x.phase, 6f, 0.9f);
                else if (x.kind == "lamp_red" && x.l.transform.position.y > 20f) band *= 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin((t0 + x.phase) * 2.1f));
                float lumen = x.lumen * band;
                if (x.hd != null) x.hd.intensity = lumen; else x.l.intensity = lumen;
                x.l.enabled = band > 0.01f;
            }
            // Material colours are only rewritten when the lamp level moves by more than 0.01.
            // This avoids a shared material write every frame.
            if (Mathf.Abs(lamps - lastLamps) > 0.01f)
            {
                lastLamps = lamps;
                foreach (var (m, glow) in glows)
                    if (m != null) m.SetColor("_EmissiveColor", glow * (m.name.StartsWith("Kit_lamp_door") ? Mathf.Max(lamps, 0.5f) : Mathf.Lerp(0.03f, 1f, lamps)));
            }
            Info = $"hour {v:F2} mist {mist:F2} late {late:F2} dusk {dusk:F2} high {high:F2} lamps {lamps:F2} sun x{Sea.SunMul:F2} +{Sea.SunTempAdd:F0} K fog x{Sea.ThinMul:F2}";
        }

        static float Flash(float t, float period, float on)
        {
            float c = Mathf.Repeat(t, period);
            return Smooth(c / 0.25f) * (1f - Smooth((c - on) / 0.35f));
        }

        void OnDestroy()
        {
            // The materials are shared assets, so their captured colours are written back.
            // Otherwise the dimmed emission would outlive this component.
            foreach (var (m, glow) in glows)
                if (m != null) m.SetColor("_EmissiveColor", glow);
            Sea.SunMul = 1f; Sea.SunTempAdd = 2500f; Sea.ThinMul = 1f;
            if (Current == this) Current = null;
        }
    }

}
