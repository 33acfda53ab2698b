/*
 * Loads the add-on's sound files once from an audio folder beside its assembly into AudioClips,
 * then plays them by id through a small rotating set of its own AudioSources. Initialize stores
 * the on/off and volume settings and creates one persistent host object. Awake builds the sources,
 * Start runs the loading coroutine, and Play refuses to sound anything until that coroutine has
 * finished. Each base name is tried with each supported extension. A file that is missing, has an
 * unusable type or fails to load is counted and skipped without sound. A Harmony prefix on
 * Button.Press adds a click sound for buttons under objects whose names start with the add-on
 * prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 专属音效调度: 全部音效加载自 DLL 同级 audio/ 目录, 走 Unity
    /// UnityWebRequestMultimedia 解码成 AudioClip, 缓存在内存字典里; 播放使用自建的 AudioSource 池,
    /// 不改动任何游戏 AudioManager.
    ///
    /// 开局先把所需的 ogg/mp3/wav 音效协程预热为 AudioClip; 缺文件/解码失败 =
    /// 该音效静默跳过.
    ///
    /// 播放时借用游戏 SFX_Player.instance.defaultMixerGroup, 让音量跟随游戏音量设置.
    /// </summary>
    public sealed class PcsrSfx : MonoBehaviour
    {
        /// <summary>
        /// Size of the source pool; a seventh overlapping sound reuses the oldest source and cuts
        /// it off.
        /// </summary>
        private const int SourceCount = 6;
        private const string HostName = "PeakCSR_Sfx";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static PcsrSfx Instance { get; private set; }

        private AudioSource[] _sources;
        private int _nextSource;
        /// <summary>
        /// Set when loading finishes or gives up early; until then every Play returns false.
        /// </summary>
        private bool _ready;
        private bool _loadStarted;
        private AudioMixerGroup _mixerGroup;
        private int _loadedCount;
        private int _missingCount;

        /// <summary>
        /// Keyed by base file name without extension, so several ids that share a file also share
        /// one clip.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips =
            new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        /// <summary>
        /// Static so Initialize can store the settings before the host component exists; if they
        /// stay null, sound counts as on and volume as 1.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _volume;

        /// <summary>
        /// 传入音效开关与音量的配置项, 并创建常驻的音效宿主对象 (只创建一次).
        /// </summary>
        public static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<float> volume)
        {
            // The settings are replaced on every call, even when the host already exists.
            _enabled = enabled;
            _volume = volume;
            if (Instance != null)
            {
                return;
            }
            GameObject go = new GameObject(HostName);
            // Keeps the host and its clips alive across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<PcsrSfx>();
        }

        private void Awake()
        {
            // Awake runs inside AddComponent, so Instance is already set when Initialize returns.
            Instance = this;
            BuildSources();
            TryBorrowMixerGroup();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // These clips were created at runtime from loaded files, so they are destroyed here
            // explicitly.
            foreach (KeyValuePair<string, AudioClip> kv in _clips)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }
            _clips.Clear();
        }

        private void Start()
        {
            if (_loadStarted)
            {
                return;
            }
            _loadStarted = true;
            StartCoroutine(LoadAllRoutine());
        }

        private void BuildSources()
        {
            // 专用 AudioSource 池, 轮转使用.
            _sources = new AudioSource[SourceCount];
            for (int i = 0; i < SourceCount; i++)
            {
                AudioSource src = gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                // A spatialBlend of 0 makes the sound 2D, so listener position and Doppler play no
                // part.
                src.spatialBlend = 0f;
                src.dopplerLevel = 0f;
                src.volume = 1f; // 播放时再按音量设置覆盖
                src.pitch = 1f;
                _sources[i] = src;
            }
        }

        /// <summary>
        /// The game's sound player may not exist yet, so this is retried at load time and on each
        /// play until it succeeds; any failure leaves the group null.
        /// </summary>
        private void TryBorrowMixerGroup()
        {
            if (_mixerGroup != null)
            {
                return;
            }
            try
            {
                if (SFX_Player.instance != null)
                {
                    _mixerGroup = SFX_Player.instance.defaultMixerGroup;
                }
            }
            catch
            {
            }
        }

        private IEnumerator LoadAllRoutine()
        {
            TryBorrowMixerGroup();
            string dir = ResolveAudioDir();
            // Both early exits still set _ready, so Play runs its checks and returns false for
            // missing clips instead of waiting forever.
            if (string.IsNullOrEmpty(dir))
            {
                PcsrLog.LogWarning("[PeakCSR] 无法定位音效目录, 全部音效将静默跳过。");
                _ready = true;
                yield break;
            }
            if (!Directory.Exists(dir))
            {
                PcsrLog.LogWarning("[PeakCSR] 音效目录不存在: " + dir + " (全部音效静默跳过)");
                _ready = true;
                yield break;
            }
            // Each distinct file is loaded once, in sequence, because each yield waits for one
            // load to finish before the next starts.
            List<string> names = PcsrSfxCatalog.DistinctFileNames();
            for (int i = 0; i < names.Count; i++)
            {
                string baseName = names[i];
                string path = ResolveFilePath(dir, baseName);
                if (path == null)
                {
                    _missingCount++;
                    continue;
                }
                AudioType type;
                if (!TryResolveAudioType(path, out type))
                {
                    _missingCount++;
                    PcsrLog.LogWarning("[PeakCSR] 音效扩展名不支持: " + path);
                    continue;
                }
                yield return LoadOne(baseName, path, type);
            }
            _ready = true;
            PcsrLog.LogInfo("[PeakCSR] 音效预热完成: " + _loadedCount + " 个已加载"
                + (_missingCount > 0 ? ", " + _missingCount + " 个缺失 (对应功能静默)" : "")
                + "，目录: " + dir);
        }

        private IEnumerator LoadOne(string baseName, string path, AudioType type)
        {
            // UnityWebRequest needs a URL, so the local path is turned into a file URI.
            string url = new Uri(path).AbsoluteUri;
            UnityWebRequest www = null;
            try
            {
                www = UnityWebRequestMultimedia.GetAudioClip(url, type);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 创建音效请求失败 (" + baseName + "): " + ex.Message);
            }
            if (www != null)
            {
                // Suspends the coroutine until the request completes on a later frame.
                yield return www.SendWebRequest();
                AudioClip clip = null;
                try
                {
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        clip = DownloadHandlerAudioClip.GetContent(www);
                    }
                    else
                    {
                        PcsrLog.LogWarning("[PeakCSR] 音效加载失败 (" + baseName + "): " + www.error);
                    }
                }
                catch (Exception ex)
                {
                    PcsrLog.LogWarning("[PeakCSR] 音效解码失败 (" + baseName + "): " + ex.Message);
                }
                finally
                {
                    www.Dispose();
                }
                if (clip != null)
                {
                    clip.name = "PcsrSfx_" + baseName;
                    _clips[baseName] = clip;
                    _loadedCount++;
                    // Returning here skips the missing count, which is reached only when creating,
                    // loading or decoding the request failed.
                    yield break;
                }
            }
            _missingCount++;
        }

        /// <summary>Play 的 <b>id 路由</b>: 调用方只传 PcsrSfxId 枚举, 文件名由 PcsrSfxCatalog 决定.
        /// 缺文件静默跳过; 未初始化 / 音效关闭 / 音量为 0 时直接 return false.</summary>
        public static bool Play(PcsrSfxId id, float pitch = 1f, float volumeScale = 1f)
        {
            PcsrSfx inst = Instance;
            if (inst == null)
            {
                return false;
            }
            return inst.PlayInternal(id, pitch, volumeScale);
        }

        private bool PlayInternal(PcsrSfxId id, float pitch, float volumeScale)
        {
            // A null setting counts as enabled.
            if (_enabled != null && !_enabled.Value)
            {
                return false;
            }
            if (!_ready)
            {
                return false;
            }
            string key = PcsrSfxCatalog.FileNameOf(id);
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            AudioClip clip;
            if (!_clips.TryGetValue(key, out clip) || clip == null)
            {
                return false;
            }
            if (_sources == null || _sources.Length == 0)
            {
                return false;
            }
            if (_mixerGroup == null)
            {
                TryBorrowMixerGroup();
            }
            // Example: a volume setting of 0.8 with scale 1 gives 0.8; a setting above 1 is
            // clamped first; a negative scale gives 0, and the call returns false without taking a
            // source.
            float vol = _volume != null ? Mathf.Clamp01(_volume.Value) : 1f;
            vol *= Mathf.Max(0f, volumeScale);
            if (vol <= 0f)
            {
                return false;
            }

            // Round-robin 选下一个 source.
            AudioSource src = _sources[_nextSource];
            // The index advances whether or not the chosen source was still playing; its current
            // clip is replaced.
            _nextSource = (_nextSource + 1) % _sources.Length;

            // A pitch at or below 0.01, including zero or negative values, falls back to 1.
            src.pitch = pitch > 0.01f ? pitch : 1f;
            src.volume = vol;
            // Routing through the game's mixer group makes the game's own sound volume apply on
            // top of vol.
            src.outputAudioMixerGroup = _mixerGroup;
            src.clip = clip;
            src.Play();
            return true;
        }

        /* ================= 资源定位 / 格式 ================= */

        /// <summary>dll 同级 audio 目录; 取不到 dll 位置时回退到插件目录下的固定子目录.</summary>
        private static string ResolveAudioDir()
        {
            try
            {
                // Location can be empty when the assembly has no file on disk; the fallback below
                // then applies.
                string self = typeof(PcsrSfx).Assembly.Location;
                if (!string.IsNullOrEmpty(self))
                {
                    string dllDir = Path.GetDirectoryName(self);
                    if (!string.IsNullOrEmpty(dllDir))
                    {
                        return Path.Combine(dllDir, "audio");
                    }
                }
            }
            catch
            {
            }
            // 兜底: plugins/ALDERA-CR-PeakCSR/audio (Assembly.Location 异常时才走)
            try
            {
                // Used only when the assembly location is empty or throws; an empty result makes
                // loading skip every sound.
                return Path.Combine(BepInEx.Paths.PluginPath, "ALDERA-CR-PeakCSR", "audio");
            }
            catch
            {
                return "";
            }
        }

        private static string ResolveFilePath(string dir, string baseName)
        {
            // The first extension that exists wins, so an .ogg file is chosen over an .mp3 file
            // with the same name.
            string[] exts = PcsrSfxCatalog.Extensions;
            for (int i = 0; i < exts.Length; i++)
            {
                string p = Path.Combine(dir, baseName + exts[i]);
                try
                {
                    if (File.Exists(p))
                    {
                        return p;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool TryResolveAudioType(string path, out AudioType type)
        {
            // The comparison ignores case, so an upper-case extension is accepted too.
            string ext = Path.GetExtension(path) ?? "";
            if (ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase))
            {
                type = AudioType.OGGVORBIS;
                return true;
            }
            if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                type = AudioType.MPEG;
                return true;
            }
            if (ext.Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                type = AudioType.WAV;
                return true;
            }
            type = AudioType.UNKNOWN;
            return false;
        }
    }

    /// <summary>
    /// PeakCSR 面板里的 UnityEngine.UI.Button 点击统一响 ui_click.
    /// 通过 Prefix patch Button.Press 触发, 不持有任何引用.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.UI.Button), "Press")]
    public static class PcsrSfxButtonPatch
    {
        /// <summary>
        /// Runs before Button.Press and returns nothing, so the original press always goes ahead.
        /// </summary>
        public static void Prefix(UnityEngine.UI.Button __instance)
        {
            if (__instance == null)
            {
                return;
            }
            if (!IsPcsrButton(__instance.transform))
            {
                return;
            }
            PcsrSfx.Play(PcsrSfxId.UiClick);
        }

        // 沿 Button transform 向上最多 20 层, 任一节点名以这些前缀开头 (区分大小写) 即视为 PeakCSR 面板按钮.
        private static readonly string[] RootPrefixes = { "Pcsr" };

        /// <summary>
        /// Checks the button's own transform, then its parents, up to 20 nodes in total, stopping
        /// early at the root.
        /// </summary>
        private static bool IsPcsrButton(Transform tf)
        {
            for (int i = 0; tf != null && i < 20; tf = tf.parent, i++)
            {
                string n = tf.name;
                if (!string.IsNullOrEmpty(n))
                {
                    for (int k = 0; k < RootPrefixes.Length; k++)
                    {
                        if (n.StartsWith(RootPrefixes[k], StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
