/*
 * Formats times as text: a stopwatch clock with milliseconds, a coarse minutes-and-seconds elapsed
 * value, and a local-time stamp for when a result was achieved.
 */
using System;

namespace PeakCSR
{
    // CSR 的两种计时呈现：秒表时间 与 经过时间(Run)。
    public static class CsrFormat
    {
        /// <summary>秒表时间 H:MM:SS.mmm（Hour 位可选）。</summary>
        public static string FormatClock(double seconds)
        {
            // NaN, infinite or negative input is shown as zero. For example, 3725.5 seconds gives
            // 1:02:05.500 and 65.25 seconds gives 01:05.250.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1.0)
                return ((int)ts.TotalHours) + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000");
            return ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000");
        }

        public static string FormatClockMs(long ms)
        {
            return FormatClock(ms / 1000.0);
        }

        /// <summary>达成时刻：本机时区 "yyyy-MM-dd HH:mm"；未知为空串。</summary>
        public static string FormatAchievedAt(long unixMs)
        {
            // Zero or negative means unknown. The catch turns values rejected by the conversion,
            // such as out-of-range milliseconds, into an empty string.
            if (unixMs <= 0) return string.Empty;
            try
            {
                return System.DateTimeOffset
                    .FromUnixTimeMilliseconds(unixMs)
                    .ToLocalTime()
                    .DateTime
                    .ToString("yyyy-MM-dd HH:mm");
            }
            catch { return string.Empty; }
        }

        /// <summary>经过时间 MM:SS（Run 用；超 99 分则 3 位分钟自然延伸）。</summary>
        public static string FormatElapsed(float seconds)
        {
            if (float.IsNaN(seconds) || seconds < 0) seconds = 0;
            // Fractions are dropped rather than rounded. For example, 6005.9 seconds gives 100:05,
            // and 59.99 gives 00:59.
            int total = (int)Math.Floor(seconds);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }
    }
}
