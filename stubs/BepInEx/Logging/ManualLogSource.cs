// Stand-in for BepInEx.Logging.ManualLogSource (BepInEx 5): a named log source. Every message is
// written as one line "[Level  :SourceName] message" (level padded to 7 characters) to Console.Out.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource : IDisposable
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void Log(LogLevel level, object data)
        {
            string text = data == null ? "" : data.ToString();
            Console.Out.WriteLine("[" + LevelName(level).PadRight(7) + ":" + SourceName + "] " + text);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }

        // The most severe flag names the line when several are set.
        private static string LevelName(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return "Fatal";
            if ((level & LogLevel.Error) != 0) return "Error";
            if ((level & LogLevel.Warning) != 0) return "Warning";
            if ((level & LogLevel.Message) != 0) return "Message";
            if ((level & LogLevel.Info) != 0) return "Info";
            if ((level & LogLevel.Debug) != 0) return "Debug";
            return "None";
        }
    }
}
