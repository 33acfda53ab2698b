/*
 * Defines the data and default services behind practice mode: the phase and switch-step enums, the
 * candidate and ruleset values, and the mutable session the orchestrator resets between rounds.
 * Times in the session are realtimeSinceStartup values, with -1 meaning not set.
 * PracticeLobbyProbe fetches public lobbies through the ranked gateway and filters them into
 * candidates while refusing overlapping fetches. PracticeNavigator leaves the practice room and
 * loads the title scene. It then turns off offline mode and starts a persistent ReconnectWaiter,
 * which polls the connection and fires exactly one of its callbacks. Suppression of the disconnect
 * modal is held from return until that waiter finishes.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using RankedPeak.Models;
using RankedPeak.Services;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakCSR.Practice
{
    /// <summary>练习模式生命周期阶段。</summary>
    public enum PracticePhase
    {
        /// <summary>
        /// The only phase where StartPractice is accepted; IsActive is false only here.
        /// </summary>
        Inactive,
        /// <summary>
        /// Waiting for the launcher to report the level ready or failed.
        /// </summary>
        Preparing,
        /// <summary>
        /// The watcher polls lobbies only in this phase.
        /// </summary>
        Running,
        /// <summary>
        /// Three-second visible countdown; StopPractice can still cancel it.
        /// </summary>
        MatchFound,
        /// <summary>
        /// StopPractice is ignored here; only the handoff result, a timeout or a failure can leave
        /// this phase.
        /// </summary>
        Switching
    }

    /// <summary>切换排位的内部子步骤。</summary>
    public enum SwitchStep
    {
        /// <summary>
        /// Held whenever Phase is not Switching; Reset restores it.
        /// </summary>
        None,
        /// <summary>
        /// Set by BeginSwitch until the navigator reports the main menu.
        /// </summary>
        ReturningToMenu,
        /// <summary>
        /// Covers both the reconnect and the final lobby validation; the 40 s switch timeout is
        /// checked only in this step.
        /// </summary>
        Reconnecting,
        /// <summary>已调用排位交棒委托, 等待结果。</summary>
        HandoffRequested
    }

    /// <summary>匹配候选者 -- 一个符合排队条件的公开房间。</summary>
    public struct PracticeMatchCandidate
    {
        /// <summary>
        /// Its presence alone defines validity; it is compared case-insensitively when the room is
        /// revalidated.
        /// </summary>
        public string InviteCode;
        public string HostName;
        /// <summary>
        /// realtimeSinceStartup time of the fetch that produced this entry.
        /// </summary>
        public float FoundAt;

        /// <summary>
        /// A default candidate has a null code, so a reset session never holds a valid candidate.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(InviteCode); } }
    }

    /// <summary>
    /// 当前用户指定的练习规则。
    /// </summary>
    public struct PracticeRuleset
    {
        /// <summary>
        /// Also used by the lobby filter, so a mismatch here means no candidates are found.
        /// </summary>
        public PcsrRuleFormat Format;
        public int Ascent;
        /// <summary>
        /// 路线编号 (仅 BiomeSprint 赛制每开一局抽一条, 其余为 0)。
        /// </summary>
        public int Route;

        /// <summary>
        /// Ascent is clamped by the codec helper, and a negative route becomes 0.
        /// </summary>
        public static PracticeRuleset Create(PcsrRuleFormat format, int ascent, int route)
        {
            PracticeRuleset r = new PracticeRuleset();
            r.Format = format;
            r.Ascent = RoomMagicCodec.ClampAscent(ascent);
            r.Route = route < 0 ? 0 : route;
            return r;
        }

        /// <summary>
        /// 按赛制建录。只有 BiomeSprint 赛制经 sprintRouteRoller 抽一条路线 (至少为 1), 其余赛制路线为 0。
        /// </summary>
        public static PracticeRuleset CreateFor(PcsrRuleFormat format, int ascent, Func<int> sprintRouteRoller)
        {
            // Route stays 0 for non-sprint formats and when no roller is given.
            int route = 0;
            if (format == PcsrRuleFormat.BiomeSprint && sprintRouteRoller != null)
            {
                route = sprintRouteRoller();
                // A sprint route is at least 1; for example a roller returning 0 or -2 yields
                // route 1.
                if (route < 1)
                {
                    route = 1;
                }
            }
            return Create(format, ascent, route);
        }

        /// <summary>
        /// Computed on each read from format and ascent; the route is not part of it.
        /// </summary>
        public string DisplayName
        {
            get { return MatchNaming.GetFormatDisplayName(Format, Ascent); }
        }
    }

    /// <summary>一局练习会话, 贯穿 练习 -> 倒计时 -> 切换 -> 交棒。</summary>
    public sealed class PracticeSession
    {
        /// <summary>
        /// Default Inactive, so a new session is idle until StartPractice sets Preparing.
        /// </summary>
        public PracticePhase Phase;
        /// <summary>
        /// Not touched by Reset, so it keeps the previous round's values.
        /// </summary>
        public PracticeRuleset Ruleset;
        /// <summary>
        /// Set only by OnMatchFound and cleared to default by Reset.
        /// </summary>
        public PracticeMatchCandidate Candidate;
        public string StatusMessage = "";

        /// <summary>练习局开始的时刻。</summary>
        public float StartedAt = -1f;
        /// <summary>后台排队开始计时的时刻, 用于显示已排队时长。</summary>
        public float QueueStartedAt = -1f;
        /// <summary>发现匹配的时刻, 用于静默切换前的可见倒计时。</summary>
        public float MatchFoundAt = -1f;
        /// <summary>进入 Switching 的时刻, 用于最终超时。</summary>
        public float SwitchStartedAt = -1f;
        /// <summary>
        /// Meaningful only while Phase is Switching.
        /// </summary>
        public SwitchStep SwitchPhase;
        /// <summary>
        /// 后台探针排除的候选房间号: 仅在切换失败自动重启时记录, 其余始终为空。
        /// </summary>
        public string RejectedInviteCode = "";

        public float QueueElapsedSeconds
        {
            get
            {
                // Returns 0 before the round starts, because -1 marks the timestamp as unset.
                if (QueueStartedAt < 0f) return 0f;
                // Clamped at zero so a timestamp later than the current clock never gives a
                // negative elapsed time.
                return Mathf.Max(0f, Time.realtimeSinceStartup - QueueStartedAt);
            }
        }

        public float SecondsUntilSwitch(float countdownSeconds)
        {
            // With no match recorded the countdown is treated as finished.
            if (MatchFoundAt < 0f) return 0f;
            float elapsed = Time.realtimeSinceStartup - MatchFoundAt;
            // For example a 3 s countdown with 3.4 s elapsed gives -0.4, which is returned as 0.
            float left = countdownSeconds - elapsed;
            return left < 0f ? 0f : left;
        }

        /// <summary>
        /// Returns to Inactive and clears timestamps, candidate and exclusion code, but keeps
        /// Ruleset.
        /// </summary>
        public void Reset()
        {
            Phase = PracticePhase.Inactive;
            StatusMessage = "";
            StartedAt = -1f;
            QueueStartedAt = -1f;
            MatchFoundAt = -1f;
            SwitchStartedAt = -1f;
            SwitchPhase = SwitchStep.None;
            Candidate = default(PracticeMatchCandidate);
            // Cleared with everything else, so callers that need the exclusion across a reset must
            // save it first, as the retry path does.
            RejectedInviteCode = "";
        }
    }


    // ------------------------------------------------------------------
    // 默认服务实现
    // ------------------------------------------------------------------

    /// <summary>
    /// 默认大厅探针: 复用 RankedCore 的 IRankedPeakGateway 拉取公开大厅,
    /// 再经 LobbyFilter 按赛制/海拔/排除房间号过滤。
    /// </summary>
    public sealed class PracticeLobbyProbe : IPracticeLobbyProbe
    {
        /// <summary>
        /// Null or an unavailable service makes every fetch report an error immediately.
        /// </summary>
        private readonly IRankedPeakGateway _gw;
        /// <summary>
        /// Set only while a gateway fetch is outstanding; each success, error and thrown-exception
        /// path clears it.
        /// </summary>
        private bool _busy;

        /// <summary>探针忙判据: 此刻正在拉大厅。</summary>
        public bool Busy
        {
            // Callers check this first because Fetch returns silently, invoking neither callback,
            // while a fetch is in progress.
            get { return _busy; }
        }

        public PracticeLobbyProbe(IRankedPeakGateway gateway)
        {
            _gw = gateway;
        }

        public void Fetch(
            PracticeRuleset ruleset,
            string excludeInviteCode,
            Action<List<PracticeMatchCandidate>> onDone,
            Action<string> onError)
        {
            // An overlapping call is dropped without invoking either callback.
            if (_busy) return;

            if (_gw == null || !_gw.ServiceAvailable)
            {
                if (onError != null) onError(CsrLoc.T("practice.err.race_service_unavailable"));
                return;
            }

            // Set before calling the gateway so a re-entrant Fetch from inside a synchronous
            // callback is rejected.
            _busy = true;
            try
            {
                _gw.FetchLobbies(
                    delegate (List<RaceLobbyEntry> entries, int total)
                    {
                        // Cleared before filtering and before the callbacks run, so a callback may
                        // start the next fetch immediately.
                        _busy = false;
                        List<PracticeMatchCandidate> list;
                        try
                        {
                            // A filter exception is routed to onError, so the caller gets exactly
                            // one callback per fetch that starts.
                            list = Filter(entries, ruleset, excludeInviteCode);
                        }
                        catch (Exception ex)
                        {
                            if (onError != null) onError(ex.Message);
                            return;
                        }
                        if (onDone != null) onDone(list);
                    },
                    delegate (string err)
                    {
                        _busy = false;
                        if (onError != null) onError(err);
                    });
            }
            catch (Exception ex)
            {
                // A synchronous throw from the gateway clears the flag so the probe does not stay
                // busy forever.
                _busy = false;
                if (onError != null) onError(ex.Message);
            }
        }

        private static List<PracticeMatchCandidate> Filter(List<RaceLobbyEntry> entries,
            PracticeRuleset ruleset, string excludeInviteCode)
        {
            List<PracticeMatchCandidate> list = new List<PracticeMatchCandidate>();
            // A null entry list gives an empty list rather than an error.
            if (entries == null) return list;

            for (int i = 0; i < entries.Count; i++)
            {
                RaceLobbyEntry e = entries[i];
                // Null entries are skipped individually instead of failing the whole fetch.
                if (e == null) continue;
                // Filters by format, ascent and the excluded invite code; only matching rooms
                // become candidates.
                if (!LobbyFilter.MatchesQueue(e, ruleset.Format, ruleset.Ascent,
                    excludeInviteCode, true)) continue;

                PracticeMatchCandidate c = new PracticeMatchCandidate();
                c.InviteCode = e.InviteCode;
                c.HostName = e.HostName;
                // All candidates from one fetch carry the time the filter ran, not when the lobby
                // was listed.
                c.FoundAt = Time.realtimeSinceStartup;
                list.Add(c);
            }
            return list;
        }
    }

    /// <summary>默认导航: 收尾练习局 -> 回到主菜单 -> 恢复在线。</summary>
    public sealed class PracticeNavigator : IPracticeNavigator
    {
        /// <summary>
        /// Runs in ReturnToMainMenu before the room is left; exceptions from it are logged and do
        /// not stop the return.
        /// </summary>
        private readonly Action _onBeforeReturn;
        // 是否已拦掉核心的断开弹窗 (离开时释放)
        private bool _modalSuppressed;

        /// <summary>
        /// A null callback is allowed; it is only invoked if present.
        /// </summary>
        public PracticeNavigator(Action onBeforeReturn)
        {
            _onBeforeReturn = onBeforeReturn;
        }

        /// <summary>
        /// Checks only the active scene name, accepting either Title or MainMenu; any exception
        /// counts as not in the menu.
        /// </summary>
        public bool IsInMainMenu()
        {
            try
            {
                string name = SceneManager.GetActiveScene().name;
                return name == "Title" || name == "MainMenu";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each step is isolated in its own try, so a failure in one cleanup does not prevent
        /// loading the title scene.
        /// </summary>
        public void ReturnToMainMenu()
        {
            PcsrLog.LogInfo("[PeakCSR] 返回主菜单 (练习模式)。");

            // 先拦掉核心的断开弹窗
            if (!_modalSuppressed)
            {
                // Records whether suppression took effect; ReleaseModalSuppression later only
                // undoes it when this is true.
                _modalSuppressed = PracticePhotonGuard.SuppressDisconnectModal();
            }

            // 强制关掉可能仍挂着的加载画面
            try { PhotonResilience.ForceKillLoadingScreen(); } catch { }

            // 让桥接层先收尾, 再离开练习
            if (_onBeforeReturn != null)
            {
                // Runs while still in the practice room so the callback sees that state before the
                // room is left.
                try { _onBeforeReturn(); }
                catch (Exception ex)
                {
                    PcsrLog.LogWarning("[PeakCSR] 收尾回调异常: " + ex.Message);
                }
            }

            // 离开练习房
            try
            {
                if (PhotonNetwork.InRoom)
                {
                    // Only attempted while in a room, so calling this outside a room skips the
                    // leave.
                    PhotonNetwork.LeaveRoom(true);
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 离开离线房失败 (可忽略): " + ex.Message);
            }

            // 清掉强制地图标记, 恢复原版逻辑
            try { RankedGameLauncher.ClearForcedLevel(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 清理强制地图失败 (可忽略): " + ex.Message); }

            // 清掉核心残留的 SceneSwitchingStatus
            try
            {
                SceneSwitchingStatus sceneStatus;
                // Clears the status only if it exists, and any failure here is silently ignored.
                if (GameHandler.TryGetStatus(out sceneStatus))
                {
                    GameHandler.ClearStatus<SceneSwitchingStatus>();
                }
            }
            catch
            {
            }

            try
            {
                // Loads Title, one of the two names IsInMainMenu accepts, which lets TickSwitching
                // proceed once the load completes.
                SceneManager.LoadScene("Title");
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 加载主菜单失败: " + ex.Message);
            }
        }

        public void ReconnectOnline(Action onReady, Action<string> onFailed)
        {
            // Requires the menu scene first; otherwise it fails immediately and drops the modal
            // suppression.
            if (!IsInMainMenu())
            {
                if (onFailed != null) onFailed(CsrLoc.T("practice.err.not_in_menu"));
                // 每个退出点都要撤掉自己的弹窗拦截
                ReleaseModalSuppression();
                return;
            }

            PcsrLog.LogInfo("[PeakCSR] 正在从离线模式恢复在线连接...");

            // 重连期间再确保断开弹窗已被拦掉
            if (!_modalSuppressed)
            {
                // Suppression may have been released by an earlier waiter, so it is re-established
                // before connecting.
                _modalSuppressed = PracticePhotonGuard.SuppressDisconnectModal();
            }

            // 先关闭离线模式, 再发起在线连接。
            try
            {
                // Offline mode is turned off before the waiter starts, so its first Update sees
                // the real connection state.
                PhotonNetwork.OfflineMode = false;
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 关闭离线模式失败: " + ex.Message);
            }

            // Creates a new waiter on each call; the callbacks fire from its Update or from the
            // connect callback.
            ReconnectWaiter.Spawn(this, onReady, onFailed);
        }

        /// <summary>撤掉断开弹窗拦截 (幂等)。</summary>
        internal void ReleaseModalSuppression()
        {
            // Safe to call repeatedly, since both the waiter's success or failure and its
            // destruction call it.
            if (!_modalSuppressed) return;
            PracticePhotonGuard.ReleaseDisconnectModal(true);
            _modalSuppressed = false;
        }

        /// <summary>
        /// 在独立常驻对象里轮询在线状态, 不依赖练习场景中的对象。
        /// </summary>
        private sealed class ReconnectWaiter : MonoBehaviour
        {
            /// <summary>
            /// Longest wait for the old connection to drop before a new connect is forced anyway.
            /// </summary>
            private const float DisconnectWaitSeconds = 8f;
            /// <summary>
            /// Longest wait after starting the connect before reporting a timeout.
            /// </summary>
            private const float ConnectWaitSeconds = 20f;

            private Action _onReady;
            private Action<string> _onFailed;
            private float _deadline;
            /// <summary>
            /// The stage of -1 is the terminal guard: Succeed and Fail check it so only the first
            /// outcome runs.
            /// </summary>
            private int _stage; // 0 等待断开 / 1 等待连接成功 / -1 已结束
            private PracticeNavigator _owner;

            public static void Spawn(PracticeNavigator owner, Action onReady, Action<string> onFailed)
            {
                GameObject go = new GameObject("PeakCSR_PracticeReconnect");
                // Survives scene loads so polling continues while the title scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                ReconnectWaiter w = go.AddComponent<ReconnectWaiter>();
                w._owner = owner;
                w._onReady = onReady;
                w._onFailed = onFailed;
                // 最多等待断开一段时间, 再发起连接
                w._deadline = Time.realtimeSinceStartup + DisconnectWaitSeconds;
            }

            /// <summary>
            /// Destruction from any path, including scene teardown, also releases the modal
            /// suppression.
            /// </summary>
            private void OnDestroy()
            {
                ReleaseSuppression();
            }

            /// <summary>撤掉断开弹窗拦截 (幂等)。</summary>
            private void ReleaseSuppression()
            {
                if (_owner != null) _owner.ReleaseModalSuppression();
            }

            private void Update()
            {
                // Stage 0 starts the connect as soon as the client is disconnected or 8 s have
                // passed, whichever comes first.
                if (_stage == 0)
                {
                    if (!PhotonNetwork.IsConnected || Time.realtimeSinceStartup > _deadline)
                    {
                        // 发起连接
                        _stage = 1;
                        // The connect deadline is set before calling out, so a connect that never
                        // reports still times out after 20 s.
                        _deadline = Time.realtimeSinceStartup + ConnectWaitSeconds;
                        bool passed = false;
                        try
                        {
                            // The result callback may run synchronously; Succeed and Fail ignore
                            // repeats once the stage is -1.
                            passed = Peak.Network.NetworkingUtilities.ConnectToNetwork(OnConnectResult, true);
                        }
                        catch (Exception ex)
                        {
                            Fail(CsrLoc.T("practice.err.reconnect_exception", ex.Message));
                            return;
                        }
                        // A rejected request fails only if the client is not already connected;
                        // otherwise the next frame succeeds through the stage 1 check.
                        if (!passed && !PhotonNetwork.IsConnected)
                        {
                            Fail(CsrLoc.T("practice.err.reconnect_rejected"));
                        }
                    }
                }
                else
                {
                    // Success is detected by polling as well as by the connect callback; whichever
                    // arrives first wins.
                    if (PhotonNetwork.IsConnected)
                    {
                        Succeed();
                    }
                    else if (Time.realtimeSinceStartup > _deadline)
                    {
                        Fail(CsrLoc.T("practice.err.reconnect_timeout"));
                    }
                }
            }

            /// <summary>
            /// A failed connect callback ends the wait immediately instead of waiting for the 20 s
            /// deadline.
            /// </summary>
            private void OnConnectResult(bool success)
            {
                if (success) Succeed();
                else Fail(CsrLoc.T("practice.err.network_failed"));
            }

            private void Succeed()
            {
                // Sets the terminal stage before any callback so re-entrant calls cannot fire a
                // second outcome.
                if (_stage < 0) return;
                _stage = -1;
                PcsrLog.LogInfo("[PeakCSR] 在线连接已恢复。");
                ReleaseSuppression();
                // Clears both callbacks before invoking one, so the waiter holds no references
                // afterwards.
                Action cb = _onReady;
                _onReady = null;
                _onFailed = null;
                try { if (cb != null) cb(); } catch (Exception ex)
                {
                    PcsrLog.LogWarning("[PeakCSR] 重连成功回调异常: " + ex.Message);
                }
                // Destroying the object triggers OnDestroy, which calls the idempotent release
                // again.
                UnityEngine.Object.Destroy(gameObject);
            }

            private void Fail(string reason)
            {
                // Mirrors Succeed: the terminal stage is set first and the failure callback's
                // exceptions are swallowed.
                if (_stage < 0) return;
                _stage = -1;
                PcsrLog.LogWarning("[PeakCSR] 恢复在线连接失败: " + reason);
                ReleaseSuppression();
                Action<string> cb = _onFailed;
                _onReady = null;
                _onFailed = null;
                // Exceptions thrown by the failure callback are discarded without logging, unlike
                // in Succeed.
                try { if (cb != null) cb(reason); } catch { }
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
