/*
 * The seams the practice orchestrator works through, so it never touches Photon, scenes or UI
 * itself. IPracticeRoomLauncher starts the offline practice level and can abort that start;
 * IPracticeLobbyProbe fetches the public ranked lobbies that match a ruleset; IPracticeNavigator
 * returns to the main menu and brings the connection back online; IPracticeNotifier pushes chat
 * lines and state-change notices. PracticeOfflineLauncher, PracticeLobbyProbe, PracticeNavigator
 * and PracticeNotifier are the default implementations.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR.Practice
{
    /// <summary>练习局启动器: 启动离线练习地图。</summary>
    public interface IPracticeRoomLauncher
    {
        /// <summary>
        /// Starts the launch and returns false when it is refused outright. Otherwise exactly one
        /// of onReady (the practice level is playable) and onFailed (with a reason) follows later,
        /// unless Abort comes first.
        /// </summary>
        bool Launch(PracticeRuleset ruleset, Action onReady, Action<string> onFailed);

        /// <summary>中止进行中的启动并释放启动器持有的资源; 之后不再回调。</summary>
        void Abort();
    }

    /// <summary>练习大厅探针: 拉取符合赛制的公开排位房间。</summary>
    public interface IPracticeLobbyProbe
    {
        /// <summary>正在拉取大厅 (此时 Fetch 不会发起新请求)。</summary>
        bool Busy { get; }

        void Fetch(PracticeRuleset ruleset, string excludeInviteCode,
            Action<List<PracticeMatchCandidate>> onDone, Action<string> onError);
    }

    /// <summary>练习导航: 回主菜单与恢复在线。</summary>
    public interface IPracticeNavigator
    {
        bool IsInMainMenu();
        void ReturnToMainMenu();
        void ReconnectOnline(Action onReady, Action<string> onFailed);
    }

    /// <summary>练习通知: 系统聊天与状态刷新。</summary>
    public interface IPracticeNotifier
    {
        void PushChat(string richTextBody);
        void NotifyStateChanged();
    }
}
