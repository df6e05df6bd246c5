// Stand-in for the Unity engine (UnityEngine): audio clips, sources and filters.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS = 14 }
    /// <summary>
    /// Logarithmic (0) is not named here, unlike Unity. An AudioSource's rolloffMode still starts
    /// at 0, which is Unity's default, Logarithmic.
    /// </summary>
    public enum AudioRolloffMode { Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    // Samples are kept interleaved, channel by channel.
    public sealed class AudioClip : Object
    {
        float[] data;
        int ch, freq;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, data = new float[lengthSamples * channels], ch = channels, freq = frequency };

        public int samples => data.Length / ch;
        public int channels => ch;
        public int frequency => freq;
        public float length => samples / (float)freq;

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * ch;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * ch;
            Array.Copy(this.data, at, data, 0, Math.Min(data.Length, this.data.Length - at));
            return true;
        }

        public bool LoadAudioData() => true;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    // Each Play/PlayOneShot prints one line: "[sound] <object>: <clip>", with " (muffled)" under an
    // enabled low-pass filter below 5 kHz and the volume when it is below 1.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f;
        public bool loop, playOnAwake = true;
        public float spatialBlend, dopplerLevel = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        [SerializeField] AnimationCurve[] curves = new AnimationCurve[4];
        AudioClip current;
        float started, oneShotsEnd = float.NegativeInfinity;

        /// <summary>
        /// This is derived from Time.time alone, not from real playback as in Unity. For example, a
        /// 2 s clip played at pitch 2 counts as playing for 1 s after Play.
        /// </summary>
        public bool isPlaying =>
            (current && (loop || (Time.time - started) * Math.Abs(pitch) < current.length)) || Time.time < oneShotsEnd;

        public void Play()
        {
            if (!clip || !Audible()) return;
            current = clip;
            started = Time.time;
            Report(clip, volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip || !Audible()) return;
            oneShotsEnd = Math.Max(oneShotsEnd, Time.time + clip.length / Math.Max(Math.Abs(pitch), 1e-3f));
            Report(clip, volume * volumeScale);
        }

        public void Stop() { current = null; oneShotsEnd = float.NegativeInfinity; }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            var c = curves[(int)type];
            return c != null ? new AnimationCurve(c.keys) : AnimationCurve.Linear(0, 1, 1, 0);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
            => curves[(int)type] = curve == null ? null : new AnimationCurve(curve.keys);

        bool Audible() => enabled && gameObject.activeInHierarchy;

        void Report(AudioClip c, float vol)
        {
            var lp = GetComponent<AudioLowPassFilter>();
            string line = $"[sound] {gameObject.name}: {c.name}";
            if (lp && lp.enabled && lp.cutoffFrequency < 5000f) line += " (muffled)";
            if (vol < 1f) line += " vol " + vol.ToString("0.##", CultureInfo.InvariantCulture);
            Engine.Print(line);
        }
    }
}
