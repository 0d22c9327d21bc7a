using System;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Tidewater
{
    /// <summary>
    /// The day's tide: one high water a day at a seeded time, with a range that follows a 14-day
    /// spring-to-neap cycle and a rare king tide.
    /// </summary>
    static class Tide
    {
        public const float Mean = -0.55f;
        public const float Half = 2.65f;
        public const float PeriodMin = 780f;    // 13.00 h
        public const float KingHigh = 3f;       // a king tide's high water
        public const float DockLevel = 0f;
        /// <summary>The tide at which the lower floors take water.</summary>
        public const float LowerFloorsFlood = 0.5f;

        /// <summary>Today's tide.</summary>
        public static TideDay Today;

        // --- Shared ---

        /// <summary>
        /// The chosen high tide of a day: a quantized time between 10:00 and 18:00 and a range on a 14-day spring-to-neap cycle, with a rare king tide.
        /// </summary>
        public static TideDay Pick(int salt, int day, float rangeMult, float kingChance)
        {
            // The seed depends only on salt and day, so the same pair always gives the same tide
            // on every machine. The multiplications may wrap in unchecked int arithmetic, which
            // still gives a fixed seed.
            var rng = new System.Random(salt * 7919 + day * 104729 + 17);
            // The order of the two NextDouble calls is part of the seed's meaning: reordering them
            // changes every day's time and king roll.
            float minute = 600f + (float)rng.NextDouble() * 480f; // 10:00 to 18:00, on a round minute
            minute = Mathf.Round(minute / 5f) * 5f;
            // Cosine over 14 days: 1.15 at day 0 (spring, high water 2.48 m) down to 0.7 at day 7
            // (neap, high water 1.305 m).
            float range = 0.925f + 0.225f * Mathf.Cos(2f * Mathf.PI * day / 14f);
            bool king = rng.NextDouble() < kingChance;
            // Chosen so that the high water is exactly KingHigh: (3 + 0.55) / 2.65 ≈ 1.34, giving
            // -0.55 + 2.65 * 1.34 = 3 m before rangeMult.
            if (king) range = (KingHigh - Mean) / Half;
            // rangeMult scales the king range too, so with a multiplier other than 1 a king tide
            // no longer peaks at exactly 3 m.
            return new TideDay { Day = day, HighMinute = minute, Range = range * rangeMult, King = king, Valid = true };
        }

        public static float HighWater(TideDay t) => Mean + Half * t.Range;
        public static float LowWater(TideDay t) => Mean - Half * t.Range;

        /// <summary>
        /// The height at a minute of the day: a cosine through the day's high water, held at low water more than half a period away from it.
        /// </summary>
        public static float HeightAtMinute(TideDay t, float minute)
        {
            float d = minute - t.HighMinute;
            // More than half a period (390 minutes) from high water the cosine has reached -1, so
            // holding low water here keeps the curve continuous and gives exactly one high water a
            // day.
            if (Mathf.Abs(d) >= PeriodMin / 2f) return LowWater(t);
            // Example: with range 1.15 at high water, h = -0.55 + 2.65 * 1.15 = 2.4775 m, and
            // three hours later, d = 180, h = -0.55 + 3.0475 * cos(0.87 pi) ≈ -3.22 m.
            return Mean + Half * t.Range * Mathf.Cos(2f * Mathf.PI * d / PeriodMin);
        }

        /// <summary>The minute of the day for a normalised time of day.</summary>
        public static float MinuteOf(float normalized, int numberOfHours) =>
            360f + normalized * 60f * numberOfHours; // the day starts at 06:00

        /// <summary>
        /// Right now, on the ship's clock: the height at the current time of day, or low water when there is no clock.
        /// </summary>
        public static float HeightNow()
        {
            var clock = TimeOfDay.Instance;
            if (!Today.Valid || clock == null) return LowWater(Today.Valid ? Today : default);
            return HeightAtMinute(Today, MinuteOf(clock.normalizedTimeOfDay, clock.numberOfHours));
        }

        /// <summary>
        /// First minute in [from, to] at which the height crosses the level rising or falling, or -1.
        /// </summary>
        public static float Crossing(TideDay t, float level, bool rising, float from = 360f, float to = 1440f)
        {
            float prev = HeightAtMinute(t, from);
            // One-minute steps. The returned minute is the first at or past the level, never from
            // itself, so a tide already past the level at from gives no crossing.
            for (float m = from + 1; m <= to; m++)
            {
                float h = HeightAtMinute(t, m);
                // The strict test on prev and the inclusive test on h count a height that touches
                // the level exactly once, not twice.
                if (rising ? prev < level && h >= level : prev > level && h <= level) return m;
                prev = h;
            }
            return -1f;
        }

        public static string Clock(float minute)
        {
            // Wraps at midnight: 1440 prints as 12:00 AM.
            int m = Mathf.RoundToInt(minute) % 1440;
            int h = m / 60, mm = m % 60;
            string ap = h >= 12 ? "PM" : "AM";
            int h12 = h % 12 == 0 ? 12 : h % 12;
            return $"{h12}:{mm:00} {ap}";
        }

        static string Signed(float v) => (v >= 0f ? "+" : "-") + Math.Abs(v).ToString("0.0") + " m";

        /// <summary>
        /// Today's tide table as text: the turns, a gauge every two hours, and when the lower floors flood.
        /// </summary>
        public static string Table(TideDay t)
        {
            if (!t.Valid) return "TIDEWATER TIDE TABLE\n\nNo tide data yet. Try again in orbit.\n\n";
            float high = HighWater(t);
            float low = LowWater(t);

            var sb = new StringBuilder();
            sb.Append("TIDEWATER TIDE TABLE - TODAY\n");
            if (t.King) sb.Append("KING TIDE: the dock steps go under.\n");

            float highStart = t.HighMinute - PeriodMin / 2f;
            float lowEnd = t.HighMinute + PeriodMin / 2f;
            sb.Append("High water " + Clock(t.HighMinute) + " (" + Signed(high) + ")   Low " + Signed(low));
            // The low-water span before high water is only listed when it begins after the 06:00
            // start of the day; likewise the span after it only when it ends before midnight.
            sb.Append(highStart > 360f ? " until " + Clock(highStart) : "");
            sb.Append(lowEnd < 1440f ? ", again from " + Clock(lowEnd) : "");
            sb.Append("\n\n");

            const string bars = " ▁▂▃▄▅▆▇█";
            // The gauge runs from -4.1275 m to 3.0275 m, a little past the lowest neap-to-spring
            // low and the 3 m king high water.
            const float gaugeLow = -4.1275f, gaugeSpan = 7.155f; // the gauge's bottom and its full height
            int bar;
            for (int h = 8; h <= 22; h += 2)
            {
                float v = HeightAtMinute(t, h * 60f);
                // Clamped to 1..8, so index 0 of bars is never used and every row shows at least
                // one block. Example: 0 m gives round(4.1275 / 7.155 * 8) = 5 blocks of the fifth
                // glyph.
                bar = Mathf.Clamp(Mathf.RoundToInt((v - gaugeLow) / gaugeSpan * 8f), 1, 8);
                string gauge = new string(bars[bar], bar).PadRight(9);
                string flag = "";
                // Checked from the highest band down, so a height near high water is flagged HIGH
                // even though it also clears the lower thresholds.
                if (v >= high - 0.15f) flag = "HIGH  dock and culvert under, lower floors flooded";
                else if (v >= LowerFloorsFlood) flag = "lower floors flooding";
                else if (v >= Tide.DockLevel) flag = "dock awash";
                else if (v <= low + 0.15f) flag = "low   mudflats open, fire exits dry";
                sb.Append($"{Clock(h * 60f),8}  {gauge} {Signed(v),7}  {flag}\n");
            }

            float start = Crossing(t, LowerFloorsFlood, true);
            float end = Crossing(t, LowerFloorsFlood, false);
            sb.Append('\n');
            // Crossing returns -1 for none and otherwise a minute after 06:00, so any positive
            // value is a real crossing. With no falling crossing before midnight the flood runs to
            // the end of the day.
            if (start > 0f) sb.Append($"Lower floors flood above {Signed(LowerFloorsFlood)}: " + Clock(start) + " to " + (end > 0f ? Clock(end) : "midnight") + ".\n");
            else sb.Append("The lower floors stay dry today.\n");
            sb.Append("Main entrance and the water tower exit never flood.\n\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// The tide clock on the ship: a copy of the deadline monitor's text and its backing panel, moved onto the blank screen of the same monitor wall.</summary>
    static class TideClock
    {
        public static TMP_Text Text;
        /// <summary>The glowing panel behind the clock text.</summary>
        public static GameObject Back;
        /// <summary>Where the clock's screen is and which way it faces.</summary>
        public static Vector3 Face, FaceNormal;
        public static string Shown = "";
        static bool _gaveUp;

        private const int WallVerts = 1383;
        // How far the panel and the text stand out of the wall.
        private const float PanelOut = 0.08f;
        private const float TextOut = 0.085f;

        // The two flat screens of the monitor wall, in the wall mesh's own space
        private static readonly Vector3[] FlatScreens = { new Vector3(-0.251f, 0.457f, -0.386f), new Vector3(-0.25f, -0.505f, -0.386f) };
        private static readonly Vector3 FlatNormal = new Vector3(-1f, 0f, -0.05f);
        // The blank screen of the same wall
        private static readonly Vector3 BlankScreen = new Vector3(-0.926f, 2.463f, -0.386f);
        private static readonly Vector3 BlankNormal = new Vector3(-0.89f, -0.45f, -0.05f);

        /// <summary>
        /// Every frame: builds the clock once, then shows the tide on it while on Tidewater and hides it elsewhere.
        /// </summary>
        public static void Tick()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.deadlineMonitorText == null || sor.profitQuotaMonitorText == null)
            {
                // Clearing _gaveUp here lets a new ship, whose monitor wall may differ, get a
                // fresh attempt.
                Text = null; Back = null; _gaveUp = false; // dies with the ship, and a fresh ship gets a fresh look
                return;
            }
            bool show = Tide.Today.Valid && DryNodes.OnTidewater();
            if (Text == null)
            {
                // A failed build is never repeated on the same ship.
                if (!show || _gaveUp) return; // nothing to show, or the monitor wall is not the one expected
                Build(sor);
                if (Text == null) return;
            }
            Text.gameObject.SetActive(show);
            if (Back != null) Back.SetActive(show); // both together: one decides, so they cannot drift apart
            if (!show) { Shown = ""; return; }
            string v = Compose(sor);
            if (v != Shown)
            {
                Text.text = v;
                Shown = v;
            }
        }

        static void Build(StartOfRound sor)
        {
            try
            {
                var deadline = sor.deadlineMonitorText;
                var wall = deadline.GetComponentInParent<MeshFilter>();
                // The screen positions below are fixed points of this one mesh, so any other wall
                // mesh would put the clock in the wrong place.
                if (wall == null || wall.sharedMesh == null || wall.sharedMesh.vertexCount != WallVerts)
                {
                    Plugin.Log.LogInfo("Tidewater: tide clock off: the monitor wall is not the vanilla mesh (" +
                        (wall == null || wall.sharedMesh == null ? "none" : wall.sharedMesh.vertexCount + " verts") + ")");
                    Text = null; _gaveUp = true;
                    return;
                }
                var wt = wall.transform;
                var shipCenter = sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds.center : sor.elevatorTransform.position;
                Vector3 restock = wt.TransformPoint(FlatScreens[0]), cargo = wt.TransformPoint(FlatScreens[1]);
                // The deadline text sits on whichever flat screen is nearer to it; that screen is
                // the source the copy is moved from.
                if (Vector3.Distance(cargo, deadline.transform.position) < Vector3.Distance(restock, deadline.transform.position))
                    restock = cargo;
                Vector3 blankScreen = wt.TransformPoint(BlankScreen);
                var outward = wt.TransformDirection(FlatNormal).normalized;
                var blankOut = wt.TransformDirection(BlankNormal).normalized;
                // The mesh normals may point either way; both are turned to face the ship's centre
                // so the clock faces the crew.
                if (Vector3.Dot(outward, shipCenter - restock) < 0f) outward = -outward;
                if (Vector3.Dot(blankOut, shipCenter - blankScreen) < 0f) blankOut = -blankOut;
                // Rotates anything on the flat screen onto the blank screen; the same rotation is
                // applied to both position offsets and orientations.
                var delta = Quaternion.FromToRotation(outward, blankOut);

                var go = UnityEngine.Object.Instantiate(deadline.gameObject, deadline.transform.parent);
                go.name = "TidewaterTideClock";
                var pos = deadline.transform.position - restock;
                float depth = Vector3.Dot(pos, outward);
                // The offset's depth along the normal is replaced by a fixed TextOut, so the text
                // stands exactly 0.085 out whatever the original depth was.
                pos += outward * (TextOut - depth);
                go.transform.position = blankScreen + delta * pos;
                go.transform.rotation = delta * deadline.transform.rotation;
                Text = go.GetComponent<TMP_Text>();
                Text.fontSize = deadline.fontSize * 0.75f; // smaller, to fit the screen
                Text.enableWordWrapping = false;
                Text.text = "";
                // The nearest BG panel to the deadline text backs the clock.
                Transform glow = null; float glowDist = float.MaxValue;
                foreach (Transform kid in deadline.transform.parent)
                    if (kid.name.StartsWith("BG") && kid.GetComponent<Graphic>() != null
                        && Vector3.Distance(kid.position, deadline.transform.position) < glowDist)
                    { glowDist = Vector3.Distance(kid.position, deadline.transform.position); glow = kid; }
                if (glow != null)
                {
                    var back = UnityEngine.Object.Instantiate(glow.gameObject, glow.parent);
                    back.name = "TidewaterTideClockBack";
                    var bpos = glow.position - restock;
                    float bdepth = Vector3.Dot(bpos, outward);
                    // The panel stands 0.08 out, 5 mm behind the text, so the text is never hidden
                    // inside it.
                    bpos += outward * (PanelOut - bdepth);
                    back.transform.position = blankScreen + delta * bpos;
                    back.transform.rotation = delta * glow.rotation;
                    // Taking the text's index moves the text one place later, and later siblings
                    // are drawn over earlier ones in a UI canvas.
                    back.transform.SetSiblingIndex(go.transform.GetSiblingIndex()); // behind the text, which was added last
                    Back = back;
                }
                Face = blankScreen;
                FaceNormal = blankOut;
                Plugin.Log.LogInfo($"Tidewater: tide clock on the blank ship monitor at {go.transform.position} (face {blankScreen}, normal {blankOut}), backing {(Back != null ? Back.name : "none")}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tidewater: tide clock: " + e);
                Text = null;
                _gaveUp = true; // not retried
            }
        }

        static string Short(float minute) => Tide.Clock(minute).Replace(" ", "");
        static string Signed(float v) => (v >= 0f ? "+" : "-") + Math.Abs(v).ToString("0.0") + " m";

        /// <summary>
        /// Three lines for the blank screen: the tide's direction, its height, and its next turn.
        /// </summary>
        internal static string Compose(StartOfRound sor)
        {
            var t = Tide.Today;
            float high = Tide.HighWater(t);
            string kingLine = t.King ? " KING" : "";

            if (!sor.shipHasLanded || TimeOfDay.Instance == null)
                return "TIDE TODAY\n" + Signed(high) + kingLine + "\nHIGH " + Short(t.HighMinute);

            var clock = TimeOfDay.Instance;
            float now = Tide.MinuteOf(clock.normalizedTimeOfDay, clock.numberOfHours);
            float height = Tide.HeightAtMinute(t, now);
            // The change over the next 10 minutes sets the direction; under 1 cm counts as slack,
            // as near the top of the cosine or on the held low water.
            float rate = Tide.HeightAtMinute(t, now + 10f) - height; // per 10 in-game minutes
            string direction = Mathf.Abs(rate) < 0.01f ? "SLACK" : (rate > 0f ? "RISING" : "FALLING");
            string next;
            if (now < t.HighMinute) next = "HIGH " + Short(t.HighMinute);
            else if (now < t.HighMinute + Tide.PeriodMin / 2f) next = "LOW " + Short(t.HighMinute + Tide.PeriodMin / 2f);
            else next = "LOW TILL DARK";
            return "TIDE " + direction + "\n" + Signed(height) + kingLine + "\n" + next;
        }
    }

    /// <summary>
    /// Tide warnings: a foghorn and a status text, once before the tide rises past the dock and once when a high tide turns.
    /// </summary>
    static class Warnings
    {
        public const float Lead = 30f;          // in-game minutes of notice before the rise
        public static int Horns;

        public static string LastText = "";
        public static float RiseMinute = -1f;
        public static float EbbMinute = -1f;
        public static string ClipName = "";     // which horn is playing
        static readonly string[] PreferredHorns = { "Cruiser_Horn", "ShipAlarmHornConstantDistant", "ShipAlarmHornConstant" };

        static float _prev = -1f;
        static float _keyHigh = float.NaN, _keyRange = float.NaN;
        static AudioSource _src; static AudioClip _clip; static bool _lookedForClip;

        public static void Clear()
        {
            _prev = -1f; _keyHigh = float.NaN; _keyRange = float.NaN;
            RiseMinute = EbbMinute = -1f;
            if (_src != null) UnityEngine.Object.Destroy(_src.gameObject);
            _src = null;
        }

        /// <summary>
        /// Lead minutes before the tide rises past the dock, or -1 when it never does.
        /// </summary>
        public static float RiseWarnMinute(TideDay t)
        {
            float cross = Tide.Crossing(t, Tide.DockLevel, true);
            // A crossing before 06:30 gives a warning minute before 06:00, which the clock never
            // passes, so that rise goes unwarned.
            return cross < 0f ? -1f : cross - Lead;
        }

        /// <summary>
        /// The two warnings' check, called every frame: passing a warning minute since the last tick warns, a clock running backwards resets.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.TideWarnings.Value || !Tide.Today.Valid) return;
            var clock = TimeOfDay.Instance; var sor = StartOfRound.Instance;
            // Resetting while not landed keeps the first landed tick from firing for minutes that
            // passed in orbit.
            if (clock == null || sor == null || !sor.shipHasLanded) { _prev = -1f; return; }
            var t = Tide.Today;
            // Recomputed whenever the day's high time or range changes, which covers a new day
            // without a separate reset.
            if (t.HighMinute != _keyHigh || t.Range != _keyRange)
            {
                _keyHigh = t.HighMinute; _keyRange = t.Range;
                RiseMinute = RiseWarnMinute(t);
                // A high water below the dock level gives no turn warning.
                EbbMinute = Tide.HighWater(t) >= Tide.DockLevel ? t.HighMinute : -1f;
                Plugin.Log.LogInfo("Tidewater: warnings at " + (RiseMinute >= 0f ? Tide.Clock(RiseMinute) : "-") + " (rising), " +
                    (EbbMinute >= 0f ? Tide.Clock(EbbMinute) : "-") + " (turning)");
            }
            float now = Tide.MinuteOf(clock.normalizedTimeOfDay, clock.numberOfHours);
            // The warnings fire only when a tick moves from before a warning minute to at or after
            // it, so each fires once per pass; after a reset the first tick only records the time.
            if (_prev < 0f || now < _prev) { _prev = now; return; } // first tick after arming, and a clock running backwards
            if (RiseMinute >= 0f && _prev < RiseMinute && now >= RiseMinute) Warn("Tide rising", 1f);
            if (EbbMinute >= 0f && _prev < EbbMinute && now >= EbbMinute) Warn("Tide falling", 0.45f);
            _prev = now;
        }

        static void Warn(string text, float volume)
        {
            Horns++;
            Plugin.Log.LogInfo("Tidewater: foghorn, '" + text + "'");
            // Every player hears the horn; the text below goes only to those alive, outside the
            // ship room and low enough.
            Horn(volume);
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (p == null || p.isPlayerDead || p.isInHangarShipRoom) return;
            // Only players below the day's high water less seven metres get the text.
            float highWaterY = Tide.HighWater(Tide.Today) + Water.Datum + Net.SeaOffset + (p.isInsideFactory ? Water.InsideOffset : 0f);
            if (p.transform.position.y >= highWaterY) return;
            LastText = text;
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayStatusEffect(text);
        }

        /// <summary>
        /// Plays the foghorn above the headland: the bundled clip if there is one, otherwise a loaded horn clip, preferring the named ones and skipping clown and air horns. Quieter for a player inside the facility.
        /// </summary>
        static void Horn(float volume)
        {
            if (!_lookedForClip)
            {
                // Set first, so a search that finds nothing is not repeated every warning.
                _lookedForClip = true;
                _clip = Sound.Foghorn;
                if (_clip == null)
                {
                    var all = Resources.FindObjectsOfTypeAll<AudioClip>()
                        .Where(c => c != null && c.name.ToLowerInvariant().Contains("horn")).ToList();
                    Plugin.Log.LogInfo("Tidewater: horn clips loaded: " + (all.Count == 0 ? "none" : string.Join(", ", all.Select(c => string.Format("{0} ({1:F1} s)", c.name, c.length)))));
                    var deep = all.Where(c => { var n = c.name.ToLowerInvariant(); return !n.Contains("clown") && !n.Contains("airhorn"); }).ToList();
                    // A named clip in PreferredHorns order wins; otherwise the longest remaining
                    // horn clip.
                    _clip = PreferredHorns.Select(n => deep.FirstOrDefault(c => c.name == n)).FirstOrDefault(c => c != null) ??
                        deep.OrderByDescending(c => c.length).FirstOrDefault();
                }
                ClipName = _clip != null ? _clip.name : "";
            }
            if (_clip == null || Water.Current == null) return;
            if (_src == null)
            {
                var go = new GameObject("TidewaterFoghorn");
                // Parented to the water, so it is destroyed with it and Clear and the next Horn
                // call build a new source.
                go.transform.SetParent(Water.Current.transform, false); // away with the ship's water
                _src = go.AddComponent<AudioSource>();
                _src.spatialBlend = 0.6f;
                _src.rolloffMode = AudioRolloffMode.Linear;
                _src.minDistance = 30f;
                _src.maxDistance = 500f;
                _src.dopplerLevel = 0f;
                // Clips from the game are pitched down to 0.55 to sound deeper.
                _src.pitch = _clip == Sound.Foghorn ? 1f : 0.55f; // the bundled fog horn is already a horn
            }
            _src.transform.position = Water.Headland + Vector3.up * 12f;
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Example: the rise warning heard inside the facility plays at 1 * 0.3 = 0.3, the turn
            // warning at 0.45 * 0.3 = 0.135.
            float gain = p != null && p.isInsideFactory ? 0.3f : 1f;
            _src.PlayOneShot(_clip, volume * gain);
        }
    }
}
