/*
 * Plays ambient sea sound: a looping surf emitter placed at the nearest shore and occasional gull
 * calls, all decoded from embedded 16-bit PCM WAV resources. Create loads the clips once and
 * attaches the component. WarmClips can start decoding earlier on background tasks, so that Wav
 * only has to collect the results. Each frame, Update finds the listener, looks up the shore every
 * half second, glides the surf emitter toward it, sets its volume from the tide and schedules
 * gulls. Shared state such as the surf position, volume, call count and muffling sits in static
 * fields, and OnDestroy resets some of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GameNetcodeStuff;
using UnityEngine;

namespace Tidewater;
internal class Sound : MonoBehaviour
{
    public static Sound Current;
    public static AudioClip[] Gulls = System.Array.Empty<AudioClip>();
    public static AudioClip Foghorn, Surf;
    public static float Cutoff = 22000f;
    public static int GullCalls;
    public static float SurfVolume;
    public static Vector3 SurfAt;
    public static bool Muffled;
    /// <summary>
    /// Pending or finished decodes, keyed by file name; filled by WarmClips and read by Wav.
    /// </summary>
    private static readonly Dictionary<string, Task<(float[] samples, int channels, int rate)>> _decode = new();
    private static readonly string[] Names = ["foghorn.wav", "surf.wav", "gull_call.wav", "gull_mew1.wav", "gull_mew2.wav", "gull_flock.wav"];
    /// <summary>
    /// Any non-negative value forces the next gull call that many seconds from now, and is then
    /// cleared back to -1.
    /// </summary>
    public static float TestNextGull = -1f;
    private AudioSource surf, gull;
    private float nextGull, nextShore;
    private Vector3 shoreTarget;
    private bool haveShore;

    public static void Create(Transform host)
    {
        LoadClips();
        Current = host.gameObject.AddComponent<Sound>();
    }
    internal static void WarmClips()
    {
        foreach (var n in Names)
        {
            var name = n;
            // Each name starts a decode only once, however often this is called.
            if (!_decode.ContainsKey(name))
                _decode[name] = Task.Run(() => Decode(name));
        }
    }
    private static bool _loaded;
    private static void LoadClips()
    {
        // The guard makes loading run once per process, even if Create is called again.
        if (_loaded)
            return;
        _loaded = true;
        Foghorn = Wav("foghorn.wav");
        Surf = Wav("surf.wav");
        var gulls = new List<AudioClip>();
        foreach (var n in new[] { "gull_call.wav", "gull_mew1.wav", "gull_mew2.wav", "gull_flock.wav" })
        {
            var c = Wav(n);
            // A clip that fails to load is dropped, so Gulls may hold fewer than four entries, or
            // none.
            if (c != null)
                gulls.Add(c);
        }
        Gulls = gulls.ToArray();
        Plugin.Log.LogInfo($"Tidewater: sounds: foghorn {(Foghorn != null ? Foghorn.length.ToString("F1") + " s" : "missing")}, surf {(Surf != null ? Surf.length.ToString("F1") + " s" : "missing")}, {Gulls.Length} gull clips");
    }
    internal static AudioClip Wav(string name)
    {
        (float[] samples, int channels, int rate) w;
        // Uses the warmed task when one exists and has not faulted, blocking on Result if it is
        // still running; otherwise it decodes on this thread.
        try { w = _decode.TryGetValue(name, out var t) && !t.IsFaulted ? t.Result : Decode(name); }
        catch (Exception e) { Plugin.Log.LogWarning($"Tidewater: sound {name}: {e.Message}"); return null; }
        if (w.samples == null)
            return null;
        // The length is given in frames per channel; for example, 44100 interleaved stereo samples
        // give 22050 frames.
        var clip = AudioClip.Create("Tidewater_" + Path.GetFileNameWithoutExtension(name), w.samples.Length / w.channels, w.channels, w.rate, false);
        clip.SetData(w.samples, 0);
        return clip;
    }
    private static (float[] samples, int channels, int rate) Decode(string name)
    {
        try
        {
            using var stream = typeof(Sound).Assembly.GetManifestResourceStream("Tidewater.Audio." + name);
            if (stream == null)
            {
                Plugin.Log.LogWarning($"Tidewater: no embedded sound {name}");
                // A null sample array is the failure signal; Wav turns it into a null clip.
                return (null, 1, 22050);
            }
            var r = new BinaryReader(stream);
            if (new string(r.ReadChars(4)) != "RIFF")
                return (null, 1, 22050);
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE")
                return (null, 1, 22050);
            var channels = 1;
            var rate = 22050;
            var bits = 16;
            while (stream.Position + 8 <= stream.Length)
            {
                var id = new string(r.ReadChars(4));
                var size = r.ReadInt32();
                if (id == "fmt ")
                {
                    var format = r.ReadInt16();
                    channels = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                    // Skips any extension bytes so the reader lands on the next chunk header.
                    if (size > 16)
                        r.ReadBytes(size - 16);
                    if (format == 1 && bits == 16)
                        continue;
                    Plugin.Log.LogWarning($"Tidewater: {name} is not 16-bit PCM");
                    return (null, 1, 22050);
                }
                if (id == "data")
                {
                    var count = size / 2;
                    var f = new float[count];
                    var b = r.ReadBytes(count * 2);
                    for (var i = 0; i < count; i++)
                        f[i] = (short)(b[2 * i] | (b[2 * i + 1] << 8)) / 32768f;
                    return (f, channels, rate);
                }
                // Skips chunks it does not use; RIFF pads odd sizes, so a 7-byte chunk takes 8
                // bytes.
                r.ReadBytes(size + (size & 1));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Tidewater: sound {name}: {e.Message}"); }
        return (null, 1, 22050);
    }

    private void Start()
    {
        surf = Source("TidewaterSurf", 6f, 70f);
        surf.loop = true;
        surf.clip = Surf;
        surf.volume = 0f;
        if (Surf != null)
        {
            // Starts at a random point so the loop does not begin at the same place each time.
            surf.time = UnityEngine.Random.Range(0f, Surf.length * 0.9f);
            surf.Play();
        }
        gull = Source("TidewaterGull", 10f, 140f);
        // The first gull comes 4 to 10 seconds after start.
        nextGull = Time.time + UnityEngine.Random.Range(4f, 10f);
    }
    private AudioSource Source(string name, float min, float max)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        // Fully 3D, with linear falloff from min to max distance and no Doppler; it uses the
        // game's ambience mixer group when one is found.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = min;
        src.maxDistance = max;
        src.dopplerLevel = 0f;
        src.spread = 60f;
        var m = SoundManager.Instance;
        if (m != null && m.ambienceAudio != null && m.ambienceAudio.outputAudioMixerGroup != null)
            src.outputAudioMixerGroup = m.ambienceAudio.outputAudioMixerGroup;
        return src;
    }
    private static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    private static Transform Ears()
    {
        var start = StartOfRound.Instance;
        if (start != null && start.audioListener != null)
            return start.audioListener.transform;
        var local = Local;
        return local != null && local.gameplayCamera != null ? local.gameplayCamera.transform : null;
    }

    private void Update()
    {
        var ears = Ears();
        var local = Local;
        var ocean = Water.OutsideSurface;
        // Runs before the early return, so the muffle statics stay current even when there is no
        // player or ocean.
        ReadMuffle();
        if (ears == null || local == null || float.IsNaN(ocean))
            return;
        var inside = local.isInsideFactory;
        var hangar = local.isInHangarShipRoom;
        var day = Tide.Today;
        if (Time.unscaledTime >= nextShore)
        {
            // Throttled on unscaled time, so the shore search runs twice a second even when time
            // is scaled.
            nextShore = Time.unscaledTime + 0.5f;
            haveShore = Sea.NearestShore(ears.position, ocean, out shoreTarget);
        }
        if (haveShore)
        {
            var p = surf.transform;
            // A zero SurfAt means no position yet, so the emitter snaps to the shore; after that
            // it glides at 12 units per second instead of jumping.
            var next = SurfAt == Vector3.zero ? shoreTarget : Vector3.MoveTowards(SurfAt, shoreTarget, 12f * Time.deltaTime);
            SurfAt = next;
            p.position = next;
        }
        var tideLevel = day.Valid ? Mathf.InverseLerp(Tide.LowWater(day), Tide.HighWater(day), Tide.HeightNow()) : 0.5f;
        // Outdoors the wash is well up, as the ocean is a sound to be outside with; at the ship it is a murmur.
        var target = !haveShore || inside ? 0f : Mathf.Lerp(0.55f, 0.9f, tideLevel) * (hangar ? 0.45f : 1f);
        // At half a tide level, the target is 0.725, or about 0.33 in the hangar; the ramp of 0.5
        // per second takes 1.8 s to go from 0 to 0.9.
        SurfVolume = surf.volume = Mathf.MoveTowards(surf.volume, target, 0.5f * Time.deltaTime);
        if (TestNextGull >= 0f)
        {
            nextGull = Time.time + TestNextGull;
            TestNextGull = -1f;
        }
        if (Time.time < nextGull)
            return;
        // Less often as the water rises.
        var gap = Mathf.Lerp(7f, 16f, tideLevel);
        // At low water the gap is 7, giving 4.2 to 10.5 s; at high water it is 16, giving 9.6 to
        // 24 s. The timer is rescheduled before the checks below, so a skipped call still uses up
        // its slot.
        nextGull = Time.time + UnityEngine.Random.Range(gap * 0.6f, gap * 1.5f);
        var time = TimeOfDay.Instance;
        // A missing TimeOfDay counts as daytime.
        var daytime = time == null || time.normalizedTimeOfDay < 0.8f;
        if (inside || !daytime || !haveShore || Gulls.Length == 0)
            return;
        var horizontal = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(15f, 45f);
        // Places the call 15 to 45 units out from the shore point and 8 to 18 units up.
        gull.transform.position = shoreTarget + new Vector3(horizontal.x, UnityEngine.Random.Range(8f, 18f), horizontal.y);
        gull.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
        gull.PlayOneShot(Gulls[UnityEngine.Random.Range(0, Gulls.Length)], UnityEngine.Random.Range(0.55f, 0.85f) * (hangar ? 0.5f : 1f));
        GullCalls++;
    }
    private static void ReadMuffle()
    {
        var pass = HUDManager.Instance != null ? HUDManager.Instance.audioListenerLowPass : null;
        // Muffled only when an enabled low-pass filter cuts below 1000 Hz; with no filter, or a
        // disabled one, the cutoff reads as 22000.
        Muffled = pass != null && pass.enabled && pass.cutoffFrequency < 1000f;
        Cutoff = pass != null && pass.enabled ? pass.cutoffFrequency : 22000f;
    }
    private void OnDestroy()
    {
        if (Current == this)
            Current = null;
        // Resetting SurfAt makes the next instance snap to the shore rather than glide from a
        // stale point.
        SurfAt = Vector3.zero;
        Muffled = false;
        Cutoff = 22000f;
    }
}
