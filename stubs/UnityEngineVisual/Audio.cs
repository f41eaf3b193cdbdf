// Stand-in for the engine's audio (UnityEngine.AudioSource, AudioClip, AudioListener, AudioSettings, AudioType):
// a source holds its clip and settings and keeps time while "playing" (for the clip's length at its pitch, or
// forever when looping); Play/PlayOneShot are recorded; no sound is made. A created clip holds real samples; one read from a file only its length.
// The output runs as globalgamemanagers said when the engine started its audio (Engine.StartAudio).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public partial class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded
            };
        }

        // A clip read from a file: its length as the file's header gives it, its samples not decoded.
        internal static AudioClip Read(string name, int samples, int channels, int frequency)
            => new AudioClip { name = name, samples = Math.Max(0, samples), channels = Math.Max(1, channels), frequency = Math.Max(0, frequency) };

        public bool LoadAudioData() { if (loadState != AudioDataLoadState.Failed) loadState = AudioDataLoadState.Loaded; return loadState == AudioDataLoadState.Loaded; }

        // Interleaved samples from offsetSamples on, wrapping round the clip, as the engine reads them.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        // Play state (not copied to clones). A source never told to play or stop plays its clip on its own
        // if playOnAwake, from when it is first seen live.
        [NonSerialized] bool? told;
        [NonSerialized] bool paused;
        [NonSerialized] float startAt = float.NaN, pausedAt;
        readonly List<(AudioClip clip, float volumeScale)> oneShots = new List<(AudioClip, float)>();

        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        float vol = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerVolume { get; set; }

        // What was played as one-shots: each clip and its volume scale.
        internal IReadOnlyList<(AudioClip clip, float volumeScale)> PlayedOneShots => oneShots;

        static float Now => Time.unscaledTime;
        float Speed => Math.Max(1e-6f, Math.Abs(pitch));
        bool Playing
        {
            get
            {
                bool on = told ?? (playOnAwake && clip);
                if (on && told == null && float.IsNaN(startAt) && isActiveAndEnabled) startAt = Now;
                return on && !float.IsNaN(startAt);
            }
        }
        float Elapsed => paused ? pausedAt : (Now - startAt) * Speed;

        public bool isPlaying => Playing && !paused && isActiveAndEnabled && (loop || (clip && Elapsed < clip.length));
        public float time
        {
            get
            {
                if (!Playing || !clip) return 0f;
                float e = Math.Max(0f, Elapsed);
                return loop && clip.length > 0f ? e % clip.length : Math.Min(e, clip.length);
            }
            set { pausedAt = value; startAt = Now - value / Speed; }
        }

        public void Play() => Start(0f);
        public void PlayDelayed(float delay) => Start(delay);
        void Start(float delay)
        {
            told = true; paused = false; startAt = Now + Math.Max(0f, delay);
            if (clip && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip) oneShots.Add((clip, volumeScale)); }
        public void Stop() { told = false; paused = false; }
        public void Pause() { if (Playing && !paused) { pausedAt = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; startAt = Now - pausedAt / Speed; } }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static partial class AudioSettings
    {
        // The rate the host's output runs at: none while the settings file disabled audio when the engine started it.
        public static int outputSampleRate { get; internal set; } = 48000;
    }

    public static partial class Engine
    {
        /// <summary>The engine starts its audio (the host calls it after the preloader, before the plug-ins): its
        /// audio settings record in <c>globalgamemanagers</c> opens with three 1.0f floats, the disable flag 40 bytes in.</summary>
        public static void StartAudio()
        {
            string path = System.IO.Path.Combine(Application.dataPath, "globalgamemanagers");
            byte[] data = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : new byte[0];
            int at = data.AsSpan().IndexOf(new byte[] { 0, 0, 128, 63, 0, 0, 128, 63, 0, 0, 128, 63 });
            AudioSettings.outputSampleRate = at >= 0 && at + 40 < data.Length && data[at + 40] == 1 ? 0 : 48000;
        }
    }
}
