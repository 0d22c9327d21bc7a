using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Tidewater.Dredger;

// The Dredger, made visible. It is a bent tube: a long axial spine that whips each
// vertebra about, a skull and a jaw that opens.
//
// The tube is bent by writing the spine's own transforms. It HAS to happen in a LateUpdate
// that runs after the Animator: an animator on the parent rewrites the whole subtree and
// would erase every bend.
//
// The spine, skull and jaw come from the bundle. If they are not there at start the body
// is left unbent and only rolls over when it dies.
public class DredgerView : MonoBehaviour
{
    /// <summary>
    /// The name lookup, both spine arrays and the point-to-point length all hang on this count.
    /// Bones are found as "Spine01" to "Spine24".
    /// </summary>
    private const int Bones = 24;
    // About 4.6 m over 24 bones, point to point.
    private const float BoneLen = 0.19167f;

    private static readonly Color Pit = new(0.451f, 0.949f, 0.851f);

    private DredgerAI ai;
    private Transform model;

    private readonly Transform[] spine = new Transform[Bones];
    private readonly Quaternion[] restSpine = new Quaternion[Bones];
    private Transform skull;
    private Transform jaw;
    private Quaternion restSkull;
    private Quaternion restJaw;
    // Where the body was, as (distance travelled, heading there). The head is steered
    // by the path, so what reaches each joint is the heading from further back.
    private readonly List<(float d, float yaw)> trail = new();

    private Material skin;
    private bool hasEmission;
    internal bool Rigged;

    // The view is the one that puts sound on the creature.
    private AudioSource voice;
    private AudioSource loop;
    private AudioLowPassFilter muffle;
    private AudioClip click, inhale, rush, bite, thrash, silt;

    private void Start()
    {
        ai = GetComponent<DredgerAI>();
        model = transform.Find("Model");
        if (model == null) model = transform;

        skull = DredgerPrefab.FindDeep(model, "Skull");
        jaw = DredgerPrefab.FindDeep(model, "Jaw");
        Rigged = skull != null && jaw != null;
        for (var i = 0; i < Bones; i++)
        {
            // The "00" format gives two-digit names, e.g. bone 0 is "Spine01".
            spine[i] = DredgerPrefab.FindDeep(model, "Spine" + (i + 1).ToString("00"));
            // A missing bone unrigs the body, but the loop goes on so the rest poses of the other
            // bones are still kept.
            if (spine[i] == null) { Rigged = false; continue; }
            restSpine[i] = spine[i].localRotation;
        }
        if (skull) restSkull = skull.localRotation;
        if (jaw) restJaw = jaw.localRotation;

        var body = DredgerPrefab.FindDeep(model, "Body");
        var skinned = body != null ? body.GetComponent<SkinnedMeshRenderer>() : null;
        if (skinned != null)
        {
            // Renderer.material hands back this renderer's own instance, so the glow set below
            // lights only this creature.
            skin = skinned.material;
            hasEmission = skin != null && skin.HasProperty("_EmissiveColor");
        }
        else DredgerPrefab.PaintStandIn(model);

        // Routed through the same mixer group as the local player's movement audio.
        var mixer = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                    && GameNetworkManager.Instance.localPlayerController.movementAudio != null
            ? GameNetworkManager.Instance.localPlayerController.movementAudio.outputAudioMixerGroup : null;
        voice = ai != null && ai.creatureVoice != null ? ai.creatureVoice : gameObject.AddComponent<AudioSource>();
        loop = gameObject.AddComponent<AudioSource>();
        // Spatial, 2m to 20m.
        foreach (var s in new[] { voice, loop })
        {
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.dopplerLevel = 0f;
            s.minDistance = 2f;
            s.maxDistance = 20f;
            if (mixer != null) s.outputAudioMixerGroup = mixer;
        }
        loop.loop = true;
        // Muffled while the creature is under water.
        muffle = gameObject.AddComponent<AudioLowPassFilter>();
        // 22 kHz leaves the sound unfiltered. Sounds() lowers it each frame.
        muffle.cutoffFrequency = 22000f;

        click = Sound.Wav("dredger_click.wav");
        inhale = Sound.Wav("dredger_inhale.wav");
        rush = Sound.Wav("dredger_rush.wav");
        bite = Sound.Wav("dredger_bite.wav");
        thrash = Sound.Wav("dredger_thrash.wav");
        silt = Sound.Wav("dredger_silt.wav");

        // Seeded here so the first frame measures no movement.
        lastPos = transform.position;
    }

