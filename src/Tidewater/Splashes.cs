/*
 * Turns items crossing the water surface into puff, sound and ring effects. Create attaches the
 * component to a host and resets the static counters; Unity's Start then runs Setup, which builds
 * the ring mesh, five cutout materials, 28 ring objects, up to four greyed copies of the game's
 * splash particles and four 3D audio sources. Each Update compares every item's height with last
 * frame's, stored in its Track. A fast downward crossing calls Splash, and a floating item gets
 * Pop and later StartRing. Puffs and voices are taken in turn, rings from the first idle slot or
 * else the oldest, and UpdateRings grows each live ring and steps it through the cutout stages.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Tidewater
{
    // Splash, surfacing and ripple effects for items meeting the water. Every effect is built once in
    // Setup under this object and reused from fixed pools, so nothing is instantiated per splash.
    internal class Splashes : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and cleared in OnDestroy; Seen and LiveRings treat null as no instance.
        /// </summary>
        public static Splashes Current;
        /// <summary>
        /// Running counts of drop splashes, surfacing pops and bob ripples; Create zeroes them and
        /// Update increments them as each effect fires.
        /// </summary>
        public static int DropSplashes, Pops, Ripples;
        /// <summary>
        /// Last position passed to Splash or Pop.
        /// </summary>
        public static Vector3 LastSplashAt;

        /// <summary>
        /// Summary filled at the end of Setup; empty until an instance has started.
        /// </summary>
        public static string Info = "";

        /// <summary>
        /// Shared by every instance: the null checks in Setup build them only once.
        /// </summary>
        static Mesh _ring;
        static Texture2D _ringTex;

        /// <summary>
        /// The identity check keeps an older instance from clearing a newer one that Create has
        /// already installed.
        /// </summary>
        void OnDestroy() { if (Current == this) Current = null; }

        void Start()
        {
            // The finally block logs the setup time even when Setup throws; the exception still
            // propagates.
            var stopwatch = Stopwatch.StartNew();
            try { Setup(); } finally { Plugin.Log.LogInfo($"Tidewater: splashes start {stopwatch.Elapsed.TotalMilliseconds:F0} ms"); }
        }

        /// <summary>
        /// Time.time of the next full item rescan; it starts at zero, so the first Update scans.
        /// </summary>
        float nextScan;
        /// <summary>
        /// Per-item height history; an entry is dropped when its item is carried, stowed or
        /// destroyed, so tracking restarts from first sight.
        /// </summary>
        readonly Dictionary<GrabbableObject, Track> tracks = new Dictionary<GrabbableObject, Track>();
        /// <summary>
        /// Items walked each frame: rebuilt every half second by the scan, and appended to by Seen
        /// in between.
        /// </summary>
        readonly List<GrabbableObject> all = new List<GrabbableObject>();

        // Items register as they start, so they are tracked before the next periodic scan.
        [HarmonyPatch(typeof(GrabbableObject), "Start")]
        static class StartPatch
        {
            [HarmonyPostfix]
            static void Postfix(GrabbableObject __instance) => Seen(__instance);
        }

        /// <summary>
        /// Stores the item's current height as its baseline, so its first tracked frame measures
        /// velocity instead of taking the first-sight path in Update. Does nothing before Create or
        /// for an item already tracked.
        /// </summary>
        internal static void Seen(GrabbableObject g)
        {
            var s = Current;
            if (s == null || g == null || s.tracks.ContainsKey(g)) return;
            s.tracks[g] = new Track { y = g.transform.position.y };
            if (!s.all.Contains(g)) s.all.Add(g);
        }

        /// <summary>
        /// y is last frame's height, popped marks that the surfacing pop has played, nextRipple is
        /// the earliest Time.time for the next bob ring, and size caches Size's result, with -1
        /// meaning not yet computed.
        /// </summary>
        class Track
        {
            public float y;
            public bool popped;
            public float nextRipple;
            public float size = -1;
        }

        // ------- ripple rings (cutout material in five bands) -------

        static readonly float[] StageCut = { 0.12f, 0.24f, 0.36f, 0.48f, 0.60f };
        /// <summary>
        /// Fixed pool of 28 slots filled in Setup; StartRing reuses them and never grows the list.
        /// A ring shows stage i during the i-th fifth of its life, each stage having a higher
        /// StageCut value.
        /// </summary>
        readonly List<Ring> rings = new List<Ring>();

        class Ring
        {
            public Transform t;
            public MeshRenderer mr;
            /// <summary>
            /// t0 is the start time, life the duration in seconds, and r0 and r1 the start and end
            /// radius, applied as scale to the unit-radius mesh.
            /// </summary>
            public float t0, life, r0, r1;
            public bool live;
        }

        // ------- instanced effects, all rooted under this object -------

        readonly List<ParticleSystem> puffs = new List<ParticleSystem>();
        readonly List<AudioSource> voices = new List<AudioSource>();
        Material[] stages;
        /// <summary>
        /// Both indices only increase and are taken modulo the pool size, for round-robin reuse.
        /// </summary>
        int nextPuff, nextVoice;

        /// <summary>
        /// Setup does not run here; it waits until Unity calls Start on the new component.
        /// </summary>
        public static void Create(Transform host)
        {
            Current = host.gameObject.AddComponent<Splashes>();
            Ripples = Pops = DropSplashes = 0;
        }

        void Setup()
        {
            // Outer radius 1 and inner .87 give a band 13% of the radius wide, so the localScale
            // set later is the ring's radius directly.
            if (_ring == null) _ring = RingMesh(96, .87f);
            if (_ringTex == null)
                _ringTex = Sea.NoiseTex(128, 4, 4, 47, Color.white, .35f);

            stages = new Material[StageCut.Length];
            for (int i = 0; i < stages.Length; i++)
                stages[i] = Sea.CutoutMat("TidewaterRipple" + i, new Color(.40f, .43f, .42f), .60f,
                                          _ringTex, StageCut[i]);

            // Inactive ring objects share the one mesh; StartRing activates them and assigns a
            // material.
            for (int i = 0; i < 28; i++)
            {
                var go = new GameObject("TideRipple") { layer = 0 };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _ring;
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.SetActive(false);
                rings.Add(new Ring { t = go.transform, mr = mr });
            }

            var td = TimeOfDay.Instance;
            // Prefers the small splash particle and falls back to the large one; with neither, or
            // no TimeOfDay, puffs stays empty and Puff does nothing.
            var sp = td != null ? (td.waterSplashParticleSmall != null ? td.waterSplashParticleSmall : td.waterSplashParticle) : null;
            if (sp != null)
                for (int i = 0; i < 4; i++)                       // each its own, so bursts may overlap
                {
                    var go = Instantiate(sp.gameObject, transform);
                    go.name = "TideSplash" + i;
                    go.SetActive(true);
                    foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = p.main;
                        // Hierarchy scaling lets the transform scale set in Puff shrink or grow
                        // the whole burst.
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        main.playOnAwake = false;
                        // Keeps the original start alpha when it is a single colour, otherwise
                        // full alpha, and swaps the tint for a warm grey.
                        var a = main.startColor.mode == ParticleSystemGradientMode.Color ? main.startColor.color.a : 1f;
                        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.82f, .80f, .73f, a));
                        var cl = p.colorOverLifetime;
                        if (cl.enabled) cl.color = Grey(cl.color);
                        var pr = p.GetComponent<ParticleSystemRenderer>();
                        if (pr != null)
                        {
                            // Collects material details for the log; only the first copy's parts
                            // are logged, though every copy gets its own greyed materials.
                            var sb = new StringBuilder();
                            var mats = pr.sharedMaterials;
                            for (int m = 0; m < mats.Length; m++)
                                if (mats[m] != null) mats[m] = GreyMat(mats[m], sb);
                            pr.sharedMaterials = mats;
                            if (pr.trailMaterial != null) { sb.Append(" trail:"); pr.trailMaterial = GreyMat(pr.trailMaterial, sb); }
                            if (i == 0) Plugin.Log.LogInfo($"Tidewater: splash part '{p.name}' {mats.Length} material(s), over-lifetime colour {(cl.enabled ? "on" : "off")};{sb}");
                        }
                        // Clears anything the clone emitted on activation, so the pool starts
                        // idle.
                        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    puffs.Add(go.GetComponent<ParticleSystem>() ?? go.GetComponentInChildren<ParticleSystem>());
                }

            var sm = SoundManager.Instance;
            // Routes the voices through the mixer group of the game's tempAudio2 source when there
            // is one; otherwise they play with no group.
            var group = sm != null && sm.tempAudio2 != null ? sm.tempAudio2.outputAudioMixerGroup : null;
            for (int i = 0; i < 4; i++)
            {
                var v = new GameObject("TideSplashVoice");
                v.transform.SetParent(transform, false);
                var a = v.AddComponent<AudioSource>();
                a.playOnAwake = false;
                a.spatialBlend = 1f;
                a.rolloffMode = AudioRolloffMode.Linear;
                // Linear rolloff: full volume within 2 m, silent at 32 m.
                a.minDistance = 2f; a.maxDistance = 32f;
                a.dopplerLevel = 0f;
                a.outputAudioMixerGroup = group;                  // goes through the game's effects mix
                voices.Add(a);
            }
            var particle = sp != null ? "'" + sp.name + "' x" + puffs.Count : "none";
            var clips = sm != null && sm.waterSplashSFXSmall != null ? sm.waterSplashSFXSmall.Length : 0;
            // stages[0] is reported because StartRing refuses to run when it is null.
            Info = $"particles {particle}, splash clips {clips}, ripple mats {(stages[0] != null ? "ok" : "none")}";
            Plugin.Log.LogInfo("Tidewater: splashes " + Info);
        }

        void Update()
        {
            // Clamped so the velocity division below never divides by zero on a paused frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + .5f;
                all.Clear();
                all.AddRange(FindObjectsOfType<GrabbableObject>());
                if (tracks.Count > 0)
                {
                    List<GrabbableObject> gone = null;
                    // Keys are collected first because the dictionary can't be changed while its
                    // keys are enumerated; destroyed items compare equal to null under Unity's
                    // check.
                    foreach (var key in tracks.Keys) if (key == null) (gone ?? (gone = new List<GrabbableObject>())).Add(key);
                    if (gone != null) foreach (var g in gone) tracks.Remove(g);
                }
            }

            foreach (var g in all)
            {
                if (g == null || !g.gameObject.activeInHierarchy) continue;
                // With the track dropped, a released item goes through the first-sight branch
                // below.
                if (g.isHeld || g.isPocketed || g.parentObject != null || g.isInShipRoom)
                { tracks.Remove(g); continue; }               // carried, stowed or parented

                float sy = Water.SurfaceFor(g.isInFactory);
                // The item is skipped, and its stored height is left as it was.
                if (float.IsNaN(sy)) continue;
                var p = g.transform.position;

                if (!tracks.TryGetValue(g, out var tr))
                {
                    // First sight of an item already below the surface: if it is still falling from
                    // a point above the water, it went in before it was tracked.
                    tracks[g] = tr = new Track { y = p.y };
                    // startFallingPosition is treated as local to the parent when there is one and
                    // moved to world space before it is compared with the surface.
                    var from = g.transform.parent != null ? g.transform.parent.TransformPoint(g.startFallingPosition) : g.startFallingPosition;
                    // Example: surface at 0, item at -0.1, fallTime 0.4 and a fall begun at 1.0
                    // gives a splash; a fall begun at 0.1 does not, being within 0.2 of the
                    // surface.
                    if (g.fallTime < 1f && p.y < sy && from.y > sy + .2f)
                    {
                        DropSplashes++;
                        Splash(new Vector3(p.x, sy, p.z), Size(g, tr), hard: false);
                        Dredger.DredgerNoise.ItemSplash(new Vector3(p.x, sy, p.z), g.itemProperties.weight, g.isInFactory);
                    }
                    continue;
                }

                // Vertical speed from the stored height; e.g. a drop of 0.05 m in a 0.02 s frame
                // gives -2.5 m/s.
                float vy = (p.y - tr.y) / dt;

                // Requires last frame at or above the surface, this frame below, and a fall faster
                // than 1.5 m/s. Below -7 m/s the splash is hard, so the -2.5 example is soft.
                if (tr.y >= sy && p.y < sy && vy < -1.5f)      // the dropped-object splash
                { DropSplashes++; Splash(new Vector3(p.x, sy, p.z), Size(g, tr), hard: vy < -7f);
                  Dredger.DredgerNoise.ItemSplash(new Vector3(p.x, sy, p.z), g.itemProperties.weight, g.isInFactory); }

                // A floating item pops once on surfacing, then leaves an occasional ring while it bobs.
                if (Floaters.IsFloating(g.NetworkObjectId))
                {
                    // A floating item pops once it comes within 0.3 m below the surface, delaying
                    // its first bob ring by 0.9 s; popped resets when it stops floating, so a
                    // later surfacing pops again.
                    if (!tr.popped && p.y > sy - .3f) { tr.popped = true; Pops++; Pop(new Vector3(p.x, sy, p.z), Size(g, tr)); tr.nextRipple = Time.time + .9f; }
                    else if (tr.popped && Mathf.Abs(p.y - sy) < .35f && Time.time >= tr.nextRipple)
                    {
                        tr.nextRipple = Time.time + UnityEngine.Random.Range(1.7f, 2.7f);
                        Ripples++;
                        // For size 0.5 the ring grows from 0.27 to 1.3 over 2.4 s.
                        StartRing(new Vector3(p.x, sy, p.z), .12f + .30f * Size(g, tr), .75f + 1.1f * Size(g, tr), 2.4f);
                    }
                }
                else tr.popped = false;
                // Items skipped above keep their older height.
                tr.y = p.y;
            }

            UpdateRings();
        }

        /// <summary>
        /// Maps the larger horizontal half-extent of the renderer bounds onto 0..1: 0.10 m or less
        /// gives 0, 0.60 m or more gives 1, and 0.35 m gives 0.5. Without a renderer, 0.25 m is
        /// assumed (size 0.3). The result is cached for the track's lifetime.
        /// </summary>
        static float Size(GrabbableObject g, Track tr)
        {
            if (tr.size >= 0) return tr.size;
            float ext = .25f;
            var r = g.mainObjectRenderer != null ? g.mainObjectRenderer : g.GetComponentInChildren<Renderer>();
            if (r != null) ext = Mathf.Max(r.bounds.extents.x, r.bounds.extents.z);
            tr.size = Mathf.Clamp01((ext - .10f) / .50f);
            return tr.size;
        }

        // ------------------------------------------------------------------

        internal void Splash(Vector3 at, float size, bool hard)
        {
            // A hard splash uses full puff and .9 volume whatever the size. Otherwise puff and
            // volume grow with size, while pitch falls from 1.25 to .95, so bigger items sound
            // deeper, jittered by 5% either way. Two concentric rings get different sizes and
            // lifetimes.
            LastSplashAt = at;
            Puff(at, hard ? 1f : Mathf.Lerp(.45f, .85f, size));
            Voice(at, hard ? .9f : Mathf.Lerp(.45f, .7f, size), Mathf.Lerp(1.25f, .95f, size) * UnityEngine.Random.Range(.95f, 1.05f));
            StartRing(at, .15f, 1.1f + 1.4f * size, 1.6f);
            StartRing(at, .08f, .6f + .8f * size, 1.1f);
        }

        internal void Pop(Vector3 at, float size)
        {
            // A quieter, higher-pitched splash with a single ring.
            LastSplashAt = at;
            Puff(at, Mathf.Lerp(.22f, .40f, size));
            Voice(at, .32f, 1.35f * UnityEngine.Random.Range(.95f, 1.05f));
            StartRing(at, .10f, .9f + .9f * size, 1.8f);
        }

        internal void Bubble(Vector3 at)
        {
            // Sound plays only half the time; a small ring is always attempted.
            if (UnityEngine.Random.value < .5f) Voice(at, .26f, 1.7f * UnityEngine.Random.Range(.9f, 1.1f));
            StartRing(at, .05f, UnityEngine.Random.Range(.4f, .75f), UnityEngine.Random.Range(.7f, 1f));
        }

        void Puff(Vector3 at, float scale)
        {
            // Stopping and clearing before Play restarts a system that is still playing an earlier
            // burst.
            if (puffs.Count == 0) return;
            var ps = puffs[nextPuff++ % puffs.Count];
            if (ps == null) return;
            ps.transform.position = at;
            ps.transform.localScale = Vector3.one * scale;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Play(true);
        }

        void Voice(Vector3 at, float volume, float pitch)
        {
            var sm = SoundManager.Instance;
            var clips = sm != null ? sm.waterSplashSFXSmall : null;
            // Needs the game's small splash clips; PlayOneShot lets the voice's earlier clip keep
            // playing under the new one.
            if (clips == null || clips.Length == 0 || voices.Count == 0) return;
            var v = voices[nextVoice++ % voices.Count];
            v.transform.position = at;
            v.pitch = pitch;
            v.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)], volume);
        }

        internal void StartRing(Vector3 at, float r0, float r1, float life)
        {
            if (stages == null || stages[0] == null) return;
            Ring slot = null;
            float oldest = float.MaxValue;
            // The first idle slot wins. When all 28 are live, the ring with the earliest start is
            // reused, so extra rings cut the oldest short instead of being dropped.
            foreach (var r in rings)
            {
                if (!r.live) { slot = r; break; }
                if (r.t0 < oldest) { oldest = r.t0; slot = r; }      // evict rather than stack
            }
            if (slot == null) return;
            slot.live = true; slot.t0 = Time.time; slot.life = life; slot.r0 = r0; slot.r1 = r1;
            // Lifted 0.035 m above the given point, with a random yaw so the noise pattern differs
            // per ring.
            slot.t.position = at + Vector3.up * .035f;
            slot.t.rotation = Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0);
            slot.t.localScale = Vector3.one * r0;
            slot.mr.sharedMaterial = stages[0];
            slot.t.gameObject.SetActive(true);
        }

        void UpdateRings()
        {
            foreach (var r in rings)
            {
                if (!r.live) continue;
                // p is the fraction of life elapsed; at 1 the ring is hidden and its slot freed.
                float p = (Time.time - r.t0) / r.life;
                if (p >= 1f) { r.live = false; r.t.gameObject.SetActive(false); continue; }
                // At p = 0.5, e = 0.75, so three quarters of the growth happens in the first half
                // of the ring's life.
                float e = 1f - (1f - p) * (1f - p);                  // fast outward, then slowing
                float R = Mathf.Lerp(r.r0, r.r1, e);
                r.t.localScale = new Vector3(R, 1f, R);
                // Stage index is p times the stage count, floored and capped: p = 0.5 with five
                // stages shows stage 2.
                var m = stages[Mathf.Min(stages.Length - 1, (int)(p * stages.Length))];
                if (r.mr.sharedMaterial != m) r.mr.sharedMaterial = m;
            }
        }

        public static int LiveRings
        {
            get
            {
                int n = 0;
                if (Current != null) foreach (var r in Current.rings) if (r.live) n++;
                return n;
            }
        }

        // ------------------------------------------------------------------

        static readonly Dictionary<Texture2D, Texture2D> greyMaps = new Dictionary<Texture2D, Texture2D>();

        // Copies a splash material with its colours and colour maps turned grey.
        static Material GreyMat(Material src, StringBuilder seen)
        {
            // Each call makes a new material copy. Greyed textures are cached by source texture in
            // the static greyMaps, including a null from a failed conversion, so each texture is
            // converted at most once.
            var m = new Material(src) { name = src.name + " (Tidewater)" };
            seen.Append($" [{src.name} / {src.shader.name}]");
            // Every listed colour property the shader has is replaced, and each original value is
            // added to the log text.
            foreach (var col in new[] { "_BaseColor", "_Color", "_UnlitColor", "_TintColor", "_EmissiveColor" })
            {
                if (!m.HasProperty(col)) continue;
                var orig = m.GetColor(col);
                seen.Append($" {col}={orig}");
                float g = orig.grayscale;
                // Very slight warmth, alpha kept.
                m.SetColor(col, new Color(g * 1.02f, g, g * .92f, orig.a));
            }
            foreach (var key in new[] { "_BaseColorMap", "_MainTex", "_UnlitColorMap", "_EmissiveColorMap" })
            {
                if (!m.HasProperty(key)) continue;
                // Only Texture2D maps are greyed; any other texture stays in place.
                if (!(m.GetTexture(key) is Texture2D t)) continue;
                seen.Append($" {key}='{t.name}'");
                if (!greyMaps.TryGetValue(t, out var g)) greyMaps[t] = g = GreyTex(t);
                // When greying failed, the copy keeps the original map.
                if (g != null) m.SetTexture(key, g);
            }
            return m;
        }

        static Texture2D GreyTex(Texture2D src)
        {
            try
            {
                // Blitting into a temporary render target and reading it back works even when the
                // source isn't CPU-readable; the previously active target is restored afterwards.
                var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = src.name + " (grey)" };
                t.wrapMode = src.wrapMode; t.filterMode = src.filterMode;
                t.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                var px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // Integer luma with weights 77, 150 and 29 out of 256. Red is then scaled by
                    // 261/256 and capped at 255, and blue by 235/256, matching the material tint;
                    // pure white becomes 255, 255, 234.
                    int g = (c.r * 77 + c.g * 150 + c.b * 29) >> 8;
                    px[i] = new Color32((byte)Mathf.Min(255, (g * 261) >> 8), (byte)g, (byte)((g * 235) >> 8), c.a);
                }
                t.SetPixels32(px);
                // Updates mipmaps and makes the texture no longer readable, which frees its CPU
                // copy after upload.
                t.Apply(true, true);
                return t;
            }
            catch (Exception e)      // greying a texture must never break a splash
            {
                Plugin.Log.LogWarning($"Tidewater: couldn't grey splash texture '{src.name}': {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a greyed copy for each gradient mode. Gradient keys keep their times and alpha
        /// keys and get the same warm tint as GreyMat, while the two-colour and single-colour cases
        /// only cut blue.
        /// </summary>
        static ParticleSystem.MinMaxGradient Grey(ParticleSystem.MinMaxGradient g)
        {
            Gradient G(Gradient s)
            {
                if (s == null) return null;
                var ck = s.colorKeys;
                for (int i = 0; i < ck.Length; i++)
                {
                    var c = ck[i].color;
                    float v = c.grayscale;
                    ck[i].color = new Color(v * 1.02f, v, v * .92f);
                }
                // colorKeys hands back a copy, so the edited keys are set on a new Gradient.
                var d = new Gradient { mode = s.mode };
                d.SetKeys(ck, s.alphaKeys);
                return d;
            }
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor: return new ParticleSystem.MinMaxGradient(G(g.gradient)) { mode = g.mode };
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(G(g.gradientMin), G(g.gradientMax));
                case ParticleSystemGradientMode.TwoColors:
                {
                    float a = g.colorMin.grayscale, b = g.colorMax.grayscale;
                    return new ParticleSystem.MinMaxGradient(new Color(a, a, a * .92f, g.colorMin.a), new Color(b, b, b * .92f, g.colorMax.a));
                }
                default: { float v = g.color.grayscale; return new ParticleSystem.MinMaxGradient(new Color(v, v, v * .92f, g.color.a)); }
            }
        }

        // A flat ring in the XZ plane: inner radius `inner`, outer radius 1.
        static Mesh RingMesh(int seg, float inner)
        {
            // Builds seg+1 inner/outer vertex pairs, the last repeating the first position, so U
            // can run 0 to 3 without a seam: the texture repeats three times around, while V spans
            // only 0 to 0.04 across the band. Each segment joins pair i to pair i+1 with two
            // triangles.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>(); var t = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = i * 2f * Mathf.PI / seg;
                float cx = Mathf.Cos(a), sz = Mathf.Sin(a);
                v.Add(new Vector3(cx * inner, 0, sz * inner)); uv.Add(new Vector2(i * 3f / seg, 0)); n.Add(Vector3.up);
                v.Add(new Vector3(cx, 0, sz)); uv.Add(new Vector2(i * 3f / seg, .04f)); n.Add(Vector3.up);
                if (i != seg)
                {
                    int b = i * 2;
                    t.Add(b); t.Add(b + 3); t.Add(b + 1);
                    t.Add(b); t.Add(b + 2); t.Add(b + 3);
                }
            }
            var m = new Mesh { name = "TideRippleRing" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetNormals(n); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
