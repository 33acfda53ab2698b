// Rules, branches and error paths the jobs rest on, one grouped test per rule area: rating, anti-boost,
// room magic, packets, queue filter, version gate, mod set, names, bounds, personal bests, progress,
// splits, local files, tiers and click throttling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RankedPeak.Services;
using Xunit;
using F = PeakCSR.PcsrRuleFormat;

namespace PeakCSR.Tests
{
    /// <summary>
    /// Calls the rule services directly, with no hosts. Several tests touch process-wide state:
    /// UseDataDir moves the BepInEx game root, and ProgressMonotonicState and ClickGuard are used
    /// through static members, which is why one is reset and the other gets a unique key.
    /// </summary>
    public class RuleTests
    {
        /// <summary>Each pair is one case: what the rule must give, and what it gave.</summary>
        private static void Eq(params (object want, object got)[] cases)
        {
            // Compares the boxed values with object.Equals, so the expected value must have the
            // same type as the result: 6 never equals 6.0 or 6L, which is why longs are written
            // 99L or 300_000L. Tuples are compared element by element. The failure message names
            // the index of the failing case.
            for (int i = 0; i < cases.Length; i++)
                Assert.True(Equals(cases[i].want, cases[i].got), "case " + i + ": want " + cases[i].want + ", got " + cases[i].got);
        }

        private static string UseDataDir()
        {
            // Each call points the game root at a new temp folder with a random 8-hex-digit
            // suffix, then reads DataDir and creates it, so files left by other tests are not
            // seen.
            BepInEx.Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "pcsr-rules-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Directory.CreateDirectory(PcsrDataPaths.DataDir);
            return PcsrDataPaths.DataDir;
        }

        [Fact]
        public void RuleRatingMultipliersKFactorsAndFloors()
        {
            // From these cases: hardcore ascent 12 gives the same 1.8 as ascent 8, and in sprint a
            // third argument of 3 gives 0.22 while 4 gives 0.40. The K factor is 64 when the first
            // argument is 9, even at 2500; at 10 it is 32 up to 1999 and 16 from 2000. A zero
            // scale gives 0, but ScaleMinLoseDelta(1, 0.3) stays 1. Soft reset maps 1200 to 1100,
            // 3000 to 1500 and 0 to 850.
            Eq((1.0, EloEngine.GetModeMultiplier(F.StandardAllPeak, 0)), (0.9, EloEngine.GetModeMultiplier(F.StandardAllPeak, -1)),
                (1.8, EloEngine.GetModeMultiplier(F.HardcoreAscent4, 12)),                      // ascent clamps to 8
                (0.22, EloEngine.GetModeMultiplier(F.BiomeSprint, 0, 3)), (0.40, EloEngine.GetModeMultiplier(F.BiomeSprint, 0, 4)),
                (64, EloEngine.GetBaseKFactor(9, 2500)), (32, EloEngine.GetBaseKFactor(10, 1999)), (16, EloEngine.GetBaseKFactor(10, 2000)),
                (11, EloEngine.GetMinWinDelta(F.HardcoreAscent4, 8, 1999)),                     // 6 x 1.8 rounded
                (6, EloEngine.GetMinWinDelta(F.HardcoreAscent4, 8, 2000)),                      // high-Elo cap
                (2, EloEngine.GetMinWinDelta(F.BiomeSprint, 3, 1000)),                          // sprint floors 2.6
                (6, EloEngine.GetMinLoseDelta(F.StandardAllPeak)), (2, EloEngine.GetMinLoseDelta(F.BiomeSprint)),
                (3, EloEngine.ScaleMinLoseDelta(6, 0.5)), (0, EloEngine.ScaleMinLoseDelta(6, 0.0)), (1, EloEngine.ScaleMinLoseDelta(1, 0.3)),
                (1100, EloEngine.ComputeSoftResetSeedElo(1200)), (1500, EloEngine.ComputeSoftResetSeedElo(3000)), (850, EloEngine.ComputeSoftResetSeedElo(0)));
        }

