using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tidewater
{
    /// <summary>
    /// Christmas decorations on Tidewater: prefab groups loaded from the tidewater_xmas
    /// bundle next to the plugin, put up in the moon scene while Christmas is on, with
    /// twinkling warm bulbs and a snowfall that follows the camera.
    /// </summary>
    internal static class Xmas
    {
        internal const string BundleFile = "tidewater_xmas";

        // The prefab groups in the bundle, each loaded as XmasT_<group>.
        private static readonly string[] Groups = { "Entrance", "Track", "Dock", "Landmarks", "Snow" };

        private static AssetBundle _bundle;
        /// <summary>
        /// Stops retries in the same scene after a failure. It is reset when the decorations come
        /// down.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// -1 means no scene has been decorated yet.
        /// </summary>
        private static int _sceneHandle = -1;
        private static GameObject _root;

        internal static bool Up { get { return _root != null; } }

        internal static void Tick()
        {
            Scene ts = TidewaterScene();
            if (!XmasRules.Up(Plugin.Xmas != null && Plugin.Xmas.On, ts.IsValid()))
            {
                // Leaving the moon or turning Christmas off also unloads the bundle. The failure
                // flag is reset, so the next visit tries again.
                if (_root != null || _bundle != null) TakeDown(ts.IsValid() ? "Christmas off" : "left Tidewater");
                _failed = false; _sceneHandle = -1;
                return;
            }
            // a moon reload makes a fresh scene, a new handle, and fresh decorations
            if (ts.handle == _sceneHandle && (_root != null || _failed)) return;
            Clear();
            _sceneHandle = ts.handle;
            // A missing bundle returns without a root, which counts as failed, so it is not
            // retried every tick.
            try { PutUp(ts); _failed = _root == null; }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tidewater Christmas decorations failed: " + e);
                Clear();
                _failed = true;
            }
        }

        private static Scene TidewaterScene()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (s.isLoaded && Plugin.IsTidewaterScene(s)) return s;
            }
            // The default Scene is not valid, which Tick reads as "not on Tidewater".
            return default(Scene);
        }

        internal static void TakeDown(string why)
        {
            if (_root != null) Plugin.Log.LogInfo("Tidewater Christmas decorations down (" + why + ").");
            Clear();
            // unload the bundle together with everything loaded from it
            if (_bundle != null) { _bundle.Unload(true); _bundle = null; }
        }

        private static void Clear()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // Destroy only takes effect at the end of the frame. Nulling now makes Up false at
            // once.
            _root = null;
        }

        private static bool Load()
        {
            // Loaded once and kept until TakeDown.
            if (_bundle != null) return true;
            string path = Path.Combine(Plugin.Folder, BundleFile);
            if (!File.Exists(path)) { Plugin.Log.LogWarning("No tidewater_xmas next to Tidewater.dll; no Christmas on Tidewater."); return false; }
            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null) { Plugin.Log.LogError("tidewater_xmas didn't load."); return false; }
            return true;
        }

        private static void PutUp(Scene scene)
        {
            if (!Load()) return;
            GameObject root = new GameObject("XmasTidewater");
            // Lives in the moon scene, so unloading the moon removes it too.
            SceneManager.MoveGameObjectToScene(root, scene); // it lives on the moon
            int placed = 0;
            foreach (string group in Groups)
            {
                GameObject prefab = _bundle.LoadAsset<GameObject>("XmasT_" + group);
                // A missing group is skipped, and the count covers only the groups placed.
                if (prefab == null) { Plugin.Log.LogWarning("tidewater_xmas has no XmasT_" + group + "."); continue; }
                UnityEngine.Object.Instantiate(prefab, root.transform, worldPositionStays: false).name = "Xmas_" + group;
                placed++;
            }
            GameObject snow = _bundle.LoadAsset<GameObject>("XmasT_Snowfall");
            // Instantiated even with snowfall off. XmasSnow turns emission on and off.
            if (snow != null) { GameObject v = UnityEngine.Object.Instantiate(snow, root.transform, worldPositionStays: false); v.name = "Xmas_Snowfall"; v.AddComponent<XmasSnow>(); }
            var driver = root.AddComponent<XmasDriver>();
            int bulbs = 0;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r.gameObject.name.StartsWith("Bulb.") && driver.AddBulb(r)) bulbs++;
            _root = root;
            Plugin.Log.LogInfo("Tidewater Christmas decorations up: " + placed + " groups, " + bulbs + " warm bulbs, snowfall " + (Plugin.Snowfall.Value ? "on" : "off") + ".");
        }
    }

    /// <summary>Twinkles the warm bulbs, each on its own random period and phase, updated 15 times a second.</summary>
    internal sealed class XmasDriver : MonoBehaviour
    {
        /// <summary>
        /// W is angular speed in radians per second. P is the starting phase.
        /// </summary>
        private struct Bulb { public Renderer R; public int Sub; public Color C; public float W, P; }
        private readonly List<Bulb> _bulbs = new List<Bulb>();
        private readonly System.Random _r = new System.Random();
        private const float Nits = 260f;
        private MaterialPropertyBlock _mpb;
        private float _next;

        internal bool AddBulb(Renderer r)
        {
            // Only that sub-material glows, so the rest of the mesh keeps its own look.
            int sub = Array.FindIndex(r.sharedMaterials, m => m != null && m.name.StartsWith("Xmas_Bulb"));
            if (sub < 0) return false;
            float[] hue = XmasRules.Warm[XmasRules.BulbColour(r.gameObject.name)];
            // A period of 2.5 to 6 s, matching PeriodMin and PeriodMax. Period 4 gives W = 2π/4 ≈
            // 1.57 rad/s.
            float period = XmasRules.PeriodMin + (float)_r.NextDouble() * (XmasRules.PeriodMax - XmasRules.PeriodMin); // a few seconds apiece, never in step
            // The palette is given in gamma space, and the emissive colour is set in linear.
            _bulbs.Add(new Bulb { R = r, Sub = sub, C = new Color(hue[0], hue[1], hue[2]).linear, W = 2f * Mathf.PI / period, P = (float)_r.NextDouble() * 6.2832f });
            return true;
        }

        private void Update()
        {
            float now = Time.time;
            // Updates at most 15 times a second, not every frame.
            if (now < _next) return;
            _next = now + 1f / 15f;
            _mpb = _mpb ?? new MaterialPropertyBlock();
            foreach (var b in _bulbs)
            {
                // A bulb whose renderer has been destroyed is skipped.
                if (b.R == null) continue;
                // The block is shared by all bulbs, so it is cleared before each one.
                _mpb.Clear();
                // Emission runs from 260 × 0.35 = 91 to 260 at full brightness.
                _mpb.SetColor("_EmissiveColor", b.C * (Nits * XmasRules.Twinkle(now, b.W, b.P)));
                // A property block per sub-material changes this bulb only, never the shared
                // material.
                b.R.SetPropertyBlock(_mpb, b.Sub);
            }
        }
    }

    /// <summary>
    /// Keeps the snowfall around the camera, emitting only while snowfall is on and the
    /// local player is neither in the ship room nor inside the facility.
    /// </summary>
    internal sealed class XmasSnow : MonoBehaviour
    {
        private ParticleSystem _ps;

        private void Awake() { _ps = GetComponent<ParticleSystem>(); }

        // Last, so the camera has moved before the emitter chases it: no lag behind the camera
        private void LateUpdate()
        {
            StartOfRound sor = StartOfRound.Instance;
            Camera cam = sor != null ? sor.activeCamera : Camera.main;
            if (cam == null || _ps == null) return;
            base.transform.position = cam.transform.position;
            GameNetcodeStuff.PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool want = Plugin.Snowfall.Value;
            bool snows = XmasRules.Snows(
                true, want,
                me != null && me.isInHangarShipRoom, // the ship is sheltered
                me != null && me.isInsideFactory);   // no snow indoors
            var em = _ps.emission;
            if (em.enabled != snows) em.enabled = snows;
            // Entering the ship or the facility only stops emission, so falling flakes settle.
            // Turning the setting off removes them at once.
            if (!want && _ps.particleCount > 0) _ps.Clear(); // snowfall off takes down the flakes still drifting
        }
    }

    /// <summary>The pure rules, separated out so the logic under the decorations can be exercised directly.</summary>
    internal static class XmasRules
    {
        /// <summary>Warm bulb colours: orange, amber, soft gold, deep orange.</summary>
        internal static readonly float[][] Warm =
        {
            new float[] { 1.0f, 0.72f, 0.30f },
            new float[] { 1.0f, 0.62f, 0.28f },
            new float[] { 1.0f, 0.80f, 0.52f },
            new float[] { 1.0f, 0.55f, 0.18f },
        };

        // Twinkle brightness runs from TwinkleMin to 1; each bulb's period lies between PeriodMin and PeriodMax seconds.
        internal const float TwinkleMin = 0.35f;
        internal const float PeriodMin = 2.5f;
        internal const float PeriodMax = 6f;

        /// <summary>The palette entry a bulb lights with: Bulb.&lt;n&gt; takes entry n, clamped to the palette; any other name takes the first.</summary>
        internal static int BulbColour(string name)
        {
            int n;
            // "Bulb.2" gives 2, "Bulb.9" is clamped to 3, and "Bulb.x" or "Bulb.-1" give 0.
            return (name != null && name.StartsWith("Bulb.") && int.TryParse(name.Substring(5), out n)) ? Math.Max(0, Math.Min(Warm.Length - 1, n)) : 0;
        }

        /// <summary>Brightness at time t: 0.35 at its darkest to 1.0 at its brightest, to a sine.</summary>
        internal static float Twinkle(float t, float w, float p) { return TwinkleMin + 0.65f * (0.5f + 0.5f * (float)Math.Sin(t * w + p)); }

        /// <summary>Up while Christmas is on and we are on Tidewater.</summary>
        internal static bool Up(bool christmasOn, bool onTidewater) { return christmasOn && onTidewater; }
        /// <summary>Snow falls while up, the setting is on, and the player is neither in the ship room nor inside the facility.</summary>
        internal static bool Snows(bool up, bool snowfallSetting, bool inShipRoom, bool insideFactory) { return up && snowfallSetting && !inShipRoom && !insideFactory; }
    }
}
