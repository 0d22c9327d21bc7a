using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Tidewater;

/// <summary>
/// The sea: the vanilla flood object, copied into the moon scene once for the outside
/// water (always) and once more for the interior (only if interior flooding is on and
/// the dungeon has finished generating). Both follow the tide height every frame.
/// </summary>
internal class Water : MonoBehaviour
{
    /// <summary>
    /// Set only once the outside water exists, and cleared in OnDestroy, so the static getters
    /// below see null between moons.
    /// </summary>
    public static Water Current;
    /// <summary>
    /// World height of the water is the tide height plus this plus Net.SeaOffset. A tide of 2 with
    /// no offset puts the surface at y -5.
    /// </summary>
    public const float Datum = -7f;

    private Transform outside, inside;
    private AudioSource outsideAudio;
    private float insideOffset;
    private bool haveInside;
    private Vector3 headland;
    /// <summary>
    /// NaN until the first Update, so the getters give NaN before the water has ever been placed.
    /// </summary>
    private float shown = float.NaN;

    public static float Shown => Current != null ? Current.shown : float.NaN;
    public static float OutsideSurface => Current != null && Current.outside != null ? Current.shown : float.NaN;
    public static float InsideSurface => Current != null && Current.inside != null ? Current.shown + Current.insideOffset : float.NaN;
    /// <summary>
    /// Zero, not NaN, while there is no interior water, so callers can add it without checking.
    /// </summary>
    public static float InsideOffset => Current != null && Current.haveInside ? Current.insideOffset : 0f;
    // Where each body of water stands, for the gauges. Indoors is the interior sea; no interior, no number.
    public static float SurfaceFor(bool insideFactory) => insideFactory ? InsideSurface : OutsideSurface;
    public static Vector3 Headland => Current != null ? Current.headland : Vector3.zero;

    /// <summary>
    /// Returns false and builds nothing if there is no flood object to copy. The scenery is built
    /// before the water, and Current is set last.
    /// </summary>
    public static bool TryCreate(Scene moon)
    {
        var src = FloodSource();
        if (src == null) { Plugin.Log.LogWarning("Tidewater: no vanilla flood object to copy"); return false; }
        var go = new GameObject("TidewaterWater");
        SceneManager.MoveGameObjectToScene(go, moon);
        var w = go.AddComponent<Water>();
        Sea.ForgetLiveLit();
        Sea.TextureMs = 0f;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        // Milliseconds since the previous lap, rounded to whole numbers, for the setup log.
        string Lap() { double t = sw.Elapsed.TotalMilliseconds; var d = t - last; last = t; return d.ToString("F0"); }
        // What you see first: open water and the horizon.
        Sea.Create(go.transform);
        var sAmb = Lap();
        Sound.Create(go.transform);
        var sSound = Lap();
        Splashes.Create(go.transform);
        DriftPile.Create(go.transform);
        Flats.Create(go.transform);
        Channel.Create(go.transform);
        Daylight.Create(go.transform);
        var sScene = Lap();
        w.outside = Clone(src, "TideWater_Outside", insideWater: false, out w.outsideAudio);
        w.outside.SetParent(go.transform, true); // the water is the weather; it lives on the moon, not on the ship
        // Current is only replaced after the clone succeeds. An exception in Clone leaves the
        // previous value.
        Current = w;
        var sWater = Lap();
        Plugin.Log.LogInfo($"Tidewater: outside water on; scene setup {sw.Elapsed.TotalMilliseconds:F0} ms (sea {sAmb}, sounds {sSound}, others {sScene}, water and sea material {sWater})");
        return true;
    }

    private static GameObject FloodSource()
    {
        var tod = TimeOfDay.Instance;
        // vanilla floods are index 4 of the weather effects
        if (tod == null || tod.effects == null || tod.effects.Length <= 4) return null;
        return tod.effects[4].effectObject;
    }