        [Fact]
        public void RuleRatingDeltaAndProgressModifier()
        {
            int b;
            // The out value b is discarded, and the arguments 32, 1, 6 and 6 are fixed. With equal
            // ratings a win gives 32 × 0.5 = 16 and a draw gives 0. A 2000 player beating 1000
            // gains only about 0.1 in raw terms, so the 6 floor applies. The bonus is added to the
            // raw change: −16 + 4 = −12, while 16 − 12 = 4 is raised to 6.
            Func<int, int, double, double, int, int> delta = (me, opp, score, weight, bonus) => EloEngine.ComputeDelta(me, opp, score, 32, 1, weight, 6, 6, bonus, out b);
            Eq((16, delta(1000, 1000, 1, 1, 0)),
                (6, delta(2000, 1000, 1, 1, 0)),                                                // favourite still gains the floor
                (0, delta(2000, 1000, 1, 0, 0)),                                                // no floors without weight
                (-6, delta(1000, 2000, 0, 1, 0)),                                               // underdog loss still costs
                (-12, delta(1000, 1000, 0, 1, 4)), (6, delta(1000, 1000, 1, 1, -12)), (0, delta(1000, 1000, 0.5, 1, 0)));
            // The fifth argument is fixed at 0. A win ahead by 0.25 gives 6 and ahead by 0.125
            // gives 3, and sprint lowers the first case to 2. A loss with equal full progress
            // under placement gives 6, and trailing 0.3 against 0.8 gives −2.
            Func<double, float, float, F, bool, double, int> mod = (score, self, opp, f, placement, weight) => EloEngine.ComputeProgressModifier(score, self, opp, f, 0, placement, weight);
            Eq((6, mod(1, 0.75f, 0.5f, F.StandardAllPeak, false, 1)), (3, mod(1, 0.625f, 0.5f, F.StandardAllPeak, false, 1)),
                (2, mod(1, 0.75f, 0.5f, F.BiomeSprint, false, 1)), (6, mod(0, 1f, 1f, F.StandardAllPeak, true, 1)),
                (-2, mod(0, 0.3f, 0.8f, F.StandardAllPeak, false, 1)), (8, mod(0, 1f, 0f, F.StandardAllPeak, true, 1)),   // 12 capped
                (0, mod(0, 1f, 0f, F.StandardAllPeak, true, 0)), (0, mod(0.5, 1f, 0f, F.StandardAllPeak, true, 1)));
        }

        [Fact]
        public void RuleAntiBoostGapAndRepeatWindow()
        {
            // A fresh data folder keeps the ledger's store from seeing files left by other tests.
            UseDataDir();
            IEncounterLedger ledger = new PlayerProfileBridge(new PlayerRecord(), new LocalProfileStore());
            string why = null;
            // why is captured by the lambda, and C# evaluates tuple elements left to right, so
            // each reason check reads the value set by the ev call just before it. Evaluate itself
            // fills the ledger: the same opponent "r" gives 1.0, 1.0, 0.5 and then 0.0. A rating
            // gap of 650 still gives 1.0, while 651 gives 0.5.
            Func<bool, string, int, double> ev = (rated, opp, myElo) => AntiBoostPolicy.Evaluate(rated, "me", opp, 1000, myElo, ledger, out why);
            Eq((0.0, ev(false, "o", 1000)), ("antiboost.unrated", why), (0.0, ev(true, "me", 1000)), ("antiboost.self", why),
                (1.0, AntiBoostPolicy.Evaluate(true, "me", "", 1000, 1000, null, out why)),
                (1.0, ev(true, "g1", 1650)), (0.5, ev(true, "g2", 1651)), ("antiboost.gap", why),
                (1.0, ev(true, "r", 1000)), (1.0, ev(true, "r", 1000)), (0.5, ev(true, "r", 1000)), (0.0, ev(true, "r", 1000)), ("antiboost.limit", why));
            // now counts whole minutes since the Unix epoch. Three encounters 31 minutes old are
            // outside the window and still give 1.0, while three at 30 minutes count, like the
            // fourth "r" call above.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            for (int i = 0; i < 3; i++) { ledger.Record("old", now - 31); ledger.Record("edge", now - 30); }
            Eq((1.0, ev(true, "old", 1000)), (0.0, ev(true, "edge", 1000)));                    // window is 30 minutes
        }

        [Fact]
        public void RuleRoomMagicRoundTripAndForeignValues()
        {
            foreach (var c in new[] { (F.StandardAllPeak, 0, true), (F.StandardAllPeak, -1, false), (F.HardcoreAscent4, 8, false), (F.BiomeSprint, -1, true) })
            {
                // Each (format, ascent, rated) case must come back unchanged after encode and
                // parse, and must be recognised as current.
                int ms = RoomMagicCodec.GetMagicAutoEndMs(c.Item1, c.Item2, c.Item3);
                RoomMagicCodec.ParseMagicAutoEndMs(ms, out F f, out int a, out bool r);
                Eq((true, RoomMagicCodec.IsCurrentCsrMagicMs(ms)), (c, (f, a, r)));
            }
            // The two-argument form encodes standard with ascent 0 as 90001. In sprint, ascent 8
            // and ascent 20 encode to the same value.
            Eq((90001, RoomMagicCodec.GetMagicAutoEndMs(F.StandardAllPeak, 0)),
                (RoomMagicCodec.GetMagicAutoEndMs(F.BiomeSprint, 8), RoomMagicCodec.GetMagicAutoEndMs(F.BiomeSprint, 20)));
            // Values just outside the range, two pairings inside it that are refused, zero and the
            // legacy 30001 are all rejected as current. 30001 still counts as a CSR magic.
            foreach (int foreign in new[] { 89999, 90060, 90002 /* standard, ascent 1 */, 90011 /* hardcore, ascent 0 */, 0, 30001 })
                Assert.False(RoomMagicCodec.IsCurrentCsrMagicMs(foreign), foreign.ToString());
            Assert.True(RoomMagicCodec.IsCsrMagicMs(30001));
            Assert.True(RoomMagicCodec.TryDecodeRuleset(2, 1, out F sf, out _) && sf == F.BiomeSprint);
            Assert.True(RoomMagicCodec.TryDecodeRuleset(1, 0, out F hf, out _) && hf == F.HardcoreAscent4);
        }

