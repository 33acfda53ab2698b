// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, AudioMixer/AudioMixerGroup): no sound; each play is logged as "[Audio] play <clip> volume=.. pitch=..".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24,
    }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] m_Data;

        internal AudioClip() { }

        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 2;
        public int frequency { get; internal set; } = 44100;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType { get; internal set; } = AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData { get { return true; } }
        public bool loadInBackground { get { return false; } }
        public bool ambisonic { get { return false; } }
        [Obsolete("Use AudioClip.loadState instead to get more detailed information about the loading process.")]
        public bool isReadyToPlay { get { return loadState == AudioDataLoadState.Loaded; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        internal static AudioClip StandInCreate(string name, int samples, int channels, int frequency)
        {
            return new AudioClip { m_Name = name ?? "", samples = Math.Max(0, samples), channels = Math.Max(1, channels), frequency = Math.Max(1, frequency) };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (m_Data == null) { Array.Clear(data, 0, data.Length); return true; }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < m_Data.Length ? m_Data[start + i] : 0f;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (m_Data == null) m_Data = new float[samples * channels];
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { return true; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
    }

    /// <summary>Plays nothing; tracks playing state on the real-time clock and logs every play.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float m_Volume = 1f;
        private float m_Pitch = 1f;
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private bool m_Paused;
        [NonSerialized] private double m_Start;
        [NonSerialized] private double m_PausedAt;

        public AudioClip clip { get; set; }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public float pitch { get { return m_Pitch; } set { m_Pitch = value; } }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private static double Now { get { return Time.unscaledTimeAsDouble; } }

        private double ClipSeconds
        {
            get
            {
                AudioClip c = clip;
                float len = c != null && c.length > 0f ? c.length : 1f;
                float p = Math.Abs(m_Pitch) > 1e-4f ? Math.Abs(m_Pitch) : 1f;
                return len / p;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused) return false;
                if (loop) return true;
                return Now - m_Start < ClipSeconds;
            }
        }

        public bool isVirtual { get { return false; } }

        public float time
        {
            get
            {
                if (!m_Playing) return 0f;
                double elapsed = (m_Paused ? m_PausedAt : Now) - m_Start;
                double len = ClipSeconds;
                if (loop && len > 0) elapsed %= len;
                return (float)(elapsed * Math.Abs(m_Pitch));
            }
            set { m_Start = Now - value / (Math.Abs(m_Pitch) > 1e-4f ? Math.Abs(m_Pitch) : 1f); }
        }

        public int timeSamples
        {
            get { return clip != null ? (int)(time * clip.frequency) : 0; }
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        internal override void Internal_OnEnable()
        {
            if (playOnAwake && clip != null && !isPlaying) Play();
        }

        internal override void Internal_OnDisable()
        {
            m_Playing = false;
            m_Paused = false;
        }

        private static void LogPlay(AudioClip c, float vol, float pitch)
        {
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Audio] play {0} volume={1:0.00} pitch={2:0.00}", c.name, vol, pitch));
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            AudioClip c = clip;
            if (c == null) return;
            m_Playing = true;
            m_Paused = false;
            m_Start = Now;
            LogPlay(c, m_Volume, m_Pitch);
        }

        [Obsolete("Delay argument is deprecated. Use PlayDelayed instead (delay is given in seconds).")]
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void PlayScheduled(double time) { Play(); }
        public void SetScheduledStartTime(double time) { }
        public void SetScheduledEndTime(double time) { }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            LogPlay(clip, m_Volume * volumeScale, m_Pitch);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
        }

        public void Stop(bool stopOneShots) { Stop(); }

        public void Pause()
        {
            if (!m_Playing || m_Paused) return;
            m_Paused = true;
            m_PausedAt = Now;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Start += Now - m_PausedAt;
            m_Paused = false;
        }

        public void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Mixer asset: a name, groups and exposed float parameters. Public constructor so stand-ins can create one.</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        public AudioMixer() { }
        public AudioMixer(string name) { m_Name = name ?? ""; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }

        /// <summary>Stand-in: a new group of this mixer.</summary>
        public AudioMixerGroup StandInAddGroup(string name)
        {
            AudioMixerGroup g = new AudioMixerGroup(name) { audioMixer = this };
            m_Groups.Add(g);
            return g;
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            List<AudioMixerGroup> r = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup g in m_Groups)
            {
                if (g != null && (string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0)) r.Add(g);
            }
            return r.ToArray();
        }

        public AudioMixerSnapshot FindSnapshot(string name) { return null; }
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) { return m_Params.TryGetValue(name, out value); }
        public bool ClearFloat(string name) { return m_Params.Remove(name); }
        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach) { }
    }

    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }

    /// <summary>Mixer group: a name and its mixer. Public constructor so stand-ins can create one.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { m_Name = name ?? ""; }
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public void TransitionTo(float timeToReach) { }
    }
}
