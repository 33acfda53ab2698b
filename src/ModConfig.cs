/*
 * Binds every user setting of the add-on to the BepInEx config file in one constructor. It also
 * runs two one-time migrations whose completion is remembered by hidden boolean keys in the same
 * file. Each migration runs after the entry it changes is bound and inside its own try block. A
 * failure there only logs a warning, and the settings bound after it are still bound.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// Every entry is readonly and assigned once in the constructor; callers read and write their
    /// Value.
    /// </summary>
    public sealed class ModConfig
    {
        public const int DefaultInitialElo = 1000;

        // 线上后端主地址.
        //
        // 作为官方远程配置为空时的安全兜底.
        public const string DefaultRelayUrl = "https://ladder-relay.example";

        // 旧自建隧道地址, 只用于把历史配置里固化的值迁移掉, 不再对外下发.
        public const string LegacySelfHostUrl = "https://legacy-tunnel.example:41339";

        // RANKED 后端中转默认基址.
        public const string DefaultRankedRelayUrl = "https://ladder-relay.example";

        // PeakCSR 线上云端天梯 API 默认地址.
        public const string DefaultCloudApiUrl = "https://ladder-relay.example";

        /// <summary>
        /// Used only by the cloud address migration, to recognise an old stored value that should
        /// be cleared.
        /// </summary>
        public const string LegacyWorkersDevUrl = "https://ladder-legacy.example";

        // 一次性迁移标记的 cfg 键名.
        private const string CloudUrlMigratedKey = "CloudApiUrlMigratedToRelay";
        private const string VerboseLogResetKey = "VerboseHttpLogResetToQuiet";

        public readonly ConfigEntry<KeyCode> ToggleMenuKey;
        public readonly ConfigEntry<bool> PreferChineseUi;

        // [云端天梯 API]
        public readonly ConfigEntry<string> CloudApiUrl;
        // true = 每次云端请求都打印耗时/状态码/字节数 (排查中转问题时才开, 平时保持 false 免得刷屏).
        public readonly ConfigEntry<bool> VerboseHttpLog;

        // RANKED 后端中转
        public readonly ConfigEntry<bool> RankedRelayEnabled;
        public readonly ConfigEntry<string> RankedRelayUrl;

        // 云端接入点模式, 见 CloudEndpointMode 描述.
        public const int EndpointAuto = 0;

        public const int EndpointDirectCf = 1;

        public const int EndpointLegacySelfHost = 2;

        /// <summary>中转线路 (与自动模式同值).</summary>
        public const int EndpointRelay = 0;

        /// <summary>云端接入点模式 (cfg: EndpointMode).</summary>
        public readonly ConfigEntry<int> CloudEndpointMode;

        // PCSR 音效开关
        public readonly ConfigEntry<bool> EnableSfx;

        // PCSR 音效音量 (0.0 ~ 1.0), 只控 PCSR 自家音效, 与游戏自身音效音量相乘.
        public readonly ConfigEntry<float> SfxVolume;

        // PB 突破 toast 提示
        public readonly ConfigEntry<bool> EnablePbToast;

        public readonly ConfigEntry<bool> EnableTips;

        // 主播模式: 游戏内 HUD 里对手的 ID 一律替换成随机化名(童子军#XXXX).
        // 只影响本地显示层, 不影响战绩数据与上报.
        // 默认关闭, 由玩家在 config 里手动开启.
        public readonly ConfigEntry<bool> StreamerMode;

        /// <summary>
        /// Binding a key that already exists in the file returns the stored value; the defaults
        /// here apply only to keys not yet present.
        /// </summary>
        public ModConfig(ConfigFile file)
        {
            ToggleMenuKey = file.Bind(
                "General",
                "ToggleMenuKey",
                KeyCode.F10,
                "开关 PeakCSR 1v1 排位面板快捷键");

            // 界面文案 (i18n): true = 默认使用简体中文.
            PreferChineseUi = file.Bind(
                "General",
                "PreferChineseUi",
                true,
                "默认使用简体中文界面文案 (i18n)");

            CloudApiUrl = file.Bind(
                "Cloud",
                "CloudApiUrl",
                DefaultRelayUrl,
                "全服天梯 API 地址。留空或保持默认即自动跟随官方远程配置; 只有自建后端才需要手动填写");

            VerboseHttpLog = file.Bind(
                "Cloud",
                "VerboseHttpLog",
                false,
                "true = 每次云端请求都打印耗时/状态码/字节数 (排查中转问题时才开, 平时保持 false 免得刷屏)");

            RankedRelayEnabled = file.Bind(
                "Ranked",
                "RelayEnabled",
                true,
                "true = 把 RANKED 自己后端的请求改走中转地址 (国内直连 followme-peak 会失败时用它)");

            RankedRelayUrl = file.Bind(
                "Ranked",
                "RelayUrl",
                DefaultRankedRelayUrl,
                "RANKED 后端中转基址。留空或关闭则不改道, 恢复 RANKED 原生行为");

            // The acceptable range runs from EndpointAuto to EndpointLegacySelfHost, that is 0 to
            // 2.
            CloudEndpointMode = file.Bind(
                "Cloud",
                "EndpointMode",
                EndpointAuto,
                new ConfigDescription(
                    "云端接入点: 0=自动(官方优先中转 -> Cloudflare 直连) 1=直连 Cloudflare(需自备代理) 2=旧版自建隧道(高级)",
                    new AcceptableValueRange<int>(EndpointAuto, EndpointLegacySelfHost)));

            // 云端地址一次性迁移: 以 marker 为准, 已迁过的 cfg 保留用户后续手工改动.
            try
            {
                ConfigEntry<bool> cloudMigrated = file.Bind("Cloud", CloudUrlMigratedKey, false,
                    "内部迁移标记, 请勿手动修改");
                // Once the marker is true this block is skipped, so an address the user enters
                // later survives restarts.
                if (!cloudMigrated.Value)
                {
                    // 空值、旧地址或默认地址一律置空, 交由运行期的远程配置决定.
                    string u = (CloudApiUrl.Value ?? "").Trim().TrimEnd('/');
                    if (string.IsNullOrEmpty(u)
                        || string.Equals(u, LegacyWorkersDevUrl, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(u, LegacySelfHostUrl, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(u, ModConfig.DefaultRelayUrl, System.StringComparison.OrdinalIgnoreCase))
                    {
                        CloudApiUrl.Value = "";
                        PcsrLog.LogInfo("[PeakCSR] 云端地址已交由远程配置管理 (cfg 置空)");
                    }
                    // The marker is set even when the address was kept, so a custom address is
                    // examined only once.
                    cloudMigrated.Value = true;
                }
            }
            catch (System.Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 云端地址迁移失败: " + ex.Message);
            }

            // VerboseHttpLog 一次性复位为 false; 之后保留用户手工改回 true 的能力.
            try
            {
                ConfigEntry<bool> vbMigrated = file.Bind("Cloud", VerboseLogResetKey, false,
                    "内部迁移标记, 请勿手动修改");
                if (!vbMigrated.Value && VerboseHttpLog.Value)
                {
                    VerboseHttpLog.Value = false;
                    PcsrLog.LogInfo("[PeakCSR] 详细请求日志已复位为关闭 (不再刷屏)");
                }
                // The marker is set whether or not a reset happened, so a later manual change back
                // to true is never undone.
                vbMigrated.Value = true;
            }
            catch (System.Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 详细请求日志复位失败: " + ex.Message);
            }

            EnableSfx = file.Bind(
                "Audio",
                "EnableSfx",
                true,
                "true = 启用 PCSR 音效 (倒计时/胜负/投票/断线/PB/UI 点击等)");

            // The 0 to 1 range matches the clamp applied in the sound player, which then
            // multiplies this value by the per-call scale.
            SfxVolume = file.Bind(
                "Audio",
                "SfxVolume",
                0.8f,
                new ConfigDescription(
                    "PCSR 音效音量系数 (0~1), 与游戏自身的音效音量滑条相乘",
                    new AcceptableValueRange<float>(0f, 1f)));

            EnablePbToast = file.Bind(
                "Audio",
                "EnablePbToast",
                true,
                "true = 完赛突破 PB 时在屏幕上方弹出 toast 提示 (产品语义上始终开启, 非排障请勿关闭)");

            EnableTips = file.Bind(
                "Tips",
                "EnableTips",
                true,
                "true = 开赛倒计时开始时在聊天框播一条游戏本体冷知识 (产品语义上始终开启, 非排障请勿关闭)");

            StreamerMode = file.Bind(
                "Privacy",
                "StreamerMode",
                false,
                "true = 主播模式: 游戏内 HUD 里对手的 ID 一律替换成随机化名 (童子军#XXXX), 只影响本地显示, 不影响战绩与上报");
        }
    }
}