    private static Transform Clone(GameObject src, string name, bool insideWater, out AudioSource audio)
    {
        // copy the source while it is inactive, so the copy does not wake before it is stripped
        bool prev = src.activeSelf; src.SetActive(false);
        // The source's active state is restored at once, so the vanilla flood object is left as it
        // was.
        var go = Object.Instantiate(src); src.SetActive(prev);
        go.name = name;
        // the copy must not make weather of its own: remove its weather script before waking it
        foreach (var f in go.GetComponentsInChildren<FloodWeather>(true)) Object.DestroyImmediate(f);
        // the outside water is wide, the interior water narrower
        float width = insideWater ? 300f : 1200f;
        // every copied water trigger becomes a box reaching down from the surface
        var triggers = go.GetComponentsInChildren<QuicksandTrigger>(true);
        foreach (var t in triggers) { t.isWater = true; t.isInsideWater = insideWater; Reshape(t, go.transform, width); }
        // With nothing to copy, a trigger of our own is added, with the same water flags and box.
        if (triggers.Length == 0)
        {
            var own = new GameObject("TideWaterTrigger") { layer = 0 /* Default */ };
            own.transform.SetParent(go.transform, false);
            var q = own.AddComponent<QuicksandTrigger>();
            q.isWater = true; q.isInsideWater = insideWater; q.audioClipIndex = 1; q.movementHinderance = 0.7f;
            Reshape(q, go.transform, width);
        }
        Plugin.Log.LogInfo($"Tidewater: {name} from '{src.name}': {triggers.Length} copied water trigger(s){(triggers.Length == 0 ? ", added our own" : "")}");
        // the copy's own particle systems stay silent and hidden
        foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true)) { p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var r = p.GetComponent<Renderer>(); if (r != null) r.enabled = false; }
        // a flat plane to show the water's surface
        AddSurface(go.transform, width);
        // Only the first audio source is kept, and muted; Update raises the outside one's volume.
        audio = go.GetComponentsInChildren<AudioSource>(true).FirstOrDefault();
        if (audio != null) audio.volume = 0f;
        go.SetActive(true);
        return go.transform;
    }

    /// <summary>
    /// Built once and shared by every surface, including in later scenes.
    /// </summary>
    private static Material _surfaceMat;

    private static void AddSurface(Transform root, float width)
    {
        var s = GameObject.CreatePrimitive(PrimitiveType.Plane);
        s.name = "TideSurface";
        // The plane's collider goes, so the surface itself never blocks anything; the trigger
        // boxes do the work.
        var col = s.GetComponent<Collider>(); if (col != null) Object.DestroyImmediate(col);
        s.layer = 0;
        s.transform.SetParent(root, false);
        s.transform.localPosition = Vector3.zero;
        s.transform.rotation = Quaternion.identity;
        var r = root.lossyScale; // a plane is 10 m on a side before model scale
        // Scaled to the world size whatever the root's scale. Width 1200 with root scale 2 gives a
        // local scale of 60, so 60 × 10 m × 2 = 1200 m. The 1e-4 floor avoids dividing by zero.
        s.transform.localScale = new Vector3(width / 10f / Mathf.Max(Mathf.Abs(r.x), 1e-4f), 1f, width / 10f / Mathf.Max(Mathf.Abs(r.z), 1e-4f));
        var mr = s.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (_surfaceMat == null) _surfaceMat = SurfaceMaterial();
        if (_surfaceMat != null) mr.sharedMaterial = _surfaceMat;
        Sea.RegisterSurface(mr, width);
        Plugin.Log.LogInfo($"Tidewater: surface {width:F0} m on {root.name}, material {(_surfaceMat != null ? _surfaceMat.shader.name : "default")}");
    }

    /// <summary>
    /// The sea's paint: a copy of a level material using HDRP/Lit (or a fresh one from the
    /// shader) with its texture maps cleared and the look of this sea written over, one
    /// shared instance for every surface.
    /// </summary>
    private static Material SurfaceMaterial()
    {
        // A Lit material already in the level is copied, so it keeps the render pipeline's
        // settings. If there is none, a fresh one comes from the shader; with neither, the plane
        // keeps its default material.
        var lit = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Select(m => m.sharedMaterial)
            .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit");
        var m = lit != null ? new Material(lit) : Shader.Find("HDRP/Lit") != null ? new Material(Shader.Find("HDRP/Lit")) : null;
        if (m == null) return null;
        m.name = "TidewaterSurface";
        // Maps are cleared and their keywords turned off, so the flat colour below is all that
        // shows.
        foreach (var p in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap", "_BentNormalMap", "_HeightMap" })
            if (m.HasProperty(p)) m.SetTexture(p, null);
        foreach (var k in new[] { "_NORMALMAP", "_MASKMAP", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP", "_BENTNORMALMAP", "_HEIGHTMAP", "_ALPHATEST_ON" })
            m.DisableKeyword(k);
        var c = new Color(0.09f, 0.15f, 0.14f);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.88f);
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
        if (m.HasProperty("_AlphaCutoffEnable")) m.SetFloat("_AlphaCutoffEnable", 0f);
        if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 0f); // we want the top
        return m;
    }

    /// <summary>
    /// Any non-box collider is swapped for a box trigger, width × 60 m in world size, with its top
    /// at the root's height.
    /// </summary>
    private static void Reshape(QuicksandTrigger q, Transform root, float width)
    {
        var col = q.GetComponent<Collider>();
        // log the original before we throw it away
        if (col != null)
            Plugin.Log.LogInfo($"Tidewater: water trigger {q.name} was {col.GetType().Name} bounds {col.bounds.min.y - root.position.y:F1}..{col.bounds.max.y - root.position.y:F1} m about the surface, {col.bounds.size.x:F0} x {col.bounds.size.z:F0} m");
        var box = col as BoxCollider;
        if (box == null)
        {
            if (col != null) Object.DestroyImmediate(col);
            box = q.gameObject.AddComponent<BoxCollider>();
        }
        box.isTrigger = true;
        // measure in the trigger's own frame, so a rotated or stretched source gets the right box too
        var t = q.transform;
        var s = t.lossyScale;
        float sx = Mathf.Max(Mathf.Abs(s.x), 1e-4f), sy = Mathf.Max(Mathf.Abs(s.y), 1e-4f), sz = Mathf.Max(Mathf.Abs(s.z), 1e-4f);
        // 30 m below the root, with a box 60 m tall, puts the box top exactly at the water
        // surface.
        var want = new Vector3(root.position.x, root.position.y - 30f, root.position.z); // mid of box in world space
        box.center = t.InverseTransformPoint(want);
        // Sizes are divided by the trigger's scale. Width 1200 on a scale of (2, 1, 2) gives 600 ×
        // 60 × 600 local, which is 1200 × 60 × 1200 m.
        box.size = new Vector3(width / sx, 60f / sy, width / sz);
    }

    private void TryFindInside()
    {
        // Called every frame until it succeeds. Each early return leaves haveInside false, so it
        // simply tries again next frame.
        if (haveInside || !Plugin.FloodInterior.Value) return;
        if (RoundManager.Instance == null || !RoundManager.Instance.dungeonCompletedGenerating) return;
        var ets = Object.FindObjectsOfType<EntranceTeleport>();
        // 0 is the main door
        var outDoor = ets.FirstOrDefault(t => t.isEntranceToBuilding && t.entranceId == 0);
        var inDoor = ets.FirstOrDefault(t => !t.isEntranceToBuilding && t.entranceId == 0);
        if (outDoor == null || inDoor == null) return;
        var o = outDoor.entrancePoint != null ? outDoor.entrancePoint.position : outDoor.transform.position;
        var n = inDoor.entrancePoint != null ? inDoor.entrancePoint.position : inDoor.transform.position;
        // Height of the interior door relative to the outside door. Outside y 10 and inside y -190
        // give -200, so the interior water stands 200 m below the outside water.
        insideOffset = n.y - o.y;
        headland = outDoor.transform.position;
        var src = FloodSource();
        if (src == null) return;
        inside = Clone(src, "TideWater_Inside", insideWater: true, out var insideAudio);
        // Only the outside water makes sound.
        if (insideAudio != null) insideAudio.enabled = false;
        inside.SetParent(transform, true); // flood and water live on the moon, with the dungeon
        // Update keeps its height at the tide from here on
        inside.position = n;
        haveInside = true;
        Plugin.Log.LogInfo($"Tidewater: interior water on; main entrance outside y {o.y:F1}, inside y {n.y:F1}");
    }

    private void Update()
    {
        if (!haveInside) TryFindInside();
        float y = Tide.HeightNow() + Datum + Net.SeaOffset;
        shown = y;
        // The outside water is centred on the world origin. Only its height moves.
        if (outside != null) outside.position = new Vector3(0, y, 0);
        if (inside != null) inside.position = new Vector3(inside.position.x, y + insideOffset, inside.position.z);
        Floaters.Tick(Time.deltaTime);
        Warnings.Tick();
        // the flood sound follows the local player at the surface and fades out when something blocks the way from the camera
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (outsideAudio == null || me == null || StartOfRound.Instance == null) return;
        // Indoors the outside sound is cut at once, not faded.
        if (me.isInsideFactory) { outsideAudio.volume = 0f; return; }
        // The sound sits 3 m above the surface, straight above or below the player.
        var earat = new Vector3(me.transform.position.x, y + 3f, me.transform.position.z);
        outsideAudio.transform.position = earat;
        // Triggers are ignored, so the water's own trigger box never counts as cover.
        bool covered = Physics.Linecast(me.gameplayCamera.transform.position, earat, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // Eases toward the target at 0.5 × dt per frame, so about 40% of the remaining distance in
        // a second.
        outsideAudio.volume = Mathf.Lerp(outsideAudio.volume, covered ? 0f : 1f, 0.5f * Time.deltaTime);
    }

    private void OnDestroy()
    {
        // Only clears Current if it is still this one, so a newer Water is not dropped.
        if (Current == this) Current = null;
        Floaters.Clear();
        Warnings.Clear();
    }
}
