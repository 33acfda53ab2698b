// Stand-in for the cloud ladder server: the in-memory state behind /api/... (players, held and
// settled match reports, personal bests, presence). Written only from what the plug-in's
// CloudLadderClient sends and reads; every answer is built from what was posted to it. Ratings
// move through the plug-in's own EloEngine / AntiBoostPolicy / PlayerRecord rules, whose comments
// say they mirror the cloud's figures. One lock guards everything.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using PeakCSR;

namespace Servers.Ladder
{
    /// <summary>HTTP status plus JSON body, handed back to the route layer.</summary>
    public sealed class LadderReply
    {
        public int Status;
        public JObject Body;

        public LadderReply(int status, JObject body)
        {
            Status = status;
            Body = body;
        }

        public static LadderReply Error(int status, string error)
        {
            return new LadderReply(status, new JObject { ["error"] = error });
        }
    }

    public sealed class LadderStore
    {
        /// <summary>Status words: the client treats settled / already_settled / settled_void as done
        /// (CloudLadderClient.ParseReportResponse); anything else is "accepted, not settled".</summary>
        public const string StatusPending = "pending";
        public const string StatusSettled = "settled";
        public const string StatusSettledVoid = "settled_void";
        public const string StatusAlreadySettled = "already_settled";

        /// <summary>verifyMethod values (codes PlayerFacingReason knows).</summary>
        public const string VerifyConsensus = "dual_client_consensus";
        public const string VerifyVoid = "client_void";

        /// <summary>Hours before a player may change an already-set nickname again.</summary>
        public const int NicknameCooldownHours = 24;

        /// <summary>A presence row counts while its last push is at most this old.</summary>
        public const long PresenceWindowMs = 60_000L;

        /// <summary>PB upload bounds, the same as the client's (30 s .. 6 h, category 0..3, subKey 0..15).</summary>
        public const long PbMinMs = 30_000L;
        public const long PbMaxMs = 6L * 60L * 60L * 1000L;

        public const int MaxSplits = 16;

        private readonly object _gate = new object();
        private readonly string _salt;
        private readonly Func<long> _clock;

        private readonly Dictionary<string, Player> _players = new Dictionary<string, Player>(StringComparer.Ordinal);
        private readonly Dictionary<string, Match> _matches = new Dictionary<string, Match>(StringComparer.Ordinal);
        private readonly List<Match> _settledOrder = new List<Match>();
        private readonly Dictionary<string, Dictionary<long, JObject>> _pbs = new Dictionary<string, Dictionary<long, JObject>>(StringComparer.Ordinal);
        private readonly Dictionary<string, PresenceRow> _presence = new Dictionary<string, PresenceRow>(StringComparer.Ordinal);

