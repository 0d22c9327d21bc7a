// Stand-in for the Unity engine's audio: clips that hold their samples, sources that record what they play, filters and mixer groups.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at > _data.Length) return false;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, time;
        public bool loop, playOnAwake = true;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        // What was played, for the host to see: every PlayOneShot (clip, volume scale) and the Play count.
        public readonly List<(AudioClip clip, float volumeScale)> OneShots = new List<(AudioClip, float)>();
        public int plays;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        bool _playing;
        float _startedAt;

        // Playing from Play until Stop, or until a clip that does not loop has run out.
        public bool isPlaying => _playing && clip != null && enabled && gameObject.activeInHierarchy
            && (loop || Time.time - _startedAt < (clip.length - time) / Math.Max(0.01f, Math.Abs(pitch)));
        /// <summary>
        /// Play makes no sound and keeps no sample position. It only records the start time that
        /// isPlaying measures against and counts up plays, where Unity actually plays the clip.
        /// </summary>
        public void Play() { _playing = true; _startedAt = Time.time; plays++; }
        public void Stop() { _playing = false; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) OneShots.Add((clip, volumeScale)); }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}
