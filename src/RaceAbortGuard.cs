/*
 * Tells whether the local run is still really running, for the cases where the race server has
 * already ended ("retired") the race while this client keeps climbing. IsLocalRunStillTicking
 * answers yes only while the race add-on's timer is Running and its elapsed time keeps moving, the
 * player is still in the match scene, and the local character is neither dead nor finished; the
 * settlement and the connectivity guard then refuse to take the server's verdict. The timer is
 * sampled on every call, and PumpLiveWhileRetired, called every frame by the coordinator, keeps
 * that sample fresh. While the current session is retired by the server, it also keeps the PCSR
 * heartbeat (PING) flowing to the opponent, because the result is then decided by the protocol
 * packets alone.
 */
using System;
using RankedPeak.Timer;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 服务端提前收尾时的本机跑图判定: 本机仍在真实 tick 时不采信服务端判决。
    /// </summary>
    public static class RaceAbortGuard
    {
        /// <summary>
        /// A Running timer whose elapsed time has not moved for this long counts as stalled, not
        /// ticking.
        /// </summary>
        private const float TimerStallSeconds = 2f;

        /// <summary>
        /// Last elapsed value seen and the real time it last changed; -1 means no sample yet.
        /// </summary>
        private static long _lastElapsedMs = -1L;
        private static float _lastAdvanceAt = -1f;
        /// <summary>
        /// The retired session already logged, so the pump logs once per session.
        /// </summary>
        private static MatchSession _retiredLogged;

        /// <summary>
        /// 本机这一局是否仍在真实进行: 计时器 Running 且时间在走、仍在对局地图、本机角色未阵亡也未登顶。
        /// 读不到或出错时按"不在跑"处理。
        /// </summary>
        public static bool IsLocalRunStillTicking()
        {
            try
            {
                if (!SampleTimerTicking()) return false;
                if (!MatchTeardownService.IsInMatchScene()) return false;
                Character character = Character.localCharacter;
                if (character != null)
                {
                    // A dead or finished character ends the local run even while the timer still
                    // shows Running.
                    if (character.data != null && character.data.dead) return false;
                    if (character.refs != null && character.refs.stats != null && character.refs.stats.won) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 每帧调用: 刷新计时器采样; 本局已被服务端提前收尾且本机仍在跑图时, 持续向对手发送 PCSR 心跳。
        /// </summary>
        public static void PumpLiveWhileRetired()
        {
            bool ticking;
            try { ticking = SampleTimerTicking(); }
            catch { ticking = false; }

            MatchCoordinator coordinator = MatchCoordinator.Instance;
            MatchSession session = coordinator != null ? coordinator.CurrentSession : null;
            if (session == null || !session.RaceRetiredByServer) return;
            // A settled or voided match has nothing left to keep alive.
            if (session.State == CsMatchState.Finished || session.MatchVoided || session.VoidSubmitted) return;
            if (!ticking || !IsLocalRunStillTicking())
            {
                if (!ReferenceEquals(_retiredLogged, session))
                {
                    _retiredLogged = session;
                    PcsrLog.LogInfo("[PeakCSR] 服务端已收尾本场 race, 本机计时也已停止, 等待协议包判定胜负。");
                }
                return;
            }
            if (!ReferenceEquals(_retiredLogged, session))
            {
                _retiredLogged = session;
                PcsrLog.LogInfo("[PeakCSR] 服务端已收尾本场 race 但本机仍在跑图: 保持 PCSR 心跳, 胜负继续按协议判定。");
            }
            // TickPing keeps its own 2 s spacing, so calling it every frame sends one PING per
            // interval.
            try { coordinator.TickPing(session, false); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 提前收尾期间发送心跳失败: " + ex.Message); }
        }

        /// <summary>
        /// Reads the race timer once and updates the stall tracking. True while the timer is
        /// Running with a positive elapsed time that changed within the last TimerStallSeconds.
        /// The first sample of a Running timer counts as ticking.
        /// </summary>
        private static bool SampleTimerTicking()
        {
            RaceTimer timer = RaceTimer.Instance;
            float now = Time.realtimeSinceStartup;
            if (timer == null || timer.State != TimerState.Running)
            {
                _lastElapsedMs = -1L;
                _lastAdvanceAt = -1f;
                return false;
            }
            long elapsed = timer.CurrentElapsedMs;
            if (elapsed <= 0L) return false;
            if (_lastElapsedMs < 0L || elapsed != _lastElapsedMs)
            {
                _lastElapsedMs = elapsed;
                _lastAdvanceAt = now;
                return true;
            }
            return now - _lastAdvanceAt <= TimerStallSeconds;
        }
    }
}