    // Driven from the AI, not from a clock of its own.
    private float snapT = -1f;
    private float hitT = -1f;
    private float deadT = -1f;

    internal void Snap() { snapT = 0f; Play(bite, 1f, 15f); }
    internal void Hit() { hitT = 0f; }
    internal void Died() { deadT = 0f; if (loop != null) loop.Stop(); }

    private void Play(AudioClip c, float vol, float range)
    {
        if (c == null || voice == null) return;
        // Grows only, so one loud call widens the range for every later one-shot.
        voice.maxDistance = Mathf.Max(voice.maxDistance, range);
        voice.pitch = Random.Range(0.94f, 1.06f);
        voice.PlayOneShot(c, vol);
    }

    private void Loop(AudioClip c, float vol, float range)
    {
        if (loop == null) return;
        if (c == null) { if (loop.isPlaying) loop.Stop(); return; }
        loop.maxDistance = range;
        loop.volume = vol;
        // Restarts only on a new clip or after a stop, so calling this every frame keeps the loop
        // going.
        if (loop.clip != c || !loop.isPlaying)
        {
            loop.clip = c;
            // Starts somewhere in the first 90% of the clip, so a restarted loop does not always
            // begin at the same sound.
            loop.time = Random.value * c.length * 0.9f;
            loop.Play();
        }
    }

    private void LateUpdate()
    {
        if (ai == null) return;
        // The floor keeps speed / dt finite on a zero-length frame.
        var dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var st = ai.State;
        var dead = ai.isEnemyDead || deadT >= 0f;
        // Dead without Died() (as a client may be), the roll starts now.
        if (dead) deadT = Mathf.Max(deadT, 0f) + dt;

        if (st != lastState) { OnState(lastState, st); lastState = st; }

        // How fast the thing is really moving.
        var p = transform.position;
        var d = p - lastPos; d.y = 0f;
        var speed = d.magnitude;
        lastPos = p;
        // Frame-rate independent smoothing. At 60 fps it moves about 9.5% of the way per frame.
        shownSpeed = Mathf.Lerp(shownSpeed, speed / dt, 1f - Mathf.Exp(-6f * dt));

        var yaw = transform.eulerAngles.y;
        if (trail.Count == 0) trail.Add((0f, yaw));
        travelled += speed;
        // One recorded point for every ~5cm, rather than every frame.
        if (travelled - trail[trail.Count - 1].d >= 0.05f) trail.Add((travelled, yaw));
        else trail[trail.Count - 1] = (trail[trail.Count - 1].d, yaw);
        // Keep the last 6 m of wake by distance, never a fixed count, and never fewer than two points.
        while (trail.Count > 2 && travelled - trail[1].d > 6f) trail.RemoveAt(0);

        // Raw state numbers. State 0 is passed to Pose and Glow as buried, and state 8 is passed
        // to Pose as stranded.
        var buried = st == DredgerAI.SBuried;
        var stranded = st == DredgerAI.SStranded;
        // Wave strength. For example, 3 m/s smoothed speed gives 2, clamped to 0.25..3.
        var swim = buried || dead ? 0f : stranded ? 3.5f : Mathf.Clamp(shownSpeed / 1.5f, 0.25f, 3f);
        // Radians per second. For example, swim 2 gives 2.2 + 4.8 = 7.0.
        phase += dt * (buried ? 0.6f : 2.2f + 2.4f * swim);

        // 0..1, how far the mouth should be open.
        var target = 0f;
        if (!dead && !ai.Stunned)
        {
            if (st == (int)DredgerState.OpenMouth) target = Mathf.Clamp01(ai.InState / DredgerRules.DrawWindup);
            // && binds tighter than ||: fully open in MouthClosing or in the first 0.18 s of a
            // snap.
            if (st == (int)DredgerState.MouthClosing || snapT >= 0f && snapT < 0.18f) target = 1f;
            if (stranded) target = Mathf.Max(target, 0.25f + 0.25f * Mathf.Sin(phase * 1.3f));
        }
        if (snapT >= 0f)
        {
            snapT += dt;
            // This runs after the checks above, so it shuts the mouth even against the stranded
            // gape. The snap ends at 0.6 s.
            if (snapT > 0.18f && snapT < 0.4f) target = 0f;
            if (snapT > 0.6f) snapT = -1f;
        }
        // Shuts at 6 per second, about 0.17 s from fully open. Opens at 2.5 per second, 0.4 s.
        gape = Mathf.MoveTowards(gape, target, dt * (target < gape ? 6f : 2.5f));

        Pose(swim, buried, stranded, dead, dt);
        Glow(st, buried, dead, dt);
        Sounds(st, buried, stranded, dead);
        Bubbles(st, dead);

        if (hitT >= 0f) { hitT += dt; if (hitT > 0.5f) hitT = -1f; }
    }

