/*
 * Wraps a PlayerRecord and its LocalProfileStore: reads pass straight through to the record, and
 * writes change the record and then save it through the store. The class also serves as the
 * anti-boost encounter ledger. It holds opponent IDs mapped to lists of UTC minute stamps, which
 * are loaded and trimmed on construction, pruned by PruneAndCount, and appended and written out by
 * Record. Settlement passes this ledger to AntiBoostPolicy, computes the delta with EloEngine and
 * applies it to the record. It then saves, bumps the rating revision and publishes a rating event.
 * The cloud-adoption methods do the same only when the record accepts the incoming values.
 */
namespace PeakCSR;

/// <summary>
///     Wraps the player record and its store for the runtime.
/// </summary>
public sealed class PlayerProfileBridge : IEncounterLedger
{
    private readonly PlayerRecord _record;
    private readonly LocalProfileStore _store;
    /// <summary>
    /// Set by pruning or recording and cleared only after a successful write, so a failed save is
    /// retried on the next Record.
    /// </summary>
    private bool _encounterDirty;

    // RatingRevision 每次 rating 落库时递增，供 UI 快照比对「本次快照是否含最新 rating」。
    private int _ratingRevision;

    // 反刷分交手台账：对手 SteamID → 发生时刻序列（UTC 分钟）。
    // 持久化：每次记录后写盘 encounters.json，加载时按窗口裁剪。
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>> _recentOpponents =
        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>>(System.StringComparer.Ordinal);

    public PlayerProfileBridge(PlayerRecord record, LocalProfileStore store)
    {
        _record = record;
        _store = store;
        // Loading runs before any settlement can use the ledger; a failed load leaves it empty.
        LoadEncounters();
    }

    public PlayerRecord Record => _record;
    public int CurrentElo => _record.Elo;
    public int PeakElo => _record.PeakElo;
    public int SeedElo => _record.SeedElo;
    public bool SeededFromVanilla => _record.SeededFromVanilla;
    public int Wins => _record.Wins;
    public int Losses => _record.Losses;
    public int Draws => _record.Draws;
    public int Streak => _record.Streak;
    public int BestStreak => _record.BestStreak;
    public int TotalGames => _record.TotalGames;
    public int WinRatePercent => _record.WinRatePercent;
    public int FavoriteMap => _record.FavoriteMap;
    public int DislikedMap => _record.DislikedMap;

    /// <summary>UI 选国（可空）；变更直接落盘。</summary>
    public string Country
    {
        get => _record.Country;
        set
        {
            _record.Country = value;
            // Saves on every assignment, even when the value is unchanged.
            _store.Save(_record);
        }
    }

    public int FavoriteAscent => _record.FavoriteAscentEffective;
    public int FavoriteFormat => _record.FavoriteFormatEffective;
    public int ModeWins(PcsrRuleFormat format) => _record.ModeWins(format);
    public int ModeLosses(PcsrRuleFormat format) => _record.ModeLosses(format);
    public int ModeGames(PcsrRuleFormat format) => _record.ModeGames(format);
    public int ModeWinRatePercent(PcsrRuleFormat format) => _record.ModeWinRatePercent(format);

    /// <summary>
    /// SetFavoriteMap always saves, while SetDislikedMap saves only when the record accepts the
    /// index.
    /// </summary>
    public void SetFavoriteMap(int biomeIndex) { _record.SetFavoriteMap(biomeIndex, PcsrBiomes.Count); _store.Save(_record); }
    public bool SetDislikedMap(int biomeIndex) { if (!_record.SetDislikedMap(biomeIndex, PcsrBiomes.Count)) return false; _store.Save(_record); return true; }

    // ---------- 反刷分交手统计 ----------

    int IEncounterLedger.PruneAndCount(string opponentSteamId, long nowMinutesUtc)
    {
        // An unknown opponent counts as zero and gets no entry.
        if (!_recentOpponents.TryGetValue(opponentSteamId, out System.Collections.Generic.List<long>? ts)) return 0;
        // Uses strictly greater, so a stamp exactly WindowMinutes old is kept. With a window of 60
        // and now = 1000, t = 940 stays and t = 939 is dropped. Pruning marks the ledger dirty but
        // does not write it; the trimmed list is saved on the next Record.
        int removed = ts.RemoveAll(t => nowMinutesUtc - t > RatingRules.Instance.AntiBoost.WindowMinutes);
        if (removed > 0) _encounterDirty = true;
        return ts.Count;
    }

    void IEncounterLedger.Record(string opponentSteamId, long nowMinutesUtc)
    {
        // The list is created on the first encounter. Repeated encounters in the same minute each
        // add a stamp, so the count still rises.
        if (!_recentOpponents.TryGetValue(opponentSteamId, out System.Collections.Generic.List<long>? ts))
        {
            ts = new System.Collections.Generic.List<long>();
            _recentOpponents[opponentSteamId] = ts;
        }
        ts.Add(nowMinutesUtc);
        _encounterDirty = true;
        // Writes the whole ledger after every encounter, so the file tracks memory immediately.
        SaveEncounters();
    }

