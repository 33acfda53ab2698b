/*
 * While enabled, this subscribes to the static chat event of the live connection. It plays the
 * chat notification sound for each chat entry from another player that has a body and is not an
 * internal packet. The _hooked flag makes subscribing and unsubscribing safe to repeat across
 * OnEnable, Start and OnDisable.
 */
using System;
using UnityEngine;
using RankedPeak.Live;

namespace PeakCSR
{
    /// <summary>
    /// 玩家聊天提示器: 订阅 <see cref="RaceLiveConnection.ChatEntryReceived"/>,
    /// 收到他人发来的玩家聊天时播放提示音 (受 <c>EnableSfx</c> 开关控制).
    /// </summary>
    public sealed class PlayerChatNotify : MonoBehaviour
    {
        /// <summary>
        /// Becomes true only after the subscription succeeded, so a failed subscribe is tried again
        /// on the next enable or Start and is never unsubscribed.
        /// </summary>
        private bool _hooked;

        private void OnEnable()
        {
            Hook();
        }

        private void Start()
        {
            // 双重保险再 Hook 一次; 已订阅时直接返回.
            Hook();
        }

        private void OnDisable()
        {
            Unhook();
        }

        private void Hook()
        {
            if (_hooked)
            {
                return;
            }
            try
            {
                RaceLiveConnection.ChatEntryReceived += OnEntry;
                _hooked = true;
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 聊天通知音订阅失败: " + ex.Message);
            }
        }

        private void Unhook()
        {
            if (!_hooked)
            {
                return;
            }
            // 静态事件不会自行释放订阅, 这里主动退订.
            try
            {
                RaceLiveConnection.ChatEntryReceived -= OnEntry;
            }
            catch
            {
            }
            // Cleared even if removal threw, so the next enable subscribes again.
            _hooked = false;
        }

        /// <summary>
        /// Static, so -= removes the same delegate that += added no matter which component instance
        /// did it.
        /// </summary>
        private static void OnEntry(ChatEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // 自己发的不响
            if (entry.Mine)
            {
                return;
            }
            // 只对玩家聊天响; 其他类型的条目 (如系统提示) 不响
            if (entry.Kind != ChatEntryKind.Chat)
            {
                return;
            }
            if (string.IsNullOrEmpty(entry.Body))
            {
                return;
            }
            // 内部协议包, 跳过
            if (entry.Body.StartsWith("__PCSR1V1|", StringComparison.Ordinal))
            {
                return;
            }
            PcsrSfx.Play(PcsrSfxId.ChatNotify);
        }
    }
}
