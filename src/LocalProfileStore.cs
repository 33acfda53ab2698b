/*
 * Loads and saves the player's rating profile in a versioned, signature-checked JSON file. Load
 * first puts default ratings into the record. It then either creates the file from those defaults
 * or hands over to LoadFromJson, which parses the file, checks the schema version and a truncated
 * SHA-256 signature over the core counters, and finally clamps and copies each field. Any failed
 * check backs up the old file before resetting and saving defaults. If the backup fails,
 * _backupPending makes each later Save retry the backup and skip writing until it succeeds.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using RankedPeak.Services;

namespace PeakCSR
{
    public sealed class LocalProfileStore
    {
        /// <summary>
        /// Appended to the signed values before hashing. Changing it makes every existing file's
        /// sig mismatch, which resets that profile on its next load.
        /// </summary>
        private const string IntegritySalt = "YOUR_INTEGRITY_SALT";
        /// <summary>
        /// Any other stored version is reset after a backup rather than read, so raising this
        /// number resets every existing profile once.
        /// </summary>
        private const int CurrentSchemaVersion = 2;

        private static string SaveDir => PcsrDataPaths.DataDir;
        private const string FileName = "elo_profile.json";
        private static string SavePath => PcsrDataPaths.Resolve(FileName);
        /// <summary>
        /// Set when a backup copy fails. While it is true, Save retries the backup first and
        /// refuses to overwrite the file if the retry fails. _backupPendingLogged limits the
        /// resulting error to one log line until a backup succeeds.
        /// </summary>
        private bool _backupPending;
        private bool _backupPendingLogged;

        /// <summary>
        /// Any exception from the identity lookup, as well as an empty id, yields "LOCAL", so
        /// callers always get a non-empty string.
        /// </summary>
        public string SelfSteamId
        {
            get
            {
                // Falls back to "LOCAL" when no Steam id is available.
                try
                {
                    return SteamIdentitySafe();
                }
                catch
                {
                    return "LOCAL";
                }
            }
        }

        private static string SteamIdentitySafe()
        {
            string id = SteamIdentity.GetSteamId64();
            return string.IsNullOrEmpty(id) ? "LOCAL" : id;
        }

        /// <summary>
        /// These bounds are read from RatingRules on every access, so a change to the rules applies
        /// to the next load.
        /// </summary>
        private static int EloMin => RatingRules.Instance.Elo.ClampMin;
        private static int EloMax => RatingRules.Instance.Elo.ClampMax;
        private static int SeedEloMin => RatingRules.Instance.Seed.Min;
        private static int SeedEloMax => RatingRules.Instance.Seed.Max;

        /// <summary>
        /// Only the rating fields and SeededFromVanilla are preset here; counters and preferences
        /// are set only by a successful LoadFromJson or by ResetToDefault. A missing file is
        /// created at once from the defaults. A read or parse exception leaves the defaults in
        /// memory and writes nothing.
        /// </summary>
        public void Load(PlayerRecord record, int defaultElo)
        {
            record.Elo = defaultElo;
            record.PeakElo = defaultElo;
            record.SeedElo = defaultElo;
            record.SeededFromVanilla = false;

            try
            {
                if (!File.Exists(SavePath))
                {
                    // Visible diagnostic: the local profile is missing and gets recreated with the default rating.
                    PcsrLog.LogWarning("[PeakCSR] 未找到本地 ELO 存档 (" + SavePath + ")，已新建默认档 " + defaultElo + " ELO。若此前有战绩，请检查云端档案。");
                    Save(record);
                    return;
                }

                LoadFromJson(record, defaultElo);
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取本地 ELO 存档失败，使用默认分数: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when there is no file to keep. The backup name carries a UTC stamp at
        /// second resolution; if that name is taken, the suffixes _1, _2 and so on are tried.
        /// File.Copy is called with overwrite false, so an existing backup is never replaced. On
        /// failure it returns false, and callers return without resetting or saving, which leaves
        /// the record at the defaults Load set.
        /// </summary>
        private bool BackupBeforeReset()
        {
            if (!File.Exists(SavePath))
            {
                _backupPending = false;
                _backupPendingLogged = false;
                return true;
            }

            try
            {
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                string path = SavePath + ".bak_" + stamp;
                int suffix = 1;
                while (File.Exists(path))
                {
                    path = SavePath + ".bak_" + stamp + "_" + suffix;
                    suffix++;
                }
                File.Copy(SavePath, path, false);
                _backupPending = false;
                _backupPendingLogged = false;
                PcsrLog.LogWarning("[PeakCSR] 已备份旧存档: " + path);
                return true;
            }
            catch (Exception e)
            {
                _backupPending = true;
                PcsrLog.LogError("[PeakCSR] 重置前备份旧存档失败，暂不覆盖原档案: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The checks run in order: parse, null result, schema version, then signature. Each
        /// failure takes the same path: back up, reset, save. Clamping happens only after the
        /// signature has matched.
        /// </summary>
        private void LoadFromJson(PlayerRecord record, int defaultElo)
        {
            string json = File.ReadAllText(SavePath);

            ProfileDto dto = null;
            try
            {
                dto = JsonConvert.DeserializeObject<ProfileDto>(json);
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 本地存档 JSON 解析失败，重置为默认档: " + e.Message);
                if (!BackupBeforeReset()) return;
                record.ResetToDefault(defaultElo);
                Save(record);
                return;
            }

            if (dto == null)
            {
                if (!BackupBeforeReset()) return;
                record.ResetToDefault(defaultElo);
                Save(record);
                return;
            }

            if (dto.SchemaVersion != CurrentSchemaVersion)
            {
                PcsrLog.LogWarning("[PeakCSR] 本地存档版本号为 " + dto.SchemaVersion + " (期望 " + CurrentSchemaVersion + ")，旧格式不再迁移，已重置为初始分数。");
                if (!BackupBeforeReset()) return;
                record.ResetToDefault(defaultElo);
                Save(record);
                return;
            }

            // Only the first three modes are summed, matching Save, which always writes exactly
            // three. Null slots add nothing.
            int modeW = 0;
            int modeL = 0;
            if (dto.Modes != null)
            {
                for (int i = 0; i < dto.Modes.Length && i < 3; i++)
                {
                    if (dto.Modes[i] == null) continue;
                    modeW += dto.Modes[i].Wins;
                    modeL += dto.Modes[i].Losses;
                }
            }

            // The signature covers Elo, PeakElo, wins, losses, draws and the summed mode wins and
            // losses. SeedElo, streaks, per-mode games and preferences can change without failing
            // the check.
            string computed = ComputeSignature(
                dto.Elo, dto.PeakElo, dto.Wins, dto.Losses, dto.Draws, modeW, modeL);
            // The comparison ignores case, so uppercase hex also matches. A missing or empty sig
            // is treated as a mismatch.
            if (string.IsNullOrEmpty(dto.Sig) ||
                !string.Equals(dto.Sig, computed, StringComparison.OrdinalIgnoreCase))
            {
                PcsrLog.LogWarning("[PeakCSR] 检测到本地 ELO 存档签名校验不通过，已重置为初始分数。");
                if (!BackupBeforeReset()) return;
                record.ResetToDefault(defaultElo);
                Save(record);
                return;
            }

            // A stored Elo above ClampMax becomes ClampMax, and PeakElo is then raised to at least
            // that value, so the peak is never below the current rating.
            record.Elo = Clamp(dto.Elo, EloMin, EloMax);
            record.PeakElo = Math.Max(record.Elo, dto.PeakElo);
            record.SeedElo = Clamp(dto.SeedElo, SeedEloMin, SeedEloMax);
            record.SeededFromVanilla = dto.SeededFromVanilla;

            record.Wins = Math.Max(0, dto.Wins);
            record.Losses = Math.Max(0, dto.Losses);
            record.Draws = Math.Max(0, dto.Draws);
            record.Streak = dto.Streak;
            // BestStreak is at least the current streak, and negatives count as 0. For example,
            // stored best 3 with streak 5 gives 5, and best 3 with streak -2 gives 3.
            record.BestStreak = Math.Max(Math.Max(0, dto.BestStreak), Math.Max(0, record.Streak));

            if (dto.Modes != null)
            {
                // Only slots 0 to 2 are read. A missing or null slot keeps whatever record.Modes
                // already holds, and Save assumes record.Modes has at least three entries.
                for (int i = 0; i < 3; i++)
                {
                    var m = (i < dto.Modes.Length) ? dto.Modes[i] : null;
                    if (m == null) continue;
                    record.Modes[i] = new ModeRecord(Math.Max(0, m.Wins), Math.Max(0, m.Losses), Math.Max(0, m.Games));
                }
            }

            // Out-of-range map indexes become -1. A disliked map equal to the favourite is
            // cleared, so one map is never both.
            record.FavoriteMap = (dto.FavoriteMap >= 0 && dto.FavoriteMap < PcsrBiomes.Count) ? dto.FavoriteMap : -1;
            record.DislikedMap = (dto.DislikedMap >= 0 && dto.DislikedMap < PcsrBiomes.Count) ? dto.DislikedMap : -1;
            if (record.DislikedMap >= 0 && record.DislikedMap == record.FavoriteMap)
                record.DislikedMap = -1;
            // These three values are copied without range checks. Keys absent from the JSON arrive
            // as the ProfileDto defaults -999, -1 and "".
            record.FavoriteAscent = dto.FavoriteAscent;
            record.FavoriteFormat = dto.FavoriteFormat;
            record.Country = dto.Country;
            ApplyPreferenceStats(record, dto.AscentGames, dto.FormatGames);
        }

        /// <summary>
        /// Both arrays are cleared first, so a stored array that is shorter or missing leaves
        /// zeros. Extra stored elements are ignored and negatives become 0. For example, [3, -1]
        /// loaded into a length-4 array gives [3, 0, 0, 0].
        /// </summary>
        private static void ApplyPreferenceStats(PlayerRecord record, int[] ascentGames, int[] formatGames)
        {
            Array.Clear(record.AscentGames, 0, record.AscentGames.Length);
            Array.Clear(record.FormatGames, 0, record.FormatGames.Length);

            if (ascentGames != null)
            {
                for (int i = 0; i < record.AscentGames.Length && i < ascentGames.Length; i++)
                    record.AscentGames[i] = Math.Max(0, ascentGames[i]);
            }

            if (formatGames != null)
            {
                for (int i = 0; i < record.FormatGames.Length && i < formatGames.Length; i++)
                    record.FormatGames[i] = Math.Max(0, formatGames[i]);
            }
        }

        public void Save(PlayerRecord record)
        {
            // BackupBeforeReset clears _backupPending when it succeeds, so this path costs nothing
            // once a backup exists.
            if (_backupPending && !BackupBeforeReset())
            {
                if (!_backupPendingLogged)
                {
                    _backupPendingLogged = true;
                    PcsrLog.LogError("[PeakCSR] 旧存档尚未备份成功，本次保存已跳过，避免覆盖可恢复的原档案。");
                }
                return;
            }

            string tmp = SavePath + ".tmp";
            try
            {
                Directory.CreateDirectory(SaveDir);

                int modeW = record.Modes[0].Wins + record.Modes[1].Wins + record.Modes[2].Wins;
                int modeL = record.Modes[0].Losses + record.Modes[1].Losses + record.Modes[2].Losses;
                // Built from the same fields and mode sums that LoadFromJson verifies, so any
                // change to the signed fields must be made in both places.
                string sig = ComputeSignature(
                    record.Elo, record.PeakElo, record.Wins, record.Losses, record.Draws, modeW, modeL);

                var dto = new ProfileDto
                {
                    SchemaVersion = CurrentSchemaVersion,
                    Elo = record.Elo,
                    PeakElo = record.PeakElo,
                    SeedElo = record.SeedElo,
                    SeededFromVanilla = record.SeededFromVanilla,
                    Wins = record.Wins,
                    Losses = record.Losses,
                    Draws = record.Draws,
                    Streak = record.Streak,
                    BestStreak = record.BestStreak,
                    Modes = new[]
                    {
                        new ModeRecordDto { Wins = record.Modes[0].Wins, Losses = record.Modes[0].Losses, Games = record.Modes[0].Games },
                        new ModeRecordDto { Wins = record.Modes[1].Wins, Losses = record.Modes[1].Losses, Games = record.Modes[1].Games },
                        new ModeRecordDto { Wins = record.Modes[2].Wins, Losses = record.Modes[2].Losses, Games = record.Modes[2].Games }
                    },
                    FavoriteMap = record.FavoriteMap,
                    DislikedMap = record.DislikedMap,
                    Country = record.Country ?? "",
                    FavoriteAscent = record.FavoriteAscent,
                    FavoriteFormat = record.FavoriteFormat,
                    AscentGames = (int[])record.AscentGames.Clone(),
                    FormatGames = (int[])record.FormatGames.Clone(),
                    Sig = sig,
                    UpdatedUtc = DateTime.UtcNow.ToString("O")
                };

                // Writing to .tmp first leaves the existing file intact if serialising or writing
                // fails. Replace needs an existing destination, so Move handles the first save.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(dto, Formatting.Indented));
                if (File.Exists(SavePath)) File.Replace(tmp, SavePath, null);
                else File.Move(tmp, SavePath);
            }
            catch (Exception e)
            {
                PcsrLog.LogError("[PeakCSR] 保存本地 ELO 存档失败: " + e.Message);
                // Cleanup is best effort, and Save never throws.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Joins the seven values and the salt with colons, for example "1000:1000:0:0:0:0:0:"
        /// followed by the salt. It hashes the UTF-8 bytes with SHA-256 and keeps the first 8 bytes
        /// as 16 lowercase hex characters.
        /// </summary>
        private static string ComputeSignature(int elo, int peak, int wins, int losses, int draws, int modeWins, int modeLosses)
        {
            string basis = elo + ":" + peak + ":" + wins + ":" + losses + ":" + draws + ":" + modeWins + ":" + modeLosses + ":" + IntegritySalt;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                StringBuilder sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// These JSON keys are the file format. When a key is missing, the field keeps its
        /// initializer or 0, and for the signed fields that normally fails the signature check.
        /// </summary>
        private sealed class ProfileDto
        {
            [JsonProperty("schemaVersion")] public int SchemaVersion;
            [JsonProperty("elo")] public int Elo;
            [JsonProperty("peakElo")] public int PeakElo;
            [JsonProperty("seedElo")] public int SeedElo;
            [JsonProperty("seededFromVanilla")] public bool SeededFromVanilla;
            [JsonProperty("wins")] public int Wins;
            [JsonProperty("losses")] public int Losses;
            [JsonProperty("draws")] public int Draws;
            [JsonProperty("streak")] public int Streak;
            [JsonProperty("bestStreak")] public int BestStreak;
            [JsonProperty("modes")] public ModeRecordDto[] Modes;
            [JsonProperty("favoriteMap")] public int FavoriteMap = -1;
            [JsonProperty("dislikedMap")] public int DislikedMap = -1;
            [JsonProperty("country")] public string Country = "";
            [JsonProperty("favoriteAscent")] public int FavoriteAscent = -999;
            [JsonProperty("favoriteFormat")] public int FavoriteFormat = -1;
            [JsonProperty("ascentGames")] public int[] AscentGames;
            [JsonProperty("formatGames")] public int[] FormatGames;
            [JsonProperty("sig")] public string Sig;
            [JsonProperty("updatedUtc")] public string UpdatedUtc;
        }

        /// <summary>
        /// Games is stored but not signed; only Wins and Losses feed the signature sums.
        /// </summary>
        private sealed class ModeRecordDto
        {
            [JsonProperty("wins")] public int Wins;
            [JsonProperty("losses")] public int Losses;
            [JsonProperty("games")] public int Games;
        }
    }
}
