/*
 * Runs practice mode as a phase machine that Tick advances once per frame. StartPractice launches
 * a practice level, and OnLevelReady moves it to Running, where the watcher polls public lobbies.
 * OnMatchFound starts a countdown, after which BeginSwitch returns to the menu, the navigator
 * reconnects online, ValidateThenHandoff rechecks the room and BeginHandoff passes its invite code
 * to the bound handoff delegate. Every switch failure funnels into RecoverFromFailedHandoff, which
 * restarts practice while excluding the rejected room. Generation counters and phase checks make
 * late callbacks from abandoned attempts do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCSR.Practice
{
    /// <summary>
    /// 练习模式大脑: 状态机 + 匹配监控 + 静默接续。
    /// 它不直接碰 Photon/场景/UI, 全部经由可替换的服务接口。
    ///
    /// 阶段: 练习局(后台监控) -> 匹配成功(3秒倒计时)
    ///       -> 静默切换(离房回主菜单, 恢复在线) -> 大厅可见性确认
    ///       -> 交给 RankedCore 排位协调器 -> 练习结束。
    /// </summary>
    public sealed class PracticeOrchestrator
    {
        // ---------------- 常量 ----------------
        /// <summary>发现匹配后, 静默切换前的可见倒计时秒数。</summary>
        public const float MatchFoundCountdownSeconds = 3f;
        /// <summary>切换阶段总超时, 防止卡死不退出。</summary>
        private const float SwitchTimeoutSeconds = 40f;
        /// <summary>交棒后等待结果的超时秒数。</summary>
        private const float HandoffTimeoutSeconds = 25f;
        /// <summary>交棒连续失败的最大重试次数, 超过即停止练习。</summary>
        private const int MaxHandoffRetries = 3;

        // ---------------- 依赖 ----------------
        private readonly IPracticeRoomLauncher _launcher;
        /// <summary>
        /// Shared with the watcher; the orchestrator also uses it directly for the final recheck,
        /// so both must respect its Busy flag.
        /// </summary>
        private readonly IPracticeLobbyProbe _probe;
        /// <summary>
        /// Used without a null check in BeginSwitch and TickSwitching, so a switch needs a non-null
        /// navigator.
        /// </summary>
        private readonly IPracticeNavigator _navigator;
        private readonly IPracticeNotifier _notifier;

        /// <summary>
        /// Built over the same probe in the constructor; only ticked while Running, with the
        /// session's rejected code as exclusion.
        /// </summary>
        private readonly PracticeMatchWatcher _watcher;
        /// <summary>
        /// Single session object reused across rounds; Reset returns it to Inactive instead of
        /// replacing it.
        /// </summary>
        private readonly PracticeSession _session = new PracticeSession();

        // 由编排器持有的 RankedCore 交棒委托
        private Action<string, Action<bool, string>> _handoff;

        // ---------------- 恢复续作 (交棒失败自动重启) ----------------
        private string _pendingValidateCode = "";
        /// <summary>
        /// Carries the retry status across the restart: set by RestartPracticeAfterHandoffFailure,
        /// consumed and cleared by OnLevelReady.
        /// </summary>
        private string _resumeStatus = "";
        /// <summary>
        /// Carries the rejected invite code across StartPractice, whose session Reset would
        /// otherwise clear it; consumed in OnLevelReady.
        /// </summary>
        private string _resumeRejectedCode = "";

        // ---------------- 异步校验/代次/重试 (防卡死与竞态) ----------------
        private bool _validating;
        /// <summary>
        /// realtimeSinceStartup time after which a validation queued behind a busy probe is retried
        /// from TickSwitching.
        /// </summary>
        private float _nextValidateTryAt;

        /// <summary>
        /// Absolute time at which a pending handoff counts as timed out; zero whenever no handoff
        /// is pending.
        /// </summary>
        private float _handoffDeadline;
        /// <summary>
        /// Incremented per handoff and on every recovery; OnHandoffResult drops results whose
        /// captured value no longer matches.
        /// </summary>
        private int _handoffGeneration;
        /// <summary>
        /// Same fencing for reconnect callbacks; TickSwitching captures it before calling
        /// ReconnectOnline.
        /// </summary>
        private int _reconnectGeneration;
        /// <summary>
        /// Number of automatic restarts since the last user start or successful handoff; compared
        /// with MaxHandoffRetries.
        /// </summary>
        private int _handoffRetries;

        // ---------------- 状态 ----------------
        private string _lastError = "";
        /// <summary>
        /// Invoked through RaiseEnded by both EndPracticeCleanly and Fail, but not after a
        /// successful handoff.
        /// </summary>
        private Action _ended;
        /// <summary>
        /// Invoked only from the successful branch of OnHandoffResult, after the session has been
        /// reset.
        /// </summary>
        private Action _handoffSucceeded;

        /// <summary>
        /// Any service may be null; the launcher, probe and notifier are null-checked at their
        /// uses, while the watcher is always created over the probe.
        /// </summary>
        public PracticeOrchestrator(
            IPracticeRoomLauncher launcher,
            IPracticeLobbyProbe probe,
            IPracticeNavigator navigator,
            IPracticeNotifier notifier)
        {
            _launcher = launcher;
            _probe = probe;
            _navigator = navigator;
            _notifier = notifier;
            _watcher = new PracticeMatchWatcher(probe);
        }

        /// <summary>由 RankedCore 桥接层绑定「交还接管权」委托。</summary>
        public void BindHandoff(Action<string, Action<bool, string>> handoff)
        {
            _handoff = handoff;
        }

        /// <summary>绑定「练习端结束」回调: 结束/失败时通知外部把练习钮恢复 (含自动重启失败的路径)。 </summary>
        public void BindEnded(Action ended)
        {
            _ended = ended;
        }

        /// <summary>绑定交棒成功后的回调。</summary>
        public void BindHandoffSucceeded(Action handoffSucceeded)
        {
            _handoffSucceeded = handoffSucceeded;
        }

        /// <summary>
        /// Reads the field into a local once and contains exceptions, so a faulty listener cannot
        /// break the cleanup that precedes it.
        /// </summary>
        private void RaiseEnded()
        {
            Action cb = _ended;
            if (cb == null) return;
            try { cb(); }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 结束回调异常: " + ex.Message);
            }
        }

        // ---------------- 只读状态 ----------------
        public PracticePhase Phase { get { return _session.Phase; } }
        /// <summary>
        /// A default struct until StartPractice; Reset does not clear it, so it still holds the
        /// last ruleset after practice ends.
        /// </summary>
        public PracticeRuleset Ruleset { get { return _session.Ruleset; } }
        public string StatusMessage { get { return _session.StatusMessage; } }
        public float QueueElapsedSeconds { get { return _session.QueueElapsedSeconds; } }
        public string LastError { get { return _lastError; } }

        /// <summary>命中的房间主机名 (用于桥接层做严格归属校验)。</summary>
        public string FoundHostName
        {
            // A default candidate has a null invite code and is invalid, so this is empty outside
            // MatchFound and Switching.
            get { return _session.Candidate.IsValid ? (_session.Candidate.HostName ?? "") : ""; }
        }

        public bool IsActive
        {
            // True from StartPractice until a clean end, a Fail or a successful handoff.
            get { return _session.Phase != PracticePhase.Inactive; }
        }

        /// <summary>
        /// 练习局进行中时, 返回给 GUI 的「比赛计时·练习计时」。
        /// 取核心 RaceTimer 的实际比赛计时; 拿不到或非运行状态返回空串。
        /// </summary>
        public string InGameClockText
        {
            get
            {
                // The clock is only shown while the practice round runs, not during countdown or
                // switching.
                if (_session.Phase != PracticePhase.Running) return "";

                string core = "";
                try
                {
                    // Any exception while reading the timer is swallowed and leaves core empty, so
                    // the GUI hides the clock instead of failing.
                    RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
                    if (timer != null && timer.CurrentElapsedMs > 0)
                    {
                        // Converts milliseconds to seconds before formatting; for example 83500 ms
                        // becomes 83.5.
                        core = CsrFormat.FormatClock(timer.CurrentElapsedMs / 1000.0);
                    }
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(core))
                {
                    // A timer that has not started (zero elapsed) or is missing yields no text at
                    // all.
                    return "";
                }

                // 同一行同时给出排位比赛计时与本局练习计时
                return CsrLoc.T("practice.ingame.clock", core, CsrFormat.FormatElapsed(_session.QueueElapsedSeconds));
            }
        }

        // ---------------- 公开动作 ----------------

        public bool StartPractice(PcsrRuleFormat format, int ascent)
        {
            // Rejects a start while any round is active; the automatic restart relies on the
            // session being reset to Inactive first.
            if (_session.Phase != PracticePhase.Inactive) return false;

            // 新发起练习: 重试计数清零, 异步校验复位。
            _handoffRetries = 0;
            // Clearing the retry count here is why RestartPracticeAfterHandoffFailure saves and
            // restores it around this call.
            _validating = false;

            if (_launcher == null)
            {
                // Fail resets the session and raises the ended callback, so the caller's button is
                // restored.
                Fail(CsrLoc.T("practice.err.launcher_unavailable"));
                return false;
            }

            // Seeds from a fresh Guid hash so consecutive starts roll different sprint routes even
            // within the same tick.
            System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
            // Reset also clears RejectedInviteCode; the automatic restart re-applies it
            // afterwards.
            _session.Reset();
            // The roller runs only for BiomeSprint. Its biome count is at least 2: a configured
            // mini-run count of 3 gives 4, 0 gives 2, and a failed read gives 5.
            _session.Ruleset = PracticeRuleset.CreateFor(format, ascent, ()
                => SprintRoutePool.Roll(
                    ascent,
                    Mathf.Max(2, ResolveSprintBiomeCount()),
                    rng));
            // Preparing must be set before Launch, because OnLevelReady ignores a callback
            // arriving in any other phase.
            _session.Phase = PracticePhase.Preparing;
            _session.StatusMessage = CsrLoc.T("practice.status.preparing", _session.Ruleset.DisplayName);
            _lastError = "";
            // Clears watcher state from a previous round before the new level reports ready.
            _watcher.Reset();
            Notify();

            // The launcher may call OnLevelReady or OnLaunchFailed later; a false return means it
            // refused outright.
            bool accepted = _launcher.Launch(_session.Ruleset, OnLevelReady, OnLaunchFailed);
            if (!accepted)
            {
                // Session is already Preparing here, so Fail is needed to return it to Inactive.
                Fail(CsrLoc.T("practice.status.launch_rejected"));
                return false;
            }
            return true;
        }

        public void StopPractice()
        {
            // Stopping while inactive is a no-op.
            if (_session.Phase == PracticePhase.Inactive) return;

            // 切换/交棒已启动时忽略请求, 由交棒结果/超时统一收尾。
            if (_session.Phase == PracticePhase.Switching)
            {
                PcsrLog.LogInfo("[PeakCSR] 交棒进行中, 忽略结束练习请求。");
                return;
            }

            // Allowed in Preparing, Running and MatchFound; in MatchFound this cancels the
            // countdown before any switch begins.
            PcsrLog.LogInfo("[PeakCSR] 主动结束练习 (" + _session.Phase + ")。");
            _lastError = "";
            EndPracticeCleanly("");
        }

        /// <summary>每帧驱动 (由门面在 Update 中调用)。</summary>
        public void Tick()
        {
            // Preparing and Inactive need no per-frame work: Preparing waits on the launcher's
            // callback.
            switch (_session.Phase)
            {
                case PracticePhase.Running:
                    TickRunning();
                    break;
                case PracticePhase.MatchFound:
                    TickMatchFound();
                    break;
                case PracticePhase.Switching:
                    TickSwitching();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Checks end conditions first, so a finished or abandoned round never reaches the watcher
        /// tick below and cannot trigger a match.
        /// </summary>
        private void TickRunning()
        {
            // 本机这一局已经打完 (核心已进入 Finished): 不再后台匹配排位房, 收起练习状态
            if (IsLocalRunFinished())
            {
                PcsrLog.LogInfo("[PeakCSR] 练习局已结束, 停止后台匹配探针。");
                EndPracticeCleanly(CsrLoc.T("practice.status.finished"));
                return;
            }

            // 玩家已离开练习地图 (回到主菜单/大厅): 后台探针不能在菜单里继续匹配并静默切进排位房。
            if (IsPlayerLeftPracticeScene())
            {
                PcsrLog.LogInfo("[PeakCSR] 检测到已离开练习地图, 收起练习状态并恢复在线。");
                EndPracticeCleanly(CsrLoc.T("practice.status.finished"));
                return;
            }

            // Rebuilt every frame so the displayed queue time keeps counting.
            _session.StatusMessage = CsrLoc.T("practice.status.running",
                _session.Ruleset.DisplayName, CsrFormat.FormatElapsed(_session.QueueElapsedSeconds));

            // Passes the rejected code so a room that failed an earlier handoff is not matched
            // again; probe errors only get logged.
            _watcher.Tick(
                _session.Ruleset,
                _session.RejectedInviteCode,
                OnMatchFound,
                OnProbeError);
        }

        /// <summary>
        /// 练习端干净收尾 (不经交棒链): 中止启动器, 释放练习标志与门闩, 结束切换守卫并复位会话。
        /// </summary>
        private void EndPracticeCleanly(string statusMessage)
        {
            // Order matters: services are released before the session reset, and RaiseEnded runs
            // last so listeners see the Inactive state.
            if (_launcher != null) _launcher.Abort();
            PracticeRunFlag.Release();
            PracticeRunGate.Disarm();
            PracticeHandoffGuard.EndSwitch();
            _session.Reset();
            _session.StatusMessage = statusMessage ?? "";
            Notify();
            RaiseEnded();
        }

        /// <summary>
        /// 玩家是否已离开练习地图:
        /// 处于主菜单 或 当前场景不是练习关卡 (Level_ 前缀)。
        /// 场景名暂时取不到时返回 false。
        /// </summary>
        private bool IsPlayerLeftPracticeScene()
        {
            // Scene checks run every Running frame, so any exception counts as still in practice
            // rather than ending the round.
            try
            {
                if (_navigator != null && _navigator.IsInMainMenu())
                {
                    return true;
                }

                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                string name = scene.name ?? "";
                // An empty scene name, such as during a load, is not treated as leaving.
                if (string.IsNullOrEmpty(name)) return false;

                // Ordinal prefix check: a scene named Level_3 stays in practice, while any other
                // non-empty name ends it.
                return !name.StartsWith("Level_", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private void TickMatchFound()
        {
            // Counts from MatchFoundAt; for example a match found at 100.0 s and checked at 101.2
            // s leaves 1.8 s, shown as 2 after rounding up.
            float remaining = _session.SecondsUntilSwitch(MatchFoundCountdownSeconds);
            if (remaining > 0f)
            {
                _session.StatusMessage = CsrLoc.T("practice.status.match_found_countdown",
                    _session.Candidate.HostName, Mathf.CeilToInt(remaining));
                Notify();
                return;
            }
            // Reached once remaining hits zero; SecondsUntilSwitch never returns a negative value.
            BeginSwitch();
        }

        // ---------------- 交棒: 异步校验 + 代次围栏 ----------------

        /// <summary>
        /// 交棒前最后一刻校验: 候选房间是否仍在公开大厅可见。
        /// 探针忙则重排 (不丢弃候选); 校验失败回到练习; 网络异常放行兜底。
        /// </summary>
        private void ValidateThenHandoff(string inviteCode)
        {
            // Without a probe there is nothing to recheck, so the handoff proceeds directly.
            if (_probe == null)
            {
                BeginHandoff(inviteCode);
                return;
            }
            // Only one validation fetch may be in flight; a second call while one is pending is
            // dropped.
            if (_validating) return;

            // 与后台探针串行: 公共探针忙时不丢弃候选, 等 150ms 再试, 超时由切换总超时兜底
            if (_probe.Busy)
            {
                // Only the latest code is kept; TickSwitching retries it after 0.15 s while still
                // Reconnecting, and the 40 s switch timeout bounds the wait.
                _pendingValidateCode = inviteCode;
                _nextValidateTryAt = Time.realtimeSinceStartup + 0.15f;
                return;
            }

            // Cleared before fetching so TickSwitching does not queue a second attempt for the
            // same code.
            _pendingValidateCode = "";
            _validating = true;
            _session.StatusMessage = CsrLoc.T("practice.status.validating");
            Notify();

            // Uses the same exclusion code as the watcher, so a rejected room can never pass
            // validation.
            _probe.Fetch(
                _session.Ruleset,
                _session.RejectedInviteCode,
                delegate (List<PracticeMatchCandidate> entries)
                {
                    _validating = false;
                    // A result arriving after recovery or a reset is ignored; _validating is still
                    // cleared first so later validations are not blocked.
                    if (_session.Phase != PracticePhase.Switching) return;

                    bool found = false;
                    if (entries != null)
                    {
                        for (int i = 0; i < entries.Count; i++)
                        {
                            // Case-insensitive match, so invite codes differing only in letter
                            // case count as the same room.
                            if (string.Equals(entries[i].InviteCode, inviteCode,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (found)
                    {
                        BeginHandoff(inviteCode);
                        return;
                    }
                    // The room vanished from the public list or no longer matches the filter, so
                    // this counts as a failed handoff and practice restarts.
                    RecoverFromFailedHandoff(CsrLoc.T("practice.status.candidate_stale"));
                },
                delegate (string err)
                {
                    _validating = false;
                    // A network error does not block the handoff; the ranked side decides whether
                    // the room can still be joined.
                    PcsrLog.LogInfo("[PeakCSR] 交棒前校验请求失败 (继续交棒): " + err);
                    BeginHandoff(inviteCode);
                });
        }

        /// <summary>
        /// Phase 1 waits for the menu, phase 2 waits for the handoff result, and phase 3 covers
        /// reconnecting and validation; phases 1 and 3 check the overall timeout.
        /// </summary>
        private void TickSwitching()
        {
            // 阶段1: 等待回到主菜单, 然后开始恢复在线连接。
            if (_session.SwitchPhase == SwitchStep.ReturningToMenu)
            {
                // Waits for the navigator's menu check; without it the reconnect would fail with a
                // not-in-menu error.
                if (!_navigator.IsInMainMenu())
                {
                    if (Time.realtimeSinceStartup - _session.SwitchStartedAt > SwitchTimeoutSeconds)
                    {
                        PcsrLog.LogWarning("[PeakCSR] 接续排位超时, 回到练习模式。");
                        RecoverFromFailedHandoff(CsrLoc.T("practice.status.switch_timeout"));
                    }
                    return;
                }
                _session.SwitchPhase = SwitchStep.Reconnecting;
                // Captured now so the callback uses this candidate even if the session changes
                // before the reconnect finishes.
                string targetCode = _session.Candidate.InviteCode;
                int rgen = ++_reconnectGeneration;
                PcsrLog.LogInfo("[PeakCSR] 已回到主菜单, 开始恢复在线连接。");
                // Both callbacks carry rgen so results from a reconnect that was superseded by a
                // recovery are dropped.
                _navigator.ReconnectOnline(() => OnOnlineReady(rgen, targetCode), err => OnReconnectFailed(rgen, err));
                return;
            }

            // 阶段2: 等待交棒结果, 超时则按交棒失败处理。
            if (_session.SwitchPhase == SwitchStep.HandoffRequested)
            {
                // For example a handoff requested at 200 s times out once the clock passes 225 s;
                // the 40 s switch timeout below is not checked in this step.
                if (Time.realtimeSinceStartup < _handoffDeadline) return;
                PcsrLog.LogWarning("[PeakCSR] 交棒 join 等待超时。");
                RecoverFromFailedHandoff(CsrLoc.T("practice.status.handoff_timeout"));
                return;
            }

            // 阶段3: 等待重连成功
            if (_session.SwitchPhase != SwitchStep.Reconnecting) return;

            // 探针忙时排队的校验到时重试
            if (_pendingValidateCode.Length > 0 && !_validating
                && Time.realtimeSinceStartup >= _nextValidateTryAt)
            {
                // Cleared before the call; ValidateThenHandoff may re-queue it if the probe is
                // still busy.
                string c = _pendingValidateCode;
                _pendingValidateCode = "";
                ValidateThenHandoff(c);
                // Validation may have started the handoff or a recovery, and then the reconnect
                // timeout must not also fire.
                if (_session.SwitchPhase != SwitchStep.Reconnecting) return;
            }

            // Measured from BeginSwitch, so the menu return, reconnect and validation together
            // share the 40 s budget.
            if (Time.realtimeSinceStartup - _session.SwitchStartedAt > SwitchTimeoutSeconds)
            {
                PcsrLog.LogWarning("[PeakCSR] 接续排位超时, 回到练习模式。");
                RecoverFromFailedHandoff(CsrLoc.T("practice.status.switch_timeout"));
            }
        }

        // ---------------- 子流程 ----------------

        private void OnLevelReady()
        {
            // Drops late readiness after a stop, fail or restart has moved the session out of
            // Preparing.
            if (_session.Phase != PracticePhase.Preparing) return;

            _session.Phase = PracticePhase.Running;
            _session.StartedAt = Time.realtimeSinceStartup;
            // Both timestamps start together, so the queue timer shown to the player counts from
            // the moment the level is playable.
            _session.QueueStartedAt = Time.realtimeSinceStartup;
            _session.StatusMessage = CsrLoc.T("practice.status.running",
                _session.Ruleset.DisplayName, CsrFormat.FormatElapsed(0f));
            // After an automatic restart, the retry status replaces the normal running message and
            // is also exposed as LastError.
            if (_resumeStatus.Length > 0)
            {
                _session.StatusMessage = _resumeStatus;
                _lastError = _resumeStatus;
                _resumeStatus = "";
            }
            if (_resumeRejectedCode.Length > 0)
            {
                // Re-applies the excluded code before the watcher starts ticking in Running, so
                // the first probe already skips that room.
                _session.RejectedInviteCode = _resumeRejectedCode;
                _resumeRejectedCode = "";
            }
            _watcher.Reset();
            PcsrLog.LogInfo("[PeakCSR] 练习局开始, 赛制=" + _session.Ruleset.DisplayName + ", 后台探针已启动。");
            Notify();

            // The notifier is null-checked here, as in Fail and Notify.
            if (_notifier != null) _notifier.PushChat(CsrLoc.T("practice.chat.started", _session.Ruleset.DisplayName));
        }

        private void OnLaunchFailed(string reason)
        {
            // Releases the run flag and gate before Fail because Fail itself touches neither.
            PracticeRunFlag.Release();
            PracticeRunGate.Disarm();
            Fail(CsrLoc.T("practice.status.launch_failed", reason ?? ""));
        }

        private void OnMatchFound(PracticeMatchCandidate candidate)
        {
            // 仍在运行态时才接受匹配。
            if (_session.Phase != PracticePhase.Running) return;
            // A candidate without an invite code is ignored, keeping Candidate valid for the whole
            // switch.
            if (!candidate.IsValid) return;

            _session.Candidate = candidate;
            _session.Phase = PracticePhase.MatchFound;
            // Starts the three-second countdown that TickMatchFound reads through
            // SecondsUntilSwitch.
            _session.MatchFoundAt = Time.realtimeSinceStartup;
            _session.StatusMessage = CsrLoc.T("practice.status.match_found_countdown",
                candidate.HostName, Mathf.CeilToInt(MatchFoundCountdownSeconds));
            PcsrLog.LogInfo("[PeakCSR] 匹配成功 [" + candidate.InviteCode
                + "], " + MatchFoundCountdownSeconds + " 秒后返回主菜单接续排位。");
            Notify();

            if (_notifier != null) _notifier.PushChat(CsrLoc.T("practice.chat.match_found", MatchFoundCountdownSeconds));
        }

        private void BeginSwitch()
        {
            // Phase and sub-step are set before ReturnToMainMenu so the next Tick already routes
            // to TickSwitching.
            _session.Phase = PracticePhase.Switching;
            _session.SwitchPhase = SwitchStep.ReturningToMenu;
            _session.SwitchStartedAt = Time.realtimeSinceStartup;
            _session.StatusMessage = CsrLoc.T("practice.status.switching");
            // 重置异步校验与交棒截止时间, 新候选从零开始校验
            _validating = false;
            _handoffDeadline = 0f;
            _pendingValidateCode = "";
            Notify();

            // 切换起点: 释放练习标志与门闩, 并开启切换守卫
            PracticeRunFlag.Release();
            // The guard stays active until EndSwitch is called on success, recovery or a clean
            // end.
            PracticeRunGate.Disarm();
            PracticeHandoffGuard.BeginSwitch();
            // Scene loading happens here; TickSwitching then polls until the navigator reports the
            // main menu.
            _navigator.ReturnToMainMenu();
        }

        private void OnOnlineReady(int gen, string inviteCode)
        {
            // A reconnect from before the latest recovery is ignored.
            if (gen != _reconnectGeneration) return; // 旧的重连结果 -> 丢弃

            if (_session.Phase != PracticePhase.Switching) return;
            // An empty code would never match in validation, so it is treated as a failed handoff
            // instead.
            if (string.IsNullOrEmpty(inviteCode))
            {
                PcsrLog.LogWarning("[PeakCSR] 交棒缺少目标房间号。");
                RecoverFromFailedHandoff(CsrLoc.T("practice.status.handoff_failed", CsrLoc.T("practice.err.no_invite_code")));
                return;
            }

            PcsrLog.LogInfo("[PeakCSR] 在线已恢复, 开始交棒前最后一刻校验 [" + inviteCode + "]。");
            ValidateThenHandoff(inviteCode);
        }

        private void BeginHandoff(string inviteCode)
        {
            // Validation callbacks may arrive after recovery; starting a handoff outside Switching
            // would act on a reset session.
            if (_session.Phase != PracticePhase.Switching) return;

            if (_handoff == null)
            {
                // No ranked delegate is bound, so the attempt counts as failed and practice
                // restarts under the usual retry limit.
                RecoverFromFailedHandoff(CsrLoc.T("practice.status.handoff_failed", CsrLoc.T("practice.err.ranked_unavailable")));
                return;
            }

            _session.SwitchPhase = SwitchStep.HandoffRequested;
            // Sets the deadline before invoking the delegate so a synchronous or lost callback is
            // still covered by the timeout.
            _handoffDeadline = Time.realtimeSinceStartup + HandoffTimeoutSeconds;

            // Captured per call; any recovery increments the counter, so a late callback from this
            // handoff is then ignored.
            int gen = ++_handoffGeneration;
            try
            {
                PcsrLog.LogInfo("[PeakCSR] 把控制权交还给排位协调器 [" + inviteCode + "]。");
                // The delegate may report synchronously or later; OnHandoffResult performs all
                // phase checks either way.
                _handoff(inviteCode, delegate (bool ok, string err)
                {
                    OnHandoffResult(gen, ok, err);
                });
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 交棒异常: " + ex.Message);
                // A throwing delegate counts as a failed handoff.
                RecoverFromFailedHandoff(CsrLoc.T("practice.status.handoff_failed", ex.Message));
            }
        }

        private void OnHandoffResult(int gen, bool ok, string error)
        {
            // A result from a superseded handoff is ignored even when it reports success.
            if (gen != _handoffGeneration) return; // 旧的交棒结果 -> 丢弃

            if (_session.Phase != PracticePhase.Switching) return;
            // The step check rejects results that arrive after the session has left the handoff
            // wait.
            if (_session.SwitchPhase != SwitchStep.HandoffRequested) return;

            if (ok)
            {
                PcsrLog.LogInfo("[PeakCSR] 交棒成功, 排位对局已接管。");
                // Ends the switch guard and resets the session, but leaves the run flag, the gate
                // and the ended callback alone.
                PracticeHandoffGuard.EndSwitch();
                _session.Reset();
                // 交棒成功, 清掉重试计数 (下一轮切换从 0 开始)
                _handoffRetries = 0;
                Notify();
                // Copied to a local and exception-guarded like RaiseEnded.
                Action onHandoffSucceeded = _handoffSucceeded;
                if (onHandoffSucceeded != null)
                {
                    try { onHandoffSucceeded(); }
                    catch (Exception ex)
                    {
                        PcsrLog.LogWarning("[PeakCSR] 交棒成功回调异常: " + ex.Message);
                    }
                }
                return;
            }

            // A null error is passed on as an empty reason.
            RecoverFromFailedHandoff(CsrLoc.T("practice.status.handoff_failed", error ?? ""));
        }

        /// <summary>
        /// 交棒失败统一恢复 (自动重启练习, 不无限抖动)。
        /// 先结束切换守卫并推进代次围栏, 避免旧回调继续操作;
        /// 然后排除上一次候选重开练习。最多 MaxHandoffRetries 次, 超限停止。
        /// </summary>
        private void RecoverFromFailedHandoff(string reason)
        {
            // Clears all switch bookkeeping and advances both generations first, so pending
            // reconnect, validation and handoff callbacks all fall through their guards.
            PracticeHandoffGuard.EndSwitch();
            // 每次恢复清掉切换缓存态 (探针可能已在校验中途被弃)
            _validating = false;
            _pendingValidateCode = "";
            _handoffDeadline = 0f;
            _handoffGeneration++;
            _reconnectGeneration++;

            // With a limit of 3, the first three failures each restart practice and the fourth
            // calls Fail, which ends practice and raises the ended callback.
            if (_handoffRetries >= MaxHandoffRetries)
            {
                PcsrLog.LogWarning("[PeakCSR] 交棒连续失败 " + _handoffRetries + " 次, 停止练习。");
                Fail(reason);
                return;
            }

            _handoffRetries++;
            _lastError = reason ?? "";
            PcsrLog.LogWarning("[PeakCSR] 交棒失败, 自动重新开始练习 (第 "
                + _handoffRetries + " 次): " + _lastError);

            // 保存当前候选与赛制, 收起本局后重启练习。
            string rejected = _session.Candidate.InviteCode;
            // The ruleset is read before Reset; the restart uses only its format and ascent, so a
            // sprint route is rolled again.
            PracticeRuleset ruleset = _session.Ruleset;
            if (_launcher != null) _launcher.Abort();
            PracticeRunFlag.Release();
            PracticeRunGate.Disarm();
            _session.Reset();
            // 被拒绝的房间号保留为排除项: 重开练习携带, 避免又匹配到同一房
            _session.RejectedInviteCode = rejected ?? "";
            _session.StatusMessage = CsrLoc.T("practice.status.handoff_retrying", _handoffRetries);
            Notify();
            if (_notifier != null)
            {
                _notifier.PushChat(CsrLoc.T("practice.chat.handoff_retry", _lastError));
            }

            // 用保存的赛制/海拔立刻重启; 失败时标记失败。
            RestartPracticeAfterHandoffFailure(ruleset.Format, ruleset.Ascent);
        }

        /// <summary>
        /// The call to StartPractice below resets the session and the retry count, so this method
        /// keeps the values it needs outside the session and restores them afterwards.
        /// </summary>
        private void RestartPracticeAfterHandoffFailure(PcsrRuleFormat format, int ascent)
        {
            // 保存重试计数与拒绝号, StartPractice 会清零重试计数 (用户新发起), 这里需要继续保持
            int savedRetries = _handoffRetries;
            string savedReject = _session.RejectedInviteCode;
            string statusMessage = _session.StatusMessage;
            // Stored in fields so OnLevelReady can apply them once the new level is ready, since
            // the session is reset in between.
            _resumeStatus = statusMessage;
            _resumeRejectedCode = savedReject;

            // StartPractice sees Inactive here because RecoverFromFailedHandoff has just reset the
            // session.
            if (!StartPractice(format, ascent))
            {
                // On a refused restart the resume values are dropped so they cannot leak into a
                // later start made by the user.
                _resumeStatus = "";
                _resumeRejectedCode = "";
                Fail(statusMessage);
                return;
            }

            // Restores the count that StartPractice cleared, so the limit applies across
            // consecutive automatic restarts.
            _handoffRetries = savedRetries;
            // 自动重开沿用保存的拒绝号 (StartPractice 会清零, 这里补回)
            if (_session.RejectedInviteCode.Length == 0)
            {
                // StartPractice's Reset emptied the code, so this branch normally runs;
                // OnLevelReady then applies the same value again from _resumeRejectedCode.
                _session.RejectedInviteCode = savedReject;
            }
        }

        private void OnReconnectFailed(int gen, string reason)
        {
            // Generation, phase and step must all match, so a failure after the handoff began or
            // after recovery is ignored.
            if (gen != _reconnectGeneration) return;
            if (_session.Phase != PracticePhase.Switching) return;
            if (_session.SwitchPhase != SwitchStep.Reconnecting) return;

            PcsrLog.LogWarning("[PeakCSR] 重连失败, 回到练习模式: " + reason);
            RecoverFromFailedHandoff(CsrLoc.T("practice.status.reconnect_failed", reason ?? ""));
        }

        /// <summary>
        /// The watcher keeps running after an error; nothing counts failures here.
        /// </summary>
        private void OnProbeError(string err)
        {
            // 探针错误不致命: 静默记录, 下一 tick 继续重试
            PcsrLog.LogInfo("[PeakCSR] 大厅探针本轮失败 (不影响练习): " + err);
        }

        /// <summary>
        /// Resets to Inactive without calling the launcher's Abort or releasing the switch guard;
        /// the callers handle those steps beforehand where needed.
        /// </summary>
        private void Fail(string message)
        {
            _lastError = message ?? "";
            _session.Reset();
            // The failure message stays visible as the status even though the phase is now
            // Inactive.
            _session.StatusMessage = _lastError;
            PcsrLog.LogWarning("[PeakCSR] " + _lastError);
            Notify();
            if (_notifier != null)
            {
                _notifier.PushChat(CsrLoc.T("practice.chat.error", _lastError));
            }
            // 失败收尾也要让练习端把按钮恢复 (自动重启失败路径经此通知)
            RaiseEnded();
        }

        /// <summary>
        /// Fired after every visible state change; a null notifier makes it a no-op.
        /// </summary>
        private void Notify()
        {
            if (_notifier != null) _notifier.NotifyStateChanged();
        }

        /// <summary>
        /// 本机这一局是否已经打完 (核心 RaceTimer 进入 Finished)。
        /// 用来阻止已结束的练习局继续后台排队/静默切换进排位房。
        /// </summary>
        private static bool IsLocalRunFinished()
        {
            // Any failure reading the timer counts as not finished, so practice continues.
            try
            {
                RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
                if (timer == null) return false;
                return timer.State == RankedPeak.Timer.TimerState.Finished;
            }
            catch
            {
                return false;
            }
        }

        private static int ResolveSprintBiomeCount()
        {
            try
            {
                // Adds one to the configured mini-run count and floors the result at 2; exceptions
                // fall back to 5.
                return Mathf.Max(2, RankedPeak.Services.RunConfigService.MiniRunBiomeCount + 1);
            }
            catch
            {
                return 5;
            }
        }
    }
}
