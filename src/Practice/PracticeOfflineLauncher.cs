/*
 * Starts an offline practice run for PracticeCoordinator. Launch refuses outright while a ranked
 * session is active or another launch is running; otherwise it picks an authentic level (another
 * one than the last practice level when possible), arms the practice flag and the practice gate
 * for that level's scene, holds the disconnect-modal suppression, and runs the steps on the
 * coordinator as a coroutine: leave the online Photon connection (waiting until it is down), turn
 * on Photon's offline mode, create an offline room, load "Level_<n>" and wait until that scene is
 * the active one. Then onReady fires; any step that fails or times out fires onFailed with a
 * localised reason instead. The level is loaded as the game's standard run: the ruleset names the
 * run but its ascent and route are not applied. The race add-on times a level played outside a race
 * on its own, and the orchestrator reads that timer. Abort stops a running launch, drops its
 * callbacks and gives back the modal suppression; the flag, the gate and the way back online are
 * released by the orchestrator and the coordinator.
 */
using System;
using System.Collections;
using Photon.Pun;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCSR.Practice
{
    /// <summary>离线练习局启动器。</summary>
    internal sealed class PracticeOfflineLauncher : IPracticeRoomLauncher
    {
        /// <summary>等待在线连接断开的最长秒数。</summary>
        private const float DisconnectWaitSeconds = 10f;
        /// <summary>等待离线连接与离线房间就绪的最长秒数。</summary>
        private const float OfflineRoomWaitSeconds = 10f;
        /// <summary>等待练习地图场景成为活动场景的最长秒数。</summary>
        private const float MapReadyWaitSeconds = 60f;

        private readonly PracticeCoordinator _host;
        private Coroutine _routine;
        private Action _onReady;
        private Action<string> _onFailed;
        private bool _modalHeld;
        /// <summary>
        /// Increased by every Launch and Abort; a routine whose captured value no longer matches
        /// stops without calling back.
        /// </summary>
        private int _generation;
        /// <summary>Level of the previous practice run, excluded from the next pick; -1 none.</summary>
        private int _lastLevel = -1;

        public PracticeOfflineLauncher(PracticeCoordinator host)
        {
            _host = host;
        }

        public bool Launch(PracticeRuleset ruleset, Action onReady, Action<string> onFailed)
        {
            if (_routine != null)
            {
                PcsrLog.LogWarning("[PeakCSR] 练习启动进行中, 拒绝重复启动。");
                return false;
            }
            if (_host == null || !_host.isActiveAndEnabled)
            {
                PcsrLog.LogWarning("[PeakCSR] 练习启动器缺少协程宿主, 拒绝启动。");
                return false;
            }
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (coordinator != null && coordinator.State != CsMatchState.Idle && coordinator.State != CsMatchState.Finished)
            {
                PcsrLog.LogWarning("[PeakCSR] 排位会话进行中 (" + coordinator.State + "), 拒绝启动练习。");
                return false;
            }

            int level = PickLevel(coordinator);
            string sceneName = "";
            try { sceneName = MapCatalog.GetSceneName(level) ?? ""; } catch { }

            int gen = ++_generation;
            _onReady = onReady;
            _onFailed = onFailed;
            PracticeRunFlag.Arm();
            PracticeRunGate.Arm(sceneName);
            _modalHeld = PracticePhotonGuard.SuppressDisconnectModal();
            PcsrLog.LogInfo("[PeakCSR] 启动离线练习局: 关卡 " + level + " [" + sceneName + "], 赛制 " + ruleset.DisplayName + "。");
            _lastLevel = level;
            try
            {
                _routine = _host.StartCoroutine(LaunchRoutine(gen, sceneName));
            }
            catch (Exception ex)
            {
                // Nothing has run yet, so the refusal leaves only the flag and gate, which the
                // caller's failure path does not release; they are released here.
                PcsrLog.LogWarning("[PeakCSR] 练习启动协程无法运行: " + ex.Message);
                _generation++;
                _routine = null;
                Cleanup();
                PracticeRunFlag.Release();
                PracticeRunGate.Disarm();
                return false;
            }
            return true;
        }

        public void Abort()
        {
            _generation++;
            if (_routine != null)
            {
                try { if (_host != null) _host.StopCoroutine(_routine); } catch { }
                _routine = null;
                PcsrLog.LogInfo("[PeakCSR] 已中止进行中的练习启动。");
            }
            Cleanup();
        }

        private IEnumerator LaunchRoutine(int gen, string sceneName)
        {
            // The first step waits one frame, so no callback ever runs inside Launch itself.
            yield return null;
            if (gen != _generation) yield break;
            if (string.IsNullOrEmpty(sceneName))
            {
                Finish(gen, false, CsrLoc.T("practice.err.scene_name_unresolved"));
                yield break;
            }

            // 1) 离开在线连接 (离线模式只能在断开后开启)
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.IsConnected)
            {
                PcsrLog.LogInfo("[PeakCSR] 练习: 断开在线连接以进入离线模式。");
                try { PhotonNetwork.Disconnect(); }
                catch (Exception ex)
                {
                    Finish(gen, false, CsrLoc.T("practice.err.network_failed") + " (" + ex.Message + ")");
                    yield break;
                }
                float until = Time.realtimeSinceStartup + DisconnectWaitSeconds;
                while (PhotonNetwork.IsConnected)
                {
                    if (gen != _generation) yield break;
                    if (Time.realtimeSinceStartup > until)
                    {
                        Finish(gen, false, CsrLoc.T("practice.err.network_failed"));
                        yield break;
                    }
                    yield return null;
                }
            }
            if (gen != _generation) yield break;

            // 2) 离线模式 + 离线房间
            string roomName = "PeakCSR_Practice_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                if (!PhotonNetwork.OfflineMode) PhotonNetwork.OfflineMode = true;
                if (!PhotonNetwork.InRoom) PhotonNetwork.CreateRoom(roomName);
            }
            catch (Exception ex)
            {
                Finish(gen, false, CsrLoc.T("practice.err.network_failed") + " (" + ex.Message + ")");
                yield break;
            }
            float roomUntil = Time.realtimeSinceStartup + OfflineRoomWaitSeconds;
            while (!PhotonNetwork.InRoom)
            {
                if (gen != _generation) yield break;
                if (Time.realtimeSinceStartup > roomUntil)
                {
                    Finish(gen, false, CsrLoc.T("practice.err.network_failed"));
                    yield break;
                }
                yield return null;
            }
            PcsrLog.LogInfo("[PeakCSR] 练习: 离线房间已创建, 加载地图 " + sceneName + "。");

            // 3) 直连载图
            try
            {
                SceneManager.LoadScene(sceneName);
            }
            catch (Exception ex)
            {
                Finish(gen, false, CsrLoc.T("practice.err.direct_load_failed", ex.Message));
                yield break;
            }

            // 4) 等待练习地图成为活动场景; 门闩被解除 (练习已结束) 时放弃
            float mapUntil = Time.realtimeSinceStartup + MapReadyWaitSeconds;
            while (!IsActiveScene(sceneName))
            {
                if (gen != _generation) yield break;
                if (!PracticeRunGate.IsArmedFor(sceneName))
                {
                    PcsrLog.LogInfo("[PeakCSR] 练习门闩已解除, 不再等待练习地图。");
                    _routine = null;
                    Cleanup();
                    yield break;
                }
                if (Time.realtimeSinceStartup > mapUntil)
                {
                    Finish(gen, false, CsrLoc.T("practice.err.map_ready_timeout"));
                    yield break;
                }
                yield return null;
            }
            Finish(gen, true, "");
        }

        /// <summary>
        /// Reports the outcome once: the callbacks are taken and cleared, the modal suppression is
        /// given back, and the chosen callback runs last.
        /// </summary>
        private void Finish(int gen, bool ok, string reason)
        {
            if (gen != _generation) return;
            Action ready = _onReady;
            Action<string> failed = _onFailed;
            _routine = null;
            Cleanup();
            if (ok)
            {
                PcsrLog.LogInfo("[PeakCSR] 练习地图已就绪。");
                try { if (ready != null) ready(); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 练习就绪回调异常: " + ex.Message); }
            }
            else
            {
                PcsrLog.LogWarning("[PeakCSR] 练习启动失败: " + reason);
                try { if (failed != null) failed(reason); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 练习失败回调异常: " + ex.Message); }
            }
        }

        private void Cleanup()
        {
            _onReady = null;
            _onFailed = null;
            if (_modalHeld)
            {
                PracticePhotonGuard.ReleaseDisconnectModal(true);
                _modalHeld = false;
            }
        }

        /// <summary>
        /// An authentic level from the ranked gateway, avoiding the previous practice level; 0 when
        /// no gateway is available.
        /// </summary>
        private int PickLevel(MatchCoordinator coordinator)
        {
            try
            {
                if (coordinator != null && coordinator.Gateway != null)
                    return coordinator.Gateway.PickRandomAuthenticLevel(_lastLevel);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 练习选图失败, 使用关卡 0: " + ex.Message);
            }
            return 0;
        }

        private static bool IsActiveScene(string sceneName)
        {
            try { return string.Equals(SceneManager.GetActiveScene().name, sceneName, StringComparison.Ordinal); }
            catch { return false; }
        }
    }
}
