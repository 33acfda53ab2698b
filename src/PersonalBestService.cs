/*
 * Keeps the local player's best race times and per-key finish statistics, plus cached ledgers for
 * other players, and queues changed entries for cloud upload. Initialize creates the singleton and
 * loads the ledger and the pending queue from the store. ObservePostMatch folds one rated match
 * in, while RescanArchive rebuilds a scratch ledger from every archived report and merges it in
 * one step. Both paths share the same physical-minimum gate and send their writes through
 * UpsertInto, which sets the dirty flag, replaces the queued entry for that key and records
 * breakage events that DrainBreakages hands out once. Upload drains the queue and requeues on
 * failure, and MergeFromCloud accepts only plausible, strictly faster times.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    // =================================================================
    // PersonalBestService —— PB 委托方。Initialize / SnapshotFor / LocalSnapshot /
    // ObservePostMatch / RescanArchive / FlushOnQuit / Drain* / Requeue* /
    // MergeFromCloud / ForgetRemote。
    // =================================================================
    public sealed class PersonalBestService
    {
        /// <summary>
        /// Set once by Initialize and null until then, so callers must initialize before using it.
        /// </summary>
        public static PersonalBestService Instance { get; private set; }

        /// <summary>
        /// Ledger of the local player's own bests; it is the only ledger that is persisted.
        /// </summary>
        private readonly PersonalBestLedger _local = new PersonalBestLedger();
        /// <summary>
        /// Ledgers pulled from the cloud for other players, keyed by SteamID with ordinal
        /// comparison; they are kept in memory only and dropped by ForgetRemote.
        /// </summary>
        private readonly Dictionary<string, PersonalBestLedger> _remote =
            new Dictionary<string, PersonalBestLedger>(StringComparer.Ordinal);
        private readonly LocalPbStore _store = new LocalPbStore();
        /// <summary>
        /// Entries still to send to the cloud. Every writer here removes or skips an existing entry
        /// for the key before adding, so each key is queued once. The queue is saved with the
        /// ledger, so it survives restarts.
        /// </summary>
        private readonly List<PersonalBest> _pendingUpload = new List<PersonalBest>();
        private bool _loaded;
        /// <summary>
        /// Set by UpsertInto whenever something changed; ObservePostMatch checks and clears it so a
        /// match is saved once, not once per key.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// Record-breaking events since ObservePostMatch last started or DrainBreakages last ran.
        /// </summary>
        private readonly List<PbBreakage> _lastBreakages = new List<PbBreakage>();

        // ----------------------------------------------------------- init
        public static void Initialize()
        {
            // Repeat calls are ignored, so the ledger is loaded at most once per process.
            if (Instance != null) return;
            var svc = new PersonalBestService();
            Instance = svc;
            svc.Load();
        }

        private void Load()
        {
            if (_loaded) return;
            _loaded = true;

            // The store returns how many implausible entries it dropped while reading; a non-zero
            // count triggers an immediate rewrite below, so the dropped rows are not read again on
            // the next load.
            int swept = _store.Load(_local);
            var pending = _store.LoadPending();
            // A null pending list leaves the queue empty.
            if (pending != null) _pendingUpload.AddRange(pending);

            if (swept > 0)
            {
                PcsrLog.LogWarning("[PeakCSR] PB 台账在载入时剔除了 " + swept + " 条低于物理下限的脏数据, 已按干净台账重新落盘。");
                PersistAll();
            }
            PcsrLog.LogInfo("[PeakCSR] 已加载本地 PB 台账 (" + _local.Count + " 条, 待补传 " + _pendingUpload.Count + " 条)。");
        }

        private void PersistAll()
        {
            _store.Save(_local, _pendingUpload);
        }

        public void FlushOnQuit()
        {
            PersistAll();
        }

        // ------------------------------------------------------- snapshots
        public PersonalBestSnapshot SnapshotFor(string steamId)
        {
            // Null or empty ids are treated as the local player, as is the player's own SteamID.
            if (string.IsNullOrEmpty(steamId) || IsSelf(steamId))
                return new PersonalBestSnapshot(_local);
            PersonalBestLedger remote;
            if (_remote.TryGetValue(steamId, out remote) && remote != null)
                return new PersonalBestSnapshot(remote);
            // Unknown players get the shared empty snapshot rather than null.
            return PersonalBestSnapshot.Empty;
        }

        public PersonalBestSnapshot LocalSnapshot => new PersonalBestSnapshot(_local);

        private static bool IsSelf(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            // If the identity lookup throws, the id is treated as another player's, so it reads
            // from the remote cache.
            try { return string.Equals(steamId, RankedPeak.Services.SteamIdentity.GetSteamId64(), StringComparison.Ordinal); }
            catch { return false; }
        }

        // ------------------------------------------------------- ingest
        /// <summary>
        /// 把一局归档内容吸收进本地 PB. 只有计分局会贡献 PB:
        /// - 整局 PB 要求 IWon && SelfSummited 且本人 MyTotalMs > 0。
        /// - 赛段 PB = 自己打出可信用时的赛段 (MyReached && !MyEstimated)。
        /// </summary>
        public int ObservePostMatch(CsrPostMatchData data)
        {
            // Cleared first, so a skipped or void match leaves no events from an earlier call.
            _lastBreakages.Clear();
            if (data == null) return 0;
            if (data.IsVoid) return 0;
            if (!data.IsRatedMatch) return 0;

            // The report's creation time is preferred, so a record carries the time of the race;
            // the current UTC time is only the fallback.
            long achievedAt = ResolveAchievedAt(data);
            int touched = 0;

            // Whole-run records need a win, a summit and a positive total; segment records below
            // do not depend on this.
            bool valid = data.IWon && data.SelfSummited && data.MyTotalMs > 0;

            // 物理下限闸: 用时低于物理可达的下限, 不是玩家真实成绩。
            // 命中下限 → 整局不贡献 PB, 赛段同样丢弃。
            if (valid && !IsRunTimePlausibleForData(data, data.MyTotalMs))
            {
                PcsrLog.LogWarning("[PeakCSR] 整局用时 " + data.MyTotalMs + "ms 未达物理下限 (" + data.Format + " 天阶" + data.Ascent + ")，本局 PB 与赛段全部丢弃。");
                return 0;
            }

            // Each builder returns null unless the format matches, and Upsert ignores null, so at
            // most one of the three run records is written per match.
            if (valid)
            {
                // 全登顶 / 冲刺 / 进阶 只用本人 MyTotalMs。
                touched += Upsert(BuildAllPeakPb(data, achievedAt));
                touched += Upsert(BuildSprintPb(data, achievedAt));
                touched += Upsert(BuildAscentPb(data, achievedAt));
            }

            if (data.Splits != null)
            {
                // Segment rows count even in lost or unsummited matches, as long as the gate above
                // did not reject the whole run.
                for (int i = 0; i < data.Splits.Count; i++)
                {
                    CsrSplitRow row = data.Splits[i];
                    if (row == null || !row.MyReached || row.MyEstimated) continue;
                    int b = ResolveBiomeFromSegmentKey(row.Key);
                    // Rows whose key names no known biome, or a biome that is not collected as a
                    // segment, are skipped.
                    if (b < 0 || !BptCalculator.IsCollectibleSegmentBiome(b)) continue;
                    // 首段取 MyMs, 其余取段时长 MySegMs; 估算行已由 MyEstimated 排除。
                    long segMs = i == 0 ? row.MyMs : row.MySegMs;
                    if (segMs <= 0) continue;
                    if (!PersonalBestLedger.IsRunTimePlausible(PbKey.BiomeSegment(b), segMs)) continue; // 物理下限闸
                    // Each row is a single finish: Finishes 1 and TotalMs equal to the segment
                    // time feed the ledger's average statistics.
                    touched += Upsert(new PersonalBest
                    {
                        Key = PbKey.BiomeSegment(b),
                        TimeMs = segMs,
                        LevelIndex = data.LevelIndex,
                        Seed = data.Seed,
                        Ascent = data.Ascent,
                        Format = data.Format,
                        AchievedAtMs = achievedAt,
                        Finishes = 1,
                        TotalMs = segMs
                    });
                }
            }

            // One save here covers every key this match touched.
            if (_dirty)
            {
                _dirty = false;
                PersistAll();
                PcsrLog.LogInfo("[PeakCSR] PB 台账更新 (刷新 " + touched + " 条, 台账共 " + _local.Count + " 条)。");
            }
            // Counts only improved records; changes to statistics alone are saved but not counted.
            return touched;
        }

        /// <summary>归档批量扫描 / 实时入账共用的物理下限判定: 按赛制选对应的 PB 维度检查整局用时。</summary>
        private static bool IsRunTimePlausibleForData(CsrPostMatchData data, long timeMs)
        {
            if (data == null || timeMs <= 0) return false;
            // Picks the ledger key whose minimum applies to the whole-run time. A BiomeSprint
            // match is always checked against the minimum for sprint biome 0, whatever biome was
            // run, and unknown formats fall back to the all-peak minimum.
            switch (data.Format)
            {
                case PcsrRuleFormat.SingleLeg:
                    return PersonalBestLedger.IsRunTimePlausible(PbKey.AllPeak, timeMs);
                case PcsrRuleFormat.HardcoreAscent4:
                    return PersonalBestLedger.IsRunTimePlausible(PbKey.Ascent(data.Ascent), timeMs);
                case PcsrRuleFormat.BiomeSprint:
                    return PersonalBestLedger.IsRunTimePlausible(PbKey.SprintBiome(0), timeMs);
                default:
                    return PersonalBestLedger.IsRunTimePlausible(PbKey.AllPeak, timeMs);
            }
        }

        // -------------------------------------------------- key builders
        private PersonalBest BuildAllPeakPb(CsrPostMatchData data, long achievedAt)
        {
            // 全登顶 = 天阶 0 的计分局完赛。进阶 N 局只进自己的 PB 维, 不污染全登顶。
            if (data.Format != PcsrRuleFormat.SingleLeg) return null;
            // Any ascent above zero is excluded, so only base-difficulty single-leg wins set the
            // all-peak record.
            if (data.Ascent > 0) return null;
            long timeMs = data.MyTotalMs;
            return MakeRunPb(PbKey.AllPeak, timeMs, data, achievedAt);
        }

        /// <summary>冲刺 PB —— 冲刺赛段的本人 MyTotalMs。</summary>
        private PersonalBest BuildSprintPb(CsrPostMatchData data, long achievedAt)
        {
            if (data.Format != PcsrRuleFormat.BiomeSprint) return null;
            // A sprint with no resolvable biome yields no record, rather than a guessed key.
            int biome = ResolveSprintBiome(data);
            if (biome < 0) return null;
            long timeMs = data.MyTotalMs;
            return MakeRunPb(PbKey.SprintBiome(biome), timeMs, data, achievedAt);
        }

        private PersonalBest BuildAscentPb(CsrPostMatchData data, long achievedAt)
        {
            if (data.Format != PcsrRuleFormat.HardcoreAscent4) return null;
            int tier = data.Ascent;
            // A HardcoreAscent4 report with a tier below 1 produces no record.
            if (tier < 1) return null;
            long timeMs = data.MyTotalMs;
            return MakeRunPb(PbKey.Ascent(tier), timeMs, data, achievedAt);
        }

        /// <summary>
        /// Shared by the three run builders; a new record starts as one finish whose total equals
        /// its time.
        /// </summary>
        private static PersonalBest MakeRunPb(PbKey key, long timeMs, CsrPostMatchData data, long achievedAt)
        {
            return new PersonalBest
            {
                Key = key,
                TimeMs = timeMs,
                LevelIndex = data.LevelIndex,
                Seed = data.Seed,
                Ascent = data.Ascent,
                Format = data.Format,
                AchievedAtMs = achievedAt,
                Finishes = 1,
                TotalMs = timeMs
            };
        }

        /// <summary>记录已存在但无达成时间时, 用归档补齐, 不动 finishes / totalMs。
        /// 返回是否实际变动。</summary>
        private bool BackfillAchievedAt(PbKey key, long timeMs, long achievedAtMs)
        {
            // A timestamp of zero or less has nothing to fill in.
            if (achievedAtMs <= 0) return false;
            PersonalBest local;
            // Backfill always reads the local ledger, even when the caller is writing into a
            // scratch ledger.
            if (!_local.TryGet(key, out local) || local == null) return false;
            // 时间不匹配意味着对应关系已过期, 跳过避免误挂。
            if (local.TimeMs != timeMs) return false;
            // An existing timestamp is never overwritten.
            if (local.AchievedAtMs > 0) return false;

            local.AchievedAtMs = achievedAtMs;
            // 按 key 替换待上传条目, 确保下次 drain 取到带时间的版本。
            for (int i = _pendingUpload.Count - 1; i >= 0; i--)
            {
                // Walking from the end keeps the indices valid while RemoveAt shifts the list.
                if (_pendingUpload[i].Key.Equals(local.Key)) { _pendingUpload.RemoveAt(i); }
            }
            // Queued, so the next upload carries the filled-in timestamp.
            _pendingUpload.Add(local);
            return true;
        }

        private int Upsert(PersonalBest pb)
        {
            return UpsertInto(_local, pb);
        }

        /// <summary>写入台账; PB 或统计 (Finishes/TotalMs) 有变动时重新排入待上传,
        /// 返回 PB 是否被刷新 (1/0)。</summary>
        private int UpsertInto(PersonalBestLedger target, PersonalBest pb)
        {
            if (target == null || pb == null) return 0;
            PersonalBest before;
            long oldMs = 0;
            // The previous best is captured before the write so the breakage event can report the
            // old and new times; it stays 0 for a first record.
            if (target.TryGet(pb.Key, out before) && before != null) oldMs = before.TimeMs;
            int oldFinishes = target.CountOf(pb.Key);
            long oldTotal = target.TotalMsOf(pb.Key);
            // Statistics are compared before and after the write. A ledger best of 90,000 ms
            // followed by a 95,000 ms finish is not an improvement, but if Finishes or TotalMs
            // moved, the key is still marked dirty and requeued, and the method returns 0.
            bool improved = target.UpsertIfBetter(pb);
            bool statsChanged = target.CountOf(pb.Key) != oldFinishes
                                || target.TotalMsOf(pb.Key) != oldTotal;
            if (!improved && !statsChanged) return 0;

            _dirty = true;
            // 把最终合并后的条目（含 Finishes/TotalMs 累加结果）重新声明为待上传。
            PersonalBest merged;
            // Falls back to the incoming record if the ledger does not hand back an entry.
            if (!target.TryGet(pb.Key, out merged) || merged == null) merged = pb;
            for (int i = _pendingUpload.Count - 1; i >= 0; i--)
            {
                if (_pendingUpload[i].Key.Equals(pb.Key)) _pendingUpload.RemoveAt(i);
            }
            _pendingUpload.Add(merged);

            // Events come only from real improvements, never from statistics-only updates.
            if (improved)
            {
                RecordBreakage(pb, oldMs);
            }

            return improved ? 1 : 0;
        }

        /// <summary>改写 PB 时记一条破纪录事件, 上层取走用。</summary>
        private void RecordBreakage(PersonalBest pb, long oldMs)
        {
            PbBreakage breakage = new PbBreakage();
            breakage.Key = pb.Key;
            breakage.OldTimeMs = oldMs;
            breakage.NewTimeMs = pb.TimeMs;
            // The biome is set only for segment and sprint keys; other categories get -1.
            breakage.BiomeIndex = ResolveBreakageBiome(pb.Key);
            // Ascent keys keep their tier in SubKey; every other category reports 0.
            breakage.Ascent = pb.Key.Category == PbCategory.Ascent ? pb.Key.SubKey : 0;
            for (int i = 0; i < _lastBreakages.Count; i++)
            {
                PbBreakage prev = _lastBreakages[i];
                // If one match improves the same key twice, say to 90,000 and then to 85,000 ms,
                // only the 85,000 event is kept, and its OldTimeMs is the time it replaced in that
                // second write.
                if (prev.Key.Equals(pb.Key))
                {
                    // 同一 PB 多次改写时, 只保留用时最短的一条。
                    if (breakage.NewTimeMs >= _lastBreakages[i].NewTimeMs) return;
                    _lastBreakages[i] = breakage;
                    return;
                }
            }
            _lastBreakages.Add(breakage);
        }

        private static int ResolveBreakageBiome(PbKey key)
        {
            if (key.Category == PbCategory.BiomeSegment || key.Category == PbCategory.SprintBiome)
                return key.SubKey;
            return -1;
        }

        /// <summary>取走积累的破纪录事件 (drain-once)。
        /// 调用方在 ObservePostMatch 之后立刻调用, 拿走后内部清空。</summary>
        public List<PbBreakage> DrainBreakages()
        {
            // The caller gets its own list, and the internal one is emptied.
            var copy = new List<PbBreakage>(_lastBreakages);
            _lastBreakages.Clear();
            return copy;
        }

        private static int ResolveSprintBiome(CsrPostMatchData data)
        {
            // 优先: 第一条自己到达且能识别 biome 的赛段。
            if (data.Splits != null)
            {
                for (int i = 0; i < data.Splits.Count; i++)
                {
                    var s = data.Splits[i];
                    // Only rows the player reached are considered; estimated rows are not excluded
                    // here.
                    if (s != null && s.MyReached)
                    {
                        int b = ResolveBiomeFromSegmentKey(s.Key);
                        if (b >= 0) return b;
                    }
                }
            }

            // 兜底: map signature 按链顺序索引。
            if (data.Route > 0)
            {
                string sig = MapCatalogHelper.RawBiomeSignature(data.LevelIndex);
                // Route is 1-based, so Route 2 reads the second character of the signature; an
                // index outside the signature falls through to -1.
                int idx = data.Route - 1;
                if (!string.IsNullOrEmpty(sig) && idx >= 0 && idx < sig.Length)
                {
                    // biome sig 是链顺序, 直接用; 不再硬编码每个 level 的索引数组
                    int raw = PcsrBiomes.IndexOfSig(sig[idx]);
                    if (raw >= 0) return raw;
                }
            }
            return -1;
        }

        /// <summary>简写 key → biome 索引 (按 PcsrBiomes.All 的英文简写匹配)。</summary>
        public static int ResolveBiomeFromSegmentKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            // Matching uses the trimmed, upper-cased key with ordinal comparison, so only
            // upper-case En names in PcsrBiomes.All can match, and a key of only whitespace
            // returns -1.
            string normalized = key.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(normalized)) return -1;
            for (int i = 0; i < PcsrBiomes.All.Length; i++)
            {
                if (string.Equals(PcsrBiomes.All[i].En, normalized, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        private static long ResolveAchievedAt(CsrPostMatchData data)
        {
            if (data != null && data.CreatedAtMs > 0) return data.CreatedAtMs;
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // ----------------------------------- archive rescan (boot / on-demand)
        /// <summary>
        /// 把本地归档里所有计分局重新扫一遍, 汇总进 PB。
        /// 只处理 IsVoid==false && IsRatedMatch==true 的局, 其余全跳过。
        /// </summary>
        public int RescanArchive()
        {
            // With no archive instance or an empty archive, nothing changes and nothing is saved.
            var archive = LocalReportArchive.Instance;
            if (archive == null) return 0;
            var all = archive.ExportAll();
            if (all == null || all.Count == 0) return 0;

            int touched = 0;
            int totalCount = 0;
            int byResult = 0;
            int validRows = 0;
            int timeBackfill = 0;
            int physicallyInvalid = 0;
            // 历史台账完全由归档重建, 包括 Finishes / TotalMs。先累计到 scanned,
            // 最后一次性 MergeFromScanned, 避免同一局被算两次。
            PersonalBestLedger scanned = new PersonalBestLedger();
            for (int i = 0; i < all.Count; i++)
            {
                CsrPostMatchData data = all[i];
                if (data == null) continue;
                if (data.IsVoid) continue;
                if (!data.IsRatedMatch) continue;

                // totalCount covers every rated, non-void match, including those the gate below
                // rejects.
                totalCount++;
                long achievedAt = ResolveAchievedAt(data);
                // 与线上路径同构: 只看本人 MyTotalMs 与 IWon / SelfSummited。
                bool hasAllPeakValid = data.IWon && data.SelfSummited && data.MyTotalMs > 0;
                // 物理下限闸与 ObservePostMatch 同构: 过不了下限的局整局剔除。
                if (hasAllPeakValid && !IsRunTimePlausibleForData(data, data.MyTotalMs))
                {
                    physicallyInvalid++;
                    // A rejected run also skips its segment rows, the same as the live path.
                    continue;
                }
                if (hasAllPeakValid)
                {
                    byResult++;
                    // Improvement is judged against the scratch ledger, not the live one, and the
                    // queued entries and breakage events also come from the scratch entries.
                    UpsertRunPb(scanned, BuildAllPeakPb(data, achievedAt), ref touched, ref timeBackfill);
                    UpsertRunPb(scanned, BuildSprintPb(data, achievedAt), ref touched, ref timeBackfill);
                    UpsertRunPb(scanned, BuildAscentPb(data, achievedAt), ref touched, ref timeBackfill);
                }
                RescanSegments(scanned, data, achievedAt, ref validRows, ref touched, ref timeBackfill);
            }

            // Counted before the merge, as scratch keys with at least one finish.
            int statKeys = CountStatKeys(scanned);
            // MergeFromScanned decides how scanned values combine with existing entries; the
            // result is saved right after.
            _local.MergeFromScanned(scanned);
            PersistAll();
            PcsrLog.LogInfo("[PeakCSR] 历史重扫完成, PB 刷新 " + touched + " 条, 补达成时间 " + timeBackfill + " 条 (归档 " + all.Count + " 局, 计分 " + totalCount + " 局, 登顶 " + byResult + " 局, 丢弃伪完赛 " + physicallyInvalid + " 局, 有效赛段行 " + validRows + ", 平均样本 " + statKeys + " 项, 台账共 " + _local.Count + " 条)。");
            // The return adds three different counts, so it shows that work was done rather than a
            // number of records.
            return touched + timeBackfill + statKeys;
        }

        private static int CountStatKeys(PersonalBestLedger scanned)
        {
            if (scanned == null) return 0;
            int n = 0;
            foreach (var kvp in scanned.All)
            {
                if (kvp.Value != null && kvp.Value.Finishes > 0) n++;
            }
            return n;
        }

        // 写入成功计 refreshed; 否则尝试补达成时间, 成功计 timeBackfill。
        private void UpsertRunPb(PersonalBestLedger target, PersonalBest pb,
                                 ref int refreshed, ref int timeBackfill)
        {
            if (pb == null) return;
            // Backfill is tried only when the write changed nothing.
            if (UpsertInto(target, pb) > 0) { refreshed++; return; }
            if (BackfillAchievedAt(pb.Key, pb.TimeMs, pb.AchievedAtMs)) timeBackfill++;
        }

        // 赛段 PB: 自己真实走到的非估算赛段 (MyReached && !MyEstimated), 按 biome 索引入账。
        // 不论最终是否全登顶, 这些段都入账。
        private void RescanSegments(PersonalBestLedger target, CsrPostMatchData data,
                                    long achievedAt, ref int validRowCount, ref int refreshed, ref int timeBackfill)
        {
            if (data.Splits == null) return;
            for (int i = 0; i < data.Splits.Count; i++)
            {
                CsrSplitRow r = data.Splits[i];
                if (r == null) continue;
                if (!r.MyReached || r.MyEstimated) continue;
                // Rows with neither a segment time nor a cumulative time are dropped early.
                if (r.MySegMs <= 0 && r.MyMs <= 0) continue;
                int b = ResolveBiomeFromSegmentKey(r.Key);
                if (b < 0 || !BptCalculator.IsCollectibleSegmentBiome(b)) continue;
                // Unlike the live path, a positive MySegMs is used even on the first row, and MyMs
                // is only the first row's fallback: MySegMs 0 with MyMs 120,000 gives 120,000.
                // Later rows without MySegMs give 0 and are skipped.
                long segMs = r.MySegMs > 0 ? r.MySegMs : (i == 0 ? r.MyMs : 0L);
                if (segMs <= 0) continue;
                // 低于物理下限的赛段行不入账。
                if (!PersonalBestLedger.IsRunTimePlausible(PbKey.BiomeSegment(b), segMs)) continue;
                // Counted only after the plausibility gate, so validRows reports the rows offered
                // to the ledger.
                validRowCount++;
                PersonalBest pb = new PersonalBest
                {
                    Key = PbKey.BiomeSegment(b),
                    TimeMs = segMs,
                    LevelIndex = data.LevelIndex,
                    Seed = data.Seed,
                    Ascent = data.Ascent,
                    Format = data.Format,
                    AchievedAtMs = achievedAt,
                    Finishes = 1,
                    TotalMs = segMs
                };
                UpsertRunPb(target, pb, ref refreshed, ref timeBackfill);
            }
        }

        // -------------------------------------------------- cloud sync edges
        public bool HasPendingUpload => _pendingUpload.Count > 0;
        public int PendingUploadCount => _pendingUpload.Count;

        /// <summary>取走本地待上传的 PB (返回 null 表示无待传)。
        /// 上传失败由调用方 RequeuePendingUpload 归还。</summary>
        public List<PersonalBest> DrainPendingUpload()
        {
            // Null, not an empty list, means there is nothing to send.
            if (_pendingUpload.Count == 0) return null;
            // Refresh Finishes + TotalMs from the local ledger so the upload reflects
            // every finish accumulated since the entry was queued.
            var copy = new List<PersonalBest>(_pendingUpload.Count);
            for (int i = 0; i < _pendingUpload.Count; i++)
            {
                PersonalBest pb = _pendingUpload[i];
                if (pb != null)
                {
                    PersonalBest local;
                    if (_local.TryGet(pb.Key, out local) && local != null)
                    {
                        // The queued objects themselves are updated from the ledger before they go
                        // into the copy. The time is only lowered, and only to a faster positive
                        // ledger time: queued 90,000 ms with a ledger time of 85,000 sends 85,000.
                        pb.Finishes = local.Finishes;
                        pb.TotalMs = local.TotalMs;
                        // 同步刷新 TimeMs, 让上传包发送最终最佳, 不发入队时的旧 best。
                        if (local.TimeMs > 0 && (pb.TimeMs <= 0 || local.TimeMs < pb.TimeMs))
                            pb.TimeMs = local.TimeMs;
                    }
                    // Entries with no ledger match are sent as queued.
                    copy.Add(pb);
                }
            }
            // The queue is cleared and saved before any upload happens, so after a failed upload
            // the entries survive only if they are passed to RequeuePendingUpload.
            _pendingUpload.Clear();
            PersistAll();
            return copy;
        }

        /// <summary>上传失败/异常: 把结果放回待上传队列 (去重) 以便下次再发。</summary>
        public void RequeuePendingUpload(List<PersonalBest> items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                PersonalBest pb = items[i];
                // Entries that fail IsValid are dropped here rather than requeued.
                if (pb == null || !pb.IsValid) continue;
                bool exists = false;
                for (int j = 0; j < _pendingUpload.Count; j++)
                {
                    if (_pendingUpload[j].Key.Equals(pb.Key)) { exists = true; break; }
                }
                // A key already queued since the drain keeps that newer entry instead of the
                // returned one.
                if (exists) continue;
                _pendingUpload.Add(pb);
            }
            PersistAll();
        }

        /// <summary>把云端拉来的 PB 合并进该玩家的快照 (只取确实更快的)。</summary>
        public void MergeFromCloud(string steamId, IEnumerable<PersonalBest> remote)
        {
            if (remote == null) return;
            // Null or empty ids and the player's own SteamID merge into the local ledger, which is
            // persisted; other ids go into a remote ledger created on first use.
            bool self = string.IsNullOrEmpty(steamId) || IsSelf(steamId);
            PersonalBestLedger target;
            if (self) target = _local;
            else
            {
                if (!_remote.TryGetValue(steamId, out target) || target == null)
                {
                    target = new PersonalBestLedger();
                    _remote[steamId] = target;
                }
            }

            int merged = 0;
            foreach (PersonalBest pb in remote)
            {
                if (pb == null) continue;
                // 云端下放的 PB 同样过物理下限, 拒收服务端存着的脏数据。
                // 纯统计块 (无有效用时) 只在平均用时不超过 6 小时时收下。
                if (pb.IsValid)
                {
                    // Valid times must pass the physical minimum for their key. Entries without a
                    // valid time are kept only as statistics when their integer average is at most
                    // 21,600,000 ms: 3 finishes totalling 30,000,000 ms average 10,000,000 and
                    // pass.
                    if (!PersonalBestLedger.IsRunTimePlausible(pb.Key, pb.TimeMs)) continue;
                }
                else if (!(pb.Finishes > 0 && pb.TotalMs > 0 && pb.TotalMs / pb.Finishes <= 21600000L)) continue;
                // Cloud statistics are merged before the time comparison, so they are taken even
                // when the remote time is slower.
                if (pb.Finishes > 0 && pb.TotalMs > 0) { target.MergeStat(pb.Key, pb.Finishes, pb.TotalMs); merged++; }
                PersonalBest oldPb;
                if (target.TryGet(pb.Key, out oldPb) && oldPb != null && oldPb.TimeMs > 0)
                {
                    // Equal or slower remote times are ignored, and the stored record stays.
                    if (!pb.IsValid || oldPb.TimeMs <= pb.TimeMs) continue;
                    // 旧 AchievedAtMs 优先保留, 避免云端清空本地时间; 统计沿用本地。
                    if (pb.AchievedAtMs <= 0 && oldPb.AchievedAtMs > 0) pb.AchievedAtMs = oldPb.AchievedAtMs;
                    // Local statistics are copied onto the incoming record before Restore, so the
                    // stored statistics stay the local ones.
                    pb.Finishes = oldPb.Finishes;
                    pb.TotalMs = oldPb.TotalMs;
                }
                else
                {
                    // With no earlier timed entry, the statistics come from the ledger, which
                    // already includes any MergeStat above.
                    pb.Finishes = target.CountOf(pb.Key);
                    pb.TotalMs = target.TotalMsOf(pb.Key);
                }
                target.Restore(pb);
                merged++;
            }
            // Only the local ledger is saved; remote ledgers are never written to disk here.
            if (self && merged > 0) PersistAll();
        }

        public void ForgetRemote(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // Drops only the cached ledger, so later snapshots for this id are empty until cloud
            // data is merged again.
            _remote.Remove(steamId);
        }
    }
}