        public LadderStore(string salt, Func<long> clockMs = null)
        {
            _salt = salt ?? "";
            _clock = clockMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        public long NowMs => _clock();

        // ------------------------------------------------------------------
        // State types
        // ------------------------------------------------------------------

        private sealed class Player
        {
            public string SteamId;
            public string PlayerName = "Player";
            public string Nickname = "";
            /// <summary>When the nickname was last set (ms); 0 = never.</summary>
            public long NicknameSetAtMs;
            /// <summary>Favourites as last posted; -999 / -1 = not posted.</summary>
            public int PostedFavoriteAscent = -999;
            public int PostedFavoriteFormat = -1;
            public readonly PlayerRecord Record = new PlayerRecord();
            public readonly Ledger Encounters = new Ledger();
        }

        /// <summary>Anti-boost meeting log of one player, pruned the way PlayerProfileBridge prunes it.</summary>
        private sealed class Ledger : IEncounterLedger
        {
            private readonly Dictionary<string, List<long>> _stamps = new Dictionary<string, List<long>>(StringComparer.Ordinal);

            public int PruneAndCount(string opponentSteamId, long nowMinutesUtc)
            {
                if (!_stamps.TryGetValue(opponentSteamId, out var ts)) return 0;
                var window = RatingRules.Instance.AntiBoost.WindowMinutes;
                ts.RemoveAll(t => nowMinutesUtc - t > window);
                return ts.Count;
            }

            public void Record(string opponentSteamId, long nowMinutesUtc)
            {
                if (!_stamps.TryGetValue(opponentSteamId, out var ts))
                {
                    ts = new List<long>();
                    _stamps[opponentSteamId] = ts;
                }
                ts.Add(nowMinutesUtc);
            }
        }

        private sealed class Report
        {
            public string InviteCode;
            public string Reporter;
            public string Opponent;
            public string ReporterName;
            public string OpponentName;
            public int ReporterSeedElo;
            public int OpponentSeedElo;
            public string Winner;
            public long Seed;
            public int LevelIndex;
            public int Ascent;
            public int Format;
            public int Route;
            public long DurationMs;
            public double ReporterProgress;
            public double OpponentProgress;
            public bool IsVoid;
            public string VoidReason;
            public JArray Splits;
            public long ReceivedAtMs;
        }

        private sealed class Outcome
        {
            public bool Won;
            public int EloBefore;
            public int EloAfter;
            public int Delta;
            public double AntiBoostWeight = 1.0;
            public string AntiBoostReason = "";
        }

        private sealed class Match
        {
            public string Key;
            public string InviteCode;
            public long Seed;
            /// <summary>Reports in arrival order (at most one per player, the latest kept).</summary>
            public readonly List<Report> Reports = new List<Report>();
            public bool Settled;
            public bool IsVoid;
            public string VerifyMethod = "";
            public string Reason = "";
            public long SettledAtMs;
            public readonly Dictionary<string, Outcome> Outcomes = new Dictionary<string, Outcome>(StringComparer.Ordinal);

            public Report ReportOf(string steamId)
            {
                for (var i = 0; i < Reports.Count; i++)
                    if (Reports[i].Reporter == steamId) return Reports[i];
                return null;
            }

            public bool IsParty(string steamId)
            {
                if (string.IsNullOrEmpty(steamId) || Reports.Count == 0) return false;
                return Reports[0].Reporter == steamId || Reports[0].Opponent == steamId;
            }

            public string OtherOf(string steamId)
            {
                var first = Reports[0];
                return first.Reporter == steamId ? first.Opponent : first.Reporter;
            }
        }

        private sealed class PresenceRow
        {
            public string Phase;
            public int Format;
            public int Ascent;
            public string RoomCode;
            public string ClientVer;
            public long SeenAtMs;
        }

        // ------------------------------------------------------------------
        // Signatures (CloudLadderClient: ComputeSha256Hex16(canonical + "|" + salt))
        // ------------------------------------------------------------------

        private bool SignatureMatches(string canonicalWithoutSalt, string signature)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            var expected = CloudLadderClient.ComputeSha256Hex16(canonicalWithoutSalt + "|" + _salt);
            return string.Equals(expected, signature.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        // ------------------------------------------------------------------
        // Players
        // ------------------------------------------------------------------

        private static int ClampSeed(int seedElo)
        {
            return Math.Max(EloEngine.MinSeedElo, Math.Min(EloEngine.MaxSeedElo, seedElo));
        }

        private Player GetOrCreatePlayer(string steamId, int seedElo, string name)
        {
            if (!_players.TryGetValue(steamId, out var p))
            {
                var seed = ClampSeed(seedElo);
                p = new Player { SteamId = steamId };
                p.Record.Elo = seed;
                p.Record.PeakElo = seed;
                p.Record.SeedElo = seed;
                _players[steamId] = p;
            }
            if (!string.IsNullOrWhiteSpace(name)) p.PlayerName = name.Trim();
            return p;
        }

        private static int FavoriteAscentOf(Player p)
        {
            return p.PostedFavoriteAscent > -900 ? p.PostedFavoriteAscent : p.Record.FavoriteAscentEffective;
        }

        private static int FavoriteFormatOf(Player p)
        {
            return p.PostedFavoriteFormat >= 0 ? p.PostedFavoriteFormat : p.Record.FavoriteFormatEffective;
        }

        /// <summary>The snake_case row the leaderboard and profile answers share.</summary>
        private static JObject PlayerJson(Player p, bool withDraws)
        {
            var r = p.Record;
            var o = new JObject
            {
                ["steam_id"] = p.SteamId,
                ["player_name"] = p.PlayerName,
                ["nickname"] = p.Nickname,
                ["elo"] = r.Elo,
                ["peak_elo"] = r.PeakElo,
                ["wins"] = r.Wins,
                ["losses"] = r.Losses,
            };
            if (withDraws) o["draws"] = r.Draws;
            o["streak"] = r.Streak;
            o["best_streak"] = r.BestStreak;
            o["wins_all_peak"] = r.Modes[0].Wins;
            o["losses_all_peak"] = r.Modes[0].Losses;
            o["wins_hardcore"] = r.Modes[1].Wins;
            o["losses_hardcore"] = r.Modes[1].Losses;
            o["wins_sprint"] = r.Modes[2].Wins;
            o["losses_sprint"] = r.Modes[2].Losses;
            o["games_all_peak"] = r.Modes[0].Games;
            o["games_hardcore"] = r.Modes[1].Games;
            o["games_sprint"] = r.Modes[2].Games;
            o["favorite_map"] = r.FavoriteMap;
            o["disliked_map"] = r.DislikedMap;
            o["favorite_ascent"] = FavoriteAscentOf(p);
            o["favorite_format"] = FavoriteFormatOf(p);
            o["country"] = r.Country ?? "";
            return o;
        }

        /// <summary>Elo desc, then peak desc, then wins desc, then steam id.</summary>
        private List<Player> Ranked()
        {
            var list = new List<Player>(_players.Values);
            list.Sort((a, b) =>
            {
                var c = b.Record.Elo.CompareTo(a.Record.Elo);
                if (c != 0) return c;
                c = b.Record.PeakElo.CompareTo(a.Record.PeakElo);
                if (c != 0) return c;
                c = b.Record.Wins.CompareTo(a.Record.Wins);
                if (c != 0) return c;
                return string.CompareOrdinal(a.SteamId, b.SteamId);
            });
            return list;
        }

        public LadderReply Leaderboard(int limit)
        {
            lock (_gate)
            {
                var ranked = Ranked();
                var arr = new JArray();
                for (var i = 0; i < ranked.Count && i < limit; i++) arr.Add(PlayerJson(ranked[i], false));
                return new LadderReply(200, new JObject { ["refreshedAt"] = NowMs, ["entries"] = arr });
            }
        }

        public LadderReply GetProfile(string steamId)
        {
            lock (_gate)
            {
                var body = new JObject();
                if (!_players.TryGetValue(steamId, out var p))
                {
                    body["rank"] = 0;
                    return new LadderReply(200, body);
                }
                var ranked = Ranked();
                body["profile"] = PlayerJson(p, true);
                body["rank"] = ranked.IndexOf(p) + 1;
                return new LadderReply(200, body);
            }
        }

        /// <summary>POST /api/profile. Signed over
        /// steamId|favMap|disMap|favAscent|favFormat|nickname|keep(0/1)|country.</summary>
        public LadderReply PostProfile(JObject b)
        {
            var steamId = J.Str(b, "steamId");
            if (string.IsNullOrEmpty(steamId)) return LadderReply.Error(400, "Missing steamId");
            var favMap = J.Int(b, "favoriteMap", -1);
            var disMap = J.Int(b, "dislikedMap", -1);
            var favAscent = J.Int(b, "favoriteAscent", -999);
            var favFormat = J.Int(b, "favoriteFormat", -1);
            var nickname = J.Str(b, "nickname");
            var keep = J.Bool(b, "keepNickname");
            var country = J.Str(b, "country");
            var canon = steamId + "|" + N(favMap) + "|" + N(disMap) + "|" + N(favAscent) + "|" + N(favFormat) + "|" +
                        nickname + "|" + (keep ? 1 : 0) + "|" + country;
            if (!SignatureMatches(canon, J.Str(b, "signature"))) return LadderReply.Error(403, "Bad signature");

            lock (_gate)
            {
                var now = NowMs;
                _players.TryGetValue(steamId, out var existing);
                string newNick = null;
                if (!keep)
                {
                    var clean = NicknamePolicy.Sanitize(nickname);
                    if (!string.IsNullOrEmpty(nickname) && string.IsNullOrEmpty(clean))
                        return LadderReply.Error(400, "Invalid nickname");
                    var current = existing != null ? existing.Nickname : "";
                    if (!string.Equals(clean, current, StringComparison.Ordinal))
                    {
                        if (clean.Length > 0)
                        {
                            foreach (var other in _players.Values)
                            {
                                if (other.SteamId != steamId &&
                                    string.Equals(other.Nickname, clean, StringComparison.OrdinalIgnoreCase))
                                    return LadderReply.Error(409, "Nickname already taken");
                            }
                        }
                        if (existing != null && existing.NicknameSetAtMs > 0)
                        {
                            var readyAt = existing.NicknameSetAtMs + NicknameCooldownHours * 3_600_000L;
                            if (now < readyAt)
                            {
                                var hoursLeft = (int)Math.Ceiling((readyAt - now) / 3_600_000.0);
                                var err = LadderReply.Error(429, "Nickname cooldown");
                                err.Body["cooldownHours"] = Math.Max(1, hoursLeft);
                                return err;
                            }
                        }
                        newNick = clean;
                    }
                }

                var p = GetOrCreatePlayer(steamId, J.Int(b, "seedElo", 1000), J.Str(b, "playerName"));
                if (newNick != null)
                {
                    p.Nickname = newNick;
                    p.NicknameSetAtMs = now;
                }
                p.Record.FavoriteMap = favMap;
                p.Record.DislikedMap = disMap;
                p.Record.Country = country;
                p.Record.NormalizePreferences();
                p.PostedFavoriteAscent = favAscent > -900 ? favAscent : -999;
                p.PostedFavoriteFormat = favFormat >= 0 ? favFormat : -1;
                return new LadderReply(200, new JObject { ["ok"] = true, ["profile"] = PlayerJson(p, true) });
            }
        }

        // ------------------------------------------------------------------
        // Match reports
        // ------------------------------------------------------------------

        /// <summary>POST /api/report. Signed over
        /// INVITE|reporter|opponent|winner|seed|ascent|format|seedA|seedB|void(0/1).</summary>
        public LadderReply PostReport(JObject b)
        {
            var rep = new Report
            {
                InviteCode = J.Str(b, "inviteCode"),
                Reporter = J.Str(b, "reporterSteamId"),
                Opponent = J.Str(b, "opponentSteamId"),
                ReporterName = J.Str(b, "reporterName"),
                OpponentName = J.Str(b, "opponentName"),
                ReporterSeedElo = J.Int(b, "reporterSeedElo", 1000),
                OpponentSeedElo = J.Int(b, "opponentSeedElo", 1000),
                Winner = J.Str(b, "winnerSteamId"),
                Seed = J.Long(b, "seed", 0),
                LevelIndex = J.Int(b, "levelIndex", 0),
                Ascent = J.Int(b, "ascent", 0),
                Format = J.Int(b, "format", 0),
                Route = J.Int(b, "route", 0),
                DurationMs = J.Long(b, "durationMs", 0),
                ReporterProgress = Clamp01(J.Double(b, "reporterProgress", 0)),
                OpponentProgress = Clamp01(J.Double(b, "opponentProgress", 0)),
                IsVoid = J.Bool(b, "isVoid"),
                VoidReason = J.Str(b, "voidReason"),
                Splits = CleanSplits(b["mySplits"] as JArray),
            };
            if (string.IsNullOrWhiteSpace(rep.InviteCode) || string.IsNullOrEmpty(rep.Reporter) || string.IsNullOrEmpty(rep.Opponent))
                return LadderReply.Error(400, "Missing inviteCode, reporterSteamId or opponentSteamId");

            var canon = rep.InviteCode + "|" + rep.Reporter + "|" + rep.Opponent + "|" + rep.Winner + "|" + N(rep.Seed) + "|" +
                        N(rep.Ascent) + "|" + N(rep.Format) + "|" + N(rep.ReporterSeedElo) + "|" + N(rep.OpponentSeedElo) + "|" +
                        (rep.IsVoid ? 1 : 0);
            if (!SignatureMatches(canon, J.Str(b, "signature"))) return LadderReply.Error(403, "Bad signature");

            if (rep.Reporter == rep.Opponent) return LadderReply.Error(400, "Reporter and opponent are the same player");
            if (!rep.IsVoid && rep.Winner != rep.Reporter && rep.Winner != rep.Opponent)
                return LadderReply.Error(400, "Winner is neither player");

            var invite = rep.InviteCode.Trim().ToUpperInvariant();
            var key = invite + ":" + N(rep.Seed);
            lock (_gate)
            {
                rep.ReceivedAtMs = NowMs;
                if (!_matches.TryGetValue(key, out var m))
                {
                    m = new Match { Key = key, InviteCode = invite, Seed = rep.Seed };
                    m.Reports.Add(rep);
                    _matches[key] = m;
                    return PendingReply(m);
                }

                if (!m.IsParty(rep.Reporter) || m.OtherOf(rep.Reporter) != rep.Opponent)
                    return LadderReply.Error(409, "Report does not match the players of this match");

                if (m.Settled) return SettledReply(m, rep.Reporter, StatusAlreadySettled);

                var mine = m.ReportOf(rep.Reporter);
                if (mine != null)
                {
                    // A retry before the opponent reported: the latest copy replaces the held one.
                    m.Reports[m.Reports.IndexOf(mine)] = rep;
                    return PendingReply(m);
                }

                m.Reports.Add(rep);
                Settle(m);
                return SettledReply(m, rep.Reporter, m.IsVoid ? StatusSettledVoid : StatusSettled);
            }
        }

        private static LadderReply PendingReply(Match m)
        {
            return new LadderReply(200, new JObject
            {
                ["status"] = StatusPending,
                ["isVoid"] = false,
                ["matchKey"] = m.Key,
                ["verifyMethod"] = "awaiting_opponent",
                ["upstreamReason"] = "waiting for the opponent's report",
            });
        }

        private LadderReply SettledReply(Match m, string steamId, string status)
        {
            var p = _players[steamId];
            var o = m.Outcomes[steamId];
            return new LadderReply(200, new JObject
            {
                ["status"] = status,
                ["isVoid"] = m.IsVoid,
                ["elo"] = p.Record.Elo,
                ["verifyMethod"] = m.VerifyMethod,
                ["upstreamReason"] = m.Reason,
                ["matchKey"] = m.Key,
                ["won"] = o.Won,
                ["eloBefore"] = o.EloBefore,
                ["eloAfter"] = o.EloAfter,
                ["delta"] = o.Delta,
                ["antiBoostWeight"] = o.AntiBoostWeight,
                ["antiBoost"] = o.AntiBoostReason,
                ["settledAt"] = m.SettledAtMs,
                ["profile"] = PlayerJson(p, true),
            });
        }

        /// <summary>Both reports are in. Agreement (same winner, same format and ascent, neither void)
        /// settles rated; both void, or any disagreement, settles void.</summary>
        private void Settle(Match m)
        {
            var a = m.Reports[0];
            var b = m.Reports[1];
            var pa = GetOrCreatePlayer(a.Reporter, a.ReporterSeedElo, a.ReporterName);
            var pb = GetOrCreatePlayer(b.Reporter, b.ReporterSeedElo, b.ReporterName);

            m.Settled = true;
            m.SettledAtMs = NowMs;
            var agree = !a.IsVoid && !b.IsVoid && a.Winner == b.Winner && a.Format == b.Format && a.Ascent == b.Ascent;
            if (!agree)
            {
                m.IsVoid = true;
                m.VerifyMethod = VerifyVoid;
                if (a.IsVoid && b.IsVoid)
                    m.Reason = !string.IsNullOrEmpty(a.VoidReason) ? a.VoidReason : b.VoidReason;
                else if (a.IsVoid || b.IsVoid)
                    m.Reason = "reports disagree: one side voided (" + (a.IsVoid ? a.VoidReason : b.VoidReason) + ")";
                else if (a.Winner != b.Winner)
                    m.Reason = "reports disagree on the winner";
                else
                    m.Reason = "reports disagree on the rules";
                m.Outcomes[pa.SteamId] = new Outcome { EloBefore = pa.Record.Elo, EloAfter = pa.Record.Elo };
                m.Outcomes[pb.SteamId] = new Outcome { EloBefore = pb.Record.Elo, EloAfter = pb.Record.Elo };
            }
            else
            {
                m.IsVoid = false;
                m.VerifyMethod = VerifyConsensus;
                m.Reason = "";
                // Both deltas from the ratings before the match, then both applied.
                var eloA = pa.Record.Elo;
                var eloB = pb.Record.Elo;
                var oa = Rate(pa, a, eloB);
                var ob = Rate(pb, b, eloA);
                Apply(pa, a, oa);
                Apply(pb, b, ob);
                m.Outcomes[pa.SteamId] = oa;
                m.Outcomes[pb.SteamId] = ob;
            }
            _settledOrder.Add(m);
        }

        /// <summary>The same steps as the plug-in's own settlement (PlayerProfileBridge.RecordMatchResultDetailed),
        /// on this server's record and meeting log of the player.</summary>
        private Outcome Rate(Player p, Report own, int opponentElo)
        {
            var rec = p.Record;
            var won = own.Winner == own.Reporter;
            var score = won ? 1.0 : 0.0;
            var format = (PcsrRuleFormat)own.Format;

            var weight = AntiBoostPolicy.Evaluate(true, own.Reporter, own.Opponent, opponentElo, rec.Elo, p.Encounters, out var reasonKey);
            var modeMult = EloEngine.GetModeMultiplier(format, own.Ascent, own.Route);
            var combined = weight * modeMult;
            var gamesBefore = rec.TotalGames;
            var isPlacement = gamesBefore < EloEngine.PlacementMatchesCount;
            var k = EloEngine.GetBaseKFactor(gamesBefore, rec.Elo);
            var progressBonus = EloEngine.ComputeProgressModifier(score, (float)own.ReporterProgress, (float)own.OpponentProgress,
                format, own.Ascent, isPlacement, weight);
            var minWin = EloEngine.GetMinWinDelta(format, own.Ascent, rec.Elo);
            var minLose = EloEngine.ScaleMinLoseDelta(EloEngine.GetMinLoseDelta(format), weight);
            var total = EloEngine.ComputeDelta(rec.Elo, opponentElo, score, k, combined, weight, minWin, minLose, progressBonus, out _);
            return new Outcome
            {
                Won = won,
                EloBefore = rec.Elo,
                Delta = total,
                AntiBoostWeight = weight,
                AntiBoostReason = reasonKey ?? "",
            };
        }

        private static void Apply(Player p, Report own, Outcome o)
        {
            var rec = p.Record;
            rec.ApplyRatedResult((PcsrRuleFormat)own.Format, own.Ascent, o.Won ? 1.0 : 0.0, o.Delta);
            // The record clamps; report what it really moved by.
            o.EloAfter = rec.Elo;
            o.Delta = rec.Elo - o.EloBefore;
        }

        public LadderReply History(string steamId, int limit)
        {
            lock (_gate)
            {
                var arr = new JArray();
                for (var i = _settledOrder.Count - 1; i >= 0 && arr.Count < limit; i--)
                {
                    var m = _settledOrder[i];
                    if (!m.IsParty(steamId)) continue;
                    var own = m.ReportOf(steamId);
                    var oppId = m.OtherOf(steamId);
                    var opp = m.ReportOf(oppId);
                    var o = m.Outcomes[steamId];
                    var oppName = opp != null && !string.IsNullOrEmpty(opp.ReporterName) ? opp.ReporterName : own.OpponentName;
                    arr.Add(new JObject
                    {
                        ["matchKey"] = m.Key,
                        ["inviteCode"] = m.InviteCode,
                        ["seed"] = m.Seed,
                        ["won"] = !m.IsVoid && o.Won,
                        ["isVoid"] = m.IsVoid,
                        ["opponentSteamId"] = oppId,
                        ["opponentName"] = oppName ?? "",
                        ["delta"] = o.Delta,
                        ["eloBefore"] = o.EloBefore,
                        ["eloAfter"] = o.EloAfter,
                        ["levelIndex"] = own.LevelIndex,
                        ["ascent"] = own.Ascent,
                        ["format"] = own.Format,
                        ["route"] = own.Route,
                        ["durationMs"] = own.DurationMs,
                        ["myProgress"] = own.ReporterProgress,
                        ["oppProgress"] = own.OpponentProgress,
                        ["settledAt"] = m.SettledAtMs,
                        ["voidReason"] = m.IsVoid ? m.Reason : "",
                    });
                }
                return new LadderReply(200, new JObject { ["history"] = arr });
            }
        }

        public LadderReply ReportDetail(string matchKey, string steamId)
        {
            lock (_gate)
            {
                if (string.IsNullOrEmpty(matchKey) || !_matches.TryGetValue(matchKey.Trim().ToUpperInvariant(), out var m) || !m.IsParty(steamId))
                    return new LadderReply(200, new JObject { ["found"] = false });
                var mine = m.ReportOf(steamId);
                var theirs = m.ReportOf(m.OtherOf(steamId));
                return new LadderReply(200, new JObject
                {
                    ["found"] = true,
                    ["matchKey"] = m.Key,
                    ["settled"] = m.Settled,
                    ["mySplits"] = mine != null ? (JArray)mine.Splits.DeepClone() : new JArray(),
                    ["oppSplits"] = theirs != null ? (JArray)theirs.Splits.DeepClone() : new JArray(),
                });
            }
        }

        private static JArray CleanSplits(JArray raw)
        {
            var arr = new JArray();
            if (raw == null) return arr;
            for (var i = 0; i < raw.Count && arr.Count < MaxSplits; i++)
            {
                if (!(raw[i] is JObject s)) continue;
                var key = J.Str(s, "key");
                if (string.IsNullOrEmpty(key)) continue;
                arr.Add(new JObject
                {
                    ["key"] = key,
                    ["segMs"] = J.Long(s, "segMs", 0),
                    ["cumMs"] = J.Long(s, "cumMs", 0),
                    ["est"] = J.Bool(s, "est"),
                    ["reached"] = J.Bool(s, "reached"),
                });
            }
            return arr;
        }

        private static double Clamp01(double v) { return double.IsNaN(v) ? 0 : v < 0 ? 0 : v > 1 ? 1 : v; }

        // ------------------------------------------------------------------
        // Personal bests
        // ------------------------------------------------------------------

        /// <summary>POST /api/pbs. Signed over steamId|sorted "cat:sub:timeMs" list joined by commas.</summary>
        public LadderReply PostPbs(JObject b)
        {
            var steamId = J.Str(b, "steamId");
            if (string.IsNullOrEmpty(steamId)) return LadderReply.Error(400, "Missing steamId");
            var rows = b["pbs"] as JArray;
            if (rows == null) return LadderReply.Error(400, "Missing pbs");

            var clean = new List<JObject>();
            var canon = new List<string>();
            foreach (var t in rows)
            {
                if (!(t is JObject e)) return LadderReply.Error(400, "Bad pb row");
                var cat = J.Int(e, "category", -1);
                var sub = J.Int(e, "subKey", -1);
                var timeMs = J.Long(e, "timeMs", 0);
                var finishes = Math.Max(0, J.Int(e, "finishes", 0));
                var totalMs = Math.Max(0L, J.Long(e, "totalMs", 0));
                canon.Add(N(cat) + ":" + N(sub) + ":" + N(timeMs));
                clean.Add(new JObject
                {
                    ["category"] = cat,
                    ["subKey"] = sub,
                    ["timeMs"] = timeMs,
                    ["levelIndex"] = J.Int(e, "levelIndex", 0),
                    ["seed"] = J.Long(e, "seed", 0),
                    ["ascent"] = J.Int(e, "ascent", 0),
                    ["format"] = J.Int(e, "format", 0),
                    ["achievedAt"] = J.Long(e, "achievedAt", 0),
                    ["finishes"] = finishes,
                    ["totalMs"] = totalMs,
                });
            }
            canon.Sort(StringComparer.Ordinal);
            if (!SignatureMatches(steamId + "|" + string.Join(",", canon), J.Str(b, "signature")))
                return LadderReply.Error(403, "Bad signature");

            foreach (var e in clean)
            {
                var cat = (int)e["category"];
                var sub = (int)e["subKey"];
                if (cat < 0 || cat > 3) return LadderReply.Error(400, "category out of range");
                if (sub < 0 || sub > 15) return LadderReply.Error(400, "subKey out of range");
                // As the client filters: the best time, or for a row with finishes only, the average.
                var timeMs = (long)e["timeMs"];
                var finishes = (int)e["finishes"];
                var effective = timeMs > 0 ? timeMs : (finishes > 0 ? (long)e["totalMs"] / finishes : 0);
                if (effective < PbMinMs || effective > PbMaxMs) return LadderReply.Error(400, "timeMs out of range");
            }

            lock (_gate)
            {
                if (!_pbs.TryGetValue(steamId, out var mine))
                {
                    mine = new Dictionary<long, JObject>();
                    _pbs[steamId] = mine;
                }
                foreach (var e in clean)
                {
                    var slot = (long)(int)e["category"] * 100 + (int)e["subKey"];
                    if (!mine.TryGetValue(slot, out var held))
                    {
                        mine[slot] = e;
                        continue;
                    }
                    // Best time: the lower positive one, with the details of that run.
                    var t = (long)e["timeMs"];
                    var heldT = (long)held["timeMs"];
                    if (t > 0 && (heldT <= 0 || t < heldT))
                    {
                        foreach (var f in new[] { "timeMs", "levelIndex", "seed", "ascent", "format", "achievedAt" })
                            held[f] = e[f].DeepClone();
                    }
                    // finishes / totalMs are the client's running totals: keep the further-along pair.
                    if ((int)e["finishes"] > (int)held["finishes"])
                    {
                        held["finishes"] = e["finishes"].DeepClone();
                        held["totalMs"] = e["totalMs"].DeepClone();
                    }
                }
                var reply = PbsOf(steamId);
                reply.Body["ok"] = true;
                reply.Body["stored"] = clean.Count;
                return reply;
            }
        }

        public LadderReply GetPbs(string steamId)
        {
            lock (_gate) return PbsOf(steamId);
        }

        private LadderReply PbsOf(string steamId)
        {
            var arr = new JArray();
            if (_pbs.TryGetValue(steamId, out var mine))
            {
                var slots = new List<long>(mine.Keys);
                slots.Sort();
                foreach (var s in slots) arr.Add(mine[s].DeepClone());
            }
            return new LadderReply(200, new JObject { ["steamId"] = steamId, ["pbs"] = arr });
        }

        // ------------------------------------------------------------------
        // Presence
        // ------------------------------------------------------------------

        public LadderReply PostPresence(JObject b)
        {
            var steamId = J.Str(b, "steamId");
            if (string.IsNullOrEmpty(steamId)) return LadderReply.Error(400, "Missing steamId");
            var phase = J.Str(b, "phase").Trim().ToLowerInvariant();
            if (phase != "idle" && phase != "queued" && phase != "active") return LadderReply.Error(400, "Unknown phase");
            lock (_gate)
            {
                _presence[steamId] = new PresenceRow
                {
                    Phase = phase,
                    Format = J.Int(b, "format", -1),
                    Ascent = J.Int(b, "ascent", -1),
                    RoomCode = J.Str(b, "roomCode"),
                    ClientVer = J.Str(b, "clientVer"),
                    SeenAtMs = NowMs,
                };
                return new LadderReply(200, new JObject { ["ok"] = true, ["stats"] = PresenceStats() });
            }
        }

        public LadderReply PresenceSummary()
        {
            lock (_gate)
            {
                var stats = PresenceStats();
                stats["ok"] = true;
                return new LadderReply(200, stats);
            }
        }

        /// <summary>Players whose last push (within the window) said queued or active. Idle players
        /// and stale rows are not counted; online = waiting + active.</summary>
        private JObject PresenceStats()
        {
            var now = NowMs;
            var stale = new List<string>();
            var waiting = 0;
            var active = 0;
            var byFormat = new SortedDictionary<int, int[]>();
            var byCell = new SortedDictionary<long, int[]>();
            foreach (var kv in _presence)
            {
                var r = kv.Value;
                if (now - r.SeenAtMs > PresenceWindowMs) { stale.Add(kv.Key); continue; }
                if (r.Phase == "idle") continue;
                var isActive = r.Phase == "active";
                if (isActive) active++; else waiting++;
                if (!byFormat.TryGetValue(r.Format, out var f)) byFormat[r.Format] = f = new int[2];
                f[isActive ? 1 : 0]++;
                var cellKey = (long)r.Format * 1000 + (r.Ascent + 100);
                if (!byCell.TryGetValue(cellKey, out var c)) byCell[cellKey] = c = new int[4] { r.Format, r.Ascent, 0, 0 };
                c[isActive ? 3 : 2]++;
            }
            foreach (var s in stale) _presence.Remove(s);

            var formats = new JArray();
            foreach (var kv in byFormat)
                formats.Add(new JObject { ["format"] = kv.Key, ["waiting"] = kv.Value[0], ["active"] = kv.Value[1], ["players"] = kv.Value[0] + kv.Value[1] });
            var cells = new JArray();
            foreach (var c in byCell.Values)
                cells.Add(new JObject { ["format"] = c[0], ["ascent"] = c[1], ["waiting"] = c[2], ["active"] = c[3], ["players"] = c[2] + c[3] });
            var online = waiting + active;
            return new JObject
            {
                ["online"] = online,
                ["waiting"] = waiting,
                ["active"] = active,
                ["refreshedAt"] = now,
                ["empty"] = online == 0,
                ["byFormat"] = formats,
                ["ascents"] = cells,
            };
        }
    }

    /// <summary>Tolerant reads from posted JSON.</summary>
    internal static class J
    {
        public static string Str(JToken t, string key)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return "";
            return v.Type == JTokenType.String ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static int Int(JToken t, string key, int fallback)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return fallback;
            try { return v.Value<int>(); } catch { return fallback; }
        }

        public static long Long(JToken t, string key, long fallback)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return fallback;
            try { return v.Value<long>(); } catch { return fallback; }
        }

        public static double Double(JToken t, string key, double fallback)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return fallback;
            try { return v.Value<double>(); } catch { return fallback; }
        }

        public static bool Bool(JToken t, string key)
        {
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return false;
            try { return v.Value<bool>(); } catch { return false; }
        }
    }
}
