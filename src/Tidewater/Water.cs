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
internal partial class Water : MonoBehaviour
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

    /// <summary>
    /// Zero, not NaN, while there is no interior water, so callers can add it without checking.
    /// </summary>
    public static float InsideOffset => Current != null && Current.haveInside ? Current.insideOffset : 0f;
    // Where each body of water stands, for the gauges. Indoors is the interior sea; no interior, no number.
    public static float SurfaceFor(bool insideFactory) => insideFactory ? InsideSurface : OutsideSurface;

    private static GameObject FloodSource()
    {
        var tod = TimeOfDay.Instance;
        // vanilla floods are index 4 of the weather effects
        if (tod == null || tod.effects == null || tod.effects.Length <= 4) return null;
        return tod.effects[4].effectObject;
    }

    /// <summary>
    /// Built once and shared by every surface, including in later scenes.
    /// </summary>
    private static Material _surfaceMat;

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
}
