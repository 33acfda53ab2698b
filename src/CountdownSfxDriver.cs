/*
 * Each frame this reads the current race and the milliseconds left until it starts. It plays a
 * tick and posts a countdown chat notice once per whole second from 3 down to 1, then plays a
 * single higher-pitched go sound when the count reaches zero. The fields hold per-session state
 * keyed by invite code, seed and level index. A change of race, a missing service or race, or
 * leaving the racer view clears that state, so every new race counts down fresh. The go sound
 * needs a tick within the last 4 seconds, so arriving after the start stays silent.
 */
using System;
using UnityEngine;
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// 倒计时 3-2-1 哔哔 + GO! 双音, 数据驱动: 直接读取 RaceService.CurrentRace 与 RaceService.MsUntilStart.
    /// 1~3 秒每秒一次提示音并推送一条聊天倒计时; 进入过倒计时窗口后归零再播 GO.
    /// </summary>
    public sealed class CountdownSfxDriver : MonoBehaviour
    {
        /// <summary>
        /// Realtime timestamp of the last played tick; -1 means no tick in this session, which also
        /// blocks the go sound.
        /// </summary>
        private float _lastTickAt = -1f;
        private string _sessionCode = "";
        private int _sessionSeed = int.MinValue;
        private int _sessionLevel = int.MinValue;
        /// <summary>
        /// The int.MinValue sentinel makes sure the first whole-second value seen always differs
        /// and is handled.
        /// </summary>
        private int _lastSec = int.MinValue;
        private bool _goFired;

        private void Update()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null)
            {
                ResetState();
                return;
            }
            if (!PcsrLiveRaceGate.IsRacerView())
            {
                ResetState();
                return;
            }
            RaceInfo race = svc.CurrentRace;
            if (race == null)
            {
                ResetState();
                return;
            }
            // A null invite code becomes empty so it compares equal to the reset value instead of
            // restarting the session every frame.
            string code = race.InviteCode ?? "";
            if (!string.Equals(code, _sessionCode, StringComparison.Ordinal) ||
                race.Seed != _sessionSeed ||
                race.LevelIndex != _sessionLevel)
            {
                _sessionCode = code;
                _sessionSeed = race.Seed;
                _sessionLevel = race.LevelIndex;
                _lastSec = int.MinValue;
                _lastTickAt = -1f;
                _goFired = false;
            }
            // No value means no start time is known; the per-second state is cleared but the
            // session key is kept, so a later start time replays the full countdown.
            long? ms = svc.MsUntilStart;
            if (!ms.HasValue)
            {
                _lastSec = int.MinValue;
                _lastTickAt = -1f;
                _goFired = false;
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (ms.Value > 0)
            {
                // 秒数变化时才播报; 1~3 秒窗口内的每一秒各发一次提示音和聊天倒计时.
                int t = Mathf.CeilToInt(ms.Value / 1000f);
                if (t != _lastSec)
                {
                    _lastSec = t;
                    if (t >= 1 && t <= 3)
                    {
                        _lastTickAt = now;
                        PcsrSfx.Play(PcsrSfxId.CountTick, pitch: 1f, volumeScale: 1f);
                        PushCountdownChat(t);
                    }
                }
                return;
            }
            if (_goFired)
            {
                return;
            }
            // 只有最近 4 秒内进入过 1~3 秒窗口, 归零后才播 GO.
            if (_lastTickAt < 0f || (now - _lastTickAt) > 4f)
            {
                return;
            }
            // Set before playing so the go sound fires once per session even though later frames
            // keep reading zero or less.
            _goFired = true;
            // The catalog maps this id to the same file as the tick, so the doubled pitch is what
            // makes go sound different.
            PcsrSfx.Play(PcsrSfxId.CountGo, pitch: 2f, volumeScale: 1f);
        }

        /// <summary>
        /// 倒计时 1/2/3 各发一条系统提示 (chat.match.countdown 词条).
        /// </summary>
        private static void PushCountdownChat(int sec)
        {
            MatchCoordinator m = MatchCoordinator.Instance;
            if (m == null)
            {
                return;
            }
            IRankedPeakGateway gw = m.Gateway;
            if (gw == null)
            {
                return;
            }
            try
            {
                gw.PushSystemChat(CsrLoc.T("chat.match.countdown", sec));
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 倒计时播报失败: " + e.Message);
            }
        }

        private void ResetState()
        {
            _sessionCode = "";
            _sessionSeed = int.MinValue;
            _sessionLevel = int.MinValue;
            _lastSec = int.MinValue;
            _lastTickAt = -1f;
            _goFired = false;
        }
    }
}
