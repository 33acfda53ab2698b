// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, AudioMixerGroup): no sound; each play is logged as "[Audio] play <clip> volume=.. pitch=..".
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24,
    }

    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        internal AudioClip() { }

        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 2;
        public int frequency { get; internal set; } = 44100;
        public AudioClipLoadType loadType { get; internal set; } = AudioClipLoadType.DecompressOnLoad;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        /// <summary>
        /// The stream flag and both PCM callbacks are ignored: the clip holds no samples and no
        /// callback is ever called, whereas Unity reads sample data through the reader callback.
        /// </summary>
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
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>
        /// Both values are only stored: the AudioSource below never reads them, so setting pause
        /// leaves isPlaying and time running, unlike Unity.
        /// </summary>
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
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
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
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

        /// <summary>
        /// Nothing is played. A non-looping source counts as playing until the real-time clock
        /// passes the clip length divided by |pitch|, or 1 s when there is no clip or its length is
        /// zero; a 2 s clip at pitch 2 stops after 1 s. Unity reports actual playback.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused) return false;
                if (loop) return true;
                return Now - m_Start < ClipSeconds;
            }
        }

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

        /// <summary>
        /// In this overload and PlayDelayed the delay is ignored and playback starts at once,
        /// whereas Unity starts the clip after the delay.
        /// </summary>
        [Obsolete("Delay argument is deprecated. Use PlayDelayed instead (delay is given in seconds).")]
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }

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
    /// <summary>Mixer group: a name and its mixer. Public constructor so stand-ins can create one.</summary>
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
    }
}
