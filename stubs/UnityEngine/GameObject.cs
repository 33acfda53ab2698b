// Stand-in for UnityEngine.GameObject (Unity engine): components, activity with OnEnable/OnDisable, tags, layers, scene membership and Find.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal SceneData m_Scene;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal bool m_BeingDestroyed;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_Name = name ?? "";
            Engine.InitGameObject(this, false);
        }

        /// <summary>Creates the object with the given components; a RectTransform in the list replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            bool rect = false;
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && typeof(RectTransform).IsAssignableFrom(t)) rect = true;
                }
            }
            Engine.InitGameObject(this, rect);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == null || typeof(Transform).IsAssignableFrom(t)) continue;
                    AddComponent(t);
                }
            }
        }

        /// <summary>Raw construction for Instantiate: attaches to the parent without lifecycle calls.</summary>
        internal GameObject(string name, bool rect, Transform parent)
        {
            m_Name = name ?? "";
            Engine.InitGameObject(this, rect);
            if (!(parent is null))
            {
                m_Scene.Roots.Remove(this);
                m_Transform.m_Parent = parent;
                parent.m_Children.Add(m_Transform);
            }
        }

        public Transform transform { get { return m_Transform; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        [Obsolete("gameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }

        /// <summary>Activates or deactivates the object; behaviours below it get Awake/OnEnable or OnDisable accordingly.</summary>
        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Engine.RefreshTree(this);
        }

        public bool isStatic { get; set; }

        public string tag
        {
            get { return m_Tag; }
            // Any string is accepted here, and null or empty becomes "Untagged"; Unity throws a
            // UnityException when the tag is not defined in the Tag Manager.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag) { return string.Equals(m_Tag, tag, StringComparison.Ordinal); }

        public int layer
        {
            get { return m_Layer; }
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_Layer = value;
            }
        }

        /// <summary>The scene of this object's root.</summary>
        public Scene scene
        {
            get
            {
                SceneData s = SceneDataOfRoot;
                return s != null ? new Scene(s.Handle) : default(Scene);
            }
        }

        internal SceneData SceneDataOfRoot
        {
            get
            {
                Transform t = m_Transform;
                while (!(t.m_Parent is null)) t = t.m_Parent;
                return t.m_GameObject.m_Scene;
            }
        }

        // ------------------------------------------------------------ components

        public T AddComponent<T>() where T : Component { return (T)Engine.AddComponent(this, typeof(T)); }

        public Component AddComponent(Type componentType) { return Engine.AddComponent(this, componentType); }

        /// <summary>
        /// Any T is searched here, and a T that matches no component gives default(T); Unity throws
        /// an ArgumentException when T is neither a Component type nor an interface.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return !(component is null);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) results.Add(t);
            }
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            GetComponents(type, list);
            return list.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) results.Add(c);
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(m_Transform, type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(m_Transform, includeInactive, results, false);
        }

        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(m_Transform, type, includeInactive, list, false);
            return list.ToArray();
        }

        private static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
        {
            GameObject g = t.m_GameObject;
            if (g.m_Destroyed) return false;
            if (!includeInactive && !g.activeInHierarchy) return false;
            foreach (Component c in g.m_Components)
            {
                if (!c.m_Destroyed && c is T x)
                {
                    into.Add(x);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.m_Children.ToArray())
            {
                if (CollectInChildren(child, includeInactive, into, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        private static bool CollectInChildren(Transform t, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            GameObject g = t.m_GameObject;
            if (g.m_Destroyed) return false;
            if (!includeInactive && !g.activeInHierarchy) return false;
            foreach (Component c in g.m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    into.Add(c);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.m_Children.ToArray())
            {
                if (CollectInChildren(child, type, includeInactive, into, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                {
                    if (!c.m_Destroyed && c is T x) return x;
                }
            }
            return default(T);
        }

        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                {
                    if (!c.m_Destroyed && c is T x) results.Add(x);
                }
            }
        }

        public Component[] GetComponentsInParent(Type type) { return GetComponentsInParent(type, false); }

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
                }
            }
            return list.ToArray();
        }

        // ------------------------------------------------------------ messages

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Deliver(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent) any |= Deliver(t.m_GameObject, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }

        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            List<GameObject> gos = new List<GameObject>();
            Engine.CollectSubtree(m_Transform, gos);
            bool any = false;
            foreach (GameObject g in gos)
            {
                if (g.activeInHierarchy) any |= Deliver(g, methodName, parameter);
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        private static bool Deliver(GameObject g, string methodName, object value)
        {
            bool any = false;
            foreach (Component c in g.m_Components.ToArray())
            {
                // Disabled behaviours and behaviours on inactive objects are both skipped here;
                // Unity still delivers SendMessage to a disabled script on an active object.
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                for (Type k = c.GetType(); k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                {
                    MethodInfo found = null;
                    foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name != methodName) continue;
                        int n = mi.GetParameters().Length;
                        if (n == 0 || (n == 1 && (value == null || mi.GetParameters()[0].ParameterType.IsInstanceOfType(value)))) { found = mi; break; }
                    }
                    if (found == null) continue;
                    any = true;
                    try { found.Invoke(c, found.GetParameters().Length == 0 ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Debug.LogError(e.InnerException ?? e); }
                    break;
                }
            }
            return any;
        }

        // ------------------------------------------------------------ static lookups

        /// <summary>Finds an active object by name, or by path ("Root/Child/Leaf") when the name contains '/'.</summary>
        public static GameObject Find(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (name.IndexOf('/') >= 0)
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                string rest = slash < 0 ? null : path.Substring(slash + 1);
                foreach (SceneData s in SceneManager.AllSceneData())
                {
                    foreach (GameObject root in s.Roots.ToArray())
                    {
                        if (root.m_Destroyed || root.m_Name != rootName) continue;
                        Transform t = rest == null ? root.m_Transform : root.m_Transform.Find(rest);
                        if (!(t is null) && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                    }
                }
                return null;
            }
            foreach (SceneData s in SceneManager.AllSceneData())
            {
                foreach (GameObject root in s.Roots.ToArray())
                {
                    GameObject hit = FindActive(root.m_Transform, name);
                    if (!(hit is null)) return hit;
                }
            }
            return null;
        }

        private static GameObject FindActive(Transform t, string name)
        {
            GameObject g = t.m_GameObject;
            if (g.m_Destroyed || !g.m_ActiveSelf) return null;
            if (g.m_Name == name) return g;
            foreach (Transform c in t.m_Children)
            {
                GameObject hit = FindActive(c, name);
                if (!(hit is null)) return hit;
            }
            return null;
        }
    }
}