        [Fact]
        public void RuleProtocolEachPacketKindAndGarbage()
        {
            // Fails the test, with the body as the message, when decoding fails; otherwise returns
            // the packet.
            Func<string, PcsrPacket> dec = body => { Assert.True(PcsrProtocol.TryDecode(body, out PcsrPacket p), body); return p; };
            PcsrPacket s = dec(PcsrProtocol.EncodeSyn(1234, "0.6.30", F.BiomeSprint, false, "0.6.1", "a,b", true));
            // ProtocolVersion comes back as 2 even though no version is passed, so the encoder
            // writes its own.
            Eq((PcsrPacketKind.Syn, s.Kind), (1234, s.OpponentElo), ("0.6.30", s.PluginVersion), (F.BiomeSprint, s.Format), (false, s.RatedFlag),
                (true, s.HasPingCap), (2, s.ProtocolVersion), ("0.6.1", s.MinSupported), ("a,b", s.ModViolations), (true, s.DirtyRulesFlag));
            PcsrPacket ack = dec(PcsrProtocol.EncodeAck(900, "1", F.StandardAllPeak, true, null, null, false));
            // legacy has no protocol field, so it reads as version 1 with no rated flag. odd
            // carries a non-numeric rating, yet it still decodes, with HasElo false.
            PcsrPacket legacy = dec("__PCSR1V1|SYN|1000|0.5.0"), odd = dec("__PCSR1V1|SYN|x|v|7|1");
            PcsrPacket vote = dec(PcsrProtocol.EncodeVoteReq(5, 3, 2)), room = dec(PcsrProtocol.EncodeRerollRoom("ab-1 z", 7, 2, 1));
            PcsrPacket peak = dec(PcsrProtocol.EncodePeak(-5)), late = dec("__PCSR1V1|PEAK|soon");
            // Room codes are reduced to upper-case letters and digits, so "ab-1 z" becomes AB1Z
            // and null becomes empty. A negative peak time comes back as 0 and a non-numeric one
            // as absent. An unknown verb, or VOTE_REQ with too few fields, decodes as Unknown
            // instead of failing.
            Eq((PcsrPacketKind.Ack, ack.Kind), (true, ack.HasModViolations), (false, ack.DirtyRulesFlag),
                (1, legacy.ProtocolVersion), (false, legacy.HasRatedFlag), (false, odd.HasElo), (F.BiomeSprint, odd.Format),
                ((PcsrPacketKind.VoteReq, 5, 3, 2), (vote.Kind, vote.Seed, vote.LevelIndex, vote.Route)),
                ((PcsrPacketKind.RerollRoom, "AB1Z", 7, 2, 1), (room.Kind, room.RoomCode, room.Seed, room.LevelIndex, room.Route)),
                ((PcsrPacketKind.Peak, true, 0L), (peak.Kind, peak.HasPeakMs, peak.PeakMs)), (false, late.HasPeakMs),
                (3, dec(PcsrProtocol.EncodeDied(3)).Deaths), (6, dec(PcsrProtocol.EncodeVoteYes(6, 1, 0)).Seed),
                (PcsrPacketKind.Unknown, dec("__PCSR1V1|FOO|1|v").Kind), (PcsrPacketKind.Unknown, dec("__PCSR1V1|VOTE_REQ|1|2").Kind),
                ("", PcsrProtocol.SanitizeRoomCode(null)));
            // Each payload-free encoder listed here round-trips to its kind, and a negative death
            // count still gives Died.
            foreach (var kv in new[] { (PcsrProtocol.EncodePing(), PcsrPacketKind.Ping), (PcsrProtocol.EncodeVoid(), PcsrPacketKind.Void),
                (PcsrProtocol.EncodeForfeit(), PcsrPacketKind.Forfeit), (PcsrProtocol.EncodeLeave(), PcsrPacketKind.Leave),
                (PcsrProtocol.EncodeVoteNo(), PcsrPacketKind.VoteNo), (PcsrProtocol.EncodeRerollReady(), PcsrPacketKind.RerollReady),
                (PcsrProtocol.EncodeDied(-2), PcsrPacketKind.Died) })
                Eq((kv.Item2, dec(kv.Item1).Kind));
            // Null, empty, no prefix, a lower-case prefix, an empty verb, and FOO with one field
            // all fail. FOO with two fields decoded as Unknown above.
            foreach (string bad in new[] { null, "", "hello", "__pcsr1v1|PING", "__PCSR1V1|", "__PCSR1V1|FOO|1" })
                Assert.False(PcsrProtocol.TryDecode(bad, out _), bad ?? "null");
        }

