/*
 * Dresses a level as sea. Registered water renderers are swapped onto a copied HDRP/Lit material
 * that carries a generated ripple normal map. Ground heights are sampled on a grid by batched
 * raycasts to find shore cells. From that grid, foam is rebuilt whenever the water height moves,
 * and wet-sand and wrack meshes are rebuilt every 1.5 s from a snapshot on a worker task. While
 * On, directional lights are re-tinted each frame, the weather's local fog is thinned, a
 * higher-priority global fog volume is weighted in and the underwater filter profile is swapped.
 * Textures are kept in static fields and built once, with their pixels precomputed on workers by
 * WarmRipples. The static Current, set by Create, is what RegisterSurface, Refresh, NearestShore
 * and Tune go through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Tidewater
{
    // The sea's look: its own water material copied from a live HDRP/Lit material, shore overlays
    // (foam, wet sand, wrack) built from a sampled ground grid, a sea fog volume, cooled sunlight
    // and local fog, and a tinted underwater filter. Set(false) puts the scene back as it was.
    internal class Sea : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and cleared in OnDestroy only when it still points at the destroyed
        /// instance; every static entry point returns early while it is null.
        /// </summary>
        public static Sea Current;

        // What is drawn, for reporting.
        public static int GridCells, FoamQuads, WetQuads, WrackQuads;
        // Makes the shore act as if it were this many minutes further along than the clock says.
        public static float TestAgeMinutes;

        /// <summary>
        /// One entry per RegisterSurface call; ours is null when no live Lit material could be
        /// copied, and Apply then leaves the original on that renderer.
        /// </summary>
        private readonly List<(Renderer r, Material orig, Material ours)> surfaces = new List<(Renderer, Material, Material)>();

        /// <summary>
        /// Static, so it outlives any one Sea; Set writes it even when no instance exists, and the
        /// next instance's Start applies it.
        /// </summary>
        public static bool On = true;
        public static string SeaMaterialInfo = "", FogInfo = "", UnderwaterInfo = "";

        // Shared across level changes; built once.
        private static Texture2D _ripples;
        /// <summary>
        /// Built by BuildOverlays the first time they are null, then reused by every later
        /// instance.
        /// </summary>
        private static Texture2D _foamTex, _wrackTex;
        private static readonly Texture2D[] _wetTex = new Texture2D[3];
        /// <summary>
        /// Recomputed each Update and written as the texture offset of every sea material copy.
        /// </summary>
        private Vector2 ripple1;

        // How smooth the sea reads.
        private const float SeaSmooth = 0.36f;

        /// <summary>
        /// Used both to pick the wave frequencies in RippleSlopes and to tile the sea material: a
        /// 410 m wide surface repeats the map 10 times.
        /// </summary>
        private const float RippleTile = 41f;   // metres the ripple map covers once

        /// <summary>
        /// Set by the last successful LiveLitScan and read right after it by LiveLit, which caches
        /// it as the source for later copies.
        /// </summary>
        private static Material _liveLitSrc;

        // One source material per intent, so repeated requests don't rescan the scene.
        private static readonly Dictionary<(bool, bool), (Material src, string from, bool failed)> _liveLit
            = new Dictionary<(bool, bool), (Material, string, bool)>();

        // Grid of ground heights around the level, and the shore cells in it.
        private Vector3 origin;
        /// <summary>
        /// Grid spacing in metres; node (x, z) lies at origin + (x·step, z·step), and the node
        /// arrays are indexed z·nx + x.
        /// </summary>
        private float step;
        private int nx, nz;
        /// <summary>
        /// One height per node; NaN where the downward ray found nothing, or only drift-pile
        /// colliders.
        /// </summary>
        private float[] ground;
        /// <summary>
        /// Clock minute at which each node was last under water, -1 if never; written on the main
        /// thread by TrackWet.
        /// </summary>
        private float[] lastWet;
        /// <summary>
        /// Every corner of a shore cell, each listed once; TrackWet only visits these.
        /// </summary>
        private int[] shoreNodes;
        /// <summary>
        /// Shore cell indices z·(nx-1) + x, decoded everywhere with cw = nx - 1.
        /// </summary>
        private int[] cells;
        /// <summary>
        /// Becomes true only after Classify succeeds; Update, Refresh and NearestShore do nothing
        /// with the grid until then.
        /// </summary>
        private bool gridReady;
        /// <summary>
        /// Two builders because each reuses its own scratch lists: foamGeo runs on the main thread
        /// while marksGeo may be busy on a worker.
        /// </summary>
        private Geo foamGeo, marksGeo;
        /// <summary>
        /// At most one marks build is in flight; Update and Refresh clear this once it has
        /// finished.
        /// </summary>
        private Task marksJob;
        private bool marksOnMain;
        private float nextMarks;
        /// <summary>
        /// Highest outside water height this instance has seen; it is never lowered, and the wrack
        /// contour is drawn at it.
        /// </summary>
        private float dayMax = float.NegativeInfinity;
        /// <summary>
        /// NaN forces a foam build on the first frame the grid is ready.
        /// </summary>
        private float builtFoamAt = float.NaN;
        private float lastSurface = float.NaN;

        private Mesh foamMesh, wrackMesh;
        /// <summary>
        /// Index i of wetMeshes and wetMats matches index i of WetAges, WetCutoff and Geo.Out.
        /// </summary>
        private readonly Mesh[] wetMeshes = new Mesh[3];
        private Material foamMat, wrackMat;
        private readonly Material[] wetMats = new Material[3];
        /// <summary>
        /// Every overlay GameObject, so that Apply can show or hide them all together.
        /// </summary>
        private readonly List<GameObject> overlays = new List<GameObject>();

        // Minutes a wet mark lasts, per layer, and each layer's alpha cutoff.
        private static readonly float[] WetAges = { 40f, 90f, 150f };
        private static readonly float[] WetCutoff = { 0.22f, 0.45f, 0.66f };

        private float nextLightScan;
        /// <summary>
        /// Our own global fog volume; Apply and Tune drive its weight.
        /// </summary>
        private Volume fogVolume;

        // Local fog is thinned by these (mean free path multiplied), less when the level is foggy.
        private const float LocalThin = 2.5f;
        private const float LocalThinFoggy = 1.5f;
        /// <summary>
        /// Multiplies either thinning factor. For example, a weather value of 20 m with LocalThin
        /// and ThinMul 1 is written as 50 m.
        /// </summary>
        public static float ThinMul = 1f;
        /// <summary>
        /// Albedo written onto the weather's local fog while On.
        /// </summary>
        private static readonly Color LocalCold = new Color(0.45f, 0.55f, 0.78f);
        private float nextLocalScan;
        /// <summary>
        /// Per local fog: the base mean free path, the base albedo and the last mean free path
        /// written here, so changes made by the weather can be told apart from ours.
        /// </summary>
        private readonly Dictionary<LocalVolumetricFog, (float mfp, Color albedo, float wrote)> localFogs
            = new Dictionary<LocalVolumetricFog, (float, Color, float)>();
        /// <summary>
        /// Static first values seen by Tune; Tune always multiplies these, so repeated calls
        /// replace each other instead of stacking.
        /// </summary>
        private static readonly Dictionary<LocalVolumetricFog, (float mfp, Color albedo)> _localOriginal
            = new Dictionary<LocalVolumetricFog, (float, Color)>();

        private Volume underwater;
        /// <summary>
        /// The game's own profile, kept so that Apply and OnDestroy can put it back, and our edited
        /// copy of it.
        /// </summary>
        private VolumeProfile underwaterOriginal, underwaterOurs;

        public static void RegisterSurface(Renderer r, float width)
        {
            // Each call makes a new material copy and remembers the renderer's current material as
            // the one to restore.
            var sea = Current;
            if (sea == null || r == null) return;
            var ours = SeaMaterial(width);
            sea.surfaces.Add((r, r.sharedMaterial, ours));
            if (On && ours != null) r.sharedMaterial = ours;
        }

        private static Material SeaMaterial(float width)
        {
            // The copy is requested with a normal map, but LiveLitScan may fall back to a plainer
            // material; the keyword check below sees which one came back.
            var mat = LiveLit(true, false, out var from);
            if (mat == null)
            {
                SeaMaterialInfo = "no live HDRP/Lit material";
                return null;
            }
            mat.name = "TidewaterSea";
            // Neutral strips the source material's maps and emission first, so only the values set
            // below shape the sea.
            Neutral(mat);
            var colour = new Color(0.034f, 0.047f, 0.062f);
            mat.SetColor("_BaseColor", colour);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", colour);
            SetF(mat, "_Smoothness", SeaSmooth);
            SetF(mat, "_SmoothnessRemapMin", SeaSmooth);
            SetF(mat, "_SmoothnessRemapMax", SeaSmooth);
            // The ripple map is assigned only when the copied material already has the _NORMALMAP
            // keyword; otherwise ripples stay off and that is reported in SeaMaterialInfo.
            bool normal = mat.IsKeywordEnabled("_NORMALMAP");
            if (normal)
            {
                // Built on the first call and shared by every sea material from then on;
                // RippleNormals may block here if the worker pixels are not done.
                if (_ripples == null) _ripples = RippleNormals(RippleSize);
                mat.SetTexture("_NormalMap", _ripples);
                SetF(mat, "_NormalScale", 0.22f);
            }
            // The scale is written on _BaseColorMap while Update later moves its offset; with a
            // width of 820 m this gives 20 repeats.
            float tiles = width / RippleTile;
            mat.SetTextureScale("_BaseColorMap", new Vector2(tiles, tiles));
            SeaMaterialInfo = "from '" + from + "', ripples " + (normal ? "on" : "OFF (no normal-map variant)")
                + ", keywords [" + string.Join(" ", mat.shaderKeywords) + "]";
            Plugin.Log.LogInfo("Tidewater: sea material " + SeaMaterialInfo);
            return mat;
        }

        /// <summary>
        /// Writes only when the shader exposes the property, so one call list can cover several Lit
        /// variants.
        /// </summary>
        internal static void SetF(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

        internal static Material LiveLit(bool wantNormal, bool wantCutout, out string from)
        {
            // Cached per (normal, cutout) request. A hit returns a fresh copy of the remembered
            // source so that callers can edit theirs freely, and a recorded failure returns null
            // without rescanning.
            var key = (wantNormal, wantCutout);
            // A source that Unity has since destroyed compares equal to null, so such an entry is
            // rescanned instead of reused.
            if (_liveLit.TryGetValue(key, out var known) && (known.src != null || known.failed))
            {
                from = known.from;
                return known.failed ? null : new Material(known.src);
            }
            var mat = LiveLitScan(wantNormal, wantCutout, out from);
            // On success the remembered source is the scanned original, not the copy handed back;
            // failures are recorded too, until ForgetLiveLit.
            _liveLit[key] = (mat != null ? _liveLitSrc : null, from, mat == null);
            return mat;
        }

        /// <summary>
        /// Drops failures as well, so the next request scans the loaded materials again.
        /// </summary>
        internal static void ForgetLiveLit() => _liveLit.Clear();

        // Picks the plainest loaded HDRP/Lit material of the wanted kind (fewest keywords), skipping
        // transparency, displacement, transmission and layered variants, and returns a copy of it.
        private static Material LiveLitScan(bool wantNormal, bool wantCutout, out string from)
        {
            // Shader keywords in bad mark variants whose look or cost doesn't suit a flat overlay,
            // and any material carrying one is skipped.
            from = "";
            var bad = new[] { "_SURFACE_TYPE_TRANSPARENT", "_HEIGHTMAP", "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT",
                "_TESSELLATION_DISPLACEMENT", "_MATERIAL_FEATURE_TRANSMISSION", "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING",
                "_LAYEREDLIT" };
            Material best = null;
            int bestCount = int.MaxValue;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || m.shader.name != "HDRP/Lit") continue;
                if (m.name.StartsWith("Tidewater")) continue;       // one of our own; copying a copy compounds every pass's edits
                var kw = m.shaderKeywords;
                if (kw.Any(k => bad.Contains(k))) continue;
                bool normal = kw.Contains("_NORMALMAP");
                bool cutout = kw.Contains("_ALPHATEST_ON");
                // A normal map is only required when asked for, but cutout must match exactly
                // either way.
                if (wantNormal && !normal) continue;
                if (cutout != wantCutout) continue;
                // The keywords that decide the request itself are not counted. For example,
                // [_NORMALMAP, _ALPHATEST_ON, _DISABLE_SSR] counts 1; the first material with the
                // lowest count wins.
                int c = kw.Count(k => k != "_NORMALMAP" && k != "_NORMALMAP_TANGENT_SPACE" && k != "_ALPHATEST_ON");
                if (c < bestCount) { bestCount = c; best = m; }
            }
            // A request for a normal map that finds none retries without that requirement, so the
            // result may lack _NORMALMAP.
            if (best == null && wantNormal) return LiveLitScan(false, wantCutout, out from);
            if (best == null) return null;
            from = best.name;
            _liveLitSrc = best;
            return new Material(best);
        }

        // Clears the textures, metal, detail and emission the copied material brings.
        internal static void Neutral(Material mat)
        {
            // Only texture slots the shader has are cleared; the base map offset is reset as well,
            // because Update moves it on the sea.
            foreach (var t in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap",
                "_BentNormalMap", "_SpecularColorMap", "_CoatMaskMap", "_ThicknessMap" })
                if (mat.HasProperty(t)) mat.SetTexture(t, null);
            mat.SetTextureOffset("_BaseColorMap", Vector2.zero);
            SetF(mat, "_Metallic", 0f); SetF(mat, "_MetallicRemapMin", 0f); SetF(mat, "_MetallicRemapMax", 0f);
            // AO remapped to 1 at both ends so that no leftover occlusion darkens the surface.
            SetF(mat, "_AORemapMin", 1f); SetF(mat, "_AORemapMax", 1f);
            SetF(mat, "_DetailAlbedoScale", 0f); SetF(mat, "_DetailNormalScale", 0f); SetF(mat, "_DetailSmoothnessScale", 0f);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", Color.black);
            SetF(mat, "_EmissiveIntensity", 0f);
        }

        // The ripple normal map's pixels, computed on a worker.
        private static Task<(Color[][] mips, int waves)> _rippleJob;
        private const int RippleSize = 1024;
        /// <summary>
        /// Main-thread milliseconds spent turning pixels into textures, added to by RippleNormals
        /// and NoiseTex and reported in Start's log.
        /// </summary>
        internal static float TextureMs;

        // Starts the ripple map and the noise textures on workers, so they are ready when needed.
        internal static void WarmRipples()
        {
            // Both the slopes and all mips are computed on the worker; only the Texture2D upload
            // is left for the main thread.
            if (_rippleJob == null)
                _rippleJob = Task.Run(() =>
                {
                    var (du, dv, waves) = RippleSlopes(RippleSize);
                    return (RippleMips(du, dv, RippleSize), waves);
                });
            // The shore textures.
            Warm(512, 10, 5, 11, Color.white, 0.8f, 2, 0.35f);
            Warm(512, 9, 5, 37, Color.white, 0.6f, 2, 0.45f);
            for (int i = 0; i < 3; i++)
                Warm(768, 9 + 2 * i, 5, 23 + 14 * i, Color.white, 0f, 3, 0.6f);
            Warm(128, 4, 4, 47, Color.white, 0.35f, 0, 0f);
            Warm(128, 8, 4, 53, new Color(0.9f, 0.9f, 0.86f), 1f, 0, 0f);
            Warm(128, 4, 4, 31, Color.white, 0.6f, 0, 0f);
            Warm(256, 8, 4, 31, Color.white, 0.5f, 0, 0f);
        }

        // What a noise job is stored under, and looked for by NoiseTex.
        private static string NoiseKey(int n, int period, int octaves, int seed, Color rgb,
            float stretch, int maskPeriod, float maskDepth) =>
            FormattableString.Invariant($"{n}/{period}/{octaves}/{seed}/{rgb.r:R},{rgb.g:R},{rgb.b:R}/{stretch:R}/{maskPeriod}/{maskDepth:R}");

        private static void Warm(int n, int period, int octaves, int seed, Color rgb, float stretch, int maskPeriod, float maskDepth)
        {
            var key = NoiseKey(n, period, octaves, seed, rgb, stretch, maskPeriod, maskDepth);
            // Locked together with NoiseTex's lookup; a key already present keeps its first job,
            // so each pattern is computed once.
            lock (_noiseJobs)
            {
                if (!_noiseJobs.ContainsKey(key))
                    _noiseJobs[key] = Task.Run(() => NoisePixels(n, period, octaves, seed, rgb, stretch, maskPeriod, maskDepth));
            }
        }

        // The ripple pattern as two arrays of slopes (along u and along v): 48 plane waves on whole
        // cycles per tile, so the map wraps, scaled by a few broad wind patches.
        private static (float[] du, float[] dv, int waves) RippleSlopes(int n)
        {
            // Fixed seed, so the ripple pattern is the same on every run and on every machine.
            var random = new System.Random(7);
            // Radii in whole cycles per tile: about 10.25 to 37.3, with the 1.4 power biasing
            // picks toward the low end.
            const float A = RippleTile / 4f, B = RippleTile / 1.1f;
            var couplets = new List<(int fx, int fy, float scale, float phase)>();
            while (couplets.Count < 48)
            {
                double ang = random.NextDouble() * Math.PI * 2;
                double rad = A + Math.Pow(random.NextDouble(), 1.4) * (B - A);
                // Rounding to integer cycles makes every wave complete whole periods across the
                // tile, which is why the map wraps without a seam.
                int fx = (int)Math.Round(Math.Cos(ang) * rad), fy = (int)Math.Round(Math.Sin(ang) * rad);
                // A (0,0) wave would be flat, and a repeated frequency would just double one wave,
                // so both are redrawn until 48 distinct ones exist.
                if (fx == 0 && fy == 0) continue;
                if (couplets.Any(w => w.fx == fx && w.fy == fy)) continue;
                // Amplitude falls as 6/|f| times 0.6 to 1.0, so the slope (amplitude times
                // frequency) stays about the same for every wave; for (10, 3) the amplitude is
                // about 0.35 to 0.57.
                couplets.Add((fx, fy, (float)(6.0 / Math.Sqrt(fx * fx + fy * fy)) * (0.6f + 0.4f * (float)random.NextDouble()),
                              (float)(random.NextDouble() * 6.283)));
            }
            var waves = couplets.ToArray();
            // Broad patches that make some areas calmer than others.
            var patch = new (int fx, int fy, float phase)[6];
            for (int i = 0; i < patch.Length; i++)
                patch[i] = (random.Next(-3, 4), random.Next(1, 4) * (random.Next(2) * 2 - 1),
                            (float)(random.NextDouble() * 6.283));
            const float magnitude = 0.0023560976f;
            var du = new float[n * n];
            var dv = new float[n * n];
            // Cosine table with RippleSize entries whatever n is; the & 1023 wrap matches its
            // length of 1024.
            var cos = new float[RippleSize];
            for (int i = 0; i < cos.Length; i++) cos[i] = Mathf.Cos(i * 2f * Mathf.PI / cos.Length);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float s = (float)x / n, t = (float)y / n;
                    float dxm = 0f, dym = 0f;
                    foreach (var wave in waves)
                    {
                        // The phase is turned from radians into cycles to fit the table lookup.
                        float arg = wave.fx * s + wave.fy * t + wave.phase / (Mathf.PI * 2);
                        // Each wave is amplitude·sin(2π·arg), so its derivative is
                        // amplitude·2π·cos(2π·arg) times fx along u and fy along v; dxm and dym
                        // add these up.
                        float w = cos[(int)((arg - Mathf.Floor(arg)) * cos.Length) & 1023]
                            * wave.scale * 2f * Mathf.PI;
                        dxm += w * wave.fx;
                        dym += w * wave.fy;
                    }
                    float wind = 0f;
                    foreach (var p in patch)
                        wind += Mathf.Cos(Mathf.PI * 2 * (p.fx * s + p.fy * t) + p.phase);
                    const float bandMul = 2.2f;
                    // The six cosines sum to between -6 and 6, are clamped to ±2.2, then smoothed
                    // into a 0.18 to 1.15 multiplier; a sum of 0 gives 0.665.
                    float windStrength = Mathf.Lerp(0.18f, 1.15f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-bandMul, bandMul, wind)));
                    du[y * n + x] = dxm * magnitude * windStrength;
                    dv[y * n + x] = dym * magnitude * windStrength;
                }
            }
            return (du, dv, waves.Length);
        }

        // Texture construction must happen on the main thread; the pixels come from the worker when it is there.
        private static Texture2D RippleNormals(int n)
        {
            float t0 = Time.realtimeSinceStartup;
            // Only used for the log; a job that is still running is not ready, and reading Result
            // below then waits for it.
            bool ready = _rippleJob != null && _rippleJob.IsCompleted && !_rippleJob.IsFaulted;
            if (_rippleJob != null && _rippleJob.IsFaulted)
                Plugin.Log.LogWarning($"Tidewater: ripple worker failed ({_rippleJob.Exception?.GetBaseException().Message}); building here");
            Color[][] mips;
            int waves;
            // Worker pixels are used only for the standard size. A failed job, a job never
            // started, or another size is computed right here.
            if (_rippleJob != null && !_rippleJob.IsFaulted && n == RippleSize)
                (mips, waves) = _rippleJob.Result;
            else
            {
                var (du, dv, count) = RippleSlopes(n);
                mips = RippleMips(du, dv, n);
                waves = count;
            }
            // Created linear, as normal maps need, with mipmaps; each mip is filled from the
            // precomputed pixels instead of being generated.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "TidewaterRipples" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            for (int i = 0; i < mips.Length; i++) tex.SetPixels(mips[i], i);
            // No mip regeneration, so the hand-built flattening survives; the texture is also made
            // unreadable, which frees its CPU copy.
            tex.Apply(false, true);
            TextureMs += (Time.realtimeSinceStartup - t0) * 1000f;
            Plugin.Log.LogInfo($"Tidewater: ripple map {n} px over {RippleTile:F0} m, {waves} waves, wind patches, far fade; {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms on the main thread ({(ready ? "pixels ready from the worker" : "waited for the worker")})");
            return tex;
        }

        // Every mip of the normal map: slopes averaged down a level at a time, flattened with distance.
        private static Color[][] RippleMips(float[] du, float[] dv, int n)
        {
            // Each level halves the slope grid by averaging 2×2 blocks, so 1024 gives 11 levels
            // down to 1×1; n is treated as a power of two.
            var mips = new List<Color[]>();
            int s = n;
            int mip = 0;
            // Per-mip slope multiplier, so distant, low-detail samples read smoother; levels past
            // the table use 0.03.
            var roughM = new[] { 1f, 1f, 0.85f, 0.6f, 0.38f, 0.22f, 0.12f, 0.06f };
            while (true)
            {
                float strength = mip < roughM.Length ? roughM[mip] : 0.03f;
                var px = new Color[s * s];
                for (int i = 0; i < px.Length; i++)
                {
                    // Normal (-du, -dv, 1) normalised and packed from [-1,1] into [0,1]; a slope
                    // of 0 becomes (0.5, 0.5, 1).
                    var q = new Vector3(-du[i] * strength, -dv[i] * strength, 1f).normalized;
                    px[i] = new Color(q.x * .5f + .5f, q.y * .5f + .5f, q.z * .5f + .5f, 1);
                }
                mips.Add(px);
                if (s == 1) break;
                int h = s / 2;
                var nu = new float[h * h]; var nv = new float[h * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < h; x++)
                    {
                        int i0 = 2 * y * s + 2 * x;
                        nu[y * h + x] = (du[i0] + du[i0 + 1] + du[i0 + s] + du[i0 + s + 1]) * .25f;
                        nv[y * h + x] = (dv[i0] + dv[i0 + 1] + dv[i0 + s] + dv[i0 + s + 1]) * .25f;
                    }
                du = nu; dv = nv; s = h; mip++;
            }
            return mips.ToArray();
        }

        /// <summary>
        /// Same texture without the mask stage.
        /// </summary>
        internal static Texture2D NoiseTex(int n, int period, int octaves, int seed, Color rgb, float stretch) =>
            NoiseTex(n, period, octaves, seed, rgb, stretch, 0, 0f);

        // A tiling value-noise texture in the alpha channel; takes the worker's pixels if Warm started them.
        internal static Texture2D NoiseTex(int n, int period, int octaves, int seed, Color rgb, float stretch, int maskPeriod, float maskDepth)
        {
            float t0 = Time.realtimeSinceStartup;
            Task<Color[]> job;
            lock (_noiseJobs)
            {
                // The lock matches Warm's, which may still be adding keys.
                _noiseJobs.TryGetValue(NoiseKey(n, period, octaves, seed, rgb, stretch, maskPeriod, maskDepth), out job);
            }
            // A finished or still running job supplies the pixels, and Result waits for the
            // latter; without a job, or after a fault, the pixels are computed here.
            var px = job != null && !job.IsFaulted ? job.Result : NoisePixels(n, period, octaves, seed, rgb, stretch, maskPeriod, maskDepth);
            // sRGB with mipmaps generated by Apply(true, true), which also drops the CPU copy.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "TidewaterNoise" + seed };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(px);
            tex.Apply(true, true);
            TextureMs += (Time.realtimeSinceStartup - t0) * 1000f;
            return tex;
        }

        // Noise jobs started by Warm, by key.
        private static readonly Dictionary<string, Task<Color[]>> _noiseJobs = new Dictionary<string, Task<Color[]>>();

        private static Color[] NoisePixels(int n, int period, int octaves, int seed, Color rgb, float stretch, int maskPeriod, float maskDepth)
        {
            var random = new System.Random(seed);
            // Lattice sized for period << octaves so every octave's period fits inside it; period
            // 10 with 5 octaves gives 320×320, and the octaves use periods 10 to 160.
            int maxP = period << octaves;
            var lattice = new float[maxP * maxP];
            float Value(float u, float v, int p)
            {
                // Indices wrap modulo p, so each octave tiles exactly once across u and v in
                // [0,1).
                float L(int x, int y) => lattice[(y % p + p) % p * maxP + (x % p + p) % p];
                float fu = u * p, fv = v * p;
                int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
                float tx = fu - x0, ty = fv - y0;
                // Smoothstep weights remove the creases plain bilinear lattice noise would show.
                tx = tx * tx * (3f - 2f * tx);
                ty = ty * ty * (3f - 2f * ty);
                return Mathf.Lerp(Mathf.Lerp(L(x0, y0), L(x0 + 1, y0), tx), Mathf.Lerp(L(x0, y0 + 1), L(x0 + 1, y0 + 1), tx), ty);
            }
            for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)random.NextDouble();
            var px = new Color[n * n];
            int warpPeriod = Math.Max(2, period / 2);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float sum = 0f, amp = 0.5f, norm = 0f, mask = 1f;
                    if (maskPeriod > 0)
                    {
                        // With a mask the lookup point is first warped by noise of half the
                        // period, so the mask and the detail are both pulled off the grid.
                        float wu = Value(u + 0.37f, v, warpPeriod) - 0.5f;
                        float wv = Value(u, v + 0.61f, warpPeriod) - 0.5f;
                        u += wu * 0.6f / period;
                        v += wv * 0.6f / period;
                        float m = Value(u + 0.13f, v + 0.29f, maskPeriod) * 0.65f + Value(u, v, maskPeriod * 2) * 0.35f;
                        // maskDepth 0 leaves the mask at 1; at depth 1 it runs from 0 up to 1.35,
                        // cutting holes and boosting patches.
                        mask = Mathf.Lerp(1f, Mathf.SmoothStep(0.15f, 0.85f, m) * 1.35f, maskDepth);
                    }
                    int p = period;
                    for (int o = 0; o < octaves; o++, p *= 2, amp *= 0.5f)
                    {
                        float val = Value(u, v, p);
                        // stretch blends toward 1 - |2v - 1|, which peaks at mid values and draws
                        // ridged lines.
                        if (stretch > 0f) val = Mathf.Lerp(val, 1f - Mathf.Abs(val * 2f - 1f), stretch);
                        sum += amp * val;
                        norm += amp;
                    }
                    // The colour is constant and the noise goes only into alpha. A normalised sum
                    // of 0.5 gives 0.505 before the mask.
                    px[y * n + x] = new Color(rgb.r, rgb.g, rgb.b, Mathf.Clamp01((sum / norm * 1.25f - 0.12f) * mask));
                }
            }
            return px;
        }

        /// <summary>
        /// Start runs on the next frame, which means RegisterSurface works right away but the grid,
        /// fog and overlays come later.
        /// </summary>
        public static Sea Create(Transform host) => Current = host.gameObject.AddComponent<Sea>();

        // Sunlight is warmed, tinted and scaled while the sea is on.
        public static float SunTempAdd = 2500f;        // K added to direct sunlight
        /// <summary>
        /// Added to lights whose name contains "Indirect"; every other directional light gets
        /// SunTempAdd.
        /// </summary>
        public static float IndirectTempAdd = 1800f;
        public static float SunMul = 1f;
        /// <summary>
        /// Multiplies the light's own colour channel by channel while On.
        /// </summary>
        public static Color SunFilter = new Color(0.86f, 0.92f, 1f);

        // Every directional light's own values, so On can be thrown back to what the scene set.
        private class LightKeep
        {
            public float temp, inten;
            public bool useTemp;
            public Color col;
            public float wroteTemp = float.NaN, wroteInten = float.NaN;
            public Color wroteCol = new Color(-1f, 0, 0);
            public bool? wroteUse;
        }
        private readonly Dictionary<Light, LightKeep> lights = new Dictionary<Light, LightKeep>();

        private void Start()
        {
            // The order matters. Overlays need their materials first; the ground sampling then
            // runs over later frames as a coroutine; Apply goes last so that the new overlays, fog
            // and underwater profile follow the current On.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            BuildOverlays();
            double afterOverlays = sw.Elapsed.TotalMilliseconds;
            StartCoroutine(SampleGround());
            SetupFog();
            SetupUnderwater();
            Apply();
            Plugin.Log.LogInfo($"Tidewater: sea start {sw.Elapsed.TotalMilliseconds:F0} ms on the main thread (shore overlays {afterOverlays:F0}, fog, underwater and the rest {sw.Elapsed.TotalMilliseconds - afterOverlays:F0}); textures so far {TextureMs:F0} ms");
        }

        private void BuildOverlays()
        {
            float t0 = Time.realtimeSinceStartup;
            // Same arguments as the matching Warm calls, so the worker pixels are reused when they
            // exist.
            if (_foamTex == null) _foamTex = NoiseTex(512, 10, 5, 11, Color.white, 0.8f, 2, 0.35f);
            if (_wrackTex == null) _wrackTex = NoiseTex(512, 9, 5, 37, Color.white, 0.6f, 2, 0.45f);
            for (int i = 0; i < 3; i++)
                if (_wetTex[i] == null) _wetTex[i] = NoiseTex(768, 9 + 2 * i, 5, 23 + 14 * i, Color.white, 0f, 3, 0.6f);
            // These materials are per instance and may be null when no cutout Lit material is
            // loaded; Overlay then leaves the renderer without one.
            foamMat = CutoutMat("TidewaterFoam", new Color(0.21f, 0.235f, 0.25f), 0.25f, _foamTex, 0.5f);
            wrackMat = CutoutMat("TidewaterWrack", new Color(0.12f, 0.11f, 0.055f), 0.25f, _wrackTex, 0.66f);
            for (int i = 0; i < 3; i++)
                wetMats[i] = CutoutMat("TidewaterWet" + i, new Color(0.085f, 0.075f, 0.062f), 0.3f, _wetTex[i], WetCutoff[i]);
            Plugin.Log.LogInfo($"Tidewater: shore textures ready in {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms");
            foamMesh = Overlay("TideFoam", foamMat);
            wrackMesh = Overlay("TideWrack", wrackMat);
            for (int i = 0; i < 3; i++)
                wetMeshes[i] = Overlay("TideWet" + i, wetMats[i]);
        }

        /// <summary>
        /// The noise texture is both the base map and the alpha source, so its alpha against the
        /// cutoff decides where the overlay shows; the colour comes from c.
        /// </summary>
        internal static Material CutoutMat(string name, Color c, float smooth, Texture2D alpha, float cutoff)
        {
            var mat = LiveLit(false, true, out var from);
            if (mat == null)
            {
                Plugin.Log.LogWarning("Tidewater: no live cutout HDRP/Lit material for " + name);
                return null;
            }
            mat.name = name;
            Neutral(mat);
            mat.SetTexture("_BaseColorMap", alpha);
            mat.SetTextureScale("_BaseColorMap", Vector2.one);
            mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            SetF(mat, "_AlphaCutoff", cutoff);
            SetF(mat, "_Cutoff", cutoff);
            SetF(mat, "_AlphaCutoffEnable", 1f);
            SetF(mat, "_Smoothness", smooth);
            SetF(mat, "_SmoothnessRemapMin", smooth);
            SetF(mat, "_SmoothnessRemapMax", smooth);
            Plugin.Log.LogInfo("Tidewater: " + name + " from '" + from + "', keywords [" + string.Join(" ", mat.shaderKeywords) + "]");
            return mat;
        }

        private Mesh Overlay(string name, Material mat)
        {
            // The child is placed at world origin with no rotation, because Geo writes vertices in
            // world coordinates.
            var go = new GameObject(name) { layer = 0 };
            go.transform.SetParent(transform, false);
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (mat != null) renderer.sharedMaterial = mat;
            // 32-bit indices, because a large shore can pass 65,535 vertices; MarkDynamic suits
            // meshes rebuilt as often as these.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            overlays.Add(go);
            return mesh;
        }

        // Casts one ray per grid node in a batch, looks again through the drift pile where it was
        // hit, then finds the shore cells on a worker.
        private IEnumerator SampleGround()
        {
            // Waits up to 3 s for the drift pile so that its colliders can be recognised; after
            // that it goes on without it.
            float w0 = Time.realtimeSinceStartup;
            while (!DriftPile.Built && Time.realtimeSinceStartup - w0 < 3f) yield return null;
            float t0 = Time.realtimeSinceStartup;
            float mainMs = 0f;
            var bounds = default(Bounds);
            bool any = false;
            foreach (var terrain in FindObjectsOfType<Terrain>())
            {
                // Only terrain with data in this Sea's own scene counts; the union of their boxes
                // is the area sampled.
                if (terrain.terrainData == null || terrain.gameObject.scene != gameObject.scene) continue;
                var tb = new Bounds(terrain.transform.position + terrain.terrainData.size * 0.5f, terrain.terrainData.size);
                if (!any) { bounds = tb; any = true; }
                else bounds.Encapsulate(tb);
            }
            var round = StartOfRound.Instance;
            Vector3 ship = round != null && round.shipLandingPosition != null ? round.shipLandingPosition.position : Vector3.zero;
            // Without terrain, a 600 × 600 m area around the ship's landing position is used.
            if (!any) bounds = new Bounds(ship, new Vector3(600f, 100f, 600f));
            float width = Mathf.Min(bounds.size.x, 1000f), depth = Mathf.Min(bounds.size.z, 1000f);
            // Aims for about 200,000 nodes, never finer than 1.25 m. For a 1000 m square: step
            // 2.236 m and 449 × 449 nodes; for 200 m: step 1.25 m and 161 × 161.
            step = Mathf.Max(1.25f, Mathf.Sqrt(width * depth / 200000f));
            nx = Mathf.CeilToInt(width / step) + 1;
            nz = Mathf.CeilToInt(depth / step) + 1;
            origin = new Vector3(bounds.center.x - width * 0.5f, 0f, bounds.center.z - depth * 0.5f);
            ground = new float[nx * nz];
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : -1;
            // Rays start 40 m above the top of the bounds and run 120 m beyond their height,
            // ending 80 m below their bottom.
            float top = bounds.max.y + 40f;
            float len = bounds.size.y + 120f;
            int count = nx * nz;
            // Persistent allocation, because the arrays live across the yields below; the finally
            // disposes them once the batch is read.
            var cmds = new NativeArray<RaycastCommand>(count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            var hits = new NativeArray<RaycastHit>(count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            int pileRays = 0;
            try
            {
                var query = new QueryParameters(mask, false, QueryTriggerInteraction.Ignore, false);
                float t = Time.realtimeSinceStartup;
                for (int z = 0; z < nz; z++)
                    for (int x = 0; x < nx; x++)
                        cmds[z * nx + x] = new RaycastCommand(new Vector3(origin.x + x * step, top, origin.z + z * step), Vector3.down, query, len);
                // Pushes pending transform changes into physics so that the batched rays see
                // current collider positions.
                Physics.SyncTransforms();
                // 512 commands per job and one hit per ray; the coroutine polls for completion
                // instead of blocking the frame.
                var job = RaycastCommand.ScheduleBatch(cmds, hits, 512, 1, default(JobHandle));
                JobHandle.ScheduleBatchedJobs();
                mainMs += (Time.realtimeSinceStartup - t) * 1000f;
                while (!job.IsCompleted) yield return null;
                t = Time.realtimeSinceStartup;
                job.Complete();
                var pile = DriftPile.ColliderIds();
                for (int i = 0; i < count; i++)
                {
                    var hit = hits[i];
                    // An instance ID of 0 means the ray hit nothing.
                    if (hit.colliderInstanceID == 0) ground[i] = float.NaN;
                    else if (pile.Contains(hit.colliderInstanceID))
                    {
                        pileRays++;
                        // Rays that landed on the drift pile are cast again one by one on the main
                        // thread to find the ground beneath it.
                        ground[i] = GroundHit(cmds[i].from, len, mask);
                    }
                    else ground[i] = hit.point.y;
                }
                mainMs += (Time.realtimeSinceStartup - t) * 1000f;
            }
            finally
            {
                cmds.Dispose();
                hits.Dispose();
            }
            // Classify fills lastWet, cells and shoreNodes on a worker; none of them is read until
            // it has finished and gridReady is set.
            var classify = Task.Run(() => Classify());
            while (!classify.IsCompleted) yield return null;
            if (classify.IsFaulted)
            {
                Plugin.Log.LogWarning("Tidewater: sea grid: " + classify.Exception?.GetBaseException().Message);
                yield break;
            }
            foamGeo = NewGeo();
            marksGeo = NewGeo();
            // marksGeo gets its own lastWet array, filled by SnapMarks, so a worker build reads a
            // fixed snapshot while TrackWet keeps writing the live one.
            marksGeo.lastWet = new float[lastWet.Length];
            GridCells = cells.Length;
            gridReady = true;
            Plugin.Log.LogInfo($"Tidewater: sea grid {nx}x{nz} at {step:F2} m from {origin.x:F0},{origin.z:F0} ({(any ? "terrain" : "around the ship")}), {cells.Length} shore cells; {count} rays in one batch, {pileRays} through the pile; {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms in all, {mainMs:F0} ms of it on the main thread");
        }

        // Shore cells: all four corners sampled, within the tidal height band, and not too steep.
        private void Classify()
        {
            var shore = new List<int>();
            var wet = new float[nx * nz];
            // -1 marks never wet; RawAge turns it into -120 so such nodes draw no wet sand.
            for (int i = 0; i < wet.Length; i++) wet[i] = -1f;
            var nodes = new HashSet<int>();
            for (int z = 0; z < nz - 1; z++)
            {
                for (int x = 0; x < nx - 1; x++)
                {
                    float a = ground[z * nx + x];
                    float b = ground[z * nx + x + 1];
                    float c = ground[(z + 1) * nx + x];
                    float d = ground[(z + 1) * nx + x + 1];
                    // A cell with any unsampled corner is dropped, so every cell in cells has four
                    // real heights; the Geo methods depend on this.
                    if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d)) continue;
                    float lo = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
                    float hi = Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));
                    // Only cells between 27 m below and 7 m above zero height qualify, and the
                    // slope limit is 2.5 times the step; for example, with a 2 m
                    // step a cell rising more than 5 m across is left out.
                    if (hi < -27f || lo > 7f || hi - lo > step * 2.5f) continue;
                    // Cell index in the (nx-1)-wide cell grid; for nx = 449, cell (3, 2) is 2·448
                    // + 3 = 899.
                    shore.Add(z * (nx - 1) + x);
                    nodes.Add(z * nx + x);
                    nodes.Add(z * nx + x + 1);
                    nodes.Add((z + 1) * nx + x);
                    nodes.Add((z + 1) * nx + x + 1);
                }
            }
            lastWet = wet;
            cells = shore.ToArray();
            shoreNodes = nodes.ToArray();
        }

        /// <summary>
        /// The new Geo refers to the same ground, cells and lastWet arrays rather than copies.
        /// </summary>
        private Geo NewGeo() => new Geo { origin = origin, step = step, nx = nx, nz = nz, ground = ground, cells = cells, lastWet = lastWet };

        // The first ground below p that is not part of the drift pile.
        private static float GroundHit(Vector3 p, float len, int mask)
        {
            // Passes through at most six pile colliders. Each pass restarts 2 cm below the last
            // hit and shortens the ray by the distance used, so it never reaches past the original
            // end.
            for (int i = 0; i < 6; i++)
            {
                if (!Physics.Raycast(p, Vector3.down, out var hit, len, mask, QueryTriggerInteraction.Ignore)) return float.NaN;
                if (!DriftPile.Owns(hit.collider)) return hit.point.y;
                len -= p.y - hit.point.y + 0.02f;
                p = hit.point + Vector3.down * 0.02f;
            }
            return float.NaN;
        }

        private float Clock()
        {
            var tod = TimeOfDay.Instance;
            // Minute of the day from the game clock, or 0 when there is no clock, plus the test
            // offset.
            return (tod != null ? Tide.MinuteOf(tod.normalizedTimeOfDay, tod.numberOfHours) : 0f) + TestAgeMinutes;
        }

        private void TrackWet(float h, float now)
        {
            // Submerged nodes are stamped with the current minute, so once the water drops each
            // keeps the last minute it was covered.
            foreach (int n in shoreNodes)
                if (ground[n] < h) lastWet[n] = now;
        }

        private void LateUpdate()
        {
            // Rescanned every 2 s of unscaled time; a light already known keeps its stored base.
            if (Time.unscaledTime >= nextLightScan)
            {
                nextLightScan = Time.unscaledTime + 2f;
                foreach (var l in FindObjectsOfType<Light>())
                    if (l.type == LightType.Directional && !lights.ContainsKey(l))
                        lights[l] = new LightKeep { temp = l.colorTemperature, inten = l.intensity, col = l.color };
            }
            foreach (var kv in lights)
            {
                var l = kv.Key;
                var keep = kv.Value;
                if (l == null) continue;
                // Anything the game wrote since our last write becomes the new base.
                if (!Mathf.Approximately(l.colorTemperature, keep.wroteTemp)) keep.temp = l.colorTemperature;
                if (!Mathf.Approximately(l.intensity, keep.wroteInten)) keep.inten = l.intensity;
                if (l.color != keep.wroteCol) keep.col = l.color;
                if (l.useColorTemperature != keep.wroteUse) keep.useTemp = l.useColorTemperature;
                bool sun = l.name.IndexOf("Indirect", StringComparison.OrdinalIgnoreCase) < 0;
                if (On)
                {
                    l.useColorTemperature = true;
                    // Example: a 6500 K sun becomes 9000 K; the result is clamped to 1500 to 20000
                    // K.
                    l.colorTemperature = Mathf.Clamp(keep.temp + (sun ? SunTempAdd : IndirectTempAdd), 1500f, 20000f);
                    l.color = new Color(keep.col.r * SunFilter.r, keep.col.g * SunFilter.g, keep.col.b * SunFilter.b, keep.col.a);
                    l.intensity = keep.inten * SunMul;
                }
                else
                {
                    // When Off, the base values are written back every frame, and the game's own
                    // changes pass through through the base.
                    l.useColorTemperature = keep.useTemp;
                    l.colorTemperature = keep.temp;
                    l.color = keep.col;
                    l.intensity = keep.inten;
                }
                // Recorded so that next frame's comparison can tell our values from the game's.
                keep.wroteTemp = l.colorTemperature;
                keep.wroteInten = l.intensity;
                keep.wroteCol = l.color;
                keep.wroteUse = l.useColorTemperature;
            }
        }

        private void RestoreLights()
        {
            // Called only from OnDestroy; the dictionary is cleared afterwards, so a later
            // instance starts from whatever the lights then hold.
            foreach (var kv in lights)
            {
                if (kv.Key == null) continue;
                kv.Key.useColorTemperature = kv.Value.useTemp;
                kv.Key.colorTemperature = kv.Value.temp;
                kv.Key.color = kv.Value.col;
                kv.Key.intensity = kv.Value.inten;
            }
            lights.Clear();
        }

        public static string LightInfo()
        {
            var s = Current;
            // Reports the stored base temperature next to the live values on each light.
            return s == null
                ? "no sea"
                : string.Join("; ", s.lights.Where(kv => kv.Key != null).Select(kv =>
                    $"'{kv.Key.name}' {kv.Value.temp:F0} K -> {kv.Key.colorTemperature:F0} K, colour {kv.Key.color}, intensity {kv.Key.intensity:F1}"));
        }

        private void Update()
        {
            // Local fog and the material animation run even before the grid is ready; everything
            // after the gridReady check needs the grid.
            KeepLocalFog();
            var surf = Water.OutsideSurface;
            float now = Time.time;

            // Slow drift with a small sine wobble; at 100 s, x is about 1.1 + 0.04·sin(13) ≈
            // 1.117.
            ripple1 = new Vector2(now * 0.011f + Mathf.Sin(now * 0.13f) * 0.04f,
                                  now * 0.007f + Mathf.Cos(now * 0.11f) * 0.04f);
            foreach (var s in surfaces)
                if (s.ours != null) s.ours.SetTextureOffset("_BaseColorMap", ripple1);
            // The foam drifts and its edge breathes.
            if (foamMat != null)
            {
                foamMat.SetTextureOffset("_BaseColorMap",
                    new Vector2(Mathf.Sin(now * 0.21f) * 0.05f, now * 0.004f));
                // The cutoff breathes between about 0.535 and 0.625, so the foam edge grows and
                // shrinks.
                float thr = 0.58f + 0.03f * Mathf.Sin(now * 0.7f) + 0.015f * Mathf.Sin(now * 1.9f + 1.3f);
                SetF(foamMat, "_AlphaCutoff", thr);
                SetF(foamMat, "_Cutoff", thr);
            }

            if (!gridReady || float.IsNaN(surf)) return;
            float minute = Clock();
            if (surf > dayMax) dayMax = surf;   // highest water seen, where the wrack line lies

            // The wet stamps are refreshed when the water moves more than 1 cm, and also whenever
            // marks are due, so submerged nodes are current before each snapshot.
            if (float.IsNaN(lastSurface) || Mathf.Abs(surf - lastSurface) > 0.01f
                || Time.unscaledTime >= nextMarks) { TrackWet(surf, minute); lastSurface = surf; }
            // Foam is rebuilt on the main thread only when the water has moved more than 2 cm
            // since the last build.
            if (float.IsNaN(builtFoamAt) || Mathf.Abs(surf - builtFoamAt) > 0.02f)
            { BuildFoam(surf); builtFoamAt = surf; }

            if (marksJob != null)
            {
                // A finished job is handed over here; until then no new one starts, and marksGeo's
                // buffers stay with the worker.
                if (marksJob.IsCompleted) FinishMarks();
            }
            else if (Time.unscaledTime >= nextMarks)
            {
                nextMarks = Time.unscaledTime + 1.5f;
                // Once a worker has faulted, every later build runs here in the same frame.
                if (marksOnMain) { SnapMarks(); marksGeo.BuildMarks(surf, minute); ApplyMarks(); }
                else
                {
                    SnapMarks();
                    // The worker captures this frame's surf and minute and the Geo; marksWorkerMs
                    // is written from the worker and only read for the log.
                    var g = marksGeo;
                    marksJob = Task.Run(() =>
                    {
                        var w = System.Diagnostics.Stopwatch.StartNew();
                        g.BuildMarks(surf, minute);
                        marksWorkerMs = (float)w.Elapsed.TotalMilliseconds;
                    });
                }
            }
        }

        private void BuildFoam(float surf)
        {
            // Geo fills FoamOut, and Put copies it into the mesh.
            foamGeo.BuildFoam(surf);
            Put(foamMesh, foamGeo.FoamOut);
            FoamQuads = foamGeo.FoamOut.Quads;
        }

        private void SnapMarks()
        {
            // Copied element by element into marksGeo's own array; this is only called while no
            // marks job is running.
            for (int i = 0; i < lastWet.Length; i++) marksGeo.lastWet[i] = lastWet[i];
            marksGeo.dayMax = dayMax;
        }

        private void FinishMarks()
        {
            var job = marksJob;
            // Cleared before checking, so a faulted job is not looked at twice; a faulted round
            // applies no meshes.
            marksJob = null;
            if (job.IsFaulted)
            {
                Plugin.Log.LogWarning($"Tidewater: shore marks worker failed ({job.Exception?.GetBaseException().Message}); building them on the main thread from now on");
                marksOnMain = true;
                return;
            }
            ApplyMarks();
        }

        private float marksWorkerMs, marksApplyMax;
        private bool marksLogged;

        private void ApplyMarks()
        {
            float ms0 = Time.realtimeSinceStartup;
            int quads = 0;
            // Out[0] to Out[2] are the wet layers and Out[3] is the wrack; the logging below
            // happens once per instance.
            for (int i = 0; i < 3; i++) { Put(wetMeshes[i], marksGeo.Out[i]); quads += marksGeo.Out[i].Quads; }
            WetQuads = quads;
            Put(wrackMesh, marksGeo.Out[3]); WrackQuads = marksGeo.Out[3].Quads;
            float dt = (Time.realtimeSinceStartup - ms0) * 1000f;
            marksApplyMax = Mathf.Max(marksApplyMax, dt);
            if (!marksLogged)
            {
                marksLogged = true;
                Plugin.Log.LogInfo($"Tidewater: shore marks {(marksOnMain ? "built on the main thread" : $"built on a worker in {marksWorkerMs:F0} ms")}, {dt:F1} ms to hand to the meshes; every {1.5f:F1} s");
            }
        }

        private static void Put(Mesh m, Part p)
        {
            // Clear comes first so that the old triangles never point past a shorter new vertex
            // list; normals are recomputed from the new triangles.
            m.Clear();
            m.SetVertices(p.v);
            m.SetUVs(0, p.u);
            m.SetTriangles(p.i, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
        }

        // The centre of the nearest shore cell that the water line at height h crosses.
        public static bool NearestShore(Vector3 p, float h, out Vector3 at)
        {
            at = default(Vector3);
            var sea = Current;
            if (sea == null || !sea.gridReady || float.IsNaN(h)) return false;
            // Every shore cell is scanned. A cell farther than the best so far is skipped before
            // its corners are read, and a cell counts only when its lowest corner is below h and
            // its highest above it.
            int cw = sea.nx - 1;
            float best = float.MaxValue;
            foreach (int cell in sea.cells)
            {
                int x = cell % cw, z = cell / cw;
                float cx = sea.origin.x + (x + 0.5f) * sea.step;
                float cz = sea.origin.z + (z + 0.5f) * sea.step;
                float d2 = (cx - p.x) * (cx - p.x) + (cz - p.z) * (cz - p.z);
                if (d2 >= best) continue;
                float a = sea.ground[z * sea.nx + x];
                float b = sea.ground[z * sea.nx + x + 1];
                float c = sea.ground[(z + 1) * sea.nx + x];
                float d = sea.ground[(z + 1) * sea.nx + x + 1];
                if (Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d)) >= h || Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) <= h) continue;
                best = d2;
                // Cell centre, 0.3 m above the water line; false when no cell straddles h or the
                // grid isn't ready.
                at = new Vector3(cx, h + 0.3f, cz);
            }
            return best < float.MaxValue;
        }

        // Rebuilds the foam and marks now, on the main thread.
        public static void Refresh()
        {
            var sea = Current;
            if (sea == null || !sea.gridReady) return;
            float surf = Water.OutsideSurface;
            if (float.IsNaN(surf)) return;
            if (sea.marksJob != null)
            {
                // A pending job is waited out and any exception it threw is dropped, so the marks
                // can be rebuilt here on the main thread.
                try { sea.marksJob.Wait(); }
                catch (Exception) { }
                sea.marksJob = null;
            }
            sea.TrackWet(surf, sea.Clock());
            sea.BuildFoam(surf);
            sea.builtFoamAt = surf;
            sea.SnapMarks();
            sea.marksGeo.BuildMarks(surf, sea.Clock());
            sea.ApplyMarks();
            // Pushes the next periodic build 1.5 s away, since one has just been done.
            sea.nextMarks = Time.unscaledTime + 1.5f;
        }

        /// <summary>
        /// True only after the ground grid has been sampled and classified.
        /// </summary>
        public static bool Ready => Current != null && Current.gridReady;

        // The weather's local fog under "TimeAndWeather": thinned and cooled while the sea is on.
        private void KeepLocalFog()
        {
            // Scanned every 0.5 s of unscaled time, or right away after Apply resets the timer.
            if (Time.unscaledTime < nextLocalScan) return;
            nextLocalScan = Time.unscaledTime + 0.5f;
            var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            // Foggy weather gets 1.5 instead of 2.5, and both are scaled by ThinMul.
            float mul = (level != null && level.currentWeather == LevelWeatherType.Foggy ? LocalThinFoggy : LocalThin) * ThinMul;
            foreach (var fog in FindObjectsOfType<LocalVolumetricFog>())
            {
                if (fog.transform.parent == null || fog.transform.parent.name != "TimeAndWeather") continue;
                float mfp = fog.parameters.meanFreePath;
                // A mean free path that differs from the last one written here means the weather
                // has set a new value, which becomes the new base; this keeps the thinning from
                // being applied again on top of itself.
                // The albedo is the one kept before, since ours is on the fog now.
                bool known = localFogs.TryGetValue(fog, out var keep);
                if (!known || Mathf.Abs(mfp - keep.wrote) > 0.01f)
                {
                    // A new base resets wrote to 0, so the values are always written again below;
                    // the albedo already kept is used because the one on the fog may be ours.
                    keep = (mfp, known ? keep.albedo : fog.parameters.albedo, 0f);
                    Plugin.Log.LogInfo($"Tidewater: local fog '{fog.name}' mfp {mfp:F1} m, albedo {fog.parameters.albedo}: x{mul:F2} (time of day x{ThinMul:F2}) and cold while on the moon");
                }
                if (On)
                {
                    // For example, a base of 30 m is written as 75 m; the next scan reads 75,
                    // matches wrote and keeps the base of 30.
                    keep.wrote = keep.mfp * mul;
                    fog.parameters.meanFreePath = keep.wrote;
                    fog.parameters.albedo = LocalCold;
                }
                else
                {
                    fog.parameters.meanFreePath = keep.mfp;
                    fog.parameters.albedo = keep.albedo;
                    // When Off, the base is written back and wrote matches it, so the next scan
                    // sees no change.
                    keep.wrote = keep.mfp;
                }
                localFogs[fog] = keep;
            }
        }

        private void RestoreLocalFog()
        {
            // Entries whose fog has been destroyed are skipped, then all entries are dropped.
            foreach (var kv in localFogs)
            {
                if (kv.Key == null) continue;
                kv.Key.parameters.meanFreePath = kv.Value.mfp;
                kv.Key.parameters.albedo = kv.Value.albedo;
            }
            localFogs.Clear();
        }

        // A global fog volume of our own above the scene's, in a cool sea-air colour.
        private void SetupFog()
        {
            // Only active, weighted global volumes in this Sea's scene are considered; the
            // highest-priority one carrying Fog is taken as the scene's fog.
            var globals = FindObjectsOfType<Volume>().Where(v => v.gameObject.scene == gameObject.scene && v.isGlobal
                && v.sharedProfile != null && v.isActiveAndEnabled && v.weight > 0f).ToList();
            Fog sceneFog = null;
            Volume sceneVol = null;
            foreach (var vol in globals.OrderByDescending(v => v.priority))
            {
                if (vol.sharedProfile.TryGet(out Fog found))
                {
                    sceneFog = found;
                    sceneVol = vol;
                    break;
                }
            }
            var go = new GameObject("TidewaterSeaFog");
            go.transform.SetParent(transform, false);
            // Uses the scene fog's layer, so our volume lands in the same volume layer mask as the
            // fog it rides on.
            go.layer = sceneVol != null ? sceneVol.gameObject.layer : 0;
            fogVolume = go.AddComponent<Volume>();
            fogVolume.isGlobal = true;
            // Five above every scene global volume, so our overrides win; anything left unset here
            // still comes from the scene's fog.
            fogVolume.priority = (globals.Count > 0 ? globals.Max(v => v.priority) : 0f) + 5f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var fog = profile.Add<Fog>(false);
            fog.albedo.Override(new Color(0.62f, 0.68f, 0.75f));
            fog.tint.Override(new Color(0.56f, 0.7f, 0.9f));
            if (sceneFog != null && sceneFog.colorMode.value == FogColorMode.ConstantColor)
            {
                var c = sceneFog.color.value;
                // With constant colour fog, ours keeps the scene's brightness. For example, a grey
                // 0.7 gives luma 0.7 and the colour (0.62, 0.68, 0.75) unscaled.
                float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                fog.color.Override(new Color(0.62f, 0.68f, 0.75f) * (luma / 0.7f));
            }
            fogVolume.sharedProfile = profile;
            FogInfo = sceneFog == null
                ? "no scene fog found; sea fog volume added anyway"
                : $"scene fog on '{sceneVol.name}' (priority {sceneVol.priority}, layer {sceneVol.gameObject.layer}): mode {sceneFog.colorMode.value}, color {sceneFog.color.value}, tint {sceneFog.tint.value}, albedo {sceneFog.albedo.value}, mean free path {sceneFog.meanFreePath.value:F0} m; ours at priority {fogVolume.priority}";
            Plugin.Log.LogInfo("Tidewater: " + FogInfo);
        }

        public static string ScanAtmosphere()
        {
            var lines = new List<string>();
            foreach (var vol in FindObjectsOfType<Volume>())
            {
                // Every volume carrying Fog is listed; "-" marks parameters whose override is off.
                if (vol.sharedProfile == null || !vol.sharedProfile.TryGet(out Fog fog)) continue;
                lines.Add($"volume '{vol.name}' global {vol.isGlobal} active {vol.isActiveAndEnabled} weight {vol.weight:F2} prio {vol.priority}: " +
                    $"fog {(fog.enabled.overrideState ? fog.enabled.value.ToString() : "-")}, " +
                    $"mfp {(fog.meanFreePath.overrideState ? fog.meanFreePath.value.ToString("F0") : "-")}, " +
                    $"base {(fog.baseHeight.overrideState ? fog.baseHeight.value.ToString("F0") : "-")}, " +
                    $"max h {(fog.maximumHeight.overrideState ? fog.maximumHeight.value.ToString("F0") : "-")}, " +
                    $"albedo {(fog.albedo.overrideState ? fog.albedo.value.ToString() : "-")}, " +
                    $"volumetric {(fog.enableVolumetricFog.overrideState ? fog.enableVolumetricFog.value.ToString() : "-")}");
            }
            // Includes all local fogs, not only the weather's.
            foreach (var local in FindObjectsOfType<LocalVolumetricFog>())
                lines.Add($"local fog '{local.name}' active {local.isActiveAndEnabled} at {local.transform.position} size {local.parameters.size} mfp {local.parameters.meanFreePath:F1} albedo {local.parameters.albedo}");
            foreach (var l in FindObjectsOfType<Light>())
                if (l.type == LightType.Directional && l.isActiveAndEnabled)
                    lines.Add($"sun '{l.name}' colour {l.color} intensity {l.intensity:F1} temp {(l.useColorTemperature ? l.colorTemperature.ToString("F0") : "-")}");
            return string.Join("\n  ", lines);
        }

        // Live adjustment of the fog, reflection probes and the sea's own material.
        public static string Tune(float localMul, Color localAlbedo, bool probesOff, float smooth, Color seaColour, float globalMfp = -1f)
        {
            var sea = Current;
            if (sea == null) return "no sea";
            var lines = new List<string>();
            // globalMfp below 0 leaves our global fog alone, 0 weights it out, and a positive
            // value both weights it in and sets its mean free path.
            if (sea.fogVolume != null && globalMfp >= 0f)
            {
                sea.fogVolume.weight = globalMfp > 0f ? 1f : 0f;
                if (globalMfp > 0f && sea.fogVolume.sharedProfile.TryGet(out Fog fog))
                    fog.meanFreePath.Override(globalMfp);
                lines.Add("our global fog " + (globalMfp > 0f ? "mfp " + globalMfp.ToString("F0") : "off"));
            }
            // Includes inactive objects. For fogs under "TimeAndWeather", KeepLocalFog's next scan
            // takes the value written here as a new base.
            foreach (var local in FindObjectsOfType<LocalVolumetricFog>(true))
            {
                if (!_localOriginal.ContainsKey(local))
                    _localOriginal[local] = (local.parameters.meanFreePath, local.parameters.albedo);
                var orig = _localOriginal[local];
                // localMul of 0 or less disables the fog; the mean free path is still floored at
                // 0.01 times the original.
                local.enabled = localMul > 0f;
                local.parameters.meanFreePath = orig.mfp * Mathf.Max(localMul, 0.01f);
                // An albedo alpha of 0 means keep the original albedo.
                local.parameters.albedo = localAlbedo.a > 0f ? new Color(localAlbedo.r, localAlbedo.g, localAlbedo.b, 1f) : orig.albedo;
                lines.Add($"local fog '{local.name}' (parent '{(local.transform.parent != null ? local.transform.parent.name : "-")}') at {local.transform.position} size {local.parameters.size} mfp {orig.mfp:F1} -> {local.parameters.meanFreePath:F1}, albedo {orig.albedo} -> {local.parameters.albedo}, on {local.enabled}");
            }
            foreach (var s in sea.surfaces)
            {
                if (s.r != null)
                    s.r.reflectionProbeUsage = probesOff ? ReflectionProbeUsage.Off : ReflectionProbeUsage.BlendProbes;
                if (s.ours == null) continue;
                SetF(s.ours, "_Smoothness", smooth);
                SetF(s.ours, "_SmoothnessRemapMin", smooth);
                SetF(s.ours, "_SmoothnessRemapMax", smooth);
                // Sets _BaseColor only; the _Color copy that SeaMaterial also writes is left as it
                // was.
                s.ours.SetColor("_BaseColor", seaColour);
            }
            int probes = FindObjectsOfType<HDProbe>().Length;
            lines.Add($"{probes} HD reflection probes in the scene; sea probes {(probesOff ? "off" : "on")}");
            return string.Join("; ", lines);
        }

        // A copy of the game's underwater filter profile with clearer, greener fog.
        private void SetupUnderwater()
        {
            var hud = HUDManager.Instance;
            // Without the game's filter or its profile there is nothing to copy, and the
            // underwater look is left alone.
            if (hud == null || hud.underwaterScreenFilter == null || hud.underwaterScreenFilter.sharedProfile == null)
            {
                UnderwaterInfo = "no underwater filter";
                return;
            }
            underwater = hud.underwaterScreenFilter;
            underwaterOriginal = underwater.sharedProfile;
            underwaterOurs = ScriptableObject.CreateInstance<VolumeProfile>();
            underwaterOurs.name = "TidewaterUnderwater";
            var info = new List<string>();
            foreach (var comp in underwaterOriginal.components)
            {
                if (comp == null) continue;
                // Each component is instantiated, so the edits below never touch the game's own
                // profile.
                var copy = Instantiate(comp);
                copy.name = comp.name;
                underwaterOurs.components.Add(copy);
                if (copy is Fog fog)
                {
                    info.Add($"fog mfp {fog.meanFreePath.value:F1} m ({(fog.meanFreePath.overrideState ? "set" : "unset")}), albedo {fog.albedo.value}, mode {fog.colorMode.value}, color {fog.color.value}, tint {fog.tint.value}");
                    // An unset mean free path counts as 2 m. The result is tripled and clamped to
                    // 6 to 14 m: 2 gives 6, 3 gives 9, 5 gives 14.
                    float mfp = fog.meanFreePath.overrideState ? fog.meanFreePath.value : 2f;
                    fog.meanFreePath.Override(Mathf.Clamp(mfp * 3f, 6f, 14f));
                    fog.albedo.Override(new Color(0.22f, 0.4f, 0.37f));
                    if (fog.colorMode.overrideState && fog.colorMode.value == FogColorMode.ConstantColor)
                    {
                        var c = fog.color.value;
                        float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                        // Keeps the original's brightness against a 0.35 reference, never below
                        // 0.3 times the green colour.
                        fog.color.Override(new Color(0.2f, 0.42f, 0.38f) * Mathf.Max(luma / 0.35f, 0.3f));
                    }
                    else
                        fog.tint.Override(new Color(0.45f, 0.75f, 0.68f));
                }
                else
                    info.Add(comp.GetType().Name);
            }
            // Marked dirty because components were added to the list directly.
            underwaterOurs.isDirty = true;
            UnderwaterInfo = string.Join("; ", info);
            Plugin.Log.LogInfo("Tidewater: underwater filter: " + UnderwaterInfo);
        }

        public static void Set(bool on)
        {
            On = on;
            if (Current != null) Current.Apply();
        }

        private void Apply()
        {
            // Makes the next Update rewrite local fog at once; lights follow On in the next
            // LateUpdate.
            nextLocalScan = 0f;
            foreach (var s in surfaces)
                if (s.r != null) s.r.sharedMaterial = On && s.ours != null ? s.ours : s.orig;
            foreach (var go in overlays)
                if (go != null) go.SetActive(On);
            if (fogVolume != null) fogVolume.weight = On ? 1f : 0f;
            if (underwater != null)
                underwater.sharedProfile = On && underwaterOurs != null ? underwaterOurs : underwaterOriginal;
        }

        private void OnDestroy()
        {
            // Lights, local fog and the underwater profile are put back; the sea materials on
            // renderers are not touched here.
            RestoreLocalFog();
            RestoreLights();
            if (underwater != null && underwaterOriginal != null) underwater.sharedProfile = underwaterOriginal;
            if (Current == this) Current = null;
            // The counters are static, so they are zeroed to stop reporting a sea that is gone.
            GridCells = FoamQuads = WetQuads = WrackQuads = 0;
        }

        /// <summary>
        /// Vertex, UV and index arrays for one overlay mesh, passed from Geo to Put.
        /// </summary>
        internal readonly struct Part
        {
            public readonly Vector3[] v;
            public readonly Vector2[] u;
            public readonly int[] i;

            public Part(Vector3[] v, Vector2[] u, int[] i)
            {
                this.v = v;
                this.u = u;
                this.i = i;
            }

            /// <summary>
            /// Index count over six. A clipped polygon counts by pairs of triangles and a two-sided
            /// strip quad counts twice.
            /// </summary>
            public int Quads => i.Length / 6;
        }

        // Builds the overlay geometry from a grid snapshot; safe to run on a worker.
        internal sealed class Geo
        {
            internal Vector3 origin;
            internal float step;
            internal int nx, nz;
            internal float[] ground;
            internal float[] lastWet;
            internal int[] cells;
            /// <summary>
            /// Set by BuildFoam; Out[0] to Out[2] are the wet layers and Out[3] the wrack, set by
            /// BuildMarks.
            /// </summary>
            internal Part FoamOut;
            /// <summary>
            /// Copied in by SnapMarks before each marks build.
            /// </summary>
            internal float dayMax = float.NegativeInfinity;
            internal readonly Part[] Out = new Part[4];

            private const float FoamTile = 9f;
            private const float WrackTile = 11f;
            private const float WetTile = 31f;
            /// <summary>
            /// Foam reaches about 0.1 m of ground below the water line and about 0.035 m above it,
            /// each jittered per node.
            /// </summary>
            private const float FoamDown = 0.1f;
            private const float FoamUp = 0.035f;
            private const float WetLift = 0.037f;
            /// <summary>
            /// Each shore cell is split into 2×2 sub-squares for wet sand, which gives the jittered
            /// edge more points.
            /// </summary>
            private const int WetSub = 2;

            /// <summary>
            /// Index into Layouts and metres per UV repeat, set by each build before it emits
            /// vertices.
            /// </summary>
            private int uvLayout;
            private float uvTile = 1f;
            private readonly List<Vector3> vb = new List<Vector3>();
            private readonly List<Vector2> ub = new List<Vector2>();
            private readonly List<int> ib = new List<int>();
            /// <summary>
            /// Up to four contour crossings of one cell, filled by Edge.
            /// </summary>
            private readonly Vector3[] cross = new Vector3[4];
            private readonly List<ClipV> clipA = new List<ClipV>(8);
            private readonly List<ClipV> clipB = new List<ClipV>(8);

            // Rotation in degrees, offset and scale of each overlay's UVs, so the layers don't repeat in step.
            private static readonly (float deg, Vector2 offset, float scale)[] Layouts =
            {
                (0f, Vector2.zero, 1f),
                (37f, new Vector2(0.31f, 0.77f), 1f),
                (113f, new Vector2(0.53f, 0.19f), 1f),
                (-71f, new Vector2(0.87f, 0.42f), 1.17f),
                (161f, new Vector2(0.11f, 0.66f), 0.89f),
            };

            /// <summary>
            /// A polygon vertex carrying two values that are clipped at zero: age (or foam depth)
            /// and height above water.
            /// </summary>
            private struct ClipV
            {
                public Vector3 p;
                public float age;
                public float above;

                public ClipV(Vector3 p, float age, float above)
                {
                    this.p = p;
                    this.age = age;
                    this.above = above;
                }

                /// <summary>
                /// Interpolates position and both clip values together, so the new vertices lie on
                /// the clipped zero line.
                /// </summary>
                public static ClipV Lerp(ClipV a, ClipV b, float t) =>
                    new ClipV(Vector3.Lerp(a.p, b.p, t), Mathf.Lerp(a.age, b.age, t), Mathf.Lerp(a.above, b.above, t));
            }

            private Vector2 MarkUV(float x, float z)
            {
                var layout = Layouts[uvLayout];
                float rad = layout.deg * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
                float inv = 1f / (uvTile * layout.scale);
                // Rotates the world xz and divides by the tile size. With layout 0 and the 9 m
                // foam tile, x = 18 m gives u = 2.
                return new Vector2((cos * x - sin * z) * inv + layout.offset.x, (sin * x + cos * z) * inv + layout.offset.y);
            }

            internal Part Take()
            {
                // The arrays are new copies, so the Part stays intact while the lists are cleared
                // and reused.
                var part = new Part(vb.ToArray(), ub.ToArray(), ib.ToArray());
                vb.Clear();
                ub.Clear();
                ib.Clear();
                return part;
            }

            // Foam in a ragged band around the water line.
            internal void BuildFoam(float h)
            {
                // Layout 0 with the 9 m tile; Contour and BuildMarks set their own before
                // emitting.
                uvLayout = 0;
                uvTile = FoamTile;
                int cw = nx - 1;
                foreach (int cell in cells)
                {
                    int x = cell % cw, z = cell / cw;
                    int n00 = z * nx + x, n10 = n00 + 1, n01 = n00 + nx, n11 = n01 + 1;
                    float a = ground[n00], b = ground[n10], c = ground[n01], d = ground[n11];
                    float lo = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
                    // Skips cells lying wholly below h - 0.2 or above h + 0.135; these margins are
                    // wider than the largest jittered reach (0.14 m down, about 0.05 m up).
                    if (Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) < h - FoamDown - FoamDown || lo > h + FoamUp + FoamDown) continue;
                    float px = origin.x + x * step, pz = origin.z + z * step;
                    var v00 = FoamV(n00, px, pz, h);
                    var v10 = FoamV(n10, px + step, pz, h);
                    var v01 = FoamV(n01, px, pz + step, h);
                    var v11 = FoamV(n11, px + step, pz + step, h);
                    // Each cell is cut along the same diagonal into two triangles, which are
                    // clipped and raised 3 cm.
                    ClipTri(v00, v01, v10, 0.03f);
                    ClipTri(v10, v01, v11, 0.03f);
                }
                FoamOut = Take();
            }

            // A stable pseudo-random value in [-0.5, 0.5] for a node.
            private static float Jit(int n, int salt)
            {
                // Integer hash using C#'s default unchecked wrapping multiply. The low 16 bits are
                // scaled to [-0.5, 0.5], so a node always gets the same jitter and the foam edge
                // holds still between rebuilds.
                int a = n * 374761393 + salt * 668265263;
                int b = (a ^ (int)((uint)a >> 13)) * 1274126177;
                return ((b ^ (int)((uint)b >> 16)) & 65535) / 65535f - 0.5f;
            }

            private ClipV FoamV(int n, float x, float z, float h)
            {
                float g = ground[n];
                // The vertex rests on the water over submerged ground. Age is positive where
                // ground is above the jittered lower limit, and above is positive where it is
                // below the upper one, so clipping keeps the band between them.
                return new ClipV(new Vector3(x, Mathf.Max(g, h), z),
                    g - (h - FoamDown * (1f + 0.8f * Jit(n, 1))),
                    h + FoamUp * (1f + 0.9f * Jit(n, 2)) - g);
            }

            private float GroundAt(float x, float z)
            {
                // Clamped just inside the last cell so that ix + 1 and iz + 1 stay on the grid; a
                // position past the edge reads the edge's height.
                float fx = Mathf.Clamp((x - origin.x) / step, 0f, nx - 1.001f);
                float fz = Mathf.Clamp((z - origin.z) / step, 0f, nz - 1.001f);
                int ix = (int)fx, iz = (int)fz;
                fx -= ix;
                fz -= iz;
                float a = ground[iz * nx + ix];
                float b = ground[iz * nx + ix + 1];
                float c = ground[(iz + 1) * nx + ix];
                float d = ground[(iz + 1) * nx + ix + 1];
                if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d)) return float.NaN;
                return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
            }

            // A strip along the contour at the given level, reaching land metres uphill and sea metres downhill.
            private void Contour(float level, float land, float sea, bool drape, float lift)
            {
                // Marching squares: Edge records where the contour crosses the cell's edges, and
                // consecutive pairs of crossings form segments, so a saddle with four crossings
                // gives two.
                int cw = nx - 1;
                foreach (int cell in cells)
                {
                    int x = cell % cw, z = cell / cw;
                    float a = ground[z * nx + x];
                    float b = ground[z * nx + x + 1];
                    float c = ground[(z + 1) * nx + x];
                    float d = ground[(z + 1) * nx + x + 1];
                    float px = origin.x + x * step, pz = origin.z + z * step;
                    int n = 0;
                    Edge(a, b, px, pz, px + step, pz, level, ref n);
                    Edge(b, d, px + step, pz, px + step, pz + step, level, ref n);
                    Edge(c, d, px, pz + step, px + step, pz + step, level, ref n);
                    Edge(a, c, px, pz, px, pz + step, level, ref n);
                    if (n < 2) continue;
                    // Negated height difference across the cell, from the high side to the low
                    // side; a flat cell has no direction and is skipped.
                    var downhill = -new Vector2(b + d - a - c, c + d - a - b);
                    if (downhill.sqrMagnitude < 1e-06f) continue;
                    downhill.Normalize();
                    for (int k = 0; k + 1 < n; k += 2)
                    {
                        var p0 = cross[k];
                        var p1 = cross[k + 1];
                        var along = new Vector2(p1.x - p0.x, p1.z - p0.z);
                        if (along.sqrMagnitude < 1e-06f) continue;
                        var side = new Vector2(-along.y, along.x).normalized;
                        // The strip's side vector is turned to point downhill, so land is measured
                        // uphill and sea downhill.
                        if (Vector2.Dot(side, downhill) < 0f) side = -side;
                        // Each segment is stretched 0.25 m at both ends, so strips from
                        // neighbouring cells overlap without gaps.
                        var ext = along.normalized * 0.25f;
                        var s0 = new Vector3(p0.x - ext.x, 0f, p0.z - ext.y);
                        var s1 = new Vector3(p1.x + ext.x, 0f, p1.z + ext.y);
                        var off = new Vector3(side.x, 0f, side.y);
                        StripQuad(s0 - off * land, s1 - off * land, s0 + off * sea, s1 + off * sea, level, drape, lift);
                    }
                }
            }

            private void Edge(float va, float vb, float xa, float za, float xb, float zb, float level, ref int n)
            {
                // No crossing when both ends are on the same side of the level; a fifth crossing
                // is ignored.
                if ((va < level) == (vb < level) || n >= 4) return;
                // Linear crossing point. For va = 1, vb = 3 and level 2, t = 0.5, halfway along
                // the edge.
                float t = (level - va) / (vb - va);
                cross[n++] = new Vector3(Mathf.Lerp(xa, xb, t), level, Mathf.Lerp(za, zb, t));
            }

            // Two-sided quad.
            private void StripQuad(Vector3 l0, Vector3 l1, Vector3 w0, Vector3 w1, float level, bool drape, float lift)
            {
                int b = vb.Count;
                StripV(l0, level, drape, lift);
                StripV(l1, level, drape, lift);
                StripV(w0, level, drape, lift);
                StripV(w1, level, drape, lift);
                // Both windings are emitted, so the strip shows from either side; each strip quad
                // adds 12 indices.
                ib.Add(b); ib.Add(b + 2); ib.Add(b + 1);
                ib.Add(b + 1); ib.Add(b + 2); ib.Add(b + 3);
                ib.Add(b); ib.Add(b + 1); ib.Add(b + 2);
                ib.Add(b + 1); ib.Add(b + 3); ib.Add(b + 2);
            }

            private void StripV(Vector3 v, float level, bool drape, float lift)
            {
                float y = level + lift;
                if (drape)
                {
                    float g = GroundAt(v.x, v.z);
                    // Draped strips follow the ground but never sink more than 0.3 m below the
                    // level; off-grid or unsampled points stay flat at the level.
                    if (!float.IsNaN(g)) y = Mathf.Max(g, level - 0.3f) + lift;
                }
                vb.Add(new Vector3(v.x, y, v.z));
                ub.Add(MarkUV(v.x, v.z));
            }

            private static float JitAt(float x, float z, int salt)
            {
                // Positions are snapped to 1/8 m, so the same world point computed in two
                // neighbouring cells gets the same jitter and their shared edges line up.
                int ix = Mathf.RoundToInt(x * 8f);
                int iz = Mathf.RoundToInt(z * 8f);
                return Jit(ix * 73856093 ^ iz * 19349663, salt);
            }

            // A point of a subdivided cell, with its age and height above water interpolated and,
            // off the cell's corners, jittered.
            private ClipV SubV(float x0, float z0, int sx, int sz, float a, float b, float c, float d,
                float fa, float fb, float fc, float fd, float h, int salt)
            {
                // tx and tz are 0, 0.5 or 1 with WetSub 2; height and age are interpolated
                // bilinearly from the cell's corners.
                float tx = sx / (float)WetSub, tz = sz / (float)WetSub;
                float y = Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
                float age = Mathf.Lerp(Mathf.Lerp(fa, fb, tx), Mathf.Lerp(fc, fd, tx), tz);
                float x = x0 + tx * step, z = z0 + tz * step;
                float inner = sx % 2 == 0 && sz % 2 == 0 ? 0f : 1f;
                // Off the corners the age moves by up to ±7 minutes and the height above water by
                // ±0.015 m, which roughens both edges.
                age += inner * 14f * JitAt(x, z, 3 + salt);
                float above = y - h + inner * 0.03f * JitAt(x, z, 7);
                return new ClipV(new Vector3(x, y, z), age, above);
            }

            // Minutes of wetness left at a node; under water, the average of its dry neighbours.
            private float AgeIn(int n, float now, float maxAge, float h)
            {
                // Minutes left for a dry node. For example, maxAge 40, now 100 and last wet at 80
                // leave 20.
                if (ground[n] >= h) return RawAge(n, now, maxAge);
                // A submerged node's stamp is current, so it would read a full maxAge; its dry
                // neighbours' ages are used instead, and without any the node counts as -120.
                float sum = 0f;
                int cnt = 0;
                int x = n % nx;
                // The left and right checks stop a neighbour index from wrapping onto the next
                // row; Near bounds-checks the rows above and below.
                Near(x > 0 ? n - 1 : -1, now, maxAge, h, ref sum, ref cnt);
                Near(x < nx - 1 ? n + 1 : -1, now, maxAge, h, ref sum, ref cnt);
                Near(n - nx, now, maxAge, h, ref sum, ref cnt);
                Near(n + nx, now, maxAge, h, ref sum, ref cnt);
                return cnt > 0 ? sum / cnt : -120f;
            }

            private void Near(int m, float now, float maxAge, float h, ref float sum, ref int cnt)
            {
                // Off-grid, unsampled and submerged neighbours are not counted.
                if (m < 0 || m >= ground.Length || float.IsNaN(ground[m]) || ground[m] < h) return;
                sum += RawAge(m, now, maxAge);
                cnt++;
            }

            private float RawAge(int n, float now, float maxAge)
            {
                float wet = lastWet[n];
                // Never wet gives -120, which keeps the node well below the clip line.
                return wet < 0f ? -120f : maxAge - (now - wet);
            }

            // Keeps the part of a polygon where age (or height above water) is positive.
            private static void ClipBy(List<ClipV> src, List<ClipV> dst, bool byAge)
            {
                // Clips against a single zero plane in the Sutherland–Hodgman manner. For da = 2
                // and db = -1 the new vertex lies at t = 2/3 along the edge.
                dst.Clear();
                for (int i = 0; i < src.Count; i++)
                {
                    var a = src[i];
                    var b = src[(i + 1) % src.Count];
                    float da = byAge ? a.age : a.above;
                    float db = byAge ? b.age : b.above;
                    if (da > 0f) dst.Add(a);
                    if ((da > 0f) != (db > 0f)) dst.Add(ClipV.Lerp(a, b, da / (da - db)));
                }
            }

            private void ClipTri(ClipV a, ClipV b, ClipV c, float lift)
            {
                clipA.Clear();
                clipA.Add(a);
                clipA.Add(b);
                clipA.Add(c);
                // Clipped by age first, then by height above water; fewer than three vertices
                // means nothing is left to draw.
                ClipBy(clipA, clipB, true);
                if (clipB.Count < 3) return;
                ClipBy(clipB, clipA, false);
                if (clipA.Count < 3) return;
                int start = vb.Count;
                foreach (var v in clipA)
                {
                    vb.Add(new Vector3(v.p.x, v.p.y + lift, v.p.z));
                    ub.Add(MarkUV(v.p.x, v.p.z));
                }
                // Clipping a triangle by linearly interpolated values leaves a convex polygon, so
                // a fan from its first vertex covers it.
                for (int i = 1; i + 1 < clipA.Count; i++)
                {
                    ib.Add(start);
                    ib.Add(start + i);
                    ib.Add(start + i + 1);
                }
            }

            // Three layers of wet sand drying at different ages, and the wrack line at the day's high water.
            internal void BuildMarks(float h, float now)
            {
                int cw = nx - 1;
                for (int layer = 0; layer < 3; layer++)
                {
                    // Layouts 2 to 4 with the 31 m tile; lifts of 0.037, 0.031 and 0.025 m keep
                    // the three layers from fighting for depth.
                    uvLayout = 2 + layer;
                    uvTile = WetTile;
                    float maxAge = WetAges[layer];
                    float lift = WetLift - 0.006f * layer;
                    foreach (int cell in cells)
                    {
                        int x = cell % cw, z = cell / cw;
                        int n00 = z * nx + x, n10 = n00 + 1, n01 = n00 + nx, n11 = n01 + 1;
                        float fa = AgeIn(n00, now, maxAge, h);
                        float fb = AgeIn(n10, now, maxAge, h);
                        float fc = AgeIn(n01, now, maxAge, h);
                        float fd = AgeIn(n11, now, maxAge, h);
                        // Cells with no drying time left anywhere, or lying wholly at or under the
                        // water, are skipped.
                        if (fa <= 0f && fb <= 0f && fc <= 0f && fd <= 0f) continue;
                        float a = ground[n00], b = ground[n10], c = ground[n01], d = ground[n11];
                        if (Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) <= h) continue;
                        float px = origin.x + x * step, pz = origin.z + z * step;
                        for (int sz = 0; sz < WetSub; sz++)
                        {
                            for (int sx = 0; sx < WetSub; sx++)
                            {
                                var v00 = SubV(px, pz, sx, sz, a, b, c, d, fa, fb, fc, fd, h, layer);
                                var v10 = SubV(px, pz, sx + 1, sz, a, b, c, d, fa, fb, fc, fd, h, layer);
                                var v01 = SubV(px, pz, sx, sz + 1, a, b, c, d, fa, fb, fc, fd, h, layer);
                                var v11 = SubV(px, pz, sx + 1, sz + 1, a, b, c, d, fa, fb, fc, fd, h, layer);
                                ClipTri(v00, v01, v10, lift);
                                ClipTri(v10, v01, v11, lift);
                            }
                        }
                    }
                    Out[layer] = Take();
                }
                uvLayout = 1;
                uvTile = WrackTile;
                // The wrack is drawn only once the highest water seen is more than 0.3 m above the
                // current line. It runs 0.4 m uphill and 0.3 m downhill from that contour, draped
                // and lifted 0.047 m.
                if (dayMax > h + 0.3f) Contour(dayMax, 0.4f, 0.3f, true, WetLift + 0.01f);
                Out[3] = Take();
            }
        }
    }
}
