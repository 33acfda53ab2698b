/*
 * Maps each sound id to a base file name and lists the extensions tried on disk. The player looks
 * names up here on each play and loads the de-duplicated names once at startup. Several ids share
 * one file and so share one loaded clip, which callers can only tell apart by the pitch they pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// PCSR 音效稳定枚举. 调用方只传这些枚举值; 底层文件名映射集中在 <see cref="PcsrSfxCatalog"/>
    /// 单点更新. 支持的扩展名见 <see cref="PcsrSfxCatalog.Extensions"/>.
    /// </summary>
    public enum PcsrSfxId
    {
        MatchReady,
        CountTick,
        CountGo,
        MatchWin,
        MatchLose,
        PbBreak,
        Disconnect,
        ChatNotify,
        VoteStart,
        VotePass,
        VoteReject,
        VoteTimeout,
        UiClick,
        UiOpen,
        UiClose,
    }

    public static class PcsrSfxCatalog
    {
        /// <summary>枚举→文件名集中映射 (去扩展名); FileNameOf 通过它 lookup (不存在的枚举值返回 null).</summary>
        private static readonly Dictionary<PcsrSfxId, string> FileNames =
            new Dictionary<PcsrSfxId, string>
            {
                { PcsrSfxId.MatchReady,  "match_ready" },
                { PcsrSfxId.CountTick,   "note_pling" },
                { PcsrSfxId.CountGo,     "note_pling" },
                { PcsrSfxId.MatchWin,    "match_win" },
                { PcsrSfxId.MatchLose,   "match_lose" },
                { PcsrSfxId.PbBreak,     "pb_break" },
                { PcsrSfxId.Disconnect,  "disconnect" },
                { PcsrSfxId.ChatNotify,  "chat_notify" },
                { PcsrSfxId.VoteStart,   "note_pling" },
                { PcsrSfxId.VotePass,    "note_pling" },
                { PcsrSfxId.VoteReject,  "vote_reject" },
                { PcsrSfxId.VoteTimeout, "vote_timeout" },
                { PcsrSfxId.UiClick,     "ui_click" },
                { PcsrSfxId.UiOpen,      "ui_open" },
                { PcsrSfxId.UiClose,     "ui_close" },
            };

        /// <summary>音效文件按此顺序试探扩展名.</summary>
        public static readonly string[] Extensions = { ".ogg", ".mp3", ".wav" };

        /// <summary>
        /// An id not in the map, such as an integer cast to the enum outside its defined values,
        /// yields null, which the player treats as nothing to play.
        /// </summary>
        public static string FileNameOf(PcsrSfxId id)
        {
            string f;
            return FileNames.TryGetValue(id, out f) ? f : null;
        }

        /// <summary>以 FileNames 的值为源去重, 供 PcsrSfx.LoadAllRoutine 预热加载.</summary>
        public static List<string> DistinctFileNames()
        {
            // The note_pling name is used by four ids, so the 15 entries yield 12 distinct names,
            // each loaded once.
            List<string> distinct = new List<string>();
            foreach (KeyValuePair<PcsrSfxId, string> kv in FileNames)
            {
                // List.Contains compares strings by ordinal equality, matching the ordinal keys of
                // the clip cache.
                if (!distinct.Contains(kv.Value))
                {
                    distinct.Add(kv.Value);
                }
            }
            return distinct;
        }
    }
}
