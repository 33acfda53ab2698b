/*
 * The plug-in's start. The mod loader creates it as a component on its persistent object; Awake binds
 * the settings, starts logging, localisation and naming, applies every Harmony patch, loads the local
 * profile, archive and personal bests, builds the match coordinator over the race add-on gateway, and
 * puts the self-ticking services on one persistent object. Update drives what nothing else ticks: the
 * menu hotkey, the coordinator and the guards. Quit settles a pending match; destroy undoes it all.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PeakCSR.Practice;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>插件元数据常量 (BepInEx 模板类)。</summary>
    public static class PluginInfo
    {
        /// <summary>
        /// The GUID is also the id of the Harmony instance created in Awake, so all patches applied
        /// there are grouped under it.
        /// </summary>
        public const string PLUGIN_GUID = "com.peakcsr.ranked1v1";
        public const string PLUGIN_NAME = "PeakCSR";
        /// <summary>
        /// The version string is also printed in the start-up log line at the end of Awake.
        /// </summary>
        public const string PLUGIN_VERSION = "0.6.30";
    }

    /// <summary>
    /// 插件入口: 绑定配置、初始化各服务并逐帧驱动协调器。配置项直接以 ModConfig 的条目对外暴露。
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency(ModSetGuard.RankedGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake, and cleared in OnDestroy only when it still points at this
        /// instance, so a newer instance is never wiped by an older one's teardown.
        /// </summary>
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// These are the same ConfigEntry objects that ModConfig binds, copied over in Awake;
        /// writing their Value changes the setting, as OnLanguageChanged does with PreferChineseUi.
        /// </summary>
        public ConfigEntry<KeyCode> ToggleMenuKey;
        public ConfigEntry<bool> PreferChineseUi;
        public ConfigEntry<string> CloudApiUrl;
        public ConfigEntry<bool> VerboseHttpLog;
        public ConfigEntry<bool> RankedRelayEnabled;
        public ConfigEntry<string> RankedRelayUrl;
        public ConfigEntry<int> CloudEndpointMode;
        public ConfigEntry<bool> EnableSfx;
        public ConfigEntry<float> SfxVolume;
        public ConfigEntry<bool> EnablePbToast;
        public ConfigEntry<bool> StreamerMode;

        /// <summary>
        /// Null until Awake builds it, which is why Update, OnApplicationQuit and OnDestroy check
        /// for null before each use.
        /// </summary>
        private MatchCoordinator _coordinator;

        private void Awake()
        {
            Instance = this;
            // Logging is initialised before any other setup step, so later steps can write to the
            // log.
            PcsrLog.Initialize(Logger);

            var cfg = new ModConfig(Config);
            ToggleMenuKey = cfg.ToggleMenuKey;
            PreferChineseUi = cfg.PreferChineseUi;
            CloudApiUrl = cfg.CloudApiUrl;
            VerboseHttpLog = cfg.VerboseHttpLog;
            RankedRelayEnabled = cfg.RankedRelayEnabled;
            RankedRelayUrl = cfg.RankedRelayUrl;
            CloudEndpointMode = cfg.CloudEndpointMode;
            EnableSfx = cfg.EnableSfx;
            SfxVolume = cfg.SfxVolume;
            EnablePbToast = cfg.EnablePbToast;
            StreamerMode = cfg.StreamerMode;

            // 界面语言: 启动时取配置, 之后玩家在菜单里切换也写回配置, 重启后保持.
            CsrLoc.Initialize(PreferChineseUi.Value);
            // The handler writes the chosen language back into PreferChineseUi; OnDestroy removes
            // the subscription again.
            CsrLoc.OnLanguageChanged += OnLanguageChanged;
            TierCatalog.SetLocalizer(CsrLoc.T);
            CustomRuleGuard.SetLocalizer((key, args) => CsrLoc.T(key, args));
            // The three helpers below call CsrLoc.T on every use, so names built through
            // MatchNaming follow the language current at that moment.
            MatchNaming.Bind(AscentName, AscentShort, FormatFull);

            CloudEndpointResolver.Bootstrap();
            PatchRegistry.PatchAll(new Harmony(PluginInfo.PLUGIN_GUID));
            PhotonResilience.ApplyTransportTuning();
            VanillaItemBaseline.EnsureLoaded(Path.GetDirectoryName(Info.Location));

            LocalReportArchive.Initialize();
            PersonalBestService.Initialize();
            // The rescan is skipped when Initialize left no instance.
            if (PersonalBestService.Instance != null) PersonalBestService.Instance.RescanArchive();

            var record = new PlayerRecord();
            var store = new LocalProfileStore();
            store.Load(record, ModConfig.DefaultInitialElo);
            var profile = new PlayerProfileBridge(record, store);

            var gateway = new RankedPeakGateway();
            _coordinator = new MatchCoordinator(gateway, profile);
            // The client is given a delegate rather than a value, so each time it invokes it, it
            // reads CloudEndpointResolver.Primary as it is then.
            var client = new CloudLadderClient(() => CloudEndpointResolver.Primary);

            // 自驱动服务统一挂在一个常驻对象上; Initialize 须在同一帧内、Start 之前完成.
            var host = new GameObject("PeakCSR_Services");
            // DontDestroyOnLoad keeps this host, and every service component added to it, alive
            // across scene loads.
            DontDestroyOnLoad(host);
            var ladder = host.AddComponent<LadderSyncService>();
            ladder.Initialize(client, profile);
            _coordinator.Ladder = ladder;
            var presence = host.AddComponent<CloudPresenceService>();
            presence.Initialize(client);
            _coordinator.Presence = presence;
            var practice = host.AddComponent<PracticeCoordinator>();
            // The practice coordinator shares the gateway and the match coordinator, so practice
            // and ranked play go through the same objects.
            practice.Initialize(gateway, _coordinator);
            host.AddComponent<CountdownSfxDriver>();
            host.AddComponent<PlayerChatNotify>();

            PcsrSfx.Initialize(EnableSfx, SfxVolume);
            PracticeHud.Ensure();
            MatchTeardownService.EnsureInitialized();

            PcsrLog.LogInfo("[PeakCSR] PeakCSR " + PluginInfo.PLUGIN_VERSION + " 已启动, 按 " + ToggleMenuKey.Value + " 打开 1v1 排位面板。");
        }

        private void Update()
        {
            // The key is read every frame, so a rebound key takes effect without a restart;
            // KeyCode.None turns the hotkey off.
            KeyCode key = ToggleMenuKey.Value;
            // 改键捕获期间同一次按键只属于改键, 不再开关面板.
            if (!HandbookView.IsCapturingKey && key != KeyCode.None && Input.GetKeyDown(key))
                PcsrMenuWindow.ToggleWindow();

            if (_coordinator != null)
            {
                // The global services are ticked before the active session in every frame.
                _coordinator.TickGlobalServices();
                _coordinator.TickActiveSession();
            }
            // These static guards are ticked every frame, whether or not a coordinator exists.
            ModGateService.Tick();
            PhotonRoomOwnershipGate.Tick();
            PhotonResilience.TickLoadingScreenWatchdog();
            ItemDatabaseSnapshotDriver.Tick();
        }

        private void OnApplicationQuit()
        {
            // Gives a pending match a chance to settle before the process exits.
            if (_coordinator != null) _coordinator.TrySettlePendingBeforeExit();
        }

        private void OnDestroy()
        {
            CsrLoc.OnLanguageChanged -= OnLanguageChanged;
            if (_coordinator != null) _coordinator.Dispose();
            // Undoes the patches applied in Awake, after the coordinator has been disposed.
            PatchRegistry.UnpatchSelf();
            EventBus.ClearStaticSubscriptions();
            if (Instance == this) Instance = null;
        }

        private void OnLanguageChanged()
        {
            // For example, switching the menu to ZhCn gives true; if the setting still holds false
            // it is written as true, and when both already match nothing is written.
            bool chinese = CsrLoc.Current == CsrLanguage.ZhCn;
            if (PreferChineseUi.Value != chinese) PreferChineseUi.Value = chinese;
        }

        // 天阶 (Ascent): -1 = 菜鸟新人, 0 = 标准顶峰, 1..8 = 天阶 N.
        private static string AscentName(int ascent)
        {
            // AscentName(-1) uses the tenderfoot key, AscentName(0) the peak key, and
            // AscentName(3) the numbered key with 3 as its argument; AscentShort follows the same
            // three cases.
            if (ascent < 0) return CsrLoc.T("ascent.name.tenderfoot");
            if (ascent == 0) return CsrLoc.T("ascent.name.peak");
            return CsrLoc.T("ascent.name.numbered", ascent);
        }

        private static string AscentShort(int ascent)
        {
            if (ascent < 0) return CsrLoc.T("ascent.short.tenderfoot");
            if (ascent == 0) return CsrLoc.T("ascent.short.peak");
            return CsrLoc.T("ascent.short.numbered", ascent);
        }

        private static string FormatFull(PcsrRuleFormat format, int ascent)
        {
            string key;
            // Any index other than 1 or 2, format 0 included, falls back to the standard text; for
            // example, index 2 with ascent 4 formats "format.sprint.full" with AscentShort(4).
            switch (AscentBounds.FormatIndex(format))
            {
                case 1: key = "format.hardcore.full"; break;
                case 2: key = "format.sprint.full"; break;
                default: key = "format.standard.full"; break;
            }
            return CsrLoc.T(key, AscentShort(ascent));
        }
    }
}
