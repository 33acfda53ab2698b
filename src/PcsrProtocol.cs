/*
 * Builds and parses the pipe-separated text packets two peers exchange. Every packet starts with
 * PacketPrefix, the second token names the kind and any further tokens are positional fields; the
 * Encode methods write them and TryDecode reads them back into a PcsrPacket. SYN and ACK share one
 * layout whose later fields are optional on decode, so packets with fewer tokens still parse and
 * leave the matching Has flags false. Numbers that fail to parse become 0 instead of failing the
 * packet.
 */
using System;

namespace PeakCSR
{
    public static class PcsrProtocol
    {
        /// <summary>
        /// Token 0 of every packet; TryDecode rejects bodies not starting with it, compared
        /// ordinally.
        /// </summary>
        public const string PacketPrefix = "__PCSR1V1|";
        public const string CapPing = "p";

        /// <summary>
        /// Sent in SYN and ACK token 7; decoded packets lacking a positive value there are given
        /// LegacyProtocolVersion.
        /// </summary>
        public const int CurrentProtocolVersion = 2;

        public const int LegacyProtocolVersion = 1;

        public const int UnknownProtocolVersion = -1;

        /// <summary>
        /// Token layout after the kind: 2 elo, 3 version, 4 format as its integer value, 5 rated as
        /// 1 or 0, 6 capability letters, 7 protocol version, 8 minimum supported version, 9 mod
        /// violations, 10 dirty-rules flag as 1 or 0. Null strings are written as empty tokens so
        /// the positions stay fixed.
        /// </summary>
        public static string EncodeSyn(
            int elo,
            string version,
            PcsrRuleFormat format,
            bool rated,
            string minSupported,
            string modViolations,
            bool dirtyRules)
        {
            return "__PCSR1V1|SYN|" + elo + "|" + version + "|"
                + (int)format + "|" + (rated ? "1" : "0")
                + "|" + CapPing
                + "|" + CurrentProtocolVersion
                + "|" + (minSupported ?? "")
                + "|" + (modViolations ?? "")
                + "|" + (dirtyRules ? "1" : "0");
        }

        /// <summary>
        /// Same token layout as EncodeSyn; only the kind token differs.
        /// </summary>
        public static string EncodeAck(
            int elo,
            string version,
            PcsrRuleFormat format,
            bool rated,
            string minSupported,
            string modViolations,
            bool dirtyRules)
        {
            return "__PCSR1V1|ACK|" + elo + "|" + version + "|"
                + (int)format + "|" + (rated ? "1" : "0")
                + "|" + CapPing
                + "|" + CurrentProtocolVersion
                + "|" + (minSupported ?? "")
                + "|" + (modViolations ?? "")
                + "|" + (dirtyRules ? "1" : "0");
        }

        public static string EncodePing()
        {
            return "__PCSR1V1|PING";
        }

        public static string EncodeVoteReq(int seed, int levelIndex, int route)
        {
            return "__PCSR1V1|VOTE_REQ|" + seed + "|" + levelIndex + "|" + route;
        }

        public static string EncodeVoteYes(int seed, int levelIndex, int route)
        {
            return "__PCSR1V1|VOTE_YES|" + seed + "|" + levelIndex + "|" + route;
        }

        public static string EncodeVoteNo()
        {
            return "__PCSR1V1|VOTE_NO";
        }

        public static string EncodeRerollRoom(string roomCode, int seed, int levelIndex, int route)
        {
            return "__PCSR1V1|REROLL_ROOM|" + roomCode + "|" + seed + "|" + levelIndex + "|" + route;
        }

        public static string EncodeRerollReady()
        {
            return "__PCSR1V1|REROLL_READY";
        }

        /// <summary>
        /// Negative elapsed times are clamped to 0 before sending, and the decoder clamps again.
        /// </summary>
        public static string EncodePeak(long elapsedMs)
        {
            if (elapsedMs < 0) elapsedMs = 0;
            return "__PCSR1V1|PEAK|" + elapsedMs;
        }

        /// <summary>
        /// Negative death counts are sent as 0.
        /// </summary>
        public static string EncodeDied(int deaths)
        {
            if (deaths < 0) deaths = 0;
            return "__PCSR1V1|DIED|" + deaths;
        }

        public static string EncodeVoid()
        {
            return "__PCSR1V1|VOID";
        }

        public static string EncodeForfeit()
        {
            return "__PCSR1V1|FORFEIT";
        }

        public static string EncodeLeave()
        {
            return "__PCSR1V1|LEAVE";
        }

