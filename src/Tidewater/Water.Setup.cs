using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace Tidewater
{
    /// <summary>
    /// The scene's copy of the vanilla flood object: a box trigger and a QuicksandTrigger set to
    /// water, so the vanilla wading math, callbacks and ambience all run. The script dies with the
    /// scene, which is what puts it back to dry.
    /// </summary>
    internal partial class Water : MonoBehaviour
    {
        /// <summary>Our water's world height this frame; NaN when no campaign has loaded here</summary>
        public static float Shown => Current != null ? Current.shown : float.NaN;
        /// <summary>Outside water's world height this frame; NaN when no campaign loaded here</summary>
        public static float OutsideSurface =>
            Current != null && Current.outside != null ? Current.shown : float.NaN;
        /// <summary>Interior water's world height this frame — only valid when the interior
        /// clone exists; NaN otherwise</summary>
        public static float InsideSurface =>
            Current != null && Current.inside != null ? Current.shown + Current.insideOffset : float.NaN;

        /// <summary>World position of the main entrance; zero until the entrances have been found.</summary>
        public static Vector3 Headland => Current != null ? Current.headland : Vector3.zero;

        /// <summary>Adds water to the scene that just loaded; false if there is nothing to copy it from.</summary>
        public static bool TryCreate(Scene moon)
        {
            // Without the vanilla flood object there is nothing to clone triggers, audio or
            // ambience from, so no water is added and the caller keeps the scene dry.
            var flood = FloodSource();
            if (flood == null) { Plugin.Log.LogWarning("Tidewater: no vanilla flood object to copy"); return false; }

            var holder = new GameObject("TidewaterWater");
            // The holder must belong to the loaded scene so that it and every child built below
            // are destroyed when that scene unloads.
            SceneManager.MoveGameObjectToScene(holder, moon);
            var me = holder.AddComponent<Water>();

            // Cleared before Sea.Create so state left over from a previous scene does not leak
            // into this one.
            Sea.ForgetLiveLit();
            Sea.TextureMs = 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            // Each call returns the milliseconds since the previous call and moves the mark, so
            // the logged parts add up to the total.
            string Lap() { double n = sw.Elapsed.TotalMilliseconds; double d = n - last; last = n; return d.ToString("F0"); }

            Sea.Create(holder.transform);
            string tSea = Lap();

            Sound.Create(holder.transform);
            string tSounds = Lap();

            Splashes.Create(holder.transform);
            DriftPile.Create(holder.transform);
            Flats.Create(holder.transform);
            Channel.Create(holder.transform);
            // The sea Dredger comes in place of the eel.
            if (!Plugin.DredgerSea.Value) Eel.Create(holder.transform);
            Daylight.Create(holder.transform);
            string tOthers = Lap();

            // worldPositionStays keeps the clone where Instantiate placed it; Update moves it to
            // the tide height every frame anyway.
            me.outside = Clone(flood, "TideWater_Outside", false, out me.outsideAudio);
            me.outside.SetParent(holder.transform, worldPositionStays: true);

            // Set only after everything is built, so the static surface properties stay NaN until
            // the outside water exists.
            Current = me;

            string tRest = Lap();
            Plugin.Log.LogInfo($"Tidewater: outside water on; scene setup {sw.Elapsed.TotalMilliseconds:F0} ms " +
                $"(sea {tSea}, sounds {tSounds}, others {tOthers}, water and sea material {tRest})");
            return true;
        }

        /// <summary>Copies the vanilla flood object without its weather script, turns every trigger
        /// on it into water of the given footprint, stops and hides its particles, silences its
        /// audio and puts our own surface on it.</summary>
        static Transform Clone(GameObject src, string name, bool insideWater, out AudioSource audio)
        {
            // Copy while inactive so no Awake runs before the weather script is stripped.
            bool wasActive = src.activeSelf;
            src.SetActive(false);
            // The source is put back to its previous active state right away, so the live scene
            // object is left as it was.
            GameObject go = UnityEngine.Object.Instantiate(src);
            src.SetActive(wasActive);
            go.name = name;
            // DestroyImmediate runs while the copy is still inactive, so the weather script never
            // gets an Awake or Update on the copy.
            foreach (var fw in go.GetComponentsInChildren<FloodWeather>(true)) UnityEngine.Object.DestroyImmediate(fw);

            // Interior water covers 300 m and outside water 1200 m, used both for the trigger
            // footprint and for the visible surface.
            float zone = insideWater ? 300f : 1200f;
            var mine = go.GetComponentsInChildren<QuicksandTrigger>(true);
            foreach (var q in mine)
            {
                q.isWater = true;
                q.isInsideWater = insideWater;
                Reshape(q, go.transform, zone);
            }
            // Only used when the source had no QuicksandTrigger at all, so every clone still ends
            // up with exactly one water volume.
            if (mine.Length == 0)
            {
                // No trigger on the source: add one of our own
                var triggerGo = new GameObject("TideWaterTrigger") { layer = 0 };
                triggerGo.transform.SetParent(go.transform, false);
                var q = triggerGo.AddComponent<QuicksandTrigger>();
                q.isWater = true;
                q.isInsideWater = insideWater;
                q.audioClipIndex = 1;
                q.movementHinderance = 0.7f;
                Reshape(q, go.transform, zone);
            }
            Plugin.Log.LogInfo($"Tidewater: {name} from '{src.name}': {mine.Length} copied water trigger(s)" +
                $"{(mine.Length == 0 ? ", added our own" : "")}");

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping with StopEmittingAndClear also removes particles already alive, and
                // hiding the renderer keeps anything emitted later out of view.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var psr = ps.GetComponent<Renderer>();
                if (psr != null) psr.enabled = false;
            }

            AddSurface(go.transform, zone);

            // The copy's ambience starts silent; Update fades the outside one in.
            audio = go.GetComponentsInChildren<AudioSource>(true).FirstOrDefault();
            // Volume starts at zero so nothing can be heard on the frame the copy becomes active;
            // Update raises it later.
            if (audio != null) audio.volume = 0f;
            go.SetActive(true);
            return go.transform;
        }

        static void AddSurface(Transform root, float width)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Plane);
            go.name = "TideSurface";
            var col = go.GetComponent<Collider>();
            // The plane's collider is removed so the surface is only drawn and neither blocks
            // movement nor takes part in raycasts.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.layer = LayerMask.NameToLayer("Default");
            go.transform.SetParent(root, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            // 10 m mesh; convert our width in metres through the root's scale chain on both axes
            var p = root.lossyScale;
            // A 1200 m width under a root scaled 2 on x gives 1200 / 10 / 2 = 60 on that axis; the
            // 0.0001 floor avoids dividing by zero.
            go.transform.localScale = new Vector3(
                width / 10f / Mathf.Max(Mathf.Abs(p.x), 0.0001f),
                1f,
                width / 10f / Mathf.Max(Mathf.Abs(p.z), 0.0001f));
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Built once and shared by every surface; if no HDRP/Lit shader can be found it stays
            // null and the plane keeps its default material.
            if (_surfaceMat == null) _surfaceMat = SurfaceMaterial();
            if (_surfaceMat != null) mr.sharedMaterial = _surfaceMat;

            Sea.RegisterSurface(mr, width);
            Plugin.Log.LogInfo($"Tidewater: surface {width:F0} m on {root.name}, " +
                              $"material {(_surfaceMat != null ? _surfaceMat.shader.name : "default")}");
        }

        /// <summary>
        /// A copy of the first HDRP/Lit material in the scene (or a fresh one), stripped of its
        /// textures and set dark, smooth, opaque and single-sided.
        /// </summary>
        static Material SurfaceMaterial()
        {
            // Searches every mesh renderer in the scene, which is costly, so it runs at most once
            // while the cached material is missing.
            var src = UnityEngine.Object.FindObjectsOfType<MeshRenderer>()
                .Select(m => m.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit");
            var mat = src != null
                ? new Material(src)
                : Shader.Find("HDRP/Lit") != null ? new Material(Shader.Find("HDRP/Lit")) : null;
            if (mat == null) return null;
            mat.name = "TidewaterSurface";

            // Textures are cleared and the matching keywords turned off so the copied Lit material
            // draws as a plain surface.
            foreach (string t in new[]
            {
                "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap",
                "_BentNormalMap", "_HeightMap",
            })
                if (mat.HasProperty(t)) mat.SetTexture(t, null);
            foreach (string k in new[]
            {
                "_NORMALMAP", "_MASKMAP", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP", "_BENTNORMALMAP",
                "_HEIGHTMAP", "_ALPHATEST_ON",
            })
                mat.DisableKeyword(k);

            var dark = new Color(0.09f, 0.15f, 0.14f);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", dark);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", dark);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.88f);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", Color.black);
            if (mat.HasProperty("_AlphaCutoffEnable")) mat.SetFloat("_AlphaCutoffEnable", 0f);
            if (mat.HasProperty("_DoubleSidedEnable")) mat.SetFloat("_DoubleSidedEnable", 0f);
            return mat;
        }

        /// <summary>Logs the trigger's old bounds, then makes its collider a box trigger of the
        /// given width hanging below the root; a collider that is not a box is replaced.</summary>
        static void Reshape(QuicksandTrigger q, Transform root, float width)
        {
            var col = q.GetComponent<Collider>();
            if (col != null)
                Plugin.Log.LogInfo($"Tidewater: water trigger {q.name} was {col.GetType().Name} bounds " +
                    $"{col.bounds.min.y - root.position.y:F1}..{col.bounds.max.y - root.position.y:F1} m about the surface, " +
                    $"{col.bounds.size.x:F0} x {col.bounds.size.z:F0} m");
            // Only a BoxCollider is kept; any other shape is destroyed first, because a GameObject
            // can hold only one collider of each type.
            var box = col as BoxCollider;
            if (box == null)
            {
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
                box = q.gameObject.AddComponent<BoxCollider>();
            }
            box.isTrigger = true;

            var t = q.transform;
            var l = t.lossyScale;
            // Sizes are set in local units, so the world size is divided by the lossy scale; the
            // 0.0001 floor guards a zero or flipped scale.
            float sx = Mathf.Max(Mathf.Abs(l.x), 0.0001f);
            float sy = Mathf.Max(Mathf.Abs(l.y), 0.0001f);
            float sz = Mathf.Max(Mathf.Abs(l.z), 0.0001f);
            // 60 m deep, hanging below the root
            var worldCenter = new Vector3(root.position.x, root.position.y - 30f, root.position.z);
            // The centre sits 30 m below the root, so the 60 m box reaches from the water surface
            // down to 60 m below it.
            box.center = t.InverseTransformPoint(worldCenter);
            box.size = new Vector3(width / sx, 60f / sy, width / sz);
        }

        /// <summary>
        /// Finds the factory's main entrance and its inside counterpart once generation is done and
        /// builds the second copy of the water at the height difference between them.
        /// </summary>
        void TryFindInside()
        {
            // Runs every frame until it succeeds, and never again once the interior water exists,
            // or the headland is found while interior flooding is switched off.
            if (haveInside || !Plugin.FloodInterior.Value && headland != Vector3.zero) return;
            if (RoundManager.Instance == null || !RoundManager.Instance.dungeonCompletedGenerating) return;

            var teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            var main = teleports.FirstOrDefault(t => t.isEntranceToBuilding && t.entranceId == 0);
            var mainInside = teleports.FirstOrDefault(t => !t.isEntranceToBuilding && t.entranceId == 0);
            // Both sides of entrance 0 are needed; until they exist this returns quietly and is
            // tried again on the next frame.
            if (main == null || mainInside == null) return;

            Vector3 mainAt = main.entrancePoint != null ? main.entrancePoint.position : main.transform.position;
            Vector3 insideAt = mainInside.entrancePoint != null ? mainInside.entrancePoint.position : mainInside.transform.position;
            // Vertical gap between the inside and outside ends of the main entrance, e.g. outside
            // at 2 and inside at -150 gives -152 m.
            insideOffset = insideAt.y - mainAt.y;

            // The headland: the main entrance's own position.
            headland = main.transform.position;
            if (!Plugin.FloodInterior.Value) return;

            var flood = FloodSource();
            if (flood == null) return;
            inside = Clone(flood, "TideWater_Inside", true, out var insideAudio);
            // The interior copy stays silent, because Update only drives the outside audio source.
            if (insideAudio != null) insideAudio.enabled = false;
            inside.SetParent(transform, worldPositionStays: true);
            // The horizontal position taken here stays fixed, since Update only ever changes the
            // interior water's y.
            inside.position = insideAt;
            haveInside = true;
            Plugin.Log.LogInfo($"Tidewater: interior water on; main entrance outside y {mainAt.y:F1}, inside y {insideAt.y:F1}");
        }

        void OnDestroy()
        {
            // Only clears the static reference if it still points here, so a newer scene's water
            // is not dropped.
            if (Current == this) Current = null;
            Floaters.Clear();
            Warnings.Clear();
        }
    }
}
