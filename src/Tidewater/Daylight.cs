/*
 * Finds the kit's lamp lights and glowing materials once a "TidewaterKit" object exists, retrying
 * once a second until then. After that, each frame it turns the game clock, the weather and the
 * outside water level into blend weights. When Sea.On is set, those weights drive Sea's sun
 * multiplier, colour temperature offset and fog thickness multiplier; otherwise Sea gets fixed
 * defaults. Lamp intensities are rescaled each frame from their recorded base values, while
 * emissive colours are rewritten only when the lamp weight moves. OnDestroy puts back the recorded
 * colours and the Sea defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Tidewater
{
    // Scales the kit's lamp lights and glowing materials, and the sun and fog multipliers,
    // by the hour of the day and the water outside.
    internal class Daylight : MonoBehaviour
    {
        public static Daylight Current;

        public static string Info = "";
        /// <summary>
        /// NaN means the hour comes from the game clock; any other value replaces it.
        /// </summary>
        public static float TestHour = float.NaN;

        class Lamp
        {
            public Light l;
            public HDAdditionalLightData hd;
            /// <summary>
            /// The intensity captured by Find, so each frame scales from the original instead of
            /// compounding.
            /// </summary>
            public float lumen;
            public string kind;  // the name between "KitLamp_" and its last suffix
            /// <summary>
            /// A random offset of 0 to 10 seconds, so flashing and pulsing lamps stay out of step.
            /// </summary>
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
            found = true;
            foreach (var l in kit.GetComponentsInChildren<Light>(true))
                if (l.name.StartsWith("KitLamp_"))
                {
                    var hd = l.GetComponent<HDAdditionalLightData>();
                    // Skips the 8-character prefix and cuts at the last underscore, so
                    // "KitLamp_lamp_white_03" gives "lamp_white".
                    string kind = l.name.Substring(8, l.name.LastIndexOf('_') - 8);
                    lamps.Add(new Lamp { l = l, hd = hd, lumen = hd != null ? hd.intensity : l.intensity, kind = kind, phase = UnityEngine.Random.value * 10f });
                }
            // Renderers can share a material, and this set makes sure each one's original glow is
            // recorded only once.
            var done = new HashSet<Material>();
            foreach (var r in kit.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name.StartsWith("Kit_lamp_") || m.name.StartsWith("Kit_glass_lit")) && done.Add(m) && m.HasProperty("_EmissiveColor"))
                        glows.Add((m, m.GetColor("_EmissiveColor")));
            Plugin.Log.LogInfo($"Tidewater: daylight: {lamps.Count} lamp lights ({string.Join(", ", lamps.GroupBy(x => x.kind).Select(g => g.Key + " " + g.Count()))}), {glows.Count} glowing materials");
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0 at or below 0, 1 at or above 1, and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        void Update()
        {
            if (!found)
            {
                // Find is retried at most once per unscaled second.
                if (Time.unscaledTime < nextFind) return;
                nextFind = Time.unscaledTime + 1f;
                Find();
                if (!found) return;
            }
            TimeOfDay t = TimeOfDay.Instance;
            // A fractional hour, falling back to 12 when no clock exists.
            float v = !float.IsNaN(TestHour) ? TestHour : t != null ? Tide.MinuteOf(t.normalizedTimeOfDay, t.numberOfHours) / 60f : 12f;
            SelectableLevel lvl = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            bool fog = lvl != null && lvl.currentWeather == LevelWeatherType.Foggy;
            bool dressed = Sea.On;

            // At 9:15, v is 9.25, the input is 0.5, and mist comes out at 0.5.
            float mist = 1f - Smooth((v - 8.5f) / 1.5f);        // fades out by 10:00
            float late = Smooth((v - 14.75f) / 1f) * (1f - Smooth((v - 17.5f) / 1f)); // 14:45-18:30
            float dusk = Smooth((v - 17.75f) / 1.25f);          // 17:45-19:00
            // how much water is outside the building (NaN where there is none)
            float outside = Water.OutsideSurface;
            // Rises from 0 with the water at -6 to 1 at -4.8.
            float high = float.IsNaN(outside) ? 0f : Smooth((outside - -6f) / 1.2f);
            if (dressed)
            {
                Sea.SunMul = Mathf.Lerp(1f, 0.7f, mist) * Mathf.Lerp(1f, 1.25f, late);
                Sea.SunTempAdd = 2500f + 700f * mist - 1400f * late;
                Sea.ThinMul = Mathf.Lerp(1f, 0.7f, mist) * Mathf.Lerp(1f, 1.1f, late) * Mathf.Lerp(1f, Mathf.Lerp(0.5f, 0.4f, high), dusk);
            }
            else { Sea.SunMul = 1f; Sea.SunTempAdd = 2500f; Sea.ThinMul = 1f; }

            // Takes the largest of dusk, the morning fade (full before 6:36, gone after 7:36) and
            // 0.6 during fog.
            float lamps = Mathf.Max(dusk, 1f - Smooth((v - 6.6f) / 1f), fog ? 0.6f : 0f);
            if (!dressed) lamps = 1f;
            float t0 = Time.time;
            foreach (var x in this.lamps)
            {
                if (x.l == null) continue;
                // A light is switched off entirely once its band falls to 0.01 or below.
                float band = x.kind == "lamp_door" ? Mathf.Max(lamps, 0.5f) : lamps; // door lamps never drop below half
                if (x.kind == "lamp_white") band *= Flash(t0 + x.phase, 6f, 0.9f);
                else if (x.kind == "lamp_red" && x.l.transform.position.y > 20f) band *= 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin((t0 + x.phase) * 2.1f));
                float lumen = x.lumen * band;
                if (x.hd != null) x.hd.intensity = lumen; else x.l.intensity = lumen;
                x.l.enabled = band > 0.01f;
            }
            // The SetColor writes happen only on a change of more than 0.01. Door materials keep
            // at least half their glow, and the others range from 0.03 to full.
            if (Mathf.Abs(lamps - lastLamps) > 0.01f)
            {
                lastLamps = lamps;
                foreach (var (m, glow) in glows)
                    if (m != null) m.SetColor("_EmissiveColor", glow * (m.name.StartsWith("Kit_lamp_door") ? Mathf.Max(lamps, 0.5f) : Mathf.Lerp(0.03f, 1f, lamps)));
            }
            Info = $"hour {v:F2} mist {mist:F2} late {late:F2} dusk {dusk:F2} high {high:F2} lamps {lamps:F2} sun x{Sea.SunMul:F2} +{Sea.SunTempAdd:F0} K fog x{Sea.ThinMul:F2}";
        }

        /// <summary>
        /// Ramps up over the first 0.25 seconds of each period and fades from `on` to `on`+0.35.
        /// With a period of 6 and `on` of 0.9, the lamp is lit for about a second out of every six.
        /// </summary>
        static float Flash(float t, float period, float on)
        {
            float c = Mathf.Repeat(t, period);
            return Smooth(c / 0.25f) * (1f - Smooth((c - on) / 0.35f));
        }

        void OnDestroy()
        {
            // SetColor changed the shared materials themselves, so the recorded colours are
            // written back.
            foreach (var (m, glow) in glows)
                if (m != null) m.SetColor("_EmissiveColor", glow);
            Sea.SunMul = 1f; Sea.SunTempAdd = 2500f; Sea.ThinMul = 1f;
            if (Current == this) Current = null;
        }
    }

}
