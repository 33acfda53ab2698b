// Stand-in for UnityEngine.SceneManagement (Unity engine): Scene, SceneManager with Single/Additive loads at the start of the next frame and the sceneLoaded / sceneUnloaded / activeSceneChanged events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    /// <summary>Bookkeeping for one scene (kept after unload so old Scene values still report their name).</summary>
    internal sealed class SceneData
    {
        public int Handle;
        public string Name;
        public string Path;
        public int BuildIndex;
        public bool IsLoaded;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        private int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        private SceneData Data { get { return SceneManager.DataOf(m_Handle); } }

        public int handle { get { return m_Handle; } }
        public string name { get { SceneData d = Data; return d != null ? d.Name : null; } set { SceneData d = Data; if (d != null) d.Name = value; } }
        public string path { get { SceneData d = Data; return d != null ? d.Path : ""; } }
        public int buildIndex { get { SceneData d = Data; return d != null ? d.BuildIndex : -1; } }

        /// <summary>True for a scene that is loaded (or the DontDestroyOnLoad scene).</summary>
        public bool IsValid() { SceneData d = Data; return d != null && d.IsLoaded; }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> l = new List<GameObject>();
            GetRootGameObjects(l);
            return l.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            SceneData d = Data;
            // An unloaded or unknown scene just yields an empty list here, whereas Unity throws an
            // ArgumentException saying the scene is not loaded.
            if (d == null || !d.IsLoaded) return;
            foreach (GameObject g in d.Roots) if (!g.m_Destroyed) rootGameObjects.Add(g);
        }

        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }
        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public bool Equals(Scene other) { return other.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
        public override string ToString() { return name ?? "(invalid scene)"; }
    }

    /// <summary>
    /// Loads are queued and run at the start of the next StandInPlayerLoop.Frame. A Single load destroys the
    /// objects of every loaded scene (not DontDestroyOnLoad ones), makes the new scene active, raises
    /// StandInPlayerLoop.SceneBuilding, then Internal_SceneLoaded (sceneLoaded), then activeSceneChanged.
    /// </summary>
    public static class SceneManager
    {
        private sealed class PendingLoad
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Op;
        }

        private static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static readonly List<string> s_BuildNames = new List<string>();
        private static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        private static SceneData s_Building;
        private static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetStandIn(); }

        internal static void ResetStandIn()
        {
            s_All.Clear();
            s_Loaded.Clear();
            s_BuildNames.Clear();
            s_Pending.Clear();
            s_Building = null;
            s_DontDestroy = NewScene("DontDestroyOnLoad");
            s_DontDestroy.BuildIndex = -1;
            s_DontDestroy.IsLoaded = true;
            s_Active = NewScene("Boot");
            s_Active.IsLoaded = true;
            s_Loaded.Add(s_Active);
        }

        private static SceneData NewScene(string name)
        {
            // The path is always built from the name under Assets/Scenes, wherever the scene asset
            // really lies; Unity reports the path stored in the build settings.
            SceneData d = new SceneData { Handle = ++s_NextHandle, Name = name, Path = "Assets/Scenes/" + name + ".unity" };
            d.BuildIndex = BuildIndexOf(name, true);
            s_All[d.Handle] = d;
            return d;
        }

        private static int BuildIndexOf(string name, bool add)
        {
            int i = s_BuildNames.IndexOf(name);
            // Any unknown name is appended to the build list, so loading a scene that was never
            // added to the build settings succeeds here and takes the next index; Unity logs an
            // error and loads nothing for such a name.
            if (i < 0 && add && name != "DontDestroyOnLoad")
            {
                s_BuildNames.Add(name);
                i = s_BuildNames.Count - 1;
            }
            return i;
        }

        internal static SceneData DataOf(int handle)
        {
            SceneData d;
            return s_All.TryGetValue(handle, out d) ? d : null;
        }

        /// <summary>Where new GameObjects go: the scene being built during a load, else the active scene.</summary>
        internal static SceneData CreationScene { get { return s_Building ?? s_Active; } }

        /// <summary>Loaded scenes, then the DontDestroyOnLoad scene.</summary>
        internal static List<SceneData> AllSceneData()
        {
            List<SceneData> l = new List<SceneData>(s_Loaded);
            l.Add(s_DontDestroy);
            return l;
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            Transform root = go.transform.root;
            GameObject r = root.gameObject;
            if (ReferenceEquals(r.m_Scene, s_DontDestroy)) return;
            if (r.m_Scene != null) r.m_Scene.Roots.Remove(r);
            r.m_Scene = s_DontDestroy;
            s_DontDestroy.Roots.Add(r);
        }

        public static Scene GetActiveScene() { return new Scene(s_Active.Handle); }

        public static Scene CreateScene(string sceneName)
        {
            // Through NewScene a created scene also receives a build index, e.g. after Boot and
            // one loaded scene, CreateScene("X") gets 2; in Unity a scene made by CreateScene has
            // buildIndex -1.
            SceneData d = NewScene(sceneName);
            d.IsLoaded = true;
            s_Loaded.Add(d);
            return new Scene(d.Handle);
        }

        /// <summary>
        /// The parameters are ignored, so no local physics scene is made; Unity creates one when
        /// localPhysicsMode asks for it.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters) { return CreateScene(sceneName); }

        // ------------------------------------------------------------ loading

        private static string NameFromIndex(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildNames.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return s_BuildNames[sceneBuildIndex];
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode); }
        /// <summary>
        /// This returns default(Scene), handle 0, which DataOf never finds because handles start at
        /// 1, so IsValid is false; Unity returns the Scene that is being loaded.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { Queue(sceneName, parameters.loadSceneMode); return default(Scene); }
        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { string n = NameFromIndex(sceneBuildIndex); if (n != null) Queue(n, mode); }
        public static Scene LoadScene(int sceneBuildIndex, LoadSceneParameters parameters) { LoadScene(sceneBuildIndex, parameters.loadSceneMode); return default(Scene); }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Queue(sceneName, mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) { return Queue(sceneName, parameters.loadSceneMode); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            string n = NameFromIndex(sceneBuildIndex);
            return n != null ? Queue(n, mode) : null;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneParameters parameters) { return LoadSceneAsync(sceneBuildIndex, parameters.loadSceneMode); }

        private static AsyncOperation Queue(string sceneName, LoadSceneMode mode)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Debug.LogError("Cannot load scene: Invalid scene name (empty string) and invalid build index -1");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            op.m_Progress = 0.9f;
            s_Pending.Add(new PendingLoad { Name = sceneName, Mode = mode, Op = op });
            return op;
        }

        /// <summary>Runs queued loads whose operation allows scene activation (start of a frame).</summary>
        internal static void ProcessPendingLoads()
        {
            if (s_Pending.Count == 0) return;
            List<PendingLoad> ready = new List<PendingLoad>();
            for (int i = 0; i < s_Pending.Count;)
            {
                if (s_Pending[i].Op.allowSceneActivation)
                {
                    ready.Add(s_Pending[i]);
                    s_Pending.RemoveAt(i);
                }
                else i++;
            }
            foreach (PendingLoad p in ready)
            {
                try { Load(p); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        private static void Load(PendingLoad p)
        {
            SceneData fresh;
            if (p.Mode == LoadSceneMode.Single)
            {
                List<SceneData> old = new List<SceneData>(s_Loaded);
                foreach (SceneData d in old)
                {
                    foreach (GameObject root in d.Roots.ToArray())
                    {
                        try { Engine.DestroyNow(root); }
                        catch (Exception e) { Debug.LogError(e); }
                    }
                    d.Roots.Clear();
                }
                fresh = NewScene(p.Name);
                fresh.IsLoaded = true;
                SceneData previousActive = s_Active;
                s_Loaded.Clear();
                s_Loaded.Add(fresh);
                foreach (SceneData d in old)
                {
                    d.IsLoaded = false;
                    RaiseUnloaded(new Scene(d.Handle));
                }
                s_Active = fresh;
                Scene scene = new Scene(fresh.Handle);
                s_Building = fresh;
                try { StandInPlayerLoop.RaiseSceneBuilding(scene); }
                finally { s_Building = null; }
                Internal_SceneLoaded(scene, LoadSceneMode.Single);
                RaiseActiveChanged(new Scene(previousActive.Handle), scene);
            }
            else
            {
                fresh = NewScene(p.Name);
                fresh.IsLoaded = true;
                s_Loaded.Add(fresh);
                Scene scene = new Scene(fresh.Handle);
                s_Building = fresh;
                try { StandInPlayerLoop.RaiseSceneBuilding(scene); }
                finally { s_Building = null; }
                Internal_SceneLoaded(scene, LoadSceneMode.Additive);
            }
            p.Op.StandInComplete();
        }

        /// <summary>Raises sceneLoaded. Harmony target: keep the name and signature.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            UnityAction<Scene, LoadSceneMode> h = sceneLoaded;
            if (h == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> a in h.GetInvocationList())
            {
                try { a(scene, mode); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        private static void RaiseUnloaded(Scene scene)
        {
            UnityAction<Scene> h = sceneUnloaded;
            if (h == null) return;
            foreach (UnityAction<Scene> a in h.GetInvocationList())
            {
                try { a(scene); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        private static void RaiseActiveChanged(Scene oldScene, Scene newScene)
        {
            UnityAction<Scene, Scene> h = activeSceneChanged;
            if (h == null) return;
            foreach (UnityAction<Scene, Scene> a in h.GetInvocationList())
            {
                try { a(oldScene, newScene); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }
}