    private Vector3 lastPos;
    /// <summary>
    /// Starting at -1 makes the first frame report a state change.
    /// </summary>
    private int lastState = -1;
    private float travelled, phase, shownSpeed, gape;
    private float flare;
    private float nextClick, nextBubble, nextThrash;

    private void OnState(int from, int to)
    {
        if (to == (int)DredgerState.Chase) { flare = 1f; Play(click, 0.9f, 15f); }
        if (to == (int)DredgerState.OpenMouth) Play(inhale, 1f, 20f);
    }

    // The yaw the body had where its joint is now.
    private float TrailYaw(float back)
    {
        // Takes the newest point at least `back` metres behind. If none is that old, it uses the
        // oldest point. With no trail at all, it uses the current heading.
        var d = travelled - back;
        for (var i = trail.Count - 1; i >= 0; i--)
            if (trail[i].d <= d) return trail[i].yaw;
        return trail.Count > 0 ? trail[0].yaw : transform.eulerAngles.y;
    }

    private void Pose(float swim, bool buried, bool stranded, bool dead, float dt)
    {
        // Rolls 80° over the first second after death. This only applies when a separate "Model"
        // child exists.
        if (model != transform) model.localRotation = Quaternion.Euler(0f, 0f, dead ? Mathf.Min(1f, deadT) * 80f : 0f);
        if (!Rigged) return;

        // The bends below multiply onto the current rotation, so each frame starts from rest or
        // the bends would pile up.
        for (var i = 0; i < Bones; i++) if (spine[i] != null) spine[i].localRotation = restSpine[i];
        // Both are non-null here, because Rigged requires them.
        skull.localRotation = restSkull; jaw.localRotation = restJaw;

        // Swung about where the body was, because the head is what is being steered.
        var ax = model.TransformDirection(Vector3.up);
        var by = model.TransformDirection(Vector3.right);
        // Degrees. For example, swim 2 gives 4 + 10 = 14.
        var amp = dead ? 0f : buried ? 1.2f : stranded ? 25f : 4f + 5f * swim;
        var facing = transform.eulerAngles.y;
        var prev = 0f;
        for (var i = 0; i < Bones; i++)
        {
            var t = (i + 1) / (float)Bones;
            var back = i * BoneLen;
            // Found along where the body CAME from, not where it AIMS.
            var want = dead || buried ? 0f : Mathf.DeltaAngle(facing, TrailYaw(back + BoneLen / 2));
            // A travelling wave 1.6 m long that moves tailward as phase grows. Its strength scales
            // from 0.3 at the head to 1.5 at the tail.
            var lash = amp * (0.3f + 1.2f * t * t) * Mathf.Sin(back / 1.6f * 2f * Mathf.PI - phase);
            // Then limited per bone rather than on the summed angle, so the body
            // cannot fold around its own middle.
            var own = Mathf.DeltaAngle(prev, want + lash);
            // The first bone turns at most ±8° and each later bone at most ±14°.
            var bend = Mathf.Clamp(own, i == 0 ? -8f : -14f, i == 0 ? 8f : 14f);
            prev += bend;
            // Buried, a small roll along the length instead.
            var sheer = buried ? 1.5f * Mathf.Sin(phase + i * 0.4f) * t : 0f;
            var s = spine[i]; if (s == null) continue;
            s.rotation = Quaternion.AngleAxis(bend, ax) * Quaternion.AngleAxis(sheer, by) * s.rotation;
        }

        // The skull tips back and the jaw drops, both about the model's sideways axis.
        if (gape > 0.001f)
        {
            // At full gape the skull goes to -23° and the jaw to +60°.
            skull.rotation = Quaternion.AngleAxis(-23f * gape, model.TransformDirection(Vector3.right)) * skull.rotation;
            jaw.rotation = Quaternion.AngleAxis(60f * gape, model.TransformDirection(Vector3.right)) * jaw.rotation;
        }
    }