        [Fact]
        public void RuleLobbyQueueFilter()
        {
            Func<Action<RaceLobbyEntry>, RaceLobbyEntry> room = change =>
            {
                // The base entry passes the rated standard queue; each case changes one field
                // through change.
                var e = new RaceLobbyEntry { InviteCode = "ABCD", Status = "lobby", Players = 1, MaxPlayers = 2, SecretSeed = true,
                    AutoEndMs = RoomMagicCodec.GetMagicAutoEndMs(F.StandardAllPeak, 0), GameVersion = MapCatalog.GameVersion, MapSetHash = MapCatalog.CatalogHash };
                change?.Invoke(e);
                return e;
            };
            Func<RaceLobbyEntry, int, string, bool, bool> q = (e, ascent, last, rated) => LobbyFilter.MatchesQueue(e, F.StandardAllPeak, ascent, last, rated);
            // last is compared without regard to case, so "abcd" rejects room ABCD. A room with
            // AutoEndMs 0 is refused to a rated search but accepted by an unrated one, unless its
            // Route is 2. The legacy 30001 is refused even in an unrated search.
            Eq((true, q(room(null), 0, "ZZZZ", true)), (false, q(room(null), 0, "abcd", true)),           // own last room
                (false, q(room(null), 0, null, false)), (false, q(room(null), -1, null, true)),             // rated flag, ascent
                (false, q(room(e => e.SecretSeed = false), 0, null, true)), (false, q(room(e => e.CustomRules = 1), 0, null, true)),
                (false, q(room(e => e.Players = 2), 0, null, true)), (false, q(room(e => e.GameVersion = "other"), 0, null, true)),
                (false, q(room(e => e.AutoEndMs = 30001), 0, null, false)),                                   // legacy magic
                (false, q(room(e => e.AutoEndMs = 0), 0, null, true)), (true, q(room(e => e.AutoEndMs = 0), 0, null, false)),
                (false, q(room(e => { e.AutoEndMs = 0; e.Route = 2; }), 0, null, false)));
        }

        [Fact]
        public void RuleVersionGateAndSemVer()
        {
            // Numeric parts compare as numbers (10 > 9), a pre-release sorts below its release,
            // build metadata is ignored, and a missing part counts as 0. A "v" prefix or a
            // negative part gives null. In the four ResolveEffectiveMin cases the result is the
            // larger of the first two values, capped by the third, with empty values skipped.
            Eq((1, PcsrSemVer.Compare("1.2.10", "1.2.9")), (true, PcsrSemVer.IsLower("1.2.0-rc", "1.2.0")), (true, PcsrSemVer.IsSame("1.2.3+b-4", "1.2.3")),
                (true, PcsrSemVer.IsSame("1.2", "1.2.0")), (null, PcsrSemVer.Compare("v1.2", "1.2")), (null, PcsrSemVer.Compare("1.-2", "1.2")),
                ("1.3.0", PcsrVersionGate.ResolveEffectiveMin("1.2.0", "1.4.0", "1.3.0")),
                ("1.2.0", PcsrVersionGate.ResolveEffectiveMin("1.2.0", "1.1.0", "1.3.0")),                  // claim above own version dropped
                ("1.2.0", PcsrVersionGate.ResolveEffectiveMin("1.2.0", "", "1.3.0")), ("1.3.0", PcsrVersionGate.ResolveEffectiveMin("", "1.4.0", "1.3.0")));
            // Fixed arguments are true and 2. A peer at protocol 0 gives Unknown, and one at 1
            // gives a mismatch. An unparsable "dev" still falls below a set minimum, while an
            // unparsable minimum such as "next" is ignored. "1.2" against "1.2.0" is a
            // PluginMismatch even though IsSame treats them as equal.
            Func<string, string, int, bool, string, PcsrVersionVerdict> ev = (l, o, op, skew, min) => PcsrVersionGate.Evaluate(l, o, true, 2, op, skew, min);
            Eq((PcsrVersionVerdict.Unknown, ev("1.0.0", "1.0.0", 0, false, "")), (PcsrVersionVerdict.Unknown, PcsrVersionGate.Evaluate("1.0.0", "1.0.0", false, 2, 2, false)),
                (PcsrVersionVerdict.ProtocolMismatch, ev("1.0.0", "1.0.0", 1, true, "")), (PcsrVersionVerdict.BelowMinimum, ev("1.0.0", "1.0.0", 2, true, "1.1.0")),
                (PcsrVersionVerdict.BelowMinimum, ev("dev", "dev", 2, false, "1.1.0")), (PcsrVersionVerdict.Ok, ev("1.0.0", "1.0.0", 2, false, "next")),
                (PcsrVersionVerdict.Bypassed, ev("1.0.0", "1.0.1", 2, true, "")), (PcsrVersionVerdict.PluginMismatch, ev("1.2", "1.2.0", 2, false, "")),
                (true, PcsrVersionGate.AllowsStart(PcsrVersionVerdict.Bypassed)), (false, PcsrVersionGate.AllowsStart(PcsrVersionVerdict.PluginMismatch)));
        }