        /// <summary>
        /// 尝试解码一条以 PacketPrefix 开头的消息 body。
        /// </summary>
        public static bool TryDecode(string body, out PcsrPacket packet)
        {
            // Format defaults to StandardAllPeak on every path, including packets that carry no
            // format token.
            packet = default(PcsrPacket);
            packet.Format = PcsrRuleFormat.StandardAllPeak;

            if (string.IsNullOrEmpty(body)) return false;
            if (!body.StartsWith(PacketPrefix, StringComparison.Ordinal)) return false;

            string[] tokens = body.Split('|');
            if (tokens.Length < 2) return false;
            string kind = tokens[1];

            // Fixed-kind packets are matched before any generic length check; a vote or reroll
            // packet with too few tokens skips its branch and reaches the SYN/ACK path below.
            if (kind == "VOTE_REQ" && tokens.Length >= 5)
            {
                packet.Kind = PcsrPacketKind.VoteReq;
                packet.Seed = ParseInt(tokens[2]);
                packet.LevelIndex = ParseInt(tokens[3]);
                packet.Route = ParseInt(tokens[4]);
                return true;
            }
            if (kind == "VOTE_NO")
            {
                packet.Kind = PcsrPacketKind.VoteNo;
                return true;
            }
            if (kind == "VOTE_YES" && tokens.Length >= 5)
            {
                packet.Kind = PcsrPacketKind.VoteYes;
                packet.Seed = ParseInt(tokens[2]);
                packet.LevelIndex = ParseInt(tokens[3]);
                packet.Route = ParseInt(tokens[4]);
                return true;
            }
            if (kind == "REROLL_READY")
            {
                packet.Kind = PcsrPacketKind.RerollReady;
                return true;
            }
            if (kind == "REROLL_ROOM" && tokens.Length >= 6)
            {
                packet.Kind = PcsrPacketKind.RerollRoom;
                packet.RoomCode = SanitizeRoomCode(tokens[2]);
                packet.Seed = ParseInt(tokens[3]);
                packet.LevelIndex = ParseInt(tokens[4]);
                packet.Route = ParseInt(tokens[5]);
                return true;
            }

            // HasPeakMs stays false when the time token does not parse, so an unparsable time
            // stays distinct from zero; a negative time becomes 0.
            if (kind == "PEAK" && tokens.Length >= 3)
            {
                packet.Kind = PcsrPacketKind.Peak;
                long parsed;
                if (long.TryParse(tokens[2], out parsed))
                {
                    packet.HasPeakMs = true;
                    packet.PeakMs = parsed < 0 ? 0 : parsed;
                }
                return true;
            }
            if (kind == "DIED")
            {
                packet.Kind = PcsrPacketKind.Died;
                // A missing or unparsable count leaves Deaths at 0.
                if (tokens.Length >= 3)
                    packet.Deaths = ParseInt(tokens[2]);
                return true;
            }
            if (kind == "PING")
            {
                packet.Kind = PcsrPacketKind.Ping;
                return true;
            }
            if (kind == "VOID")
            {
                packet.Kind = PcsrPacketKind.Void;
                return true;
            }
            if (kind == "FORFEIT")
            {
                packet.Kind = PcsrPacketKind.Forfeit;
                return true;
            }
            if (kind == "LEAVE")
            {
                packet.Kind = PcsrPacketKind.Leave;
                return true;
            }
            // Everything not matched above, including unrecognised kinds, needs at least four
            // tokens and is decoded with the SYN/ACK layout; unknown kinds still return true with
            // Kind Unknown.
            if (tokens.Length < 4)
                return false;
            if (kind == "SYN")
                packet.Kind = PcsrPacketKind.Syn;
            else if (kind == "ACK")
                packet.Kind = PcsrPacketKind.Ack;
            else
                packet.Kind = PcsrPacketKind.Unknown;

            int parsedElo;
            if (int.TryParse(tokens[2], out parsedElo))
            {
                packet.HasElo = true;
                packet.OpponentElo = parsedElo;
            }

            if (!string.IsNullOrEmpty(tokens[3]))
                packet.PluginVersion = tokens[3];

            // Any rated token other than "0" counts as rated. Format is clamped into 0..2 before
            // casting: "7" gives 2, while "-3" and "x" give 0.
            if (tokens.Length >= 6)
            {
                packet.HasRatedFlag = true;
                packet.RatedFlag = tokens[5] != "0";
                int fmt = ParseInt(tokens[4]);
                if (fmt < 0) fmt = 0;
                if (fmt > 2) fmt = 2;
                packet.Format = (PcsrRuleFormat)fmt;
            }

            if (tokens.Length >= 7 && !string.IsNullOrEmpty(tokens[6]))
            {
                // The capability token is scanned for the ping letter anywhere in it, so several
                // capability letters can share one token.
                packet.HasPingCap = tokens[6].IndexOf(CapPing[0]) >= 0;
            }

            if (tokens.Length >= 8 && !string.IsNullOrEmpty(tokens[7]))
            {
                // Zero, negative or unparsable versions are ignored and fall back to
                // LegacyProtocolVersion at the end.
                int parsedProto = ParseInt(tokens[7]);
                if (parsedProto > 0)
                {
                    packet.HasProtocolVersion = true;
                    packet.ProtocolVersion = parsedProto;
                }
            }

            if (tokens.Length >= 9 && !string.IsNullOrEmpty(tokens[8]))
            {
                packet.MinSupported = PcsrVersionGate.Sanitize(tokens[8]);
            }

            // 缺省保持 HasModViolations=false，让握手侧把"未上报"和"明确上报为空"区分开。
            if (tokens.Length >= 10)
            {
                packet.HasModViolations = true;
                packet.ModViolations = tokens[9] ?? "";
            }

            if (tokens.Length >= 11 && !string.IsNullOrEmpty(tokens[10]))
            {
                packet.HasDirtyRulesFlag = true;
                packet.DirtyRulesFlag = tokens[10] != "0";
            }

            if (!packet.HasProtocolVersion)
            {
                packet.ProtocolVersion = LegacyProtocolVersion;
            }
            return true;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits and upper-cases them. Example: "ab-12 c" becomes
        /// "AB12C".
        /// </summary>
        public static string SanitizeRoomCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            char[] chars = new char[code.Length];
            int n = 0;
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    chars[n++] = char.ToUpperInvariant(c);
            }
            return new string(chars, 0, n);
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric or out-of-range text.
        /// </summary>
        private static int ParseInt(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }
    }
}
