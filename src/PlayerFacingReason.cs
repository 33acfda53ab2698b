/*
 * Maps internal settlement reason codes to Chinese player-facing text through a case-insensitive
 * lookup table, also handling codes built as a head and a tail joined by a colon.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// 把内部判罚理由（云 DTF / 原版 RaceService / 客户端复核）映射为玩家看得懂的文案。
    /// 未命中字典时原样返回，避免淹没未知原因。
    /// </summary>
    public static class PlayerFacingReason
    {
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "opponent left without live evidence", "对手已离开且本机从未连上实时通道" },
            { "opponent dnf without live evidence", "对手未完赛但缺少实时证据" },
            { "local connection lost", "本机连接中断" },
            { "opponent heartbeat stale", "对手心跳长时间停滞" },
            { "reroll aborted, opponent left old room", "换图中断, 对手已离开原房间" },
            { "race disappeared", "对局房间已消失" },
            { "opponent absent + local run still ticking", "对手缺席, 本机仍在上报" },
            { "kicked_by_host", "被房主移出房间" },
            { "kicked_by_host_ban", "被房主拉黑" },
            { "timeout", "请求超时" },
            { "cloud_unreachable", "云端不可达" },
            { "parse_failed", "返回数据解析失败" },
            { "no_callback", "请求未返回" },
            { "report_failed", "战报上报失败" },
            { "implausible_elo", "云端权威分不合理" },
            { "cloud", "云端权威结算" },
            { "dual_client_consensus", "双端共识结算" },
            { "reporter_self_win_unverified", "单方上报结算(未获佐证)" },
            { "reporter_self_loss", "败方自证" },
            { "vanilla_raceservice_cross_check", "原版服务端交叉核验" },
            { "admin_restored", "管理员恢复" },
            { "force_win", "强制胜利标记命中" },
            { "client_void", "客户端作废" },
            { "integrity_blocked", "完整性校验拦截" },
            { "flagged_integrity", "完整性标记" },
            { "not_pcsr_room", "非 PCSR 房间" },
            { "custom_rules_blocked", "房间规则被改动" },
            { "duration_impossible", "用时不可能成立" },
            { "unknown", "原因未记录" },
        };

        /// <summary>
        /// Tries the whole string first, then splits at the first colon and translates head and
        /// tail separately. The head must be in the table or the raw string comes back unchanged;
        /// an unknown tail is kept as is and an empty tail leaves just the head text. Example:
        /// "client_void:timeout" gives the two mapped texts joined by a full-width colon, and
        /// "a:b:c" splits into "a" and "b:c".
        /// </summary>
        public static string Describe(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string hit;
            if (Map.TryGetValue(raw, out hit)) return hit;
            int colon = raw.IndexOf(':');
            // A colon at position 0 gives no head, so the raw string is returned.
            if (colon > 0)
            {
                string head = raw.Substring(0, colon);
                string tail = raw.Substring(colon + 1);
                string headHit;
                if (Map.TryGetValue(head, out headHit))
                {
                    string tailHit;
                    if (!Map.TryGetValue(tail, out tailHit)) tailHit = tail;
                    return string.IsNullOrEmpty(tailHit) ? headHit : headHit + "：" + tailHit;
                }
            }
            return raw;
        }
    }
}