        [Fact]
        public void RuleModSetGuardStateGateExemptionsAndPacking()
        {
            // Six mods: two not on the allowlist, the ranked guid, the caller's own guid, one
            // whose check throws, and one that is allowed.
            var mods = new[] { "z.bad", ModSetGuard.RankedGuid, "me.self", "a.bad", "throws", "ok" }.Select(g => new ModEntry { guid = g }).ToList();
            Func<string, bool> allowed = g => g == "throws" ? throw new Exception() : g == "ok";
            // Without a loaded allowlist, or with no check at all, evaluation fails; a null mod
            // list succeeds with no violations. The full run reports only a.bad and then z.bad,
            // sorted, so the ranked, own, allowed and throwing entries are not violations.
            Assert.False(ModSetGuard.TryEvaluate(mods, allowed, ModAllowlistState.NotReady, "me.self", out var v));
            Assert.Empty(v);
            Assert.False(ModSetGuard.TryEvaluate(mods, null, ModAllowlistState.Loaded, "me.self", out v));
            Assert.True(ModSetGuard.TryEvaluate(null, allowed, ModAllowlistState.Loaded, "me.self", out v) && v.Count == 0);
            Assert.True(ModSetGuard.TryEvaluate(mods, allowed, ModAllowlistState.Loaded, "me.self", out v));
            Assert.Equal(new[] { "a.bad", "z.bad" }, v.Select(x => x.Guid));
            // With 0, Describe gives the first guid and a count of the remaining ones.
            Assert.Equal("a.bad, +1", ModSetGuard.Describe(v, 0));
            // Spaces, pipes and commas are stripped from guids on encoding, and the second
            // argument caps how many guids are written. Decoding trims items, drops empty ones and
            // removes repeats.
            v[0].Guid = "a b|c,d";
            Eq(("abcd,z.bad", ModSetGuard.EncodeViolations(v, 5)), ("abcd", ModSetGuard.EncodeViolations(v, 1)));
            Assert.Equal(new[] { "x", "y" }, ModSetGuard.DecodeViolations("x,,x, y"));
        }

        [Fact]
        public void RuleNamesCountriesAscentsAndSprintRoutes()
        {
            // Markup is stripped, a pipe becomes a space, whitespace runs collapse, and $ and %
            // are removed; a single character is too short and gives empty. Countries are trimmed
            // and upper-cased, hk maps to CN, and the other codes here give empty. A format
            // outside the enum has index −1.
            Eq(("Al", NicknamePolicy.Sanitize("<b>Al</b>")), ("Al Bo", NicknamePolicy.Sanitize("Al|Bo")), ("a b", NicknamePolicy.Sanitize("a \t b$%")),
                ("", NicknamePolicy.Sanitize("A")), ("abcdefghijklmno", NicknamePolicy.Sanitize("abcdefghijklmno pq")),   // cut to 16, trimmed
                ("JP", PcsrCountries.Normalize(" jp")), ("CN", PcsrCountries.Normalize("hk")), ("", PcsrCountries.Normalize("EU")),
                ("", PcsrCountries.Normalize("ZZ")), ("", PcsrCountries.Normalize("J1")), ("", PcsrCountries.Normalize("USA")), ("", PcsrCountries.Normalize(null)),
                (1, AscentBounds.Clamp(F.HardcoreAscent4, 0)), (0, AscentBounds.Clamp(F.FullPeak, 3)), (-1, AscentBounds.Clamp(F.BiomeSprint, -5)),
                (false, AscentBounds.IsInRange(F.HardcoreAscent4, 0)), (4, AscentBounds.GetDefault(F.HardcoreAscent4)), (-1, AscentBounds.FormatIndex((F)5)),
                (4, SprintRoutePool.EffectiveUpperBound(8, 6)), (6, SprintRoutePool.EffectiveUpperBound(7, 6)), (2, SprintRoutePool.EffectiveUpperBound(0, 1)));
            // Seeding Random with 1 makes the draws repeatable. 200 rolls with arguments whose
            // bound is 4 give exactly 1, 2 and 3, each at least once.
            var rng = new Random(1);
            Assert.Equal(new[] { 1, 2, 3 }, Enumerable.Range(0, 200).Select(_ => SprintRoutePool.Roll(8, 6, rng)).Distinct().OrderBy(x => x));
        }

