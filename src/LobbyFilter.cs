/*
 * Decides which listed race lobbies a client may join or converge on. Each filter requires a
 * two-seat room with exactly one player, no revive-dead, a secret seed and no entry flagged by
 * CustomRuleGuard. MatchesQueue adds queue rules keyed on the AutoEndMs value checked through
 * RoomMagicCodec, FindConvergeTarget scans a whole list for one shared pick, and FindByCode looks
 * a room up by invite code. All methods are stateless and compare invite codes case-insensitively.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Services;

namespace PeakCSR
{
    public static class LobbyFilter
    {
        /// <summary>
        /// A lighter check than MatchesQueue: it ignores status, compatibility, invite code and
        /// rule encoding, so a room passing here may still fail the queue filter.
        /// </summary>
        public static bool IsJoinableCsrWaitingRoom(RaceLobbyEntry e)
        {
            if (e == null) return false;
            if (CustomRuleGuard.IsDirtyLobbyEntry(e)) return false;
            return e.MaxPlayers == 2 && e.Players == 1 && !e.ReviveDead && e.SecretSeed;
        }

        /// <summary>
        /// 候补过滤（魔数/规则匹配 + 几条 CSR 硬约束）。
        /// </summary>
        public static bool MatchesQueue(
            RaceLobbyEntry item,
            PcsrRuleFormat wantFormat,
            int wantAscent,
            string lastOwnedRaceCode,
            bool wantRated = true)
        {
            if (item == null) return false;
            if (!item.IsLobby || item.IsFull || !item.Compatible) return false;
            if (item.Status != "lobby") return false;
            if (item.MaxPlayers != 2 || item.Players != 1) return false;
            if (item.ReviveDead || !item.SecretSeed) return false;

            if (string.IsNullOrEmpty(item.InviteCode)) return false;

            if (CustomRuleGuard.IsDirtyLobbyEntry(item)) return false;

            // Rooms carrying the legacy AutoEndMs encoding are never matched, whatever rules are
            // wanted.
            if (RoomMagicCodec.IsLegacyCsrMagicMs(item.AutoEndMs)) return false;

            // Skips the room this client last owned, compared ignoring case, so it never queues
            // back into its own code.
            if (!string.IsNullOrEmpty(lastOwnedRaceCode) &&
                string.Equals(item.InviteCode, lastOwnedRaceCode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Rooms with the current encoding must carry exactly the AutoEndMs value built from
            // the wanted format, ascent and rated flag; any difference, including rated versus
            // unrated, rejects the room.
            if (RoomMagicCodec.IsCurrentCsrMagicMs(item.AutoEndMs))
            {
                var expectedMagic = RoomMagicCodec.GetMagicAutoEndMs(wantFormat, wantAscent, wantRated);
                return item.AutoEndMs == expectedMagic;
            }

            // Rooms without the current encoding are only considered for unrated play; their rules
            // are then decoded from Ascent and Route and must equal the wanted format and ascent.
            if (wantRated) return false;

            PcsrRuleFormat gotFormat;
            int gotAscent;
            if (!RoomMagicCodec.TryDecodeRuleset(item.Ascent, item.Route, out gotFormat, out gotAscent))
                return false;
            return gotFormat == wantFormat && gotAscent == wantAscent;
        }

        /// <summary>
        /// 让位败者找收敛目标：挑全群最小 InviteCode 的合格候补。
        /// </summary>
        public static RaceLobbyEntry FindConvergeTarget(
            List<RaceLobbyEntry> entries,
            string myRoomCode,
            PcsrRuleFormat wantFormat,
            int wantAscent,
            bool wantRated = true)
        {
            if (entries == null) return null;
            // Computed once; every candidate must carry this exact value, so rooms without the
            // current encoding are never targets, even for unrated play.
            var expectedMagic = RoomMagicCodec.GetMagicAutoEndMs(wantFormat, wantAscent, wantRated);
            RaceLobbyEntry best = null;
            for (int i = 0; i < entries.Count; i++)
            {
                var cand = entries[i];
                if (cand == null) continue;
                if (string.Equals(cand.InviteCode, myRoomCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!RoomMagicCodec.IsCurrentCsrMagicMs(cand.AutoEndMs)) continue;
                if (cand.AutoEndMs != expectedMagic) continue;
                if (!cand.Compatible) continue;
                if (cand.Status != "lobby") continue;
                if (cand.IsFull) continue;
                if (cand.MaxPlayers != 2 || cand.Players != 1) continue;
                if (cand.ReviveDead || !cand.SecretSeed) continue;
                if (CustomRuleGuard.IsDirtyLobbyEntry(cand)) continue;

                // Only codes sorting strictly below my own are eligible, so the room holding the
                // smallest qualifying code finds no target and stays put. Example: mine "M",
                // candidates "C", "K", "Z": Z is dropped here and C wins below. With an empty own
                // code no ordering filter applies.
                if (!string.IsNullOrEmpty(myRoomCode) &&
                    string.Compare(myRoomCode, cand.InviteCode, StringComparison.OrdinalIgnoreCase) <= 0)
                {
                    continue;
                }

                if (best == null ||
                    string.Compare(cand.InviteCode, best.InviteCode,
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    best = cand;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first entry whose invite code equals code ignoring case, or null for a null
        /// list, an empty code or no match; null entries are skipped.
        /// </summary>
        public static RaceLobbyEntry FindByCode(List<RaceLobbyEntry> entries, string code)
        {
            if (entries == null || string.IsNullOrEmpty(code)) return null;
            for (int i = 0; i < entries.Count; i++)
            {
                var it = entries[i];
                if (it == null) continue;
                if (string.Equals(it.InviteCode, code, StringComparison.OrdinalIgnoreCase))
                    return it;
            }
            return null;
        }
    }
}
