// Stand-in for the Unity engine's player loop and object registry: lifecycle messages, end-of-frame destruction, Instantiate, object queries, plus the StandInPlayerLoop driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the stand-in engine: the host (or a test) calls Frame to run one frame; nothing runs by itself.
    /// Single-threaded: call from one thread only.
    /// </summary>
    public static class StandInPlayerLoop
    {
        /// <summary>Raised when a newly loaded scene has become active, before SceneManager.sceneLoaded/activeSceneChanged, so a game stand-in can populate it. New objects go into that scene.</summary>
        public static event Action<Scene> SceneBuilding;

        /// <summary>Set by Application.Quit(); the host should then call Quit() and stop.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>True once Quit() has run.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Destroys every object immediately, clears scenes, input, pending loads and web requests (the clock keeps running, as in one process); then an empty active scene "Boot".</summary>
        public static void Reset()
        {
            Debug.SetMainThread();
            Engine.InFrame = false;
            Engine.InEndOfFrame = false;
            Engine.DestroyEverything();
            Engine.ClearAll();
            Coroutines.Clear();
            Time.ResetStandIn();
            Input.ResetStandIn();
            PlayerPrefs.DeleteAll();
            Shader.ResetStandIn();
            RenderSettings.ResetStandIn();
            GUIUtility.systemCopyBuffer = "";
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            EventSystems.EventSystem.ResetStandIn();
            UI.Selectable.ResetStandIn();
            Networking.WebRequests.DropAll();
            SceneManager.ResetStandIn();
            QuitRequested = false;
            HasQuit = false;
        }

        /// <summary>
        /// One frame: pending scene loads, time advance (deltaTime = dt * timeScale), Start for new behaviours,
        /// FixedUpdate, Update, Invoke calls, coroutines, LateUpdate, web-request completions, end-of-frame
        /// coroutines, end-of-frame destroys, input cleared.
        /// </summary>
        public static void Frame(float deltaSeconds)
        {
            if (Engine.InFrame) throw new InvalidOperationException("StandInPlayerLoop.Frame was called from inside a frame.");
            if (float.IsNaN(deltaSeconds) || deltaSeconds < 0f) deltaSeconds = 0f;
            Engine.InFrame = true;
            Debug.SetMainThread();
            try
            {
                SceneManager.ProcessPendingLoads();
                Time.Advance(deltaSeconds);
                Input.BeginFrame();
                Engine.RunStarts();
                // FixedUpdate runs exactly once for each call to Frame, whatever the delta. Unity
                // instead steps FixedUpdate on a fixed timestep, so one Unity frame can run it
                // zero, one or several times.
                Engine.RunPhase(Engine.Phase.FixedUpdate);
                Engine.RunPhase(Engine.Phase.Update);
                Engine.RunInvokes();
                Coroutines.RunPhase();
                Engine.RunPhase(Engine.Phase.LateUpdate);
                Networking.WebRequests.ApplyCompletions();
                Engine.InEndOfFrame = true;
                Coroutines.RunEndOfFrame();
                Engine.ProcessDestroyQueue(false);
                Input.EndFrame();
            }
            finally
            {
                Engine.InEndOfFrame = false;
                Engine.InFrame = false;
            }
        }

        /// <summary>Runs frames of at most <paramref name="step"/> seconds until the clock has advanced by <paramref name="seconds"/>.</summary>
        public static void RunSeconds(float seconds, float step = 1f / 30f)
        {
            if (!(step > 0f)) step = 1f / 30f;
            double remaining = seconds;
            while (remaining > 1e-6)
            {
                float dt = (float)Math.Min(step, remaining);
                Frame(dt);
                remaining -= dt;
            }
        }

        /// <summary>OnApplicationQuit on every live behaviour, Application.quitting, then destroys everything (OnDisable/OnDestroy).</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Engine.SnapshotBehaviours())
            {
                if (b.m_Destroyed || !b.m_Awoken || b.m_GameObject is null || !b.m_GameObject.activeInHierarchy) continue;
                Engine.InvokeScript(b, b.m_Methods.OnApplicationQuit);
            }
            Application.RaiseQuitting();
            Engine.DestroyEverything();
            Engine.ClearAll();
            Coroutines.Clear();
            Networking.WebRequests.DropAll();
            HasQuit = true;
        }

        internal static void RaiseSceneBuilding(Scene scene)
        {
            Action<Scene> handlers = SceneBuilding;
            if (handlers == null) return;
            foreach (Action<Scene> h in handlers.GetInvocationList())
            {
                try { h(scene); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }

    /// <summary>Lifecycle methods a script type declares (found by name, any visibility, up the class chain).</summary>
    internal sealed class ScriptMethods
    {
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public int ExecutionOrder;

        private static readonly Dictionary<Type, ScriptMethods> s_Cache = new Dictionary<Type, ScriptMethods>();

        public static ScriptMethods For(Type t)
        {
            lock (s_Cache)
            {
                ScriptMethods m;
                if (s_Cache.TryGetValue(t, out m)) return m;
                m = new ScriptMethods
                {
                    Awake = Find(t, "Awake"),
                    OnEnable = Find(t, "OnEnable"),
                    Start = Find(t, "Start"),
                    Update = Find(t, "Update"),
                    LateUpdate = Find(t, "LateUpdate"),
                    FixedUpdate = Find(t, "FixedUpdate"),
                    OnDisable = Find(t, "OnDisable"),
                    OnDestroy = Find(t, "OnDestroy"),
                    OnApplicationQuit = Find(t, "OnApplicationQuit"),
                };
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                m.ExecutionOrder = order != null ? order.order : 0;
                s_Cache[t] = m;
                return m;
            }
        }

        internal static MethodInfo Find(Type t, string name)
        {
            for (Type k = t; k != null && k != typeof(Object) && k != typeof(object); k = k.BaseType)
            {
                MethodInfo mi = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null && !mi.IsAbstract && !mi.ContainsGenericParameters) return mi;
            }
            return null;
        }
    }

    internal sealed class RefComparer : IEqualityComparer<object>
    {
        public static readonly RefComparer Instance = new RefComparer();
        public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
        public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
    }

    /// <summary>The stand-in engine's registry and lifecycle machinery.</summary>
    internal static class Engine
    {
        internal enum Phase { FixedUpdate, Update, LateUpdate }

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static bool s_GameObjectsDirty;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static bool s_BehavioursDirty;
        private static long s_BehaviourSeq;

        private static readonly object s_AssetLock = new object();
        private static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();
        private static int s_AssetPruneAt = 1024;

        [ThreadStatic] internal static GameObject ConstructingGameObject;

        internal static bool InFrame;
        internal static bool InEndOfFrame;

        private struct PendingDestroy { public Object Obj; public double Due; }
        private static readonly List<PendingDestroy> s_DestroyQueue = new List<PendingDestroy>();

        internal sealed class DelayedCall
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public double Repeat;
            public bool Cancelled;
        }
        private static readonly List<DelayedCall> s_Invokes = new List<DelayedCall>();

        private static readonly List<MonoBehaviour> s_Buffer = new List<MonoBehaviour>();

        // ------------------------------------------------------------ registration

        internal static void RegisterAsset(Object o)
        {
            lock (s_AssetLock)
            {
                s_Assets.Add(new WeakReference<Object>(o));
                if (s_Assets.Count >= s_AssetPruneAt)
                {
                    s_Assets.RemoveAll(w => { Object x; return !w.TryGetTarget(out x) || x.m_Destroyed; });
                    s_AssetPruneAt = Math.Max(1024, s_Assets.Count * 2);
                }
            }
        }

        internal static List<Object> LiveAssets()
        {
            List<Object> list = new List<Object>();
            lock (s_AssetLock)
            {
                foreach (WeakReference<Object> w in s_Assets)
                {
                    Object x;
                    if (w.TryGetTarget(out x) && !x.m_Destroyed) list.Add(x);
                }
            }
            return list;
        }

        internal static void InitGameObject(GameObject go, bool rect)
        {
            GameObject prev = ConstructingGameObject;
            ConstructingGameObject = go;
            try { go.m_Transform = rect ? new RectTransform() : new Transform(); }
            finally { ConstructingGameObject = prev; }
            go.m_Transform.m_GameObject = go;
            go.m_Components.Add(go.m_Transform);
            GameObjects.Add(go);
            SceneData scene = SceneManager.CreationScene;
            go.m_Scene = scene;
            scene.Roots.Add(go);
        }

        internal static void RegisterBehaviour(MonoBehaviour b)
        {
            b.m_Methods = ScriptMethods.For(b.GetType());
            b.m_Seq = ++s_BehaviourSeq;
            int order = b.m_Methods.ExecutionOrder;
            int idx = Behaviours.Count;
            if (order != 0 || (Behaviours.Count > 0 && Behaviours[Behaviours.Count - 1].m_Methods.ExecutionOrder > order))
            {
                idx = 0;
                while (idx < Behaviours.Count && Behaviours[idx].m_Methods.ExecutionOrder <= order) idx++;
            }
            Behaviours.Insert(idx, b);
        }

        private static void CompactIfDirty()
        {
            if (s_GameObjectsDirty)
            {
                GameObjects.RemoveAll(g => g.m_Destroyed);
                s_GameObjectsDirty = false;
            }
            if (s_BehavioursDirty)
            {
                Behaviours.RemoveAll(b => b.m_Destroyed);
                s_BehavioursDirty = false;
            }
        }

        internal static List<MonoBehaviour> SnapshotBehaviours()
        {
            CompactIfDirty();
            return new List<MonoBehaviour>(Behaviours);
        }

        // ------------------------------------------------------------ components

        private static readonly Dictionary<Type, Type> s_DisallowBase = new Dictionary<Type, Type>();

        private static Type DisallowBase(Type t)
        {
            lock (s_DisallowBase)
            {
                Type r;
                if (s_DisallowBase.TryGetValue(t, out r)) return r;
                r = null;
                for (Type k = t; k != null && k != typeof(Component); k = k.BaseType)
                {
                    if (k.IsDefined(typeof(DisallowMultipleComponent), false)) r = k;
                }
                s_DisallowBase[t] = r;
                return r;
            }
        }

        internal static Component AddComponent(GameObject go, Type t)
        {
            if (t == null) throw new ArgumentNullException("componentType");
            if (go is null || go.m_Destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (!typeof(Component).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent asking for invalid type '" + t.FullName + "'");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t == typeof(RectTransform) && !(go.m_Transform is RectTransform)) return ReplaceWithRectTransform(go);
                return t.IsInstanceOfType(go.m_Transform) ? go.m_Transform : null;
            }
            Type disallow = DisallowBase(t);
            if (disallow != null)
            {
                foreach (Component existing in go.m_Components)
                {
                    if (existing.m_Destroyed || !disallow.IsInstanceOfType(existing)) continue;
                    if (existing.GetType() == t)
                        Debug.LogError("Can't add component '" + t.Name + "' to " + go.name + " because such a component is already added to the game object!");
                    else
                        Debug.LogError("Can't add component '" + t.Name + "' to " + go.name + " because it conflicts with the existing '" + existing.GetType().Name + "' derived component!");
                    return null;
                }
            }
            foreach (RequireComponent req in t.GetCustomAttributes(typeof(RequireComponent), true))
            {
                EnsureRequired(go, req.m_Type0);
                EnsureRequired(go, req.m_Type1);
                EnsureRequired(go, req.m_Type2);
            }
            if (go.m_Destroyed) return null;

            Component c;
            GameObject prev = ConstructingGameObject;
            ConstructingGameObject = go;
            try
            {
                c = (Component)Activator.CreateInstance(t, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException ?? e);
                return null;
            }
            finally
            {
                ConstructingGameObject = prev;
            }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) RegisterBehaviour(mb);
            RefreshComponent(c);
            return c;
        }

        private static void EnsureRequired(GameObject go, Type req)
        {
            if (req == null || go.m_Destroyed) return;
            if (typeof(Transform).IsAssignableFrom(req))
            {
                if (req == typeof(RectTransform) && !(go.m_Transform is RectTransform)) ReplaceWithRectTransform(go);
                return;
            }
            if (go.GetComponent(req) != null) return;
            if (req.IsAbstract || req.IsInterface) return;
            AddComponent(go, req);
        }

        private static RectTransform ReplaceWithRectTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            RectTransform rt;
            GameObject prev = ConstructingGameObject;
            ConstructingGameObject = go;
            try { rt = new RectTransform(); }
            finally { ConstructingGameObject = prev; }
            rt.m_GameObject = go;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (!(old.m_Parent is null))
            {
                int idx = old.m_Parent.m_Children.IndexOf(old);
                if (idx >= 0) old.m_Parent.m_Children[idx] = rt;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rt;
                rt.m_Children.Add(child);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            int ci = go.m_Components.IndexOf(old);
            go.m_Components[ci] = rt;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            rt.SetLocalPositionCore(old.m_LocalPosition);
            return rt;
        }

        /// <summary>Brings one component's Awake / OnEnable / OnDisable state in line with its object's activity and enabled flag.</summary>
        internal static void RefreshComponent(Component c)
        {
            if (c.m_Destroyed) return;
            GameObject go = c.m_GameObject;
            if (go is null || go.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                c.Internal_Awake();
                if (c.m_Destroyed || go.m_Destroyed) return;
                active = go.activeInHierarchy;
            }
            bool want = active && c.Internal_EnabledFlag;
            if (want && !c.m_CallbackEnabled)
            {
                c.m_CallbackEnabled = true;
                c.Internal_OnEnable();
            }
            else if (!want && c.m_CallbackEnabled)
            {
                c.m_CallbackEnabled = false;
                c.Internal_OnDisable();
            }
            if (!active && c is MonoBehaviour mb) Coroutines.StopAll(mb);
        }

        internal static void CollectSubtree(Transform t, List<GameObject> into)
        {
            into.Add(t.m_GameObject);
            for (int i = 0; i < t.m_Children.Count; i++) CollectSubtree(t.m_Children[i], into);
        }

        internal static void RefreshTree(GameObject root)
        {
            if (root is null || root.m_Destroyed) return;
            List<GameObject> gos = new List<GameObject>();
            CollectSubtree(root.m_Transform, gos);
            foreach (GameObject g in gos)
            {
                if (g.m_Destroyed) continue;
                Component[] comps = g.m_Components.ToArray();
                foreach (Component c in comps) RefreshComponent(c);
            }
        }

        // ------------------------------------------------------------ destroy

        internal static void ScheduleDestroy(Object obj, float t)
        {
            double due = Time.timeAsDouble + Math.Max(0f, t);
            s_DestroyQueue.Add(new PendingDestroy { Obj = obj, Due = due });
        }

        internal static void ProcessDestroyQueue(bool all)
        {
            for (int guard = 0; guard < 100; guard++)
            {
                double now = Time.timeAsDouble + 1e-9;
                List<Object> due = null;
                for (int i = 0; i < s_DestroyQueue.Count;)
                {
                    if (all || s_DestroyQueue[i].Due <= now)
                    {
                        if (due == null) due = new List<Object>();
                        due.Add(s_DestroyQueue[i].Obj);
                        s_DestroyQueue.RemoveAt(i);
                    }
                    else i++;
                }
                if (due == null) return;
                foreach (Object o in due)
                {
                    try { DestroyNow(o); }
                    catch (Exception e) { Debug.LogError(e); }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.m_Destroyed = true;
                try { obj.StandInOnAssetDestroyed(); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_BeingDestroyed) return;
            List<GameObject> gos = new List<GameObject>();
            CollectSubtree(go.m_Transform, gos);
            foreach (GameObject g in gos) g.m_BeingDestroyed = true;
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_CallbackEnabled)
                    {
                        c.m_CallbackEnabled = false;
                        c.Internal_OnDisable();
                    }
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed || !c.m_Awoken || c.m_DestroyCalled) continue;
                    c.m_DestroyCalled = true;
                    c.Internal_OnDestroy();
                }
            }
            gos.Clear();
            CollectSubtree(go.m_Transform, gos);
            Transform t = go.m_Transform;
            if (!(t.m_Parent is null)) t.m_Parent.m_Children.Remove(t);
            else if (go.m_Scene != null) go.m_Scene.Roots.Remove(go);
            foreach (GameObject g in gos)
            {
                g.m_Destroyed = true;
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    c.m_CallbackEnabled = false;
                }
            }
            s_GameObjectsDirty = true;
            s_BehavioursDirty = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_CallbackEnabled)
            {
                c.m_CallbackEnabled = false;
                c.Internal_OnDisable();
            }
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c.m_Awoken && !c.m_DestroyCalled)
            {
                c.m_DestroyCalled = true;
                c.Internal_OnDestroy();
            }
            if (!(c.m_GameObject is null)) c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
            s_BehavioursDirty = true;
        }

        internal static void DestroyEverything()
        {
            s_DestroyQueue.Clear();
            foreach (SceneData s in SceneManager.AllSceneData())
            {
                foreach (GameObject root in s.Roots.ToArray())
                {
                    try { DestroyNow(root); }
                    catch (Exception e) { Debug.LogError(e); }
                }
            }
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (go.m_Destroyed) continue;
                try { DestroyNow(go.m_Transform.root.gameObject); }
                catch (Exception e) { Debug.LogError(e); }
            }
            foreach (Object a in LiveAssets())
            {
                try { DestroyNow(a); }
                catch (Exception e) { Debug.LogError(e); }
            }
            s_DestroyQueue.Clear();
        }

        internal static void ClearAll()
        {
            GameObjects.Clear();
            Behaviours.Clear();
            s_GameObjectsDirty = false;
            s_BehavioursDirty = false;
            lock (s_AssetLock) { s_Assets.Clear(); }
            s_DestroyQueue.Clear();
            s_Invokes.Clear();
        }

        // ------------------------------------------------------------ script calls

        internal static object InvokeScript(object target, MethodInfo m)
        {
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            return null;
        }

        internal static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                CompactIfDirty();
                s_Buffer.Clear();
                s_Buffer.AddRange(Behaviours);
                foreach (MonoBehaviour b in s_Buffer)
                {
                    if (b.m_Destroyed || !b.m_CallbackEnabled || b.m_Started) continue;
                    any = true;
                    b.m_Started = true;
                    object r = InvokeScript(b, b.m_Methods.Start);
                    if (r is IEnumerator e && !b.m_Destroyed && b.m_GameObject.activeInHierarchy)
                    {
                        try { b.StartCoroutine(e); }
                        catch (Exception ex) { Debug.LogError(ex); }
                    }
                }
                s_Buffer.Clear();
                if (!any) break;
            }
        }

        internal static void RunPhase(Phase phase)
        {
            CompactIfDirty();
            s_Buffer.Clear();
            s_Buffer.AddRange(Behaviours);
            foreach (MonoBehaviour b in s_Buffer)
            {
                if (b.m_Destroyed || !b.m_CallbackEnabled || !b.m_Started) continue;
                MethodInfo m = phase == Phase.Update ? b.m_Methods.Update
                    : phase == Phase.LateUpdate ? b.m_Methods.LateUpdate
                    : b.m_Methods.FixedUpdate;
                if (m != null) InvokeScript(b, m);
            }
            s_Buffer.Clear();
        }

        // ------------------------------------------------------------ Invoke / InvokeRepeating

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            s_Invokes.Add(new DelayedCall { Owner = owner, Method = method, Due = Time.timeAsDouble + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            foreach (DelayedCall d in s_Invokes)
            {
                if (ReferenceEquals(d.Owner, owner) && (method == null || d.Method == method)) d.Cancelled = true;
            }
            s_Invokes.RemoveAll(d => d.Cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            foreach (DelayedCall d in s_Invokes)
            {
                if (!d.Cancelled && ReferenceEquals(d.Owner, owner) && (method == null || d.Method == method)) return true;
            }
            return false;
        }

        internal static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            double now = Time.timeAsDouble + 1e-9;
            DelayedCall[] snap = s_Invokes.ToArray();
            foreach (DelayedCall d in snap)
            {
                if (d.Cancelled) continue;
                if (d.Owner.m_Destroyed) { d.Cancelled = true; continue; }
                if (d.Due > now) continue;
                if (!d.Owner.m_GameObject.activeInHierarchy && d.Repeat < 0)
                {
                    d.Cancelled = true;
                    continue;
                }
                if (d.Repeat > 0) d.Due += d.Repeat;
                else d.Cancelled = true;
                MethodInfo m = ScriptMethods.Find(d.Owner.GetType(), d.Method);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + d.Owner.GetType().Name + "." + d.Method + " couldn't be called.");
                    d.Cancelled = true;
                    continue;
                }
                InvokeScript(d.Owner, m);
            }
            s_Invokes.RemoveAll(d => d.Cancelled);
        }

        // ------------------------------------------------------------ instantiate

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot)
        {
            if (original is null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
            {
                Dictionary<object, object> map;
                return CloneTree(go, parent, worldStays, setPose, pos, rot, out map);
            }
            if (original is Component comp)
            {
                Dictionary<object, object> map;
                CloneTree(comp.m_GameObject, parent, worldStays, setPose, pos, rot, out map);
                object clone;
                return map.TryGetValue(comp, out clone) ? (Object)clone : null;
            }
            Object copy = original.StandInCloneAsset();
            copy.m_Name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot,
            out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(RefComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneStructure(src, null, map, pairs);
            root.m_Name = src.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map);

            Transform st = src.m_Transform;
            Transform rt = root.m_Transform;
            bool rect = rt is RectTransform;
            if (!rect && (parent is null || worldStays))
            {
                // The copy starts where the original stands in the world.
                rt.position = st.position;
                rt.rotation = st.rotation;
            }
            if (!(parent is null)) rt.SetParent(parent, worldStays && !rect);
            if (setPose)
            {
                rt.position = pos;
                rt.rotation = rot;
            }
            RefreshTree(root);
            return root;
        }

        private static GameObject CloneStructure(GameObject src, Transform parent, Dictionary<object, object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject g = new GameObject(src.name, src.m_Transform is RectTransform, parent);
            g.m_ActiveSelf = src.m_ActiveSelf;
            g.m_Tag = src.m_Tag;
            g.m_Layer = src.m_Layer;
            g.isStatic = src.isStatic;
            g.hideFlags = src.hideFlags;
            g.m_Transform.CopyLocalFrom(src.m_Transform);
            map[src] = g;
            map[src.m_Transform] = g.m_Transform;
            foreach (Component sc in src.m_Components.ToArray())
            {
                if (sc.m_Destroyed || sc is Transform) continue;
                Component c;
                GameObject prev = ConstructingGameObject;
                ConstructingGameObject = g;
                try { c = (Component)Activator.CreateInstance(sc.GetType(), true); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException ?? e); continue; }
                finally { ConstructingGameObject = prev; }
                c.m_GameObject = g;
                g.m_Components.Add(c);
                if (c is MonoBehaviour mb) RegisterBehaviour(mb);
                map[sc] = c;
                pairs.Add(new KeyValuePair<Component, Component>(sc, c));
            }
            foreach (Transform child in src.m_Transform.m_Children.ToArray())
            {
                if (child.m_Destroyed || child.m_GameObject.m_Destroyed) continue;
                CloneStructure(child.m_GameObject, g.m_Transform, map, pairs);
            }
            return g;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            Assembly own = typeof(Object).Assembly;
            for (Type k = src.GetType(); k != null && k != typeof(Component) && k != typeof(Object); k = k.BaseType)
            {
                bool ownType = k.Assembly == own;
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    if (!ownType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    object v = f.GetValue(src);
                    object nv;
                    if (TryRemap(v, map, out nv)) f.SetValue(dst, nv);
                }
            }
        }

        private static bool TryRemap(object v, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null) return true;
            if (v is Object o)
            {
                object m;
                if (map.TryGetValue(o, out m)) result = m;
                return true;
            }
            // A UnityEvent field is not copied, so the clone keeps whatever its own constructor or
            // field initializer built. Unity's Instantiate serializes UnityEvents and so copies
            // their persistent listeners to the clone.
            if (v is Events.UnityEventBase) return false;
            if (v is RectOffset ro)
            {
                result = new RectOffset(ro.left, ro.right, ro.top, ro.bottom);
                return true;
            }
            // Arrays get a shallow copy. Only elements that are engine Objects are remapped onto
            // the clone hierarchy, so elements of a plain [Serializable] class stay shared between
            // original and clone. Unity deep-copies serializable class elements.
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                if (typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy.GetValue(i);
                        object m;
                        if (e != null && map.TryGetValue(e, out m)) copy.SetValue(m, i);
                    }
                }
                result = copy;
                return true;
            }
            Type vt = v.GetType();
            // Only List<T> gets a fresh list; any other collection falls through below. Its
            // elements are remapped only when they are cloned Objects, and plain serializable
            // class elements stay shared. Unity deep-copies such elements.
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList copy = (IList)Activator.CreateInstance(vt);
                foreach (object e in src)
                {
                    object m;
                    copy.Add(e != null && map.TryGetValue(e, out m) ? m : e);
                }
                result = copy;
                return true;
            }
            // Any other value is assigned as the same reference. A [Serializable] class instance
            // is then shared by original and clone, and a struct holding Object references still
            // points at the original's objects. A public field of a type Unity does not serialize,
            // such as Dictionary, is also copied across here. Unity deep-copies serializable
            // classes, remaps Object references inside them and leaves unserialized types as the
            // clone's constructor made them.
            return true;
        }

        // ------------------------------------------------------------ queries

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            List<Object> l = FindAll(type, includeInactive, false, true);
            return l.Count > 0 ? l[0] : null;
        }

        internal static T[] FindAll<T>(bool includeInactive, bool sort, bool firstOnly) where T : Object
        {
            List<Object> l = FindAll(typeof(T), includeInactive, sort, firstOnly);
            T[] r = new T[l.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (T)l[i];
            return r;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool sort, bool firstOnly)
        {
            List<Object> result = new List<Object>();
            if (type == null) return result;
            CompactIfDirty();
            bool wantsGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantsComp = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            GameObject[] gos = GameObjects.ToArray();
            foreach (GameObject go in gos)
            {
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantsGo) result.Add(go);
                if (wantsComp)
                {
                    foreach (Component c in go.m_Components)
                    {
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
                    }
                }
                if (firstOnly && result.Count > 0) return result;
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (Object a in LiveAssets())
                {
                    if (type.IsInstanceOfType(a)) result.Add(a);
                    if (firstOnly && result.Count > 0) return result;
                }
            }
            if (sort) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }
    }
}
