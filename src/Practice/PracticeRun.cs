/*
 * Keeps practice runs out of saved and reported results and restores the online session after
 * practice. Harmony prefixes check PracticeRunFlag and skip saving a run or reporting a finish.
 * Another prefix keeps the joined race while PracticeHandoffGuard marks a switch to ranked.
 * PracticeCoordinator is a MonoBehaviour singleton that builds a PracticeOrchestrator from a
 * launcher, lobby probe, navigator and notifier and ticks it every frame. If starting practice
 * took the player offline, it returns to the main menu and reconnects. PracticeMatchWatcher
 * throttles lobby probing and passes the first valid room to a callback.
 */
using System;
using HarmonyLib;
using RankedPeak.Models;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCSR.Practice
{
    [HarmonyPatch(typeof(RunStorageService), nameof(RunStorageService.AddRun))]
    public static class PracticeSkipStoragePatch
    {
        /// <summary>
        /// Returning false skips the original AddRun, so nothing is stored. Clearing the out delta
        /// makes callers see no change against the personal best.
        /// </summary>
        public static bool Prefix(RunRecord record, ref long deltaToPreviousPbMs)
        {
            if (!PracticeRunFlag.IsActive) return true;
            deltaToPreviousPbMs = 0L;
            PcsrLog.LogInfo("[PeakCSR] 练习局成绩不写入本地 PB / 历史 (用时 " + (record != null ? record.TotalMs.ToString() : "?") + "ms)。");
            return false;
        }
    }

    [HarmonyPatch(typeof(RaceService), nameof(RaceService.ReportFinish))]
    public static class PracticeSkipReportPatch
    {
        /// <summary>
        /// Returning false skips ReportFinish entirely while a practice run is active.
        /// </summary>
        public static bool Prefix()
        {
            if (!PracticeRunFlag.IsActive) return true;
            PcsrLog.LogInfo("[PeakCSR] 练习局成绩不上报云端。");
            return false;
        }
    }

    [HarmonyPatch(typeof(RaceService), nameof(RaceService.LeaveWhenBackInMenu))]
    public static class PracticeKeepJoinedRacePatch
    {
        /// <summary>
        /// While a switch to ranked is under way, the original leave is skipped, so the race joined
        /// for the handoff survives the return to the menu.
        /// </summary>
        public static bool Prefix()
        {
            return !PracticeHandoffGuard.IsSwitchingToRanked;
        }
    }

    public static class PracticeHandoffGuard
    {
        /// <summary>
        /// Static, so it outlives any coordinator; OnDestroy clears it along with the practice flag
        /// and gate.
        /// </summary>
        private static bool _switching;
        public static bool IsSwitchingToRanked { get { return _switching; } }

        public static void BeginSwitch() { _switching = true; }
        public static void EndSwitch() { _switching = false; }
    }

    public sealed class PracticeCoordinator : MonoBehaviour
    {
        private static PracticeCoordinator _instance;
        public static PracticeCoordinator Instance { get { return _instance; } }

        private PracticeOrchestrator _orchestrator;
        private IPracticeNavigator _navigator;
        /// <summary>
        /// True only when a practice start moved the player off an online connection. It is what
        /// allows the reconnect after practice.
        /// </summary>
        private bool _offlineEngagedByPractice;
        private bool _restoreRunning;
        /// <summary>
        /// Real-time deadline for the next restore check; zero makes the first check run at once.
        /// </summary>
        private float _nextRestoreAttempt;

        public bool IsActive { get { return _orchestrator != null && _orchestrator.IsActive; } }
        public PracticePhase Phase { get { return _orchestrator != null ? _orchestrator.Phase : PracticePhase.Inactive; } }
        public string StatusMessage { get { return _orchestrator != null ? _orchestrator.StatusMessage : ""; } }
        public string LastError { get { return _orchestrator != null ? _orchestrator.LastError : ""; } }
        public float QueueElapsedSeconds { get { return _orchestrator != null ? _orchestrator.QueueElapsedSeconds : 0f; } }
        public string FoundHostName { get { return _orchestrator != null ? _orchestrator.FoundHostName : ""; } }
        public PracticeRuleset Ruleset { get { return _orchestrator != null ? _orchestrator.Ruleset : default(PracticeRuleset); } }

        public string InGameClockText
        {
            get { return _orchestrator != null ? _orchestrator.InGameClockText : ""; }
        }

        public string LiveProgressText
        {
            get { return _orchestrator != null ? _orchestrator.StatusMessage : ""; }
        }

        private void Awake()
        {
            // The last Awake takes the singleton; OnDestroy clears it only if it still points at
            // this instance.
            _instance = this;
        }

        private void OnDestroy()
        {
            try
            {
                // Clearing these flags stops the patches from blocking storage, reporting and
                // leaving once the coordinator is gone.
                PracticeRunFlag.Release();
                PracticeRunGate.Disarm();
                PracticeHandoffGuard.EndSwitch();
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 销毁练习协调器时清理标记失败: " + ex.Message);
            }
            _restoreRunning = false;
            _offlineEngagedByPractice = false;
            if (_instance == this) _instance = null;
        }

        public void Initialize(IRankedPeakGateway gateway, MatchCoordinator matchCoordinator)
        {
            // A second call is ignored, so callbacks are bound only once.
            if (_orchestrator != null) return;
            IPracticeRoomLauncher launcher = new PracticeOfflineLauncher(this);
            IPracticeLobbyProbe probe = new PracticeLobbyProbe(gateway);
            IPracticeNotifier notifier = new PracticeNotifier(gateway);
            // The navigator gets its own way to tick the orchestrator, on top of Update.
            _navigator = new PracticeNavigator(delegate()
            {
                if (_orchestrator != null) _orchestrator.Tick();
            });
            _orchestrator = new PracticeOrchestrator(launcher, probe, _navigator, notifier);
            _orchestrator.BindEnded(BeginRestoreOnline);
            // A successful handoff cancels any pending restore, so no reconnect runs on top of the
            // ranked match.
            _orchestrator.BindHandoffSucceeded(delegate()
            {
                _offlineEngagedByPractice = false;
                _restoreRunning = false;
            });
            // Without a match coordinator, no handoff is bound.
            if (matchCoordinator != null)
            {
                _orchestrator.BindHandoff(delegate(string inviteCode, Action<bool, string> onResult)
                {
                    matchCoordinator.BeginMatchFromPractice(inviteCode, onResult);
                });
            }
        }

        public bool StartPractice(PcsrRuleFormat format, int ascent)
        {
            if (_orchestrator == null) return false;
            bool wasOnline = false;
            try { wasOnline = !Photon.Pun.PhotonNetwork.OfflineMode && Photon.Pun.PhotonNetwork.IsConnected; }
            catch { wasOnline = true; }

            bool started = _orchestrator.StartPractice(format, ascent);
            // Recorded only on a successful start; a refused start leaves the earlier value.
            if (started) _offlineEngagedByPractice = wasOnline;
            return started;
        }

        public void StopPractice()
        {
            if (_orchestrator == null) return;
            _orchestrator.StopPractice();
        }

        private void BeginRestoreOnline()
        {
            if (!_offlineEngagedByPractice) return;
            // Only one restore runs at a time; a repeat call while one is pending does nothing.
            if (_restoreRunning) return;
            if (_navigator == null) return;
            _restoreRunning = true;
            _nextRestoreAttempt = 0f;
            PcsrLog.LogInfo("[PeakCSR] 练习结束, 准备恢复在线连接。");
            EnsureBackToMenuForRestore();
        }

        private void EnsureBackToMenuForRestore()
        {
            if (_navigator == null) return;
            if (_navigator.IsInMainMenu()) return;
            PcsrLog.LogInfo("[PeakCSR] 练习已结束, 返回主菜单以恢复在线连接。");
            try { _navigator.ReturnToMainMenu(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 返回主菜单失败: " + ex.Message); }
        }

        private void TickRestoreOnline()
        {
            if (!_restoreRunning) return;
            if (_navigator == null) { _restoreRunning = false; return; }
            // Checks run at most every 2 seconds of real time, which time scale does not affect.
            // Example: begun at 10.0 s, the first tick runs because the deadline is 0 and sets it
            // to 12.0. If the menu is not reached yet, the next check is at 12.0.
            if (Time.realtimeSinceStartup < _nextRestoreAttempt) return;
            _nextRestoreAttempt = Time.realtimeSinceStartup + 2f;

            if (!_navigator.IsInMainMenu()) return;

            // Flags are cleared before reconnecting, so a failed reconnect is not retried
            // automatically. Both outcomes publish a state change so listeners refresh.
            _restoreRunning = false;
            _offlineEngagedByPractice = false;
            PcsrLog.LogInfo("[PeakCSR] 已回到主菜单, 开始恢复在线连接。");
            _navigator.ReconnectOnline(delegate()
            {
                PcsrLog.LogInfo("[PeakCSR] 在线连接已恢复, 可以正常匹配。");
                EventBus.PublishMatchStateChanged();
            }, delegate(string err)
            {
                PcsrLog.LogWarning("[PeakCSR] 恢复在线连接失败 (可重进主菜单重试): " + err);
                EventBus.PublishMatchStateChanged();
            });
        }

        private void Update()
        {
            // Runs every frame; the restore check throttles itself.
            if (_orchestrator != null) _orchestrator.Tick();
            TickRestoreOnline();
        }
    }

    internal sealed class PracticeNotifier : IPracticeNotifier
    {
        private readonly IRankedPeakGateway _gw;
        public PracticeNotifier(IRankedPeakGateway gateway) { _gw = gateway; }

        public void PushChat(string richTextBody)
        {
            // A null gateway makes this a no-op, and push failures are logged rather than passed
            // back to the caller.
            if (_gw == null) return;
            try { _gw.PushSystemChat(richTextBody); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 推送系统消息失败: " + ex.Message); }
        }

        public void NotifyStateChanged()
        {
            EventBus.PublishMatchStateChanged();
        }
    }

    public sealed class PracticeMatchWatcher
    {
        /// <summary>
        /// Minimum real-time gap between lobby fetches.
        /// </summary>
        private const float PollIntervalSeconds = 5f;

        private readonly IPracticeLobbyProbe _probe;
        private float _nextPollAt;
        private bool _started;

        public PracticeMatchWatcher(IPracticeLobbyProbe probe)
        {
            _probe = probe;
        }

        public void Reset()
        {
            // Makes the next Tick poll at once and clears HasPolledOnce.
            _nextPollAt = 0f;
            _started = false;
        }

        public bool Tick(PracticeRuleset ruleset, string excludeInviteCode, Action<PracticeMatchCandidate> onFound, Action<string> onError)
        {
            if (_probe == null) return false;
            if (_probe.Busy) return false;
            if (Time.realtimeSinceStartup < _nextPollAt) return false;
            // The deadline moves before the fetch, so a failed or empty fetch still waits the full
            // interval. Example: a fetch at 3.0 s bars the next one until 8.0 s, and a Tick at 5.0
            // s returns false.
            _nextPollAt = Time.realtimeSinceStartup + PollIntervalSeconds;
            _started = true;

            // Only the first valid candidate in list order is reported, once per poll. An empty or
            // null list reports nothing and does not call onError.
            _probe.Fetch(ruleset, excludeInviteCode, delegate(System.Collections.Generic.List<PracticeMatchCandidate> candidates)
            {
                if (candidates == null || candidates.Count == 0) return;
                for (int i = 0; i < candidates.Count; i++)
                {
                    var pick = candidates[i];
                    if (!pick.IsValid) continue;
                    PcsrLog.LogInfo("[PeakCSR] 练习探针命中房间 [" + pick.InviteCode + "]。");
                    if (onFound != null) onFound(pick);
                    return;
                }
            }, delegate(string err)
            {
                if (onError != null) onError(err);
            });

            // True means a fetch was issued, not that a room was found.
            return true;
        }

        /// <summary>
        /// True after the first issued fetch, whether or not it found anything.
        /// </summary>
        public bool HasPolledOnce { get { return _started; } }
    }
}
