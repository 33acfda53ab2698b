// Stand-in for the Unity engine's Application, Debug, Screen, GUIUtility, PlayerPrefs, Resources and SystemInfo: process facts, logging to standard output, in-memory settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, Switch = 32, PS5 = 44, LinuxServer = 45, WindowsServer = 46, OSXServer = 47,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9,
        English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19,
        Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39,
        ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42, Hindi = 43,
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        /// <summary>Main-thread log listeners (raised by Debug.Log and friends).</summary>
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        public static event Action<bool> focusChanged;
        public static event Action<string> deepLinkActivated;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;

        private static string s_DataRoot;

        private static string DataRoot
        {
            get
            {
                if (s_DataRoot == null) s_DataRoot = Path.Combine(Path.GetTempPath(), "unity-standin");
                return s_DataRoot;
            }
        }

        private static string EnsureDir(string path)
        {
            try { Directory.CreateDirectory(path); } catch (Exception) { }
            return path;
        }

        public static string version { get { return "1.0.0"; } }
        public static string unityVersion { get { return "6000.0.0f1"; } }
        public static string productName { get { return "Stand-in Game"; } }
        public static string companyName { get { return "Stand-in"; } }
        public static string identifier { get { return "com.standin.game"; } }
        public static string buildGUID { get { return ""; } }
        public static string installerName { get { return ""; } }
        public static string absoluteURL { get { return ""; } }
        public static string consoleLogPath { get { return ""; } }
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get { return false; } }
        public static bool isFocused { get { return true; } }
        public static bool isMobilePlatform { get { return false; } }
        public static bool isConsolePlatform { get { return false; } }
        public static bool genuine { get { return true; } }
        public static bool genuineCheckAvailable { get { return false; } }
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>A folder under the system temp directory.</summary>
        public static string dataPath { get { return EnsureDir(Path.Combine(DataRoot, "Data")); } }
        public static string persistentDataPath { get { return EnsureDir(Path.Combine(DataRoot, "persistent")); } }
        public static string streamingAssetsPath { get { return Path.Combine(DataRoot, "Data", "StreamingAssets"); } }
        public static string temporaryCachePath { get { return EnsureDir(Path.Combine(DataRoot, "cache")); } }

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

        public static bool CanStreamedLevelBeLoaded(string levelName) { return true; }
        public static bool CanStreamedLevelBeLoaded(int levelIndex) { return true; }
        public static bool HasProLicense() { return true; }
        public static bool HasUserAuthorization(int mode) { return true; }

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

        public static bool isDebugBuild { get { return false; } }
        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogFormat(Object context, string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogWarningFormat(Object context, string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogError(object message) { Write(LogType.Error, message, message is Exception ex ? ex.StackTrace : null); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception, exception != null ? exception.StackTrace : null); }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
        public static void LogAssertion(object message) { Write(LogType.Assert, message, null); }
        public static void LogAssertion(object message, Object context) { Write(LogType.Assert, message, null); }
        public static void LogAssertionFormat(string format, params object[] args) { Write(LogType.Assert, string.Format(format, args), null); }

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, Object context) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, string.Format(format, args), null); }

        public static void Break() { }
        public static void ClearDeveloperConsole() { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }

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

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    /// <summary>A fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
        public static float dpi { get { return 96f; } }
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080, refreshRate = 60 }; } }
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
        public static Rect safeArea { get { return new Rect(0f, 0f, 1920f, 1080f); } }
        public static int sleepTimeout { get; set; }
        public static float brightness { get; set; } = 1f;
        public static void SetResolution(int width, int height, bool fullscreen) { fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) { fullScreen = fullscreen; }
    }

    public class GUIUtility
    {
        /// <summary>In-memory clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    /// <summary>In-memory preferences (cleared by StandInPlayerLoop.Reset).</summary>
    public class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { lock (s_Values) s_Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (s_Values) s_Values[key] = value; }
        public static void SetString(string key, string value) { lock (s_Values) s_Values[key] = value ?? ""; }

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

        public static bool HasKey(string key) { lock (s_Values) return s_Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Values) s_Values.Remove(key); }
        public static void DeleteAll() { lock (s_Values) s_Values.Clear(); }
        public static void Save() { }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset { get { return m_Asset; } }
    }

    /// <summary>No asset bundles exist: Load returns null; FindObjectsOfTypeAll covers every live object.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Font> s_BuiltinFonts = new Dictionary<string, Font>();

        public static Object Load(string path) { return null; }
        public static T Load<T>(string path) where T : Object { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }
        public static Object[] LoadAll(string path) { return new Object[0]; }
        public static Object[] LoadAll(string path, Type systemTypeInstance) { return new Object[0]; }
        public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }

        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest();
            r.StandInComplete();
            return r;
        }

        public static Object[] FindObjectsOfTypeAll(Type type) { return Engine.FindAll(type, true, false, false).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Engine.FindAll<T>(true, false, false); }

        /// <summary>Fonts by name (e.g. "LegacyRuntime.ttf"); other types are not built in.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }

        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type == typeof(Font))
            {
                Font f;
                if (!s_BuiltinFonts.TryGetValue(path, out f) || f == null)
                {
                    f = new Font(path);
                    s_BuiltinFonts[path] = f;
                }
                return f;
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload) { }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.StandInComplete();
            return op;
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get { return "standin-" + Environment.MachineName.ToLowerInvariant(); } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return "Stand-in PC"; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static int systemMemorySize { get { return 16384; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static bool supportsAudio { get { return true; } }
    }
}
