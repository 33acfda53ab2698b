/*
 * Persists queued report records as indented JSON and drops invalid entries as it loads. Saving a
 * null or empty list deletes the file instead of writing an empty array. Both methods log errors
 * rather than throw. A failed load returns an empty list, and a failed save leaves the previous
 * file untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PeakCSR
{
    // 待补传队列的本地持久化（config/PeakCSR/pending_reports.json）。
    // 无 Unity 依赖，可离线单测。
    internal static class PendingReportStore
    {
        private const string FileName = "pending_reports.json";

        private static string SavePath => PcsrDataPaths.Resolve(FileName);

        public static List<Record> Load()
        {
            var records = new List<Record>();
            try
            {
                var path = SavePath;
                if (!File.Exists(path)) return records;
                var json = File.ReadAllText(path);
                if (string.IsNullOrEmpty(json)) return records;
                var loaded = JsonConvert.DeserializeObject<List<Record>>(json);
                if (loaded == null) return records;
                for (var i = 0; i < loaded.Count; i++)
                {
                    var r = loaded[i];
                    // Only records with an invite code, an opponent id and a positive seed are
                    // kept, so a seed of 0 is dropped. Dropped records are gone from the file
                    // after the next Save.
                    if (r == null || string.IsNullOrEmpty(r.InviteCode) ||
                        string.IsNullOrEmpty(r.OpponentSteamId) || r.Seed <= 0) continue;
                    records.Add(r);
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取待补传队列失败，本次按空队列处理: " + ex.Message);
            }
            return records;
        }

        public static void Save(List<Record> records)
        {
            try
            {
                var path = SavePath;
                // An empty queue removes the file, so a later Load returns an empty list through
                // the missing-file check.
                if (records == null || records.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                path = PcsrDataPaths.PrepareSave(FileName);
                var tempPath = path + ".tmp";
                // The content is written to a .tmp file first and swapped in only after the write
                // completes.
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(records, Formatting.Indented));
                if (File.Exists(path))
                    File.Replace(tempPath, path, null);
                else
                    File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 保存待补传队列失败 (不影响本次上报): " + ex.Message);
            }
        }

        /// <summary>
        /// Serialized with Newtonsoft's default member names, so renaming a field means existing
        /// files load that field as its default value. String fields start as "", so they stay
        /// non-null unless set to null.
        /// </summary>
        internal sealed class Record
        {
            public string InviteCode = "";
            public string OpponentSteamId = "";
            public long FirstSeenUnixSec;
            public string OpponentName = "";
            public int OpponentElo;
            public int Seed;
            public int LevelIndex;
            public int Ascent;
            public int Format;
            public int Route;
            public string WinnerSteamId = "";
            public long DurationMs;
            public float MyProgress;
            public float OppProgress;
            public bool IsVoid;
            public string VoidReason = "";
            public int Attempts;
        }
    }
}
