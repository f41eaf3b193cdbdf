// Stand-in for the engine's audio (UnityEngine.AudioSource, AudioClip, AudioListener, AudioSettings, AudioType):
// a source holds its clip and settings and keeps time while "playing" (it plays for the clip's length at its
// pitch, or forever when looping); Play/PlayOneShot are recorded; no sound is made. Clips hold real samples.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        PCMReaderCallback reader;

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public AudioClipLoadType loadType { get; internal set; }
        public bool preloadAudioData { get; internal set; } = true;
        public bool loadInBackground { get; internal set; }
        public bool ambisonic { get; internal set; }
        public bool isReadyToPlay => loadState == AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded, reader = pcmreadercallback,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad
            };
            if (pcmreadercallback != null && !stream) pcmreadercallback(c.data);
            return c;
        }

        public bool LoadAudioData() { if (loadState != AudioDataLoadState.Failed) loadState = AudioDataLoadState.Loaded; return loadState == AudioDataLoadState.Loaded; }
        public bool UnloadAudioData() { if (loadState == AudioDataLoadState.Loaded) loadState = AudioDataLoadState.Unloaded; return true; }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || channels <= 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data.Length == 0 ? 0f : this.data[(start + i) % this.data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || channels <= 0 || this.data.Length == 0) return false;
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
        bool playing
        {
            get
            {
                bool on = told ?? (playOnAwake && clip);
                if (on && told == null && float.IsNaN(startAt) && isActiveAndEnabled) startAt = Now;
                return on && !float.IsNaN(startAt);
            }
        }
        readonly List<(AudioClip clip, float volumeScale)> oneShots = new List<(AudioClip, float)>();

        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        float vol = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : null;

        // What was played, for whoever wants to know: each PlayOneShot's clip and volume scale.
        internal IReadOnlyList<(AudioClip clip, float volumeScale)> PlayedOneShots => oneShots;

        static float Now => Time.unscaledTime;
        float Elapsed => paused ? pausedAt : (Now - startAt) * Math.Abs(pitch);
        bool Done => !loop && (!clip || Elapsed >= clip.length);

        public bool isPlaying => playing && !paused && !Done && isActiveAndEnabled;
        public bool isVirtual => false;
        public float time
        {
            get
            {
                if (!playing || !clip) return 0f;
                float e = Elapsed;
                return loop && clip.length > 0f ? e % clip.length : Math.Min(e, clip.length);
            }
            set { pausedAt = value; startAt = Now - value / Math.Max(1e-6f, Math.Abs(pitch)); }
        }
        public int timeSamples
        {
            get => clip ? (int)(time * clip.frequency) : 0;
            set => time = clip && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        public void Play() { Start(0f); }
        public void Play(ulong delay) => Start(delay / 44100f);
        public void PlayDelayed(float delay) => Start(delay);
        public void PlayScheduled(double time) => Start((float)Math.Max(0.0, time - AudioSettings.dspTime));
        void Start(float delay)
        {
            told = true; paused = false; startAt = Now + Math.Max(0f, delay);
            if (clip && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip) oneShots.Add((clip, volumeScale)); }
        public void Stop() { told = false; paused = false; }
        public void Stop(bool stopOneShots) => Stop();
        public void Pause() { if (playing && !paused) { pausedAt = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; startAt = Now - pausedAt / Math.Max(1e-6f, Math.Abs(pitch)); } }
        public void SetScheduledEndTime(double time) { }
        public void SetScheduledStartTime(double time) { }
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.spatialBlend = 1f; s.volume = volume; s.Play();
            Object.Destroy(go, clip ? clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale) : 0f);
        }
    }

    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static partial class AudioSettings
    {
        static AudioConfiguration config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        public static int outputSampleRate => config.sampleRate;
        public static AudioSpeakerMode speakerMode { get => config.speakerMode; set => config.speakerMode = value; }
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static double dspTime => Time.unscaledTime;
        public static AudioConfiguration GetConfiguration() => config;
        public static bool Reset(AudioConfiguration c) { config = c; OnAudioConfigurationChanged?.Invoke(false); return true; }
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = config.dspBufferSize; numBuffers = 4; }
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => values.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }
    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
