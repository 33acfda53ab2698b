// Stand-in for the Unity engine's Application, Debug, Screen, GUIUtility and PlayerPrefs: process facts, logging to standard output, in-memory settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Main-thread log listeners (raised by Debug.Log and friends).</summary>
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        /// <summary>
        /// A fixed value in this stub, whereas Unity returns the application version set in the
        /// project's player settings.
        /// </summary>
        public static string version { get { return "1.0.0"; } }
        public static string unityVersion { get { return "6000.0.0f1"; } }
        /// <summary>
        /// Always true in this stub, whereas in Unity this is false in the Editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool isFocused { get { return true; } }

        /// <summary>Logs the URL; nothing is opened.</summary>
        public static void OpenURL(string url) { Debug.Log("[Application] OpenURL " + url); }

        /// <summary>Asks the host to quit: sets StandInPlayerLoop.QuitRequested unless a wantsToQuit handler refuses.</summary>
        public static void Quit() { Quit(0); }

        public static void Quit(int exitCode)
        {
            Func<bool> ask = wantsToQuit;
            if (ask != null)
            {
                foreach (Func<bool> f in ask.GetInvocationList())
                {
                    bool ok;
                    try { ok = f(); }
                    catch (Exception e) { Debug.LogError(e); ok = true; }
                    if (!ok) return;
                }
            }
            Debug.Log("[Application] Quit requested (exit code " + exitCode + ")");
            StandInPlayerLoop.QuitRequested = true;
        }

        internal static void RaiseQuitting()
        {
            Action h = quitting;
            if (h == null) return;
            foreach (Action a in h.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type, bool mainThread)
        {
            LogCallback threaded = logMessageReceivedThreaded;
            if (threaded != null) RaiseEach(threaded, condition, stackTrace, type);
            LogCallback main = logMessageReceived;
            if (main != null && mainThread) RaiseEach(main, condition, stackTrace, type);
        }

        private static void RaiseEach(LogCallback cb, string condition, string stackTrace, LogType type)
        {
            foreach (LogCallback h in cb.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Logging: one line per call to standard output ("[Warning] ", "[Error] ", "[Exception] " prefixes; plain for Log), then Application.logMessageReceived.</summary>
    public static class Debug
    {
        [ThreadStatic] private static int t_Depth;
        private static int s_MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

        public static void Log(object message) { Write(LogType.Log, message, null); }
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the console
        /// entry to that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, message is Exception ex ? ex.StackTrace : null); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception, exception != null ? exception.StackTrace : null); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, Object context) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }

        /// <summary>
        /// Does nothing in this stub, whereas Unity pauses the Editor.
        /// </summary>
        public static void Break() { }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            string line;
            switch (type)
            {
                case LogType.Warning: line = "[Warning] " + text; break;
                case LogType.Error: line = "[Error] " + text; break;
                case LogType.Assert: line = "[Assert] " + text; break;
                case LogType.Exception: line = "[Exception] " + text; break;
                default: line = text; break;
            }
            Console.Out.WriteLine(line);
            if (t_Depth > 0) return;
            t_Depth++;
            try
            {
                string condition = type == LogType.Exception && message is Exception e ? e.GetType().Name + ": " + e.Message : text;
                Application.RaiseLog(condition, stackTrace ?? "", type, System.Threading.Thread.CurrentThread.ManagedThreadId == s_MainThreadId);
            }
            finally
            {
                t_Depth--;
            }
        }

        internal static void SetMainThread() { s_MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId; }
    }

    /// <summary>A fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
        public static float dpi { get { return 96f; } }
    }

    public class GUIUtility
    {
        /// <summary>In-memory clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>In-memory preferences (cleared by StandInPlayerLoop.Reset).</summary>
    public class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { lock (s_Values) s_Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (s_Values) s_Values[key] = value; }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Values)
            {
                object v;
                return s_Values.TryGetValue(key, out v) && v is int i ? i : defaultValue;
            }
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Values)
            {
                object v;
                return s_Values.TryGetValue(key, out v) && v is float f ? f : defaultValue;
            }
        }

        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue)
        {
            lock (s_Values)
            {
                object v;
                return s_Values.TryGetValue(key, out v) && v is string s ? s : defaultValue;
            }
        }

        public static void DeleteAll() { lock (s_Values) s_Values.Clear(); }
        /// <summary>
        /// Does nothing in this stub, because values live only in memory, whereas Unity writes the
        /// modified preferences to disk.
        /// </summary>
        public static void Save() { }
    }
}