    private void Glow(int st, bool buried, bool dead, float dt)
    {
        // Fades from full to nothing in one second.
        flare = Mathf.MoveTowards(flare, 0f, dt / DredgerRules.FlareTime);
        if (!hasEmission || skin == null) return;
        // Scale on Pit: 0.5 idle, 2 with the mouth open, and up to 4 right after a chase starts.
        var k = dead ? 0f : buried ? 0f : 0.5f;
        if (st == (int)DredgerState.OpenMouth) k = 2f;
        k = Mathf.Max(k, 4f * flare);
        skin.SetColor("_EmissiveColor", Pit * k);
    }

    private void Sounds(int st, bool buried, bool stranded, bool dead)
    {
        var head = StartOfRound.Instance != null && StartOfRound.Instance.audioListener != null
            ? StartOfRound.Instance.audioListener.transform.position : transform.position;
        var surface = ai.Surface();
        // A NaN surface means there is no water to be under.
        var under = !float.IsNaN(surface) && transform.position.y < surface;
        var listener = !float.IsNaN(surface) && head.y < surface;
        // 1.4 kHz when the creature is under and the listener is above. 4 kHz when both are under.
        // Open otherwise.
        if (muffle != null) muffle.cutoffFrequency = under && !listener ? 1400f : under ? 4000f : 22000f;

        if (dead) { Loop(null, 0f, 0f); return; }
        if (buried) { Loop(silt, 0.55f, 6f); }
        else if (st == (int)DredgerState.OpenMouth && ai.InState >= DredgerRules.DrawWindup) Loop(rush, 0.9f, 12f);
        else Loop(null, 0f, 0f);

        if (st == (int)DredgerState.Telegraph || st == (int)DredgerState.Chase)
        {
            // Clicks every 0.30 to 0.38 s.
            if (Time.time >= nextClick) { nextClick = Time.time + 0.30f + Random.value * 0.08f; Play(click, 0.55f, 15f); }
        }
        // Thrashes every 0.7 to 1.3 s.
        if (stranded && Time.time >= nextThrash) { nextThrash = Time.time + 0.7f + Random.value * 0.6f; Play(thrash, 1f, 25f); }
    }

    private void Bubbles(int st, bool dead)
    {
        var splash = Splashes.Current;
        var surface = ai.Surface();
        // Both bubble kinds share one timer.
        if (splash == null || dead || float.IsNaN(surface) || Time.time < nextBubble) return;
        var m = ai.MouthPos;
        // While gulping near the surface, once every 80-160 ms.
        if (st == (int)DredgerState.OpenMouth && surface - m.y < 4f)
        {
            nextBubble = Time.time + 0.08f + Random.value * 0.08f;
            splash.Bubble(new Vector3(m.x + Random.Range(-0.4f, 0.4f), surface, m.z + Random.Range(-0.4f, 0.4f)));
        }
        else if (st == (int)DredgerState.Rummage && surface > transform.position.y)
        {
            // Rummage bubbles come every 2.5 to 6.5 s, and only when the creature is below the
            // surface.
            nextBubble = Time.time + 2.5f + Random.value * 4f;
            splash.Bubble(new Vector3(transform.position.x, surface, transform.position.z));
        }
    }
}

/// <summary>The behaviour states the view reacts to, by DredgerAI's state numbers.</summary>
internal enum DredgerState
{
    Rummage = DredgerAI.SPatrol,
    Telegraph = DredgerAI.SListen,
    Chase = DredgerAI.STrack,
    OpenMouth = DredgerAI.SDraw,
    MouthClosing = DredgerAI.SBite
}