        [Fact]
        public void RulePersonalBestFloorsCeilingAndCounts()
        {
            var l = new PersonalBestLedger();
            // All-peak and ascent times under 300,000 ms, sprint biome times under 60,000 ms and
            // segments over six hours are refused. A slower run returns false but still adds to
            // the totals, giving 2 finishes and 700,000 ms. MergeStat adds 3 finishes to Ascent(5)
            // without a time, so the 500,000 ms run that follows becomes the best, with a count of
            // 4.
            Func<PbKey, long, bool> up = (k, ms) => l.UpsertIfBetter(new PersonalBest { Key = k, TimeMs = ms, Finishes = 1, TotalMs = ms });
            Eq((false, up(PbKey.AllPeak, 299_999)), (true, up(PbKey.AllPeak, 300_000)), (false, up(PbKey.Ascent(3), 299_999)),
                (false, up(PbKey.SprintBiome(1), 59_999)), (true, up(PbKey.SprintBiome(1), 60_000)), (false, up(PbKey.BiomeSegment(2), 6 * 3600_000L + 1)),
                (false, up(PbKey.AllPeak, 400_000)),                                                          // slower: counted, no new best
                ((300_000L, 2, 700_000L), (l.TimeOrZero(PbKey.AllPeak), l.CountOf(PbKey.AllPeak), l.TotalMsOf(PbKey.AllPeak))),
                (false, l.MergeStat(PbKey.AllPeak, 2, 1)), (true, l.MergeStat(PbKey.Ascent(5), 3, 900_000)),   // stats-only entry
                (true, up(PbKey.Ascent(5), 500_000)), ((500_000L, 4), (l.TimeOrZero(PbKey.Ascent(5)), l.CountOf(PbKey.Ascent(5)))));
        }

        [Fact]
        public void RuleProgressStaysMonotonicAndLocksAfterFinish()
        {
            // The state is static, so it is reset first. A drop of 0.001 is held as jitter, but a
            // drop of 0.003 is followed. NaN keeps the last value, and anything above 1 is capped
            // at 0.999 until the finished flag gives 1.
            ProgressMonotonicState.Reset();
            Func<float, bool, float> c = ProgressMonotonicState.Correct;
            Eq((0.5f, c(0.5f, false)), (0.5f, c(0.499f, false)), (0.497f, c(0.497f, false)),                // jitter ignored, drop followed
                (0.497f, c(float.NaN, false)), (0.999f, c(1.5f, false)), (1f, c(0.9f, true)),
                (1f, c(0.5f, false)), (0.5f, c(0.5f, false)));                                                 // locked one frame, then unlocked
            // After a finish at 0.98, lower readings keep returning 1 for 29 more frames; the
            // reading after them is accepted.
            c(0.98f, true);
            for (int i = 1; i < 30; i++) Assert.Equal(1f, c(0.97f, false));
            Eq((0.97f, c(0.97f, false)));                                                                      // weak evidence after 30 frames
            // AllowOneRollback lets 0.969 through, and 0.968 is then held as jitter. PeakReported
            // stays at the capped 0.999, so values of 1 returned under the finish lock do not
            // count toward it.
            ProgressMonotonicState.AllowOneRollback();
            Eq((0.969f, c(0.969f, false)), (0.969f, c(0.968f, false)), (0.999f, ProgressMonotonicState.PeakReported));
        }

