/*
 * Answers connectivity questions during a race: whether PUN is still connected, whether the live
 * race connection exists, is connected or is active, and whether an opponent's SteamID is among
 * its peers with recent traffic. Each check reads the singletons again on every call and keeps no
 * state. Any exception is turned into that method's fixed fallback, which for the health checks
 * reports a working link.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>PUN 与 RaceLiveConnection 的链路健康探针。所有判据都包在 try 内,
    /// 出错时按各方法的保守默认值返回。</summary>
    public static class PhotonConnectivityProbe
    {
        /// <summary>本机 PUN 是否仍可能在收发有效网络包。处于未连接/断开等状态
        /// 或 PhotonNetwork.IsConnected 为 false 时认为不健康。</summary>
        public static bool IsPhotonHealthy()
        {
            try
            {
                ClientState state = PhotonNetwork.NetworkClientState;
                // In these three states no session exists yet, or the client is still reaching the
                // name server.
                if (state == ClientState.Disconnected || state == ClientState.PeerCreated ||
                    state == ClientState.ConnectingToNameServer)
                    return false;

                // In every other state the link still counts as down unless PUN reports
                // IsConnected.
                if (!PhotonNetwork.IsConnected) return false;
                return true;
            }
            catch
            {
                // 探针失败时保持"通过", 防止 Photon 尚未就绪时把常规开局误判为掉线。
                return true;
            }
        }

        /// <summary>live socket 健康判定。目前始终视为健康, 避免本机没启用 live
        /// 时被误判为掉线。</summary>
        public static bool IsLiveSocketHealthy()
        {
            try
            {
                RankedPeak.Live.RaceLiveConnection conn = RankedPeak.Live.RaceLiveConnection.Instance;
                if (conn == null) return true; // 单例尚未拿到 = 本机没启用 live, 不视为故障
                // Every path, including an exception, returns true.
                if (conn.IsConnected) return true;
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>RaceLiveConnection 单例存在且已连接。</summary>
        public static bool IsLiveConnected()
        {
            try
            {
                RankedPeak.Live.RaceLiveConnection conn = RankedPeak.Live.RaceLiveConnection.Instance;
                // Unlike the health checks, a failure here reports not connected.
                return conn != null && conn.IsConnected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>RaceLiveConnection 单例存在且处于活动状态。</summary>
        public static bool IsLiveActive()
        {
            try
            {
                RankedPeak.Live.RaceLiveConnection conn = RankedPeak.Live.RaceLiveConnection.Instance;
                return conn != null && conn.IsActive;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>对手在 live 连接中的在场状态:
        /// Present = 对手的 steamId 在当前 peer 列表里;
        /// Absent  = 连接可用、peer 列表非空但没有该对手;
        /// Unknown = 连接尚未就绪、未激活或 peer 列表为空。
        /// </summary>
        public enum OpponentSlotState
        {
            Unknown = 0,
            Present = 1,
            Absent = 2,
        }

        public static OpponentSlotState ProbeOpponentSlot(string opponentSteamId)
        {
            try
            {
                if (string.IsNullOrEmpty(opponentSteamId)) return OpponentSlotState.Unknown;
                RankedPeak.Live.RaceLiveConnection conn = RankedPeak.Live.RaceLiveConnection.Instance;
                // All three conditions must hold before the peer list is read.
                if (conn == null || !conn.IsConnected || !conn.IsActive)
                    return OpponentSlotState.Unknown;

                IReadOnlyDictionary<byte, string> slots = conn.PeerSteamIds;
                if (slots == null || slots.Count == 0)
                    return OpponentSlotState.Unknown;
                foreach (KeyValuePair<byte, string> kvp in slots)
                {
                    // The comparison is exact ordinal string equality, and the first matching slot
                    // wins.
                    if (kvp.Value == opponentSteamId) return OpponentSlotState.Present;
                }
                // Reached only with a non-empty list that lacks the id.
                return OpponentSlotState.Absent;
            }
            catch
            {
                return OpponentSlotState.Unknown;
            }
        }

        /// <summary>对手心跳判定: 取对手 peer 最近一次接收时间, 距今不超过
        /// <paramref name="staleSeconds"/> 视为新鲜。连接未就绪或在场状态未明时视为新鲜;
        /// 对手不在 peer 列表里时视为不新鲜。</summary>
        public static bool IsOpponentHeartbeatFresh(string opponentSteamId, float staleSeconds)
        {
            try
            {
                if (string.IsNullOrEmpty(opponentSteamId)) return true;
                RankedPeak.Live.RaceLiveConnection conn = RankedPeak.Live.RaceLiveConnection.Instance;
                if (conn == null || !conn.IsConnected) return true;
                if (!conn.IsActive) return true;
                // Unknown presence, such as an empty peer list, counts as fresh.
                if (ProbeOpponentSlot(opponentSteamId) == OpponentSlotState.Unknown) return true;

                IReadOnlyDictionary<byte, string> slots = conn.PeerSteamIds;
                foreach (KeyValuePair<byte, string> kvp in slots)
                {
                    if (kvp.Value != opponentSteamId) continue;
                    // The slot byte from PeerSteamIds indexes the Peers map; a slot with no peer
                    // state counts as fresh.
                    if (conn.Peers.TryGetValue(kvp.Key, out RankedPeak.Live.LiveState peer) && peer != null)
                    {
                        // Example: staleSeconds 5, Now 100.0 and ReceivedAt 94.0 give a gap of
                        // 6.0, so the heartbeat is stale.
                        return (TimeSafe.Now - peer.ReceivedAt) <= staleSeconds;
                    }
                    return true;
                }
                // Reached when the id is missing from the slots.
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>时钟取样器 (UnityEngine.Time.realtimeSinceStartup)。</summary>
    internal static class TimeSafe
    {
        /// <summary>
        /// Real time since startup in seconds, unaffected by Time.timeScale.
        /// </summary>
        public static float Now { get { return UnityEngine.Time.realtimeSinceStartup; } }
    }
}