    // ---------- encounters.json 持久化 ----------

    /// <summary>台账文件路径；解析失败时为空。</summary>
    private static string EncounterPath
    {
        get
        {
            // A resolution failure becomes an empty path, which both load and save treat as "no
            // file".
            try { return PcsrDataPaths.Resolve("encounters.json"); }
            catch { return ""; }
        }
    }

    private void LoadEncounters()
    {
        try
        {
            string path = EncounterPath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            string json = System.IO.File.ReadAllText(path);
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>>? data =
                Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>>>(json);
            if (data == null) return;
            // Converts to whole minutes since the Unix epoch, the unit the stamps use; 125 seconds
            // becomes 2.
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            int window = RatingRules.Instance.AntiBoost.WindowMinutes;
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<long>> kv in data)
            {
                // Skips entries with empty keys or null lists, trims stale stamps, and keeps only
                // opponents that still have any.
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                kv.Value.RemoveAll(t => now - t > window);
                if (kv.Value.Count > 0) _recentOpponents[kv.Key] = kv.Value;
            }
        }
        catch (System.Exception ex)
        {
            // 加载失败 → 全新台账（与文件不存在同样处理）
            PcsrLog.LogWarning("[PeakCSR] 读取交手台账失败 (按空台账处理): " + ex.Message);
        }
    }

    private void SaveEncounters()
    {
        // Does nothing when nothing changed since the last successful write.
        if (!_encounterDirty) return;
        try
        {
            string path = EncounterPath;
            if (string.IsNullOrEmpty(path)) return;
            string? dir = System.IO.Path.GetDirectoryName(path);
            // Creates the data directory on first use so the write cannot fail for a missing
            // folder.
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(_recentOpponents);
            System.IO.File.WriteAllText(path, json);
            _encounterDirty = false;
        }
        catch (System.Exception ex)
        {
            // 写盘失败：本局结算不回退，内存账本照常累积
            PcsrLog.LogWarning("[PeakCSR] 保存交手台账失败 (不影响本局结算): " + ex.Message);
        }
    }

    public SettlementDetail RecordMatchResultDetailed(string opponentSteamId, int opponentElo, double actualScore,
                                                      PcsrRuleFormat format, int ascent, int route, bool isRated,
                                                      float selfProgress01, float oppProgress01)
    {
        PlayerRecord record = _record;
        int oldElo = record.Elo;
        // The tier name is captured before the result changes Elo, so the detail can show the old
        // and new tiers.
        string oldTierFull = TierCatalog.GetTierName(oldElo);

        // 反刷分：按对手交手记录算本局权重
        double antiBoostWeight = AntiBoostPolicy.Evaluate(isRated, _store.SelfSteamId, opponentSteamId,
                                                          opponentElo, record.Elo, this, out string antiBoostReasonKey);
        string antiBoostNote = string.IsNullOrEmpty(antiBoostReasonKey) ? "" : CsrLoc.T(antiBoostReasonKey);

        double modeMult = EloEngine.GetModeMultiplier(format, ascent, route);
        // The anti-boost weight scales the mode multiplier; for example, 0.5 × 1.2 gives 0.6.
        double combined = antiBoostWeight * modeMult;

        int gamesBefore = record.TotalGames;
        // Placement is decided from the game count before this match is applied.
        bool isPlacement = gamesBefore < EloEngine.PlacementMatchesCount;
        int baseKFactor = EloEngine.GetBaseKFactor(gamesBefore, record.Elo);
        int progressBonus = isRated
            ? EloEngine.ComputeProgressModifier(actualScore, selfProgress01, oppProgress01, format, ascent, isPlacement, antiBoostWeight)
            : 0;
        int minWinDelta = EloEngine.GetMinWinDelta(format, ascent, record.Elo);
        // The minimum loss is scaled by the anti-boost weight before being handed to ComputeDelta.
        int minLoseDelta = EloEngine.ScaleMinLoseDelta(EloEngine.GetMinLoseDelta(format), antiBoostWeight);
        int baseDelta;
        int totalDelta;
        if (isRated)
        {
            totalDelta = EloEngine.ComputeDelta(record.Elo, opponentElo, actualScore, baseKFactor, combined, antiBoostWeight,
                                                minWinDelta, minLoseDelta, progressBonus, out baseDelta);
        }
        else
        {
            // Unrated games still go through the record with a zero delta, so the record can
            // update its non-rating counters.
            baseDelta = 0;
            totalDelta = 0;
        }

        if (isRated)
        {
            record.ApplyRatedResult(format, ascent, actualScore, totalDelta);
        }
        else
        {
            record.ApplyUnratedResult(totalDelta);
        }

        // The delta is measured on the record after applying it, so any clamping inside the record
        // shows up here. floorAdjust is whatever base and progress do not explain. For example, a
        // base of -12 and a bonus of 2 with Elo dropping by 5 give a floorAdjust of -5 + 12 - 2 =
        // 5.
        int actualDelta = record.Elo - oldElo;
        int floorAdjust = actualDelta - baseDelta - progressBonus;

        // The revision is bumped before the event is published, so listeners already see the new
        // revision.
        _store.Save(record);
        _ratingRevision++;
        EventBus.PublishRatingChanged();

        // TotalDelta reports the Elo change the record actually applied, not the computed
        // totalDelta.
        return new SettlementDetail
        {
            OldElo = oldElo,
            NewElo = record.Elo,
            TotalDelta = actualDelta,
            BaseDelta = baseDelta,
            ProgressBonus = progressBonus,
            FloorAdjust = floorAdjust,
            MinWinDelta = minWinDelta,
            ModeMultiplier = modeMult,
            AntiBoostWeight = antiBoostWeight,
            IsPlacement = isPlacement,
            OldTierFull = oldTierFull,
            NewTierFull = TierCatalog.GetTierName(record.Elo),
            AntiBoostNote = antiBoostNote,
            Void = false
        };
    }

    /// <summary>
    /// Builds a report only: the record is not changed or saved, and no revision or event is
    /// produced. The reason goes into AntiBoostNote as given, and the weight is reported as 1.
    /// </summary>
    public SettlementDetail RecordVoid(PcsrRuleFormat format, int ascent, int route, string reason)
    {
        PlayerRecord record = _record;
        return new SettlementDetail
        {
            OldElo = record.Elo,
            NewElo = record.Elo,
            TotalDelta = 0,
            BaseDelta = 0,
            ProgressBonus = 0,
            FloorAdjust = 0,
            MinWinDelta = EloEngine.GetMinWinDelta(format, ascent, record.Elo),
            ModeMultiplier = EloEngine.GetModeMultiplier(format, ascent, route),
            AntiBoostWeight = 1,
            IsPlacement = record.TotalGames < EloEngine.PlacementMatchesCount,
            OldTierFull = TierCatalog.GetTierName(record.Elo),
            NewTierFull = TierCatalog.GetTierName(record.Elo),
            AntiBoostNote = reason,
            Void = true
        };
    }

    /// <summary>
    ///   采用云端权威 Elo 覆盖本地记录；采用后落盘并广播刷新。
    /// </summary>
    /// <returns>true = 本次真的采用了云端值；false = 记录拒绝采用。</returns>
    public bool ApplyCloudAuthoritativeElo(int cloudElo)
    {
        // The record decides whether to adopt the value. A refusal leaves the store, the revision
        // and the events untouched.
        if (!_record.ApplyCloudAuthoritativeElo(cloudElo))
        {
            return false;
        }

        _store.Save(_record);
        _ratingRevision++;  // 真正改了 Elo 才递增
        EventBus.PublishRatingChanged();
        // Published after the general rating event, with the adopted value.
        EventBus.PublishAuthoritativeEloApplied(cloudElo);   // UI 这里强制刷新一次
        return true;
    }

    /// <summary>rating 真正落库时递增；UI 可据此判断是否需要重拉记录。</summary>
    public int RatingRevision => _ratingRevision;

    /// <summary>
    ///   用云端权威状态覆盖本地记录的全部相关字段；记录拒绝时返回 false。
    /// </summary>
    public bool ApplyCloudAuthoritativeState(int elo, int peak, int wins, int losses, int draws,
                                              int streak, int bestStreak, int winsAllPeak, int lossesAllPeak,
                                              int winsHardcore, int lossesHardcore, int winsSprint, int lossesSprint,
                                              int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string country)
    {
        // bestStreak is not passed to the record. After acceptance it only raises the local best,
        // so a lower cloud value never lowers it, and the single save below covers both.
        if (!_record.ApplyCloudAuthoritativeState(elo, peak, wins, losses, draws, streak, winsAllPeak, lossesAllPeak,
                                                  winsHardcore, lossesHardcore, winsSprint, lossesSprint,
                                                  favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, PcsrBiomes.Count, country))
        {
            return false;
        }

        // BestStreak 取较大值
        if (bestStreak > _record.BestStreak) _record.BestStreak = bestStreak;

        _store.Save(_record);
        _ratingRevision++;
        EventBus.PublishRatingChanged();
        return true;
    }

    /// <summary>只同步偏好（地图、模式、国家），不触碰 Elo 与胜负。</summary>
    public bool ApplyCloudPreferences(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string country)
    {
        // Preferences never bump the rating revision or publish a rating event.
        if (!_record.ApplyCloudPreferences(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, PcsrBiomes.Count, country))
        {
            return false;
        }

        _store.Save(_record);
        return true;
    }

    /// <summary>将当前记录落盘；可重复调用。</summary>
    public void Save()
    {
        // Saves unconditionally, whether or not anything changed.
        _store.Save(_record);
    }
}
