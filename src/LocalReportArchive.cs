/*
 * Holds the player's archived match reports in memory, newest first. Initialize reads them once
 * from JSON, and every Append rewrites the whole file. Append turns a CsrPostMatchData into a
 * compact ReportDto, drops any stored row with the same invite code and seed, inserts the new row
 * at the front and trims the oldest rows past 1000 before saving. ExportAll and TryFind rebuild
 * fresh CsrPostMatchData objects from stored rows through ToPostMatch. Reads locate the file
 * through PcsrDataPaths.Resolve, which may first move it out of the legacy plugin folder. Writes
 * go through PrepareSave plus a temp file that is swapped into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PeakCSR
{
    // 本机全量战报的本地归档，供浏览、导出与按邀请码+种子补取。
    //
    // 【去重键 = 邀请码 + 题目种子】同一对局再次入档时替换旧条目并提到最前。
    //
    // 存储形态：单个 JSON，数组内存 + 启动装载 + 每次入档整体重写。
    // 上限 1000 条，超出时从最旧的一端逐条淘汰。
    //
    // 版本口径：读取时接受 MinSupportedVersion..CurrentVersion，其他版本按空归档处理。
    // 文件落点 config/PeakCSR/report_archive.json，旧版本放在插件目录时自动迁移。
    public sealed class LocalReportArchive
    {
        // 档案上限：1000 条逐条淘汰（见类型注记）。
        private const int MaxEntries = 1000;

        // v2 是当前写出版本；读取时仍接受 v1。
        private const int CurrentVersion = 2;
        /// <summary>
        /// Load accepts only versions 1 and 2 inclusive. Any other version leaves the archive
        /// empty, and the next Save overwrites the file as version 2.
        /// </summary>
        private const int MinSupportedVersion = 1;

        private const string FileName = "report_archive.json";

        /// <summary>
        /// Null until Initialize runs, so anything reaching it earlier gets null.
        /// </summary>
        public static LocalReportArchive Instance { get; private set; }

        /// <summary>
        /// Index 0 is the latest Append. Save writes rows in this order and Load adds them back in
        /// the same order, so newest-first survives a restart.
        /// </summary>
        private readonly List<ReportDto> _reports = new List<ReportDto>();
        /// <summary>
        /// Makes Load one-shot, so a second call cannot append the file's rows again and create
        /// duplicates.
        /// </summary>
        private bool _loaded;

        private static string SavePath => PcsrDataPaths.Resolve(FileName);

        // 插件启动期初始化一次。
        public static void Initialize()
        {
            // Repeat calls return here, so the file is read at most once per process.
            if (Instance != null) return;
            Instance = new LocalReportArchive();
            Instance.Load();
        }

        /// <summary>
        /// Trims and upper-cases the code, so " ab12 " with seed 7 gives "AB12|7", and a null code
        /// gives "|7". Append and TryFind do not call it; they compare InviteCode and Seed
        /// directly, ignoring case but not surrounding spaces.
        /// </summary>
        public static string ArchiveKey(string inviteCode, int seed)
        {
            return (inviteCode ?? "").Trim().ToUpperInvariant() + "|" + seed.ToString();
        }

        // 入档一份战报（去重：已有同邀请码同种子的改写为本份，顺序提到最前）。
        public void Append(CsrPostMatchData data)
        {
            if (data == null) return;
            // 没有邀请码的战报无可归档。
            if (string.IsNullOrEmpty(data.InviteCode ?? "")) return;
            var dto = BuildDto(data);
            if (dto == null) return;

            // 去重：先删掉同键旧条目，再顶到最前。
            for (var i = _reports.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt does not shift unvisited items. It removes
                // every matching row, not just the first, so duplicates read from the file are
                // also cleared.
                if (string.Equals(_reports[i].InviteCode, dto.InviteCode, StringComparison.OrdinalIgnoreCase) &&
                    _reports[i].Seed == dto.Seed)
                {
                    _reports.RemoveAt(i);
                }
            }
            // Re-archiving a known code and seed replaces that row's contents and moves it to the
            // front. After this insert, the trim just below drops rows from the end, the oldest:
            // with 1000 stored, a new pair makes 1001 and the last row goes.
            _reports.Insert(0, dto);

            while (_reports.Count > MaxEntries) _reports.RemoveAt(_reports.Count - 1);

            // The save runs on every call and rewrites all rows, even when only one changed.
            Save();
        }

        private static ReportDto BuildDto(CsrPostMatchData data)
        {
            // Null strings are stored as "" so the JSON carries no nulls. Format is stored as its
            // int value. A CreatedAtMs of 0 or less is replaced with the current UTC time in
            // milliseconds.
            var dto = new ReportDto
            {
                InviteCode = data.InviteCode ?? "",
                Seed = data.Seed,
                Won = data.IWon,
                IsVoid = data.IsVoid,
                Reason = data.Reason ?? "",
                OpponentName = data.OpponentName ?? "",
                OpponentElo = data.OpponentElo,
                LevelIndex = data.LevelIndex,
                BiomeLabel = data.BiomeLabel ?? "",
                Ascent = data.Ascent,
                Format = (int)data.Format,
                Route = data.Route,
                OldElo = data.OldElo,
                NewElo = data.NewElo,
                TotalDelta = data.TotalDelta,
                BaseDelta = data.BaseDelta,
                ProgressBonus = data.ProgressBonus,
                FloorAdjust = data.FloorAdjust,
                MinWinDelta = data.MinWinDelta,
                ModeMultiplier = data.ModeMultiplier,
                AntiBoostNote = data.AntiBoostNote ?? "",
                IsRatedMatch = data.IsRatedMatch,
                SelfSummited = data.SelfSummited,
                MyTotalMs = data.MyTotalMs,
                OppTotalMs = data.OppTotalMs,
                MyProgress = data.MyProgress,
                OppProgress = data.OppProgress,
                CreatedAtMs = data.CreatedAtMs > 0 ? data.CreatedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Splits = new List<SplitDto>()
            };

            // Null split entries are skipped. A side that did not reach a split has its times
            // stored as 0 whatever the source held, so MyReached false with MySegMs 5000 saves seg
            // 0.
            if (data.Splits != null)
            {
                for (var i = 0; i < data.Splits.Count; i++)
                {
                    var s = data.Splits[i];
                    if (s == null) continue;
                    dto.Splits.Add(new SplitDto
                    {
                        Key = s.Key ?? "",
                        SegMs = s.MyReached ? s.MySegMs : 0,
                        CumMs = s.MyReached ? s.MyMs : 0,
                        Estimated = s.MyEstimated,
                        Reached = s.MyReached,
                        OppSegMs = s.OppReached ? s.OppSegMs : 0,
                        OppCumMs = s.OppReached ? s.OppMs : 0,
                        OppEstimated = s.OppEstimated,
                        OppReached = s.OppReached
                    });
                }
            }
            return dto;
        }

        // 全量导出：把档案逐条还原为战报数据。
        public List<CsrPostMatchData> ExportAll()
        {
            // Output order matches _reports, newest first. Any null conversion result is left out.
            var list = new List<CsrPostMatchData>();
            for (var i = 0; i < _reports.Count; i++)
            {
                var data = ToPostMatch(_reports[i]);
                if (data != null) list.Add(data);
            }
            return list;
        }

        // 按邀请码+种子补取单份战报。
        public CsrReportLookup TryFind(string inviteCode, int seed)
        {
            // Returns the first match. Append keeps one row per pair at the front, so this is the
            // latest report for that code and seed.
            for (var i = 0; i < _reports.Count; i++)
            {
                var dto = _reports[i];
                if (string.Equals(dto.InviteCode, inviteCode ?? "", StringComparison.OrdinalIgnoreCase) && dto.Seed == seed)
                {
                    // Each hit builds a new object, so a caller editing the result does not change
                    // the stored row.
                    return CsrReportLookup.Hit(ToPostMatch(dto));
                }
            }
            return CsrReportLookup.Miss();
        }

        private static CsrPostMatchData ToPostMatch(ReportDto r)
        {
            // HasBreakdown is always true for archived reports. A modeMul field absent from the
            // file deserializes as 0, and any value of 0 or less reads back as 1.0.
            var data = new CsrPostMatchData
            {
                IWon = r.Won,
                IsVoid = r.IsVoid,
                Reason = r.Reason ?? "",
                OpponentName = r.OpponentName ?? "",
                OpponentElo = r.OpponentElo,
                InviteCode = r.InviteCode ?? "",
                LevelIndex = r.LevelIndex,
                BiomeLabel = r.BiomeLabel ?? "",
                Seed = r.Seed,
                Ascent = r.Ascent,
                Format = (PcsrRuleFormat)r.Format,
                Route = r.Route,
                OldElo = r.OldElo,
                NewElo = r.NewElo,
                TotalDelta = r.TotalDelta,
                BaseDelta = r.BaseDelta,
                ProgressBonus = r.ProgressBonus,
                FloorAdjust = r.FloorAdjust,
                HasBreakdown = true,
                MinWinDelta = r.MinWinDelta,
                ModeMultiplier = r.ModeMultiplier > 0 ? r.ModeMultiplier : 1.0,
                AntiBoostNote = r.AntiBoostNote ?? "",
                IsRatedMatch = r.IsRatedMatch,
                SelfSummited = r.SelfSummited,
                MyTotalMs = r.MyTotalMs,
                OppTotalMs = r.OppTotalMs,
                MyProgress = r.MyProgress,
                OppProgress = r.OppProgress,
                CreatedAtMs = r.CreatedAtMs
            };

            // Label is recomputed from the key on every read, not stored. IsFinal is true only for
            // the last stored split row.
            if (r.Splits != null)
            {
                for (var i = 0; i < r.Splits.Count; i++)
                {
                    var s = r.Splits[i];
                    var row = new CsrSplitRow
                    {
                        Key = s.Key ?? "",
                        Label = BiomeSegmenter.LocalizeKey(s.Key),
                        MyMs = s.CumMs,
                        MySegMs = s.SegMs,
                        MyEstimated = s.Estimated,
                        MyReached = s.Reached,
                        OppMs = s.OppCumMs,
                        OppSegMs = s.OppSegMs,
                        OppEstimated = s.OppEstimated,
                        OppReached = s.OppReached,
                        IsFinal = i == r.Splits.Count - 1
                    };
                    data.Splits.Add(row);
                }
            }
            return data;
        }

        private void Load()
        {
            if (_loaded) return;
            // The flag is set before reading, so a failed read is not retried. A missing file,
            // null content, a rejected version or an exception all leave the list empty, because
            // AddRange is the last step.
            _loaded = true;
            try
            {
                var path = SavePath;
                if (!File.Exists(path)) return;
                var dto = JsonConvert.DeserializeObject<FileDto>(File.ReadAllText(path));
                if (dto == null || dto.Reports == null) return;
                // A file with version 0 or 3, for example, is logged and ignored. The next Append
                // then overwrites it with the current rows.
                if (dto.Version < MinSupportedVersion || dto.Version > CurrentVersion)
                {
                    PcsrLog.LogWarning("[PeakCSR] 战报归档版本 " + dto.Version + " 不受支持，按空归档重建。");
                    return;
                }
                // Rows are taken as stored. This step does not remove duplicates or apply the
                // 1000-row cap; the next Append does both.
                _reports.AddRange(dto.Reports);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取战报归档失败 (按空归档处理): " + ex.Message);
            }
        }

        private void Save()
        {
            // Resolves the path, possibly migrating a legacy file, and makes sure the folder
            // exists before writing.
            var path = PcsrDataPaths.PrepareSave(FileName);
            var tempPath = path + ".tmp";
            try
            {
                var dto = new FileDto { Version = CurrentVersion, Reports = _reports };
                // The full JSON goes to the .tmp file first. File.Replace or File.Move then swaps
                // it in, so the existing file is replaced only after the new content has been
                // written completely.
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(dto));
                if (File.Exists(path))
                    File.Replace(tempPath, path, null);
                else
                    File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                PcsrLog.LogError("[PeakCSR] 保存战报归档失败: " + ex.Message);
                // Cleanup errors are ignored. The in-memory list still holds the new row, so it is
                // written on the next successful Save.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        // 文件内行形状：短字段名省体积（档案可达千条）。

        private sealed class FileDto
        {
            /// <summary>
            /// Load checks this value against the supported range before taking any rows.
            /// </summary>
            [JsonProperty("version")]
            public int Version;

            [JsonProperty("reports")]
            public List<ReportDto> Reports;
        }

        private sealed class ReportDto
        {
            /// <summary>
            /// The JSON keys are short because the file can hold a thousand rows. Changing a key
            /// string means existing files load that field as its default value.
            /// </summary>
            [JsonProperty("code")] public string InviteCode;
            [JsonProperty("seed")] public int Seed;
            [JsonProperty("won")] public bool Won;
            [JsonProperty("void")] public bool IsVoid;
            [JsonProperty("reason")] public string Reason;
            [JsonProperty("oppName")] public string OpponentName;
            [JsonProperty("oppElo")] public int OpponentElo;
            [JsonProperty("lv")] public int LevelIndex;
            [JsonProperty("biome")] public string BiomeLabel;
            [JsonProperty("asc")] public int Ascent;
            [JsonProperty("fmt")] public int Format;
            [JsonProperty("rt")] public int Route;
            [JsonProperty("oldElo")] public int OldElo;
            [JsonProperty("newElo")] public int NewElo;
            [JsonProperty("delta")] public int TotalDelta;
            [JsonProperty("base")] public int BaseDelta;
            [JsonProperty("bonus")] public int ProgressBonus;
            [JsonProperty("floor")] public int FloorAdjust;
            [JsonProperty("minWin")] public int MinWinDelta;
            [JsonProperty("modeMul")] public double ModeMultiplier;
            [JsonProperty("antiBoost")] public string AntiBoostNote;
            [JsonProperty("rated")] public bool IsRatedMatch;
            [JsonProperty("summited")] public bool SelfSummited;
            [JsonProperty("myMs")] public long MyTotalMs;
            [JsonProperty("oppMs")] public long OppTotalMs;
            [JsonProperty("myProg")] public float MyProgress;
            [JsonProperty("oppProg")] public float OppProgress;
            /// <summary>
            /// Creation time in Unix milliseconds.
            /// </summary>
            [JsonProperty("at")] public long CreatedAtMs;
            [JsonProperty("splits")] public List<SplitDto> Splits;
        }

        private sealed class SplitDto
        {
            /// <summary>
            /// When a side has not reached a split, its seg and cum values are always 0.
            /// </summary>
            [JsonProperty("k")] public string Key;
            [JsonProperty("seg")] public long SegMs;   // 路段用时 ms
            [JsonProperty("cum")] public long CumMs;   // 当堂累计 ms
            [JsonProperty("est")] public bool Estimated;
            [JsonProperty("reach")] public bool Reached;
            [JsonProperty("oseg")] public long OppSegMs;
            [JsonProperty("ocum")] public long OppCumMs;
            [JsonProperty("oest")] public bool OppEstimated;
            [JsonProperty("oreach")] public bool OppReached;
        }
    }

    // 单方战报补取结果（命中时 Data 是新快照）。
    public struct CsrReportLookup
    {
        /// <summary>
        /// Miss leaves Data null, so callers should check Found before using Data.
        /// </summary>
        public bool Found;
        public CsrPostMatchData Data;

        public static CsrReportLookup Hit(CsrPostMatchData data)
        {
            return new CsrReportLookup { Found = true, Data = data };
        }

        public static CsrReportLookup Miss()
        {
            return new CsrReportLookup { Found = false, Data = null };
        }
    }
}
