/*
 * Gives each data file a home in a PeakCSR folder under the BepInEx config path. On first resolve,
 * it moves a file still sitting in the plugin folder's PeakCSR subfolder. Resolve picks the path
 * for reads, and PrepareSave also creates that folder for writes.
 */
using System;
using System.IO;
using BepInEx;

namespace PeakCSR
{
    // PeakCSR 本地数据文件的统一路径入口。
    public static class PcsrDataPaths
    {
        private const string FolderName = "PeakCSR";

        public static string DataDir => Path.Combine(Paths.ConfigPath, FolderName);

        private static string LegacyDir => Path.Combine(Paths.PluginPath, FolderName);

        public static string Resolve(string fileName)
        {
            var current = Path.Combine(DataDir, fileName);
            try
            {
                var legacy = Path.Combine(LegacyDir, fileName);
                // A file already in the config folder wins. If both copies exist, the legacy one
                // is left untouched.
                if (File.Exists(current) || !File.Exists(legacy))
                    return current;

                Directory.CreateDirectory(DataDir);
                File.Move(legacy, current);
                PcsrLog.LogInfo("[PeakCSR] 数据文件已迁到 config 目录: " + fileName);
                return current;
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 迁移数据文件失败 (" + fileName + "): " + ex.Message);
                // If the move fails, the legacy path is returned so old data can still be read.
                // The next call tries the move again.
                return Path.Combine(LegacyDir, fileName);
            }
        }

        public static string PrepareSave(string fileName)
        {
            var path = Resolve(fileName);
            try
            {
                var dir = Path.GetDirectoryName(path);
                // Errors are swallowed here; a folder that cannot be created surfaces as a failure
                // of the write that follows.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { }
            return path;
        }
    }
}
