/*
 * Keeps a ranked match from hanging forever after a lost Photon connection. IsCsrSession is the
 * shared test the other pieces use: it is false during practice and whenever no session exists or
 * the session is Idle or Finished. ApplyTransportTuning raises Photon's timeouts once per process.
 * TickLoadingScreenWatchdog must be called every frame so its timer advances, and it calls
 * ForceKillLoadingScreen. The disconnect patch also calls ForceKillLoadingScreen, then voids the
 * match. The room-options postfix lengthens room time-to-live only while a ranked session is live.
 */
using System;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Peak.Network;
using UnityEngine;

namespace PeakCSR
{
    // Photon 掉线保活。
    //
    // 对局进行中 Photon 传输层断开后, 加载遮罩可能一直挂着没人销毁 → 永久转圈。
    //
    // 几层加固 (皆为纯客户端):
    //  1) 传输层 — KeepAliveInBackground / DisconnectTimeout / QuickResendAttempts 调高一次;
    //  2) 掉线作废 — 对局中非客户端主动的 OnDisconnected 视为不可续接, 直接作废本局;
    //  3) 房间保活 — CSR 会话期间 HostRoomOptions 的 PlayerTtl / EmptyRoomTtl 改为 120s;
    //  4) 加载遮罩看门狗 — loading 超时且 Photon 不健康则强制清遮罩并复位标志。
    public static class PhotonResilience
    {
        /// <summary>
        /// Both TTLs are in milliseconds (120000 ms = 120 s). RoomOptionsResiliencePatch writes
        /// them into the options returned by HostRoomOptions.
        /// </summary>
        public const int PlayerTimeToLiveMs = 120000;
        public const int EmptyRoomTimeToLiveMs = 120000;
        /// <summary>
        /// Written to LoadBalancingPeer.DisconnectTimeout, which is in milliseconds (15 s).
        /// </summary>
        public const int DisconnectTimeoutMs = 15000;
        /// <summary>
        /// ApplyTransportTuning also uses this as the KeepAliveInBackground value, so changing it
        /// changes both the watchdog delay and the background keep-alive seconds.
        /// </summary>
        public const float LoadingScreenStuckSeconds = 60f;     // loading=true 超过该秒数 -> 强制清遮罩

        /// <summary>
        /// Set only after the tuning block completes without throwing, so a failed attempt is tried
        /// again on the next call. It is never cleared.
        /// </summary>
        private static bool _tuned;

        // 会话存在且未到终态 → 本局与排位相关; 练习进行中不算。
        public static bool IsCsrSession()
        {
            // Any exception yields false, so callers treat the run as not ranked.
            try
            {
                if (PeakCSR.Practice.PracticeRunFlag.IsActive)
                    return false;
                var c = MatchCoordinator.Instance;
                if (c == null) return false;
                var s = c.CurrentSession;
                if (s == null) return false;
                if (s.State == CsMatchState.Idle || s.State == CsMatchState.Finished) return false;
                return true;
            }
            catch { return false; }
        }

        // 传输层阈值只调一次, 之后不复原。
        public static void ApplyTransportTuning()
        {
            if (_tuned) return;
            try
            {
                PhotonNetwork.KeepAliveInBackground = LoadingScreenStuckSeconds;
                var client = PhotonNetwork.NetworkingClient;
                // If the client or its peer does not exist yet, only the background keep-alive is
                // set. _tuned still becomes true, so the peer values are not tried again.
                if (client != null && client.LoadBalancingPeer != null)
                {
                    client.LoadBalancingPeer.DisconnectTimeout = DisconnectTimeoutMs;
                    client.LoadBalancingPeer.QuickResendAttempts = 5;
                }
                _tuned = true;
                PcsrLog.LogInfo($"[PeakCSR] Photon 传输层加固完成 (断线阈值 {DisconnectTimeoutMs}ms, 后台保活 {(int)LoadingScreenStuckSeconds}s, 快速重传 5 次)。");
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning($"[PeakCSR] Photon 传输层加固失败 (不影响对局): {e.Message}");
            }
        }

        // 每帧看门狗: LoadingScreenHandler.loading 卡满 60s, 处于 CSR 会话且 Photon 不健康时,
        // 强制销毁遮罩并复位标志。
        public static void TickLoadingScreenWatchdog()
        {
            bool loading;
            // If the handler's flag can't be read, the tick does nothing and the timer keeps its
            // value.
            try { loading = LoadingScreenHandler.loading; }
            catch { return; }

            if (!loading)
            {
                // Any frame without loading restarts the clock, so the 60 s must be one unbroken
                // loading run.
                _loadingStuckSince = -1f;
                return;
            }

            if (_loadingStuckSince < 0f)
            {
                // The first loading frame only starts the clock. Example: loading first seen at
                // t=100 s means the later checks run on the first frame at or after t=160 s.
                _loadingStuckSince = Time.realtimeSinceStartup;
                return;
            }

            float elapsed = Time.realtimeSinceStartup - _loadingStuckSince;
            if (elapsed < LoadingScreenStuckSeconds) return;

            // Outside a ranked session, or while Photon is healthy, the timer is cleared. The next
            // check therefore comes a full 60 s later rather than on every frame.
            if (!IsCsrSession())
            {
                _loadingStuckSince = -1f;
                return;
            }

            if (PhotonConnectivityProbe.IsPhotonHealthy())
            {
                _loadingStuckSince = -1f;
                return;
            }

            // Cleared before the kill, so a second forced clean-up needs a fresh 60 s run of
            // loading.
            _loadingStuckSince = -1f;
            PcsrLog.LogWarning($"[PeakCSR] Photon 已断开且加载遮罩挂起超过 {(int)LoadingScreenStuckSeconds}s，强制清理遮罩。");
            ForceKillLoadingScreen();
        }