        [Fact]
        public void RuleSplitTrackerSourcesPeerJumpsAndRouteBounds()
        {
            // For one segment, an exact value beats an estimate and a campfire beats both; the
            // later exact 140 does not replace the campfire 130.
            var t = new SplitTracker();
            t.ObserveLocalSegmentEstimated("a", 1, "S1", 100);
            t.ObserveLocalSegment("a", 1, "S1", 110);                 // exact replaces estimate
            t.ObserveLocalSegmentEstimated("a", 1, "S1", 120);        // estimate never replaces exact
            t.ObserveCampfire("a", "S1", 1, 130);                     // campfire outranks progress point
            t.ObserveLocalSegment("a", 1, "S1", 140);
            t.ObservePeerFrame("b", 2, 0.3f, 50, i => "K" + i, null); // first frame only seeds
            int seeded = t.CountFor("b");
            // The jump from index 2 to index 5 records 2 and 3 as estimated and 4 as exact.
            t.ObservePeerFrame("b", 5, 0.6f, 500, i => "K" + i, null);
            Eq(((130L, SplitSource.Campfire), (t.Export("a")[0].ElapsedMs, t.Export("a")[0].Source)), (0, seeded));
            Assert.Equal(new[] { (2, true), (3, true), (4, false) }, t.Export("b").Select(s => (s.AbsoluteIndex, s.Estimated)));
            t.SetFinalBoundary(5, 4, "PEAK");
            t.SetRoute(0, 4);
            bool afterRoute = t.TryClampProgressBoundary(6, out _);  // SetRoute cleared the final boundary
            t.SetFinalBoundary(5, 4, "PEAK");
            bool withFinal = t.TryClampProgressBoundary(6, out int clamped);
            t.SetRoute(0, 3);
            t.ObserveCompletion("c", null, -1, 900);                  // no final boundary: nothing
            bool early = t.HasAnyRecord("c");
            t.SetFinalBoundary(5, 4, "PEAK");
            t.ObserveCompletion("c", null, -1, 900);                  // falls back to the final boundary and key
            // A completion logged before any boundary records nothing; after one is set, it counts
            // as a record, yet Export still lists no entries. Relative index 1 on b is absolute
            // index 3, and after SetRoute(0, 3) entry 4 is no longer exported.
            Eq((false, afterRoute), (true, withFinal), (4, clamped), (false, t.TryClampProgressBoundary(6, out _)), (false, early),
                (true, t.HasAnyRecord("c")), (0, t.Export("c").Count), (true, t.TryGetRelative("b", 1, out SplitEntry e)), (3, e.AbsoluteIndex));
            Assert.Equal(new[] { 2, 3 }, t.Export("b").Select(s => s.AbsoluteIndex));
        }

        [Fact]
        public void RuleSegmentPlanProjectsPositionsOntoTheRouteCost()
        {
            Func<float, float, ProgressAnchor> at = (y, z) => new ProgressAnchor { Y = y, Z = z };
            Func<float, float, float, float, BiomeSegment> seg = (y0, z0, y1, z1) => new BiomeSegment { HasStartPos = true, StartY = y0, StartZ = z0, HasEndPos = true, EndY = y1, EndZ = z1 };
            var anchors = new[] { at(0, 0), at(10, 50), at(10, 52), at(40, 100) };
            // Anchor (10,52) lies 2 from (10,50) and is dropped, which leaves a chain with a total
            // of 300 on axis Z. The segments split it at 0, 100 and 300. The point (20,75)
            // projects to 175, which is 75 into the 200-wide second segment: 75 / 200 = 0.375.
            // Progress 0.5 is 150.
            Assert.True(ProgressProjection.TryPrepare(anchors, out var chain));
            Assert.True(ProgressProjection.TryProjectToCost(chain, 20, 75, out float cost));
            var plan = SegmentProgressPlan.Build(new List<BiomeSegment> { seg(0, 0, 10, 50), seg(10, 50, 40, 100) }, anchors);
            Eq((ProgressProjection.AxisZ, chain.Axis), (1, chain.Dropped), (300f, chain.Total), (175f, cost),
                (false, ProgressProjection.TryPrepare(new[] { at(0, 0), at(0, 3) }, out _)), (true, plan.Valid),
                ("0,100,300", string.Join(",", plan.Bound)), (0.375f, plan.FractionWithin(1, 175f)), (0f, plan.FractionWithin(2, 175f)), (150f, plan.ProgressToCost(0.5f)));
            var noStart = seg(0, 0, 10, 50);
            noStart.HasStartPos = false;
            // A segment without a start position, or three zero-length segments, gives the shared
            // Invalid instance.
            Assert.Same(SegmentProgressPlan.Invalid, SegmentProgressPlan.Build(new List<BiomeSegment> { noStart }, anchors));
            Assert.Same(SegmentProgressPlan.Invalid, SegmentProgressPlan.Build(new List<BiomeSegment> { seg(0, 0, 0, 0), seg(0, 0, 0, 0), seg(0, 0, 0, 0) }, anchors));
        }

