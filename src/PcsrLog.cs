/*
 * Prefixes every message with the local time of day and forwards it to the BepInEx log source
 * given to Initialize. Until Initialize is called, or if it was given null, every message is
 * dropped without any output.
 */
using System;
using BepInEx.Logging;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 自有 logger 包装: LogInfo / LogWarning / LogError 均加时间戳; 业务模块只调静态方法,
    /// Initialize 传入 loader 提供的 ManualLogSource.
    /// </summary>
    public static class PcsrLog
    {
        private static ManualLogSource _src;

        public static void Initialize(ManualLogSource src)
        {
            _src = src;
        }

        private static string Stamp()
        {
            // The time uses the 24-hour clock with no date, so entries from different days look
            // alike.
            return DateTime.Now.ToString("HH:mm:ss");
        }

        public static void LogInfo(object message)
        {
            if (_src != null)
            {
                // A null message is logged as just the timestamp followed by a space.
                _src.LogInfo(Stamp() + " " + (message != null ? message.ToString() : null));
            }
        }

        public static void LogWarning(object message)
        {
            if (_src != null)
            {
                _src.LogWarning(Stamp() + " " + (message != null ? message.ToString() : null));
            }
        }

        public static void LogError(object message)
        {
            if (_src != null)
            {
                _src.LogError(Stamp() + " " + (message != null ? message.ToString() : null));
            }
        }
    }
}
