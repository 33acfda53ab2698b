// Stand-in for UnityEngine.Object (Unity engine): names, instance ids, "fake null" after destruction, Destroy/Instantiate and the object queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException() { }
        public MissingComponentException(string message) : base(message) { }
    }

    public class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException() { }
        public UnassignedReferenceException(string message) : base(message) { }
    }

    /// <summary>
    /// Base of every engine object. A destroyed object still exists as a C# reference but compares
    /// equal to null (== null, implicit bool false), as in the engine.
    /// </summary>
    public class Object
    {
        private static int s_NextInstanceId;

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
            if (!(this is GameObject) && !(this is Component))
            {
                Engine.RegisterAsset(this);
            }
        }

        public string name
        {
            get { return GetNameCore(); }
            set { SetNameCore(value); }
        }

        internal virtual string GetNameCore() { return m_Name; }
        internal virtual void SetNameCore(string value) { m_Name = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        /// <summary>Alive = not destroyed. Used by the fake-null comparisons.</summary>
        internal bool NativeAlive { get { return !m_Destroyed; } }

        public override int GetHashCode() { return m_InstanceID; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o is null && other != null) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString()
        {
            if (m_Destroyed) return "null";
            return name + " (" + GetType().FullName + ")";
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = lhs is null;
            bool rhsNull = rhs is null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return !lhs.NativeAlive;
            if (lhsNull) return !rhs.NativeAlive;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
        public static implicit operator bool(Object exists) { return !CompareBaseObjects(exists, null); }

        /// <summary>Copy used by Instantiate for objects that are not GameObjects or components.</summary>
        internal virtual Object StandInCloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
            copy.m_Destroyed = false;
            Engine.RegisterAsset(copy);
            return copy;
        }

        /// <summary>Called when an asset-like object (not a GameObject or component) is destroyed.</summary>
        internal virtual void StandInOnAssetDestroyed() { }

        // ---------------------------------------------------------------- destroy

        /// <summary>Destroys the object at the end of the current frame (or of the next frame when called between frames).</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so an asset is destroyed like any other
        /// object; Unity instead refuses to destroy an asset and reports an error unless this flag
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            Engine.DestroyNow(obj);
        }

        /// <summary>Moves the object's root GameObject into the "DontDestroyOnLoad" scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null || target.m_Destroyed) return;
            GameObject go = target as GameObject;
            if (go is null && target is Component c) go = c.m_GameObject;
            if (go is null) return;
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go);
        }

        // ---------------------------------------------------------------- instantiate

        public static Object Instantiate(Object original)
        {
            return Engine.Instantiate(original, null, true, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Engine.Instantiate(original, parent, false, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Engine.Instantiate(original, parent, instantiateInWorldSpace, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Engine.Instantiate(original, null, true, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Engine.Instantiate(original, parent, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Instantiate(original, null, true, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, false, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, worldPositionStays, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Instantiate(original, null, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Engine.Instantiate(original, parent, true, true, position, rotation);
        }

        // ---------------------------------------------------------------- queries

        public static T FindObjectOfType<T>() where T : Object { return (T)Engine.FindFirst(typeof(T), false); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return (T)Engine.FindFirst(typeof(T), includeInactive); }
        public static Object FindObjectOfType(Type type) { return Engine.FindFirst(type, false); }
        public static Object FindObjectOfType(Type type, bool includeInactive) { return Engine.FindFirst(type, includeInactive); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindAll<T>(false, false, false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return Engine.FindAll<T>(includeInactive, false, false); }
        public static Object[] FindObjectsOfType(Type type) { return Engine.FindAll(type, false, false, false).ToArray(); }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) { return Engine.FindAll(type, includeInactive, false, false).ToArray(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.FindAll<T>(false, sortMode == FindObjectsSortMode.InstanceID, false);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID, false);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return Engine.FindAll(type, false, sortMode == FindObjectsSortMode.InstanceID, false).ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return Engine.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID, false).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object { return (T)Engine.FindFirst(typeof(T), false); }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)Engine.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }
        public static Object FindFirstObjectByType(Type type) { return Engine.FindFirst(type, false); }
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            return Engine.FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);
        }

        public static T FindAnyObjectByType<T>() where T : Object { return (T)Engine.FindFirst(typeof(T), false); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)Engine.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }
        public static Object FindAnyObjectByType(Type type) { return Engine.FindFirst(type, false); }
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            return Engine.FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);
        }
    }

    /// <summary>Data object that is not attached to a GameObject. Awake/OnEnable at creation, OnDisable/OnDestroy when destroyed.</summary>
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + (type != null ? type.Name : "null") + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Name = "";
            ScriptMethods m = ScriptMethods.For(type);
            Engine.InvokeScript(so, m.Awake);
            Engine.InvokeScript(so, m.OnEnable);
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(className, false);
                if (t != null) return CreateInstance(t);
            }
            Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
            return null;
        }

        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        internal override void StandInOnAssetDestroyed()
        {
            ScriptMethods m = ScriptMethods.For(GetType());
            Engine.InvokeScript(this, m.OnDisable);
            Engine.InvokeScript(this, m.OnDestroy);
        }
    }
}
