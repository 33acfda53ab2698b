// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): the component model, enabled flag, script lifecycle, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_CallbackEnabled;
        [NonSerialized] internal bool m_DestroyCalled;

        public Component()
        {
            m_GameObject = Engine.ConstructingGameObject;
        }

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject is null ? null : m_GameObject.m_Transform; } }

        internal override string GetNameCore() { return m_GameObject is null ? m_Name : m_GameObject.m_Name; }

        internal override void SetNameCore(string value)
        {
            if (m_GameObject is null) m_Name = value ?? "";
            else m_GameObject.m_Name = value ?? "";
        }

        public string tag
        {
            get { return m_GameObject is null ? "Untagged" : m_GameObject.tag; }
            set { if (!(m_GameObject is null)) m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return !(m_GameObject is null) && m_GameObject.CompareTag(tag); }

        // Lifecycle hooks the engine calls; MonoBehaviour forwards them to script methods, native stand-ins override them.
        internal virtual bool Internal_EnabledFlag { get { return true; } }
        internal virtual void Internal_Awake() { }
        internal virtual void Internal_OnEnable() { }
        internal virtual void Internal_OnDisable() { }
        internal virtual void Internal_OnDestroy() { }

        public T GetComponent<T>() { return m_GameObject is null ? default(T) : m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject is null ? null : m_GameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_GameObject is null ? null : m_GameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return !(component is null); }
        public T[] GetComponents<T>() { return m_GameObject is null ? new T[0] : m_GameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { if (!(m_GameObject is null)) m_GameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_GameObject is null ? new Component[0] : m_GameObject.GetComponents(type); }
        public void GetComponents(Type type, List<Component> results) { if (!(m_GameObject is null)) m_GameObject.GetComponents(type, results); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject is null ? default(T) : m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type t) { return GetComponentInChildren(t, false); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return m_GameObject is null ? null : m_GameObject.GetComponentInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject is null ? new T[0] : m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { if (!(m_GameObject is null)) m_GameObject.GetComponentsInChildren(includeInactive, result); }
        public Component[] GetComponentsInChildren(Type t) { return GetComponentsInChildren(t, false); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return m_GameObject is null ? new Component[0] : m_GameObject.GetComponentsInChildren(t, includeInactive); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject is null ? default(T) : m_GameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type t) { return GetComponentInParent(t, false); }
        public Component GetComponentInParent(Type t, bool includeInactive) { return m_GameObject is null ? null : m_GameObject.GetComponentInParent(t, includeInactive); }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject is null ? new T[0] : m_GameObject.GetComponentsInParent<T>(includeInactive); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { if (!(m_GameObject is null)) m_GameObject.GetComponentsInParent(includeInactive, results); }
        public Component[] GetComponentsInParent(Type t) { return GetComponentsInParent(t, false); }
        public Component[] GetComponentsInParent(Type t, bool includeInactive) { return m_GameObject is null ? new Component[0] : m_GameObject.GetComponentsInParent(t, includeInactive); }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { if (!(m_GameObject is null)) m_GameObject.SendMessage(methodName, value, options); }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { if (!(m_GameObject is null)) m_GameObject.SendMessageUpwards(methodName, value, options); }
        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { if (!(m_GameObject is null)) m_GameObject.BroadcastMessage(methodName, parameter, options); }
    }

    /// <summary>A component that can be enabled or disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.RefreshComponent(this);
            }
        }

        public bool isActiveAndEnabled { get { return !m_Destroyed && m_CallbackEnabled; } }

        internal override bool Internal_EnabledFlag { get { return m_Enabled; } }
    }

    /// <summary>
    /// Base of scripts. The engine calls Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable,
    /// OnDestroy and OnApplicationQuit when the script declares them (any visibility).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal ScriptMethods m_Methods;
        [NonSerialized] internal long m_Seq;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public MonoBehaviour() { }

        internal override void Internal_Awake() { Engine.InvokeScript(this, Methods.Awake); }
        internal override void Internal_OnEnable() { Engine.InvokeScript(this, Methods.OnEnable); }
        internal override void Internal_OnDisable() { Engine.InvokeScript(this, Methods.OnDisable); }

        internal override void Internal_OnDestroy()
        {
            Engine.InvokeScript(this, Methods.OnDestroy);
            Engine.CancelInvokes(this, null);
        }

        private ScriptMethods Methods { get { return m_Methods ?? (m_Methods = ScriptMethods.For(GetType())); } }

        public static void print(object message) { Debug.Log(message); }

        // ------------------------------------------------------------ coroutines

        public Coroutine StartCoroutine(IEnumerator routine) { return Coroutines.Start(this, routine, null); }

        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            if (methodName == null) throw new ArgumentNullException("methodName");
            MethodInfo m = null;
            for (Type k = GetType(); k != null && m == null; k = k.BaseType)
            {
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != methodName || !typeof(IEnumerator).IsAssignableFrom(mi.ReturnType)) continue;
                    int n = mi.GetParameters().Length;
                    if ((value == null && n == 0) || (value != null && n == 1)) { m = mi; break; }
                }
            }
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator e;
            try { e = (IEnumerator)m.Invoke(this, value == null ? null : new[] { value }); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException ?? ex); return null; }
            return Coroutines.Start(this, e, methodName);
        }

        [Obsolete("StartCoroutine_Auto has been deprecated. Use StartCoroutine instead")]
        public Coroutine StartCoroutine_Auto(IEnumerator routine) { return StartCoroutine(routine); }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            if (!ReferenceEquals(routine.m_Owner, this)) return;
            Coroutines.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                if (ReferenceEquals(c.m_Routine, routine)) Coroutines.Stop(c);
            }
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                if (c.m_MethodName == methodName) Coroutines.Stop(c);
            }
        }

        // ------------------------------------------------------------ Invoke

        public void Invoke(string methodName, float time) { Engine.AddInvoke(this, methodName, time, -1f); }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f)
                throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            Engine.AddInvoke(this, methodName, time, repeatRate <= 0f ? -1f : repeatRate);
        }

        public bool IsInvoking() { return Engine.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return Engine.IsInvoking(this, methodName); }
    }
}
