/*
 * Drives per-player regulator sound and bubble bursts every frame for each player who is breathing
 * from a tank, and plays one-shot HUD clips for the local player. Update decides who is breathing:
 * the local player through TankAir.Breathing, other players through TankNet.Remote. It then gets
 * or lazily builds a Breather for that player index through Get and steps its inhale/exhale cycle.
 * Each audio source the class creates comes from Source and goes to the ambience mixer group. The
 * static entry points do nothing until a TankFx has run Awake, because they act on the instance it
 * stores.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Tidewater.AirTank
{
    // Only divers breathing from a tank are heard/seen as having air: positional breathing + bubbles from their head,
    // mixed into the ambience group.
    // Everyone else stays silent. Also owns the HUD-local clip path and the "ran dry" gasp.
    internal class TankFx : MonoBehaviour
    {
        /// <summary>
        /// Per-player state, keyed by player index. The sound source and bubbles hang off an object
        /// parented to that player's head.
        /// </summary>
        sealed class Breather
        {
            public AudioSource audio;
            public ParticleSystem bubbles;
            /// <summary>
            /// Seconds into the current breath cycle. A negative value means idle, so the next
            /// breathing frame starts a fresh cycle with an inhale.
            /// </summary>
            public float t = -1f;
            public bool exhaled;
        }

        /// <summary>
        /// A breath lasts 3.5 s: the inhale plays at 0 s and the exhale at 1.4 s. With 60 frames
        /// per second (deltaTime about 0.0167), the exhale fires on roughly the 85th frame of each
        /// cycle.
        /// </summary>
        const float Cycle = 3.5f;
        const float ExhaleAt = 1.4f;

        /// <summary>
        /// Last instance to run Awake; the static methods below route through it.
        /// </summary>
        static TankFx _current;

        readonly Dictionary<int, Breather> breathers = new Dictionary<int, Breather>();
        AudioSource ui;
        static Material _bubbleMat;

        void Awake() { _current = this; }

        /// <summary>
        /// Non-spatial, so the clip sounds the same wherever the camera is. The source is created
        /// on first use and then reused.
        /// </summary>
        internal static void PlayLocal(AudioClip clip, float volume)
        {
            if (_current == null || clip == null) return;
            if (_current.ui == null)
                _current.ui = Source(_current.gameObject, "TankUi", spatial: false);
            _current.ui.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Plays the sputter clip from that player's regulator source. Get may build the Breather
        /// here, so a player who was never breathing still gets a source at their head.
        /// </summary>
        internal static void RanDry(int player)
        {
            if (_current == null) return;
            var b = _current.Get(player);
            if (b != null && TankRegistry.Sputter != null)
                b.audio.PlayOneShot(TankRegistry.Sputter, 0.9f);
        }

        /// <summary>
        /// Linear rolloff from 2 m to 22 m with Doppler off. Taking the ambience output group makes
        /// these sounds follow that group's volume; if any link in that chain is null, the source
        /// keeps its default output.
        /// </summary>
        internal static AudioSource Source(GameObject host, string name, bool spatial)
        {
            var go = new GameObject(name);
            go.transform.SetParent(host.transform, worldPositionStays: false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2f;
            s.maxDistance = 22f;
            s.dopplerLevel = 0f;
            var sm = SoundManager.Instance;
            if (sm != null && sm.ambienceAudio != null && sm.ambienceAudio.outputAudioMixerGroup != null)
                s.outputAudioMixerGroup = sm.ambienceAudio.outputAudioMixerGroup;
            return s;
        }

        /// <summary>
        /// Returns null for an out-of-range index or a player without a head transform. A cached
        /// entry is reused only while its AudioSource still exists; a destroyed one compares equal
        /// to null in Unity, so a fresh Breather replaces it.
        /// </summary>
        Breather Get(int player)
        {
            var start = StartOfRound.Instance;
            if (start == null || player < 0 || player >= start.allPlayerScripts.Length) return null;
            var pc = start.allPlayerScripts[player];
            if (pc == null || pc.playerGlobalHead == null) return null;
            if (breathers.TryGetValue(player, out var b) && b.audio != null) return b;

            b = new Breather();
            // For the local player the source is 2D (spatial false), so their own breathing does
            // not pan with head movement. This is decided only when the Breather is built.
            bool local = pc == TankAir.Local;
            var host = new GameObject("TidewaterRegulator");
            host.transform.SetParent(pc.playerGlobalHead, worldPositionStays: false);
            host.transform.localPosition = Vector3.zero;
            b.audio = Source(host, "Regulator", !local);
            b.audio.transform.localPosition = Vector3.zero;
            b.bubbles = MakeBubbles(host.transform);
            breathers[player] = b;
            return b;
        }

        void Update()
        {
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null) return;
            int localIndex = TankNet.LocalIndex();

            for (int i = 0; i < start.allPlayerScripts.Length; i++)
            {
                var pc = start.allPlayerScripts[i];
                // A dead player never breathes. A remote player also needs to be listed in
                // TankNet.Remote and be player-controlled.
                bool breathing = pc != null && !pc.isPlayerDead && (
                    i == localIndex ? TankAir.Breathing :
                    (TankNet.Remote.Contains(i) && pc.isPlayerControlled));

                if (!breathing)
                {
                    // Resetting to -1 stops the cycle, and resuming starts with an inhale, not
                    // halfway through a breath.
                    if (breathers.TryGetValue(i, out var idle)) idle.t = -1f;
                    continue;
                }

                var b = Get(i);
                if (b == null) continue;
                bool isLocal = i == localIndex;

                // Starts or restarts a cycle. The first breathing frame (t = -1) and the first
                // frame at t ≥ 3.5 both land here. The local player hears their own breath quieter
                // than others do.
                if (b.t < 0f || b.t >= Cycle)
                {
                    b.t = 0f;
                    b.exhaled = false;
                    if (TankRegistry.Inhale != null)
                        b.audio.PlayOneShot(TankRegistry.Inhale, isLocal ? 0.35f : 0.8f);
                }
                // The exhaled flag limits the exhale to once per cycle. For the local player only,
                // the exhale also reports regulator noise at the head position to
                // Dredger.DredgerNoise.
                if (!b.exhaled && b.t >= ExhaleAt)
                {
                    b.exhaled = true;
                    if (isLocal) Dredger.DredgerNoise.Regulator(pc.playerGlobalHead.position, pc.isInsideFactory);
                    if (TankRegistry.Exhale != null)
                        b.audio.PlayOneShot(TankRegistry.Exhale, isLocal ? 0.4f : 0.9f);
                    if (b.bubbles != null)
                    {
                        var head = pc.playerGlobalHead;
                        // Moves the emitter 0.25 m in front of the head and 0.1 m below it, in
                        // world space.
                        b.bubbles.transform.position = head.position + head.forward * 0.25f - head.up * 0.1f;
                        // The int overload of Random.Range excludes its upper bound, so each
                        // exhale releases 14 to 21 bubbles.
                        b.bubbles.Emit(Random.Range(14, 22));
                    }
                }
                // Time advances after the checks, so a cycle restarted this frame plays its inhale
                // at t = 0.
                b.t += Time.deltaTime;
            }
        }

        /// <summary>
        /// Returns null when no material can be borrowed; Update skips the bubbles in that case.
        /// </summary>
        static ParticleSystem MakeBubbles(Transform parent)
        {
            var mat = BubbleMaterial();
            if (mat == null) return null;
            var go = new GameObject("Bubbles");
            go.transform.SetParent(parent, worldPositionStays: false);
            // Stays inactive while configuring, so the new system cannot start playing before it
            // is stopped and cleared.
            go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // World space leaves emitted bubbles where they spawned as the head moves. Negative
            // gravity further down makes them rise.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.92f, 0.95f, 0.75f), new Color(0.7f, 0.82f, 0.88f, 0.45f));
            main.gravityModifier = -0.35f;
            main.maxParticles = 80;

            var emission = ps.emission;
            // Rate emission is off: particles appear only through the Emit bursts in Update.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.06f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 1.5f;
            noise.scrollSpeed = 0.6f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.3f));

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            go.SetActive(true);
            return ps;
        }

        /// <summary>
        /// Borrows the first material from the game's splash particle prefab, preferring the small
        /// one and searching inactive children too. A found material is cached for all later calls;
        /// a miss returns null and is retried on the next call.
        /// </summary>
        static Material BubbleMaterial()
        {
            if (_bubbleMat != null) return _bubbleMat;
            var tod = TimeOfDay.Instance;
            var src = tod != null
                ? (tod.waterSplashParticleSmall != null ? tod.waterSplashParticleSmall : tod.waterSplashParticle)
                : null;
            if (src == null) return null;
            var renderers = src.GetComponentsInChildren<ParticleSystemRenderer>(true);
            foreach (var r in renderers)
                if (r.sharedMaterial != null) { _bubbleMat = r.sharedMaterial; break; }
            return _bubbleMat;
        }
    }
}