        // 强制销毁遮罩 + 复位 loading 标志, 让下一次加载不被卡住。
        // loading 标志是私有静态字段, 用反射兜底清零。
        public static void ForceKillLoadingScreen()
        {
            try
            {
                // Returns when not loading, or when the flag can't be read. A screen not flagged
                // as loading is left alone.
                if (!LoadingScreenHandler.loading) return;
            }
            catch { return; }   // 不在 loading 状态就别碰, 避免把合法遮罩拆掉

            // Each step has its own try, so a failed destroy still lets the flag reset run.
            try { LoadingScreenHandler.KillCurrentLoadingScreen(); }
            catch (Exception e) { PcsrLog.LogWarning($"[PeakCSR] 销毁遮罩失败: {e.Message}"); }

            try
            {
                // Looked up by name on each call. If the field is absent, only the destroy happens
                // and the flag stays as the handler left it.
                var field = typeof(LoadingScreenHandler).GetField("_loading", BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null) field.SetValue(null, false);
            }
            catch (Exception e) { PcsrLog.LogWarning($"[PeakCSR] 复位 loading 标志失败: {e.Message}"); }
        }

        /// <summary>
        /// -1 means no loading run is being timed. Otherwise it holds the unscaled
        /// realtimeSinceStartup value from the frame loading was first seen.
        /// </summary>
        private static float _loadingStuckSince = -1f;
    }

    // 房间保活: 在 NetworkingUtilities.HostRoomOptions 的返回值上把 PlayerTtl / EmptyRoomTtl 调到 120s。
    // 仅在 CSR 会话中生效, 其他模式原样返回。
    [HarmonyLib.HarmonyPatch(typeof(NetworkingUtilities), "HostRoomOptions")]
    public static class RoomOptionsResiliencePatch
    {
        /// <summary>
        /// Edits the returned RoomOptions in place. Outside a ranked session the options keep the
        /// values HostRoomOptions gave them.
        /// </summary>
        public static void Postfix(ref Photon.Realtime.RoomOptions __result)
        {
            if (__result == null) return;
            if (!PhotonResilience.IsCsrSession()) return;
            try
            {
                __result.PlayerTtl = PhotonResilience.PlayerTimeToLiveMs;
                __result.EmptyRoomTtl = PhotonResilience.EmptyRoomTimeToLiveMs;
                PcsrLog.LogInfo($"[PeakCSR] 房间已设置断线保活: PlayerTtl={__result.PlayerTtl}ms, EmptyRoomTtl={__result.EmptyRoomTtl}ms。");
            }
            catch (Exception e) { PcsrLog.LogWarning($"[PeakCSR] 写入房间 TTL 失败: {e.Message}"); }
        }
    }

    // 掉线 = 作废: 进过对局场景后发生的、非客户端主动的 Photon 断开视为本局不可续接,
    // 清掉加载遮罩并作废本局。
    [HarmonyLib.HarmonyPatch(typeof(NetworkConnector), "OnDisconnected")]
    public static class PhotonDisconnectVoidPatch
    {
        /// <summary>
        /// The prefix returns void, so NetworkConnector.OnDisconnected always runs afterwards
        /// whatever happens here.
        /// </summary>
        public static void Prefix(DisconnectCause cause)
        {
            try
            {
                if (PhotonNetwork.OfflineMode) return;
                // 练习进行中或正在从练习切回排位时的断开不是排位掉线。
                if (PeakCSR.Practice.PracticeRunFlag.IsActive) return;
                if (PeakCSR.Practice.PracticeHandoffGuard.IsSwitchingToRanked) return;
                // 客户端主动断开, 不是掉线。
                if (cause == DisconnectCause.DisconnectByClientLogic) return;
                if (!PhotonResilience.IsCsrSession()) return;

                var coord = MatchCoordinator.Instance;
                var session = coord?.CurrentSession;
                if (session == null) return;
                if (session.MatchVoided || session.VoidSubmitted) return; // 幂等, 已作废过就不重复
                if (!session.EnteredMatchSceneOnce) return;               // 还没进过对局场景, 不作废

                PcsrLog.LogWarning($"[PeakCSR] 对局中 Photon 断开 ({cause})，本局不可续接，直接作废。");

                // The screen is cleared before voiding, so the player is not left on a spinner
                // even if ConcludeVoid throws.
                PhotonResilience.ForceKillLoadingScreen();
                if (session.State != CsMatchState.Finished)
                    coord.Settlement.ConcludeVoid(session, CsrLoc.T("status.void_left_map"));
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning($"[PeakCSR] Photon 断线收场处理异常: {e.Message}");
            }
        }
    }
}
