/*
 * Keeps the personal-best ledger and an offline upload queue together in one versioned JSON file.
 * Save turns each ledger entry and each pending result into a compact EntryDto and writes them
 * through a temporary file. Load reads the entries back through FromDto and SanitizeInto, and
 * restores only the plausible ones into the ledger. LoadPending reads the queue on its own. Both
 * readers treat a missing, unparsable or wrong-version file as empty, and they log instead of
 * throwing. Because entries and queue share the file, every save rewrites both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PeakCSR
{
    /// <summary>
    /// Personal-best 台账的本地持久化储存。
    /// 把每把 PB 写到存档目录的 personal_best.json —— 重启后无需再从零重建台账。
    ///
    /// 设计取舍：
    ///   • 文件损坏 / 解析失败 → 按空台账处理，绝不抛出异常（PB 只是个便利数据，丢了也不该影响启动）。
    ///   • 写入走"写临时文件 → 原子替换"，防止写一半断电留下损坏文件。
    /// </summary>
public sealed class LocalPbStore
{
    private const string FileName = "personal_best.json";
    /// <summary>
    /// Both loaders ignore a file whose version differs, so raising this number discards every
    /// stored best and queued result on the next read.
    /// </summary>
    private const int CurrentVersion = 1;

    private static string SavePath => PcsrDataPaths.Resolve(FileName);
    /// <summary>
    /// 读取本地离线 PB 待补传队列 (`pending`)。反序列化后对每条过校验:
    ///   – 带时间 → `PersonalBestLedger.IsRunTimePlausible` 过则返回, 否则扔掉。
    ///   – 只带次数 → 放行。
    /// 读取失败按空队列处理。
    /// </summary>
public List<PersonalBest> LoadPending()
{
    var result = new List<PersonalBest>();
    try
    {
        string path = SavePath;
        if (!File.Exists(path)) return result;
        FileDto file = JsonConvert.DeserializeObject<FileDto>(File.ReadAllText(path));
        // A version mismatch or a missing pending array returns an empty queue with no log entry,
        // unlike Load, which logs the version mismatch.
        if (file == null || file.Version != CurrentVersion || file.Pending == null) return result;
        for (int i = 0; i < file.Pending.Count; i++)
        {
            PersonalBest pb = FromDto(file.Pending[i]);
            // Timed entries must pass the run-time plausibility check. Count-only entries (TimeMs
            // <= 0) are accepted here without the six-hour average bound that SanitizeInto applies
            // to the same kind of entry.
            if (pb != null && (pb.TimeMs <= 0 || PersonalBestLedger.IsRunTimePlausible(pb.Key, pb.TimeMs))) result.Add(pb);
        }
    }
    catch (Exception e)
    {
        PcsrLog.LogWarning("[PeakCSR] 读取 PB 待补传队列失败 (按空处理): " + e.Message);
    }
    return result;
}

/// <summary>
/// Returns null for a null entry or for one with neither a time nor a finish count; Load drops
/// these without counting them as skipped. Negative Finishes and TotalMs become 0, and the category
/// and format integers are cast to their enums without range checks.
/// </summary>
private static PersonalBest FromDto(EntryDto e)
{
    if (e == null || (e.TimeMs <= 0 && e.Finishes <= 0)) return null;
    return new PersonalBest
    {
        Key = new PbKey((PbCategory)e.Category, e.SubKey),
        TimeMs = e.TimeMs,
        LevelIndex = e.LevelIndex,
        Seed = e.Seed,
        Ascent = e.Ascent,
        Format = (PcsrRuleFormat)e.Format,
        AchievedAtMs = e.AchievedAtMs,
        Finishes = e.Finishes > 0 ? e.Finishes : 0,
        TotalMs = e.TotalMs > 0 ? e.TotalMs : 0
    };
}

private static EntryDto ToDto(PersonalBest pb)
{
    if (pb == null) return null;
    // Entries that are not IsValid and have no finishes are left out of the file, so they
    // disappear after the next save.
    if (!pb.IsValid && pb.Finishes <= 0) return null;
    return new EntryDto
    {
        Category = (int)pb.Key.Category,
        SubKey = pb.Key.SubKey,
        TimeMs = pb.TimeMs,
        LevelIndex = pb.LevelIndex,
        Seed = pb.Seed,
        Ascent = pb.Ascent,
        Format = (int)pb.Format,
        AchievedAtMs = pb.AchievedAtMs,
        Finishes = pb.Finishes,
        TotalMs = pb.TotalMs
    };
}

    /// <summary>把本地存档的 PB 合并进台账（
    /// 返回值：跳过了几条损坏记录，供调用方决定是否提示）。</summary>
    public int Load(PersonalBestLedger ledger)
    {
        // The result counts only entries that SanitizeInto rejected. A null ledger, a missing or
        // unreadable file, or a version mismatch all yield 0.
        if (ledger == null) return 0;
        int skipped = 0;
        try
        {
            string path = SavePath;
            if (!File.Exists(path)) return 0;
            FileDto file = JsonConvert.DeserializeObject<FileDto>(File.ReadAllText(path));
            if (file == null || file.Entries == null) return 0;
            if (file.Version != CurrentVersion)
            {
                PcsrLog.LogWarning("[PeakCSR] PB 存档版本为 " + file.Version + " (期望 " + CurrentVersion + ")，按空台账重建。");
                return 0;
            }
            for (int i = 0; i < file.Entries.Count; i++)
            {
                PersonalBest pb = FromDto(file.Entries[i]);
                if (pb != null) skipped += SanitizeInto(ledger, pb);
            }
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 读取 PB 存档失败 (按空台账处理): " + e.Message);
        }
        return skipped;
    }

    /// <summary>单路径闸门：只有可信的数据才落入台账。
    ///   •带时间的 PB 走 PersonalBestLedger.IsRunTimePlausible。
    ///   •不带时间、只有次数的条目：Finishes 与 TotalMs 必须为正，且平均每把不超过 6 小时。
    /// 返回 1 表示该条被跳过，0 表示已写入台账。</summary>
    private static int SanitizeInto(PersonalBestLedger ledger, PersonalBest pb)
    {
        if (pb == null) return 0;
        if (pb.TimeMs > 0)
        {
            if (!PersonalBestLedger.IsRunTimePlausible(pb.Key, pb.TimeMs)) return 1;
            ledger.Restore(pb);
            return 0;
        }
        if (pb.Finishes <= 0 || pb.TotalMs <= 0) return 1; // 反物理计数
        // 21,600,000 ms is six hours, compared against an integer average. Finishes 3 with TotalMs
        // 90,000,000 gives 30,000,000, which is over the bound, so the entry is skipped. TotalMs
        // 36,000,000 gives 12,000,000, so the entry is restored.
        long perRunBound = 21600000L;
        if (pb.TotalMs / pb.Finishes > perRunBound) return 1; // 反物理均值 (>6h)  
        ledger.Restore(pb);
        return 0;
    }
    /// <summary>把台账（及可选的离线补发队列）保存到本地存档（原子写）。null 台账 → 不动作（返回）。</summary>
    public void Save(PersonalBestLedger ledger)
    {
        // Writes an empty pending list, so any queue saved earlier is dropped from the file. Use
        // the two-argument overload to keep it.
        Save(ledger, null);
    }

    public void Save(PersonalBestLedger ledger, IEnumerable<PersonalBest> pending)
    {
        if (ledger == null) return;
        string path = PcsrDataPaths.PrepareSave(FileName);
        string tmp = path + ".tmp";
        try
        {
            var file = new FileDto { Version = CurrentVersion, Entries = new List<EntryDto>(), Pending = new List<EntryDto>() };
            foreach (var kv in ledger.All)
            {
                var dto = ToDto(kv.Value);
                if (dto != null) file.Entries.Add(dto);
            }
            if (pending != null)
            {
                foreach (var pb in pending)
                {
                    var dto = ToDto(pb);
                    if (dto != null) file.Pending.Add(dto);
                }
            }
            // Serialising into the .tmp file first leaves the existing file untouched if the write
            // fails. File.Replace then swaps the new file in, and File.Move is used when there is
            // no destination yet, because Replace needs one to exist.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(file, Formatting.Indented));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        catch (Exception e)
        {
            PcsrLog.LogError("[PeakCSR] 保存 PB 存档失败: " + e.Message);
            // Removing the temporary file is best effort; a second failure is swallowed, so Save
            // never throws.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    // ----- 存档结构 -----

    private sealed class EntryDto
    {
        /// <summary>
        /// These short keys are the stored format. Renaming one makes existing files read that
        /// field as 0, which for c or ms changes which ledger slot or time an entry gets.
        /// </summary>
        [JsonProperty("c")] public int Category;
        [JsonProperty("k")] public int SubKey;
        [JsonProperty("ms")] public long TimeMs;
        [JsonProperty("lv")] public int LevelIndex;
        [JsonProperty("sd")] public int Seed;
        [JsonProperty("asc")] public int Ascent;
        [JsonProperty("fmt")] public int Format;
        [JsonProperty("at")] public long AchievedAtMs;
        [JsonProperty("n")] public int Finishes;
        [JsonProperty("tm")] public long TotalMs;
    }

    private sealed class FileDto
    {
        [JsonProperty("version")] public int Version;
        /// <summary>
        /// Entries feed Load and Pending feeds LoadPending. Save always writes both lists, even
        /// when empty.
        /// </summary>
        [JsonProperty("entries")] public List<EntryDto> Entries;
        [JsonProperty("pending")] public List<EntryDto> Pending;
    }
}
}