        [Fact]
        public void RuleLocalFilesProfileSignatureAndPendingReports()
        {
            // seedElo lies outside the signature and survives a load. Editing elo breaks the
            // signature, so Load falls back to the 1000 it was given, clears wins and leaves one
            // elo_profile.json.bak_* copy.
            string dir = UseDataDir(), path = Path.Combine(dir, "elo_profile.json");
            var store = new LocalProfileStore();
            store.Save(new PlayerRecord { Elo = 1234, PeakElo = 1300, Wins = 3, SeedElo = 1000 });
            PlayerRecord back = new PlayerRecord(), soft = new PlayerRecord(), tampered = new PlayerRecord();
            store.Load(back, 1000);
            JObject json = JObject.Parse(File.ReadAllText(path));
            json["seedElo"] = 1400;                                   // not signed
            File.WriteAllText(path, json.ToString());
            store.Load(soft, 1000);
            json["elo"] = 2500;                                       // signed: tampering resets
            File.WriteAllText(path, json.ToString());
            store.Load(tampered, 1000);
            Eq(((1234, 1300, 3), (back.Elo, back.PeakElo, back.Wins)), ((1234, 1400), (soft.Elo, soft.SeedElo)), ((1000, 0), (tampered.Elo, tampered.Wins)),
                (1, Directory.GetFiles(dir, "elo_profile.json.bak_*").Length));

            // The store type is found by name through reflection, and its static Load and Save
            // methods are invoked.
            Type storeType = typeof(Plugin).Assembly.GetType("PeakCSR.PendingReportStore");
            Func<IList> load = () => (IList)storeType.GetMethod("Load").Invoke(null, null);
            string pending = Path.Combine(dir, "pending_reports.json");
            // Of the three entries, only AB survives a load: CD has Seed 0 and EF has no
            // OpponentSteamId. Saving and reloading keeps its DurationMs of 99.
            File.WriteAllText(pending, "[{\"InviteCode\":\"AB\",\"OpponentSteamId\":\"7\",\"Seed\":5,\"DurationMs\":99},"
                + "{\"InviteCode\":\"CD\",\"OpponentSteamId\":\"7\",\"Seed\":0},{\"InviteCode\":\"EF\",\"Seed\":3}]");
            IList kept = load();
            storeType.GetMethod("Save").Invoke(null, new object[] { kept });
            Eq((1, kept.Count), (99L, (long)JArray.Parse(File.ReadAllText(pending))[0]["DurationMs"]), (1, load().Count));
            // Saving an empty list deletes the file, and malformed JSON loads as an empty list.
            kept.Clear();
            storeType.GetMethod("Save").Invoke(null, new object[] { kept });
            Assert.False(File.Exists(pending));
            File.WriteAllText(pending, "{not json");
            Assert.Empty(load());
        }

        [Fact]
        public void RuleTierBoundariesAndClickGuard()
        {
            // The tier key changes at 2000, and negative ratings give SCOUT. Subdivisions step at
            // 1300 and 1400, with none at 2500. Progress is the position within the tier band:
            // (1350 − 1200) / (1500 − 1200) = 0.5, and 2500 gives 1.
            Eq(("ALPINIST", TierCatalog.GetVanillaTierKey(1999)), ("SHERPA", TierCatalog.GetVanillaTierKey(2000)), ("SCOUT", TierCatalog.GetVanillaTierKey(-5)),
                ("I", TierCatalog.GetTierSubDivisionRoman(1299)), ("II", TierCatalog.GetTierSubDivisionRoman(1300)),
                ("III", TierCatalog.GetTierSubDivisionRoman(1400)), ("", TierCatalog.GetTierSubDivisionRoman(2500)),
                (0.5f, TierCatalog.GetTierProgress01(1350, out int lo, out int hi)), ((1200, 1500), (lo, hi)), (1f, TierCatalog.GetTierProgress01(2500, out lo, out hi)));
            // ClickGuard state is static, so a fresh key keeps earlier presses out of the count.
            // Within 2 s a second press is refused, the extra "row7" argument is tracked
            // separately, and a 0 s window allows the press.
            string key = "rule." + Guid.NewGuid().ToString("N");
            Eq((true, ClickGuard.Allow(key, 2f)), (false, ClickGuard.Allow(key, 2f)), (true, ClickGuard.Allow(key, "row7", 2f)), (true, ClickGuard.Allow(key, 0f)));
            // Moving time forward 2.5 s passes the window, so one press is allowed and the next is
            // refused. Reset then clears the key.
            UnityEngine.StandInPlayerLoop.Frame(2.5f);
            Eq((true, ClickGuard.Allow(key, 2f)), (false, ClickGuard.Allow(key, 2f)));
            ClickGuard.Reset(key);
            Assert.True(ClickGuard.Allow(key, 2f));
        }
    }
}
