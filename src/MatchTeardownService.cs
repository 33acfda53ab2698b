/*
 * Leaves a match and takes the player back to the main menu, and owns the scene hook that tells
 * the current session when its map was entered or left. ReturnToMainMenu leaves the race through
 * the coordinator (LeaveMatch, which also settles a match that was entered but never settled, or
 * the gateway's LeaveRace when no session is left) and then loads the title scene the same way
 * practice mode does: clear a stuck loading screen, leave the Photon room, drop the race add-on's
 * forced level and the game's scene-switching status, load "Title". With rematch set, a new queue
 * (Queue1v1) starts one second after the menu scene is active. AutoReturnRequested stays set from
 * the request until the menu is reached (or 20 s pass), so the coordinator's automatic return does
 * not fire twice. The scene hook: a "Level_" scene becoming active while the current session is
 * loading, counting down or running marks the session's EnteredMatchScene fields, and leaving a
 * match scene calls MatchCoordinator.OnLeftMatchScene. A small persistent object also re-checks the
 * active scene every frame, so a session that reaches the loading state only after its map became
 * active is still marked. The game's pause-menu "main menu" button is hooked too: before the game
 * leaves the map, a match in progress is announced as a voluntary leave (LEAVE packet, local loss).
 */
using System;
using HarmonyLib;
using Photon.Pun;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCSR
{
    /// <summary>
    /// 对局收尾服务: 离开对局并返回主菜单 (可选继续匹配), 以及对局地图场景的进出钩子。
    /// </summary>
    public static class MatchTeardownService
    {
        /// <summary>主菜单场景名 (与练习模式返回主菜单一致)。</summary>
        private const string MenuSceneName = "Title";
        /// <summary>另一个被视为主菜单的场景名。</summary>
        private const string AltMenuSceneName = "MainMenu";
        /// <summary>对局地图场景名前缀。</summary>
        private const string MatchScenePrefix = "Level_";
        /// <summary>
        /// A return that has not reached the menu after this many real seconds is given up, so the
        /// coordinator's automatic return may try again.
        /// </summary>
        private const float ReturnRequestTimeoutSeconds = 20f;
        /// <summary>
        /// Delay between the menu scene becoming active and the rematch queue, so the menu and the
        /// race add-on finish their own scene handling first.
        /// </summary>
        private const float RematchQueueDelaySeconds = 1f;

        private static bool _autoReturnRequested;
        private static float _returnRequestedAt = -1f;
        private static bool _rematchPending;
        /// <summary>-1 while the menu has not been reached yet.</summary>
        private static float _rematchQueueAt = -1f;
        /// <summary>
        /// Name of the scene last seen active. Unity may report the previous scene of an
        /// activeSceneChanged as already unloaded (empty name); this remembers it.
        /// </summary>
        private static string _lastActiveSceneName = "";
        private static TeardownDriver _driver;
        private static bool _announced;

        /// <summary>已请求返回主菜单且尚未到达 (或未超时)。</summary>
        public static bool AutoReturnRequested { get { return _autoReturnRequested; } }

        /// <summary>
        /// 挂上场景钩子 (幂等)。可重复调用: 事件先退订再订阅, 宿主对象被销毁后会重建。
        /// </summary>
        public static void EnsureInitialized()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            if (_driver == null)
            {
                GameObject host = new GameObject("PeakCSR_MatchTeardown");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _driver = host.AddComponent<TeardownDriver>();
                _lastActiveSceneName = ActiveSceneName();
            }
            if (!_announced)
            {
                _announced = true;
                PcsrLog.LogInfo("[PeakCSR] 对局场景钩子已就绪 (当前场景: " + _lastActiveSceneName + ")。");
            }
        }

        /// <summary>当前活动场景是否为对局地图 (Level_ 前缀)。读取失败时返回 false。</summary>
        public static bool IsInMatchScene()
        {
            return IsMatchSceneName(ActiveSceneName());
        }

        /// <summary>
        /// 离开当前对局并返回主菜单。rematch = true 时到达主菜单后自动继续匹配下一局。
        /// </summary>
        public static void ReturnToMainMenu(bool rematch)
        {
            _autoReturnRequested = true;
            _returnRequestedAt = Time.realtimeSinceStartup;
            // A plain return cancels a rematch that an earlier request left pending.
            _rematchPending = rematch;
            _rematchQueueAt = -1f;
            PcsrLog.LogInfo("[PeakCSR] 返回主菜单" + (rematch ? " (到达后继续匹配)" : "") + ", 当前场景: " + ActiveSceneName() + "。");

            LeaveCurrentMatch();

            if (IsMenuSceneName(ActiveSceneName()))
            {
                // Already in the menu: nothing to load, the rematch is only delayed.
                if (_rematchPending) _rematchQueueAt = Time.realtimeSinceStartup + RematchQueueDelaySeconds;
                return;
            }
            LoadMenuScene();
        }

        /// <summary>
        /// Leaves through the coordinator so an unsettled match is settled first; without a session
        /// a race the player still sits in is left through the gateway. Failures are logged and the
        /// return goes on.
        /// </summary>
        private static void LeaveCurrentMatch()
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (coordinator == null) return;
            try
            {
                if (coordinator.CurrentSession != null)
                {
                    // Leaving a match still in progress is a voluntary leave (the opponent wins);
                    // after a result or a void this does nothing.
                    coordinator.AnnounceVoluntaryLeave();
                    coordinator.LeaveMatch();
                }
                else if (coordinator.Gateway != null && (coordinator.Gateway.InRace || coordinator.Gateway.RaceIsOver))
                {
                    coordinator.Gateway.LeaveRace();
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 返回主菜单时离开房间失败 (继续返回): " + ex.Message);
            }
        }

        /// <summary>
        /// 与练习模式返回主菜单相同的步骤, 每步独立 try, 单步失败不影响加载主菜单。
        /// </summary>
        private static void LoadMenuScene()
        {
            // 强制关掉可能仍挂着的加载画面
            try { PhotonResilience.ForceKillLoadingScreen(); } catch { }

            // 离开 Photon 房间
            try
            {
                if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(true);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 离开 Photon 房间失败 (可忽略): " + ex.Message);
            }

            // 清掉强制地图标记, 恢复原版逻辑
            try { RankedGameLauncher.ClearForcedLevel(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 清理强制地图失败 (可忽略): " + ex.Message); }

            // 清掉残留的 SceneSwitchingStatus
            try
            {
                SceneSwitchingStatus sceneStatus;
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
                SceneManager.LoadScene(MenuSceneName);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 加载主菜单失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 场景切换钩子: 离开对局地图 -> OnLeftMatchScene; 进入对局地图 -> 标记会话已进图; 到达主菜单 -> 结束返回请求。
        /// </summary>
        private static void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            string oldName = "";
            string newName = "";
            try { oldName = oldScene.name ?? ""; } catch { }
            try { newName = newScene.name ?? ""; } catch { }
            if (string.IsNullOrEmpty(oldName)) oldName = _lastActiveSceneName ?? "";
            _lastActiveSceneName = newName;

            try
            {
                if (IsMatchSceneName(oldName) && !string.Equals(oldName, newName, StringComparison.Ordinal))
                {
                    MatchCoordinator coordinator = MatchCoordinator.Instance;
                    if (coordinator != null) coordinator.OnLeftMatchScene(oldName);
                }
                if (IsMatchSceneName(newName))
                {
                    MarkEnteredMatchScene(newName);
                }
                if (IsMenuSceneName(newName))
                {
                    OnMenuReached(newName);
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 场景切换处理异常 (" + oldName + " -> " + newName + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the current session as having entered its map, but only while it is loading,
        /// counting down or running. The time and name are rewritten only when a different scene
        /// is entered, so the per-frame check changes nothing once the mark is set.
        /// </summary>
        private static void MarkEnteredMatchScene(string sceneName)
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            MatchSession session = coordinator != null ? coordinator.CurrentSession : null;
            if (session == null) return;
            if (session.State != CsMatchState.LoadingLevel
                && session.State != CsMatchState.Countdown
                && session.State != CsMatchState.Running) return;
            if (session.EnteredMatchSceneOnce
                && string.Equals(session.EnteredMatchSceneName, sceneName, StringComparison.Ordinal)) return;

            bool first = !session.EnteredMatchSceneOnce;
            session.EnteredMatchSceneOnce = true;
            session.EnteredMatchSceneAt = Time.realtimeSinceStartup;
            session.EnteredMatchSceneName = sceneName ?? "";
            PcsrLog.LogInfo("[PeakCSR] " + (first ? "已进入对局地图场景 [" : "对局地图场景已切换为 [") + sceneName
                + "] (房间 " + session.InviteCode + ", 状态 " + session.State + ")。");
        }

        private static void OnMenuReached(string sceneName)
        {
            if (_autoReturnRequested)
            {
                _autoReturnRequested = false;
                PcsrLog.LogInfo("[PeakCSR] 已回到主菜单 [" + sceneName + "]。");
            }
            if (_rematchPending)
            {
                _rematchQueueAt = Time.realtimeSinceStartup + RematchQueueDelaySeconds;
            }
        }

        /// <summary>每帧由宿主对象调用。</summary>
        private static void Tick()
        {
            float now = Time.realtimeSinceStartup;

            // 进图标记兜底: 会话晚于地图场景进入加载态时, 事件已经错过。
            try
            {
                MatchCoordinator coordinator = MatchCoordinator.Instance;
                MatchSession session = coordinator != null ? coordinator.CurrentSession : null;
                if (session != null && !session.EnteredMatchSceneOnce)
                {
                    string active = ActiveSceneName();
                    if (IsMatchSceneName(active)) MarkEnteredMatchScene(active);
                }
            }
            catch { }

            if (_autoReturnRequested && now - _returnRequestedAt > ReturnRequestTimeoutSeconds)
            {
                _autoReturnRequested = false;
                if (_rematchPending && _rematchQueueAt < 0f) _rematchPending = false;
                PcsrLog.LogWarning("[PeakCSR] 返回主菜单请求 " + ReturnRequestTimeoutSeconds + "s 内未到达主菜单 (当前场景: "
                    + ActiveSceneName() + "), 允许再次尝试。");
            }

            if (_rematchPending && _rematchQueueAt > 0f && now >= _rematchQueueAt)
            {
                _rematchPending = false;
                _rematchQueueAt = -1f;
                QueueRematch();
            }
        }

        /// <summary>
        /// Queues the next match unless something else already started a live session meanwhile.
        /// </summary>
        private static void QueueRematch()
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (coordinator == null) return;
            MatchSession session = coordinator.CurrentSession;
            if (session != null && session.State != CsMatchState.Finished)
            {
                PcsrLog.LogInfo("[PeakCSR] 已有进行中的匹配会话 (" + session.State + "), 跳过自动继续匹配。");
                return;
            }
            PcsrLog.LogInfo("[PeakCSR] 已回到主菜单, 继续匹配下一局。");
            try { coordinator.Queue1v1(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 自动继续匹配失败: " + ex.Message); }
        }

        private static string ActiveSceneName()
        {
            try { return SceneManager.GetActiveScene().name ?? ""; }
            catch { return ""; }
        }

        private static bool IsMatchSceneName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(MatchScenePrefix, StringComparison.Ordinal);
        }

        private static bool IsMenuSceneName(string name)
        {
            return name == MenuSceneName || name == AltMenuSceneName;
        }

        /// <summary>跨场景常驻的宿主, 每帧驱动 Tick。</summary>
        private sealed class TeardownDriver : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }
        }
    }

    /// <summary>
    /// 游戏暂停菜单「返回主菜单」: 离开地图前先走 AnnounceVoluntaryLeave (对局中途退出广播 LEAVE 并判负)。
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuHandler), nameof(PauseMenuHandler.ReturnToMainMenu))]
    public static class PauseMenuLeavePatch
    {
        public static void Prefix()
        {
            try
            {
                var coordinator = MatchCoordinator.Instance;
                if (coordinator != null) coordinator.AnnounceVoluntaryLeave();
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 暂停菜单退出时宣告离场失败: " + e.Message);
            }
        }
    }
}
