// Stand-in for UnityEngine.Transform and RectTransform (Unity engine): hierarchy, sibling order, paths, local/world position, rotation, scale and the UI rect model.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Transform and RectTransform. Each transform holds a local position,
    /// rotation and scale, a parent link and a child list. World values come from walking up the
    /// parent chain, applying scale, rotation and offset at each level. SetParent moves a transform
    /// between its parent's child list and its scene's root list, optionally restores the world
    /// pose, then calls Engine.RefreshTree. RectTransform overrides the local-position hooks so x
    /// and y come from anchors, pivot and anchoredPosition inside the parent's rect, and a root
    /// canvas that is not world space is treated as filling the screen.
    /// </summary>
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        [NonSerialized] internal Vector3 m_LocalPosition;
        [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal virtual Vector3 GetLocalPositionCore() { return m_LocalPosition; }
        internal virtual void SetLocalPositionCore(Vector3 v) { m_LocalPosition = v; }

        internal virtual void CopyLocalFrom(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalRotation = src.m_LocalRotation;
            m_LocalScale = src.m_LocalScale;
        }

        public bool hasChanged { get; set; }

        // ------------------------------------------------------------ local / world values

        public Vector3 localPosition
        {
            get { return GetLocalPositionCore(); }
            set { SetLocalPositionCore(value); hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; hasChanged = true; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 position
        {
            get { return m_Parent is null ? GetLocalPositionCore() : m_Parent.TransformPoint(GetLocalPositionCore()); }
            set { localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            // This stub multiplies the parent and local scales axis by axis and ignores rotation.
            // Unity derives lossyScale from the world matrix, so the two differ under a rotated
            // parent with non-uniform scale. SetParent's world-scale restore relies on this value.
            get { return m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = GetLocalPositionCore() + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent is null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent is null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - GetLocalPositionCore());
            return new Vector3(SafeDiv(p.x, m_LocalScale.x), SafeDiv(p.y, m_LocalScale.y), SafeDiv(p.z, m_LocalScale.z));
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 InverseTransformDirection(float x, float y, float z) { return InverseTransformDirection(new Vector3(x, y, z)); }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent is null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent is null ? vector : m_Parent.InverseTransformVector(vector);
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(SafeDiv(v.x, m_LocalScale.x), SafeDiv(v.y, m_LocalScale.y), SafeDiv(v.z, m_LocalScale.z));
        }

        private static float SafeDiv(float a, float b) { return b == 0f ? 0f : a / b; }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }

        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
        public void Translate(float x, float y, float z, Space relativeTo) { Translate(new Vector3(x, y, z), relativeTo); }
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo is null) position += translation;
            else position += relativeTo.TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self); }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }
        public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void LookAt(Transform target) { if (!(target is null)) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (!(target is null)) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ------------------------------------------------------------ hierarchy

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>Re-parents; with worldPositionStays the world position, rotation and scale are kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_Destroyed || m_GameObject is null || m_GameObject.m_Destroyed) return;
            if (ReferenceEquals(parent, m_Parent)) return;
            if (!(parent is null) && (parent.m_Destroyed || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot set the parent of the GameObject '" + name + "' because it would create a cycle or the new parent is destroyed.");
                return;
            }
            Vector3 wp = default(Vector3);
            Quaternion wr = default(Quaternion);
            Vector3 ws = default(Vector3);
            bool keep = worldPositionStays;
            if (keep)
            {
                wp = position;
                wr = rotation;
                ws = lossyScale;
            }
            SceneData scene = m_GameObject.SceneDataOfRoot;
            if (!(m_Parent is null)) m_Parent.m_Children.Remove(this);
            else if (m_GameObject.m_Scene != null) m_GameObject.m_Scene.Roots.Remove(m_GameObject);
            m_Parent = parent;
            if (!(parent is null))
            {
                parent.m_Children.Add(this);
            }
            else
            {
                m_GameObject.m_Scene = scene ?? SceneManager.CreationScene;
                m_GameObject.m_Scene.Roots.Add(m_GameObject);
            }
            if (keep)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            hasChanged = true;
            Engine.RefreshTree(m_GameObject);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.m_Parent is null)) t = t.m_Parent;
                return t;
            }
        }

        public int childCount { get { return m_Children.Count; } }

        public int hierarchyCount
        {
            get
            {
                int n = 1;
                foreach (Transform c in m_Children) n += c.hierarchyCount;
                return n;
            }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>Finds a child by name or by a path of names ("A/B/C"), inactive children included.</summary>
        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException("name");
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.m_Children)
                {
                    if (!c.m_Destroyed && c.m_GameObject.m_Name == part) { next = c; break; }
                }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        [Obsolete("FindChild has been deprecated. Use Find instead (UnityUpgradable) -> Find([mscorlib] System.String)", false)]
        public Transform FindChild(string n) { return Find(n); }

        /// <summary>True when this transform is <paramref name="parent"/> or lies below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; !(t is null); t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        private List<Transform> SiblingList(out List<GameObject> roots)
        {
            roots = null;
            if (!(m_Parent is null)) return m_Parent.m_Children;
            roots = m_GameObject.m_Scene != null ? m_GameObject.m_Scene.Roots : null;
            return null;
        }

        public void SetSiblingIndex(int index)
        {
            List<GameObject> roots;
            List<Transform> sib = SiblingList(out roots);
            if (sib != null)
            {
                sib.Remove(this);
                sib.Insert(Mathf.Clamp(index, 0, sib.Count), this);
            }
            else if (roots != null)
            {
                roots.Remove(m_GameObject);
                roots.Insert(Mathf.Clamp(index, 0, roots.Count), m_GameObject);
            }
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
    }

    /// <summary>
    /// UI rectangle: anchors, pivot, anchoredPosition and sizeDelta relative to the parent's rect. A root
    /// Canvas (not world space) fills the screen (1920x1080 divided by its scale factor).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        [NonSerialized] internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [NonSerialized] internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [NonSerialized] internal Vector2 m_AnchoredPosition;
        [NonSerialized] internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [NonSerialized] internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        internal override void CopyLocalFrom(Transform src)
        {
            base.CopyLocalFrom(src);
            if (src is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin;
                m_AnchorMax = r.m_AnchorMax;
                m_AnchoredPosition = r.m_AnchoredPosition;
                m_SizeDelta = r.m_SizeDelta;
                m_Pivot = r.m_Pivot;
            }
        }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; hasChanged = true; } }
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; hasChanged = true; } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; hasChanged = true; } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; hasChanged = true; } }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
                hasChanged = true;
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
                hasChanged = true;
            }
        }

        internal bool IsDrivenByRootCanvas
        {
            get
            {
                if (m_GameObject is null) return false;
                Canvas c = m_GameObject.GetComponent<Canvas>();
                if (c is null || c.renderMode == RenderMode.WorldSpace) return false;
                for (Transform t = m_Parent; !(t is null); t = t.m_Parent)
                {
                    Canvas pc = t.m_GameObject.GetComponent<Canvas>();
                    if (!(pc is null) && pc.enabled) return false;
                }
                return true;
            }
        }

        private Rect ParentRect()
        {
            RectTransform p = m_Parent as RectTransform;
            return p is null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
        }

        private static Vector2 ScreenSize(Canvas c)
        {
            float s = c != null && c.scaleFactor > 0f ? c.scaleFactor : 1f;
            return new Vector2(Screen.width / s, Screen.height / s);
        }

        /// <summary>The rectangle in local space: size from the parent rect, anchors and sizeDelta; origin at -pivot*size.</summary>
        public Rect rect
        {
            get
            {
                if (IsDrivenByRootCanvas)
                {
                    Vector2 ss = ScreenSize(m_GameObject.GetComponent<Canvas>());
                    return new Rect(-ss.x * 0.5f, -ss.y * 0.5f, ss.x, ss.y);
                }
                Rect pr = ParentRect();
                Vector2 size = Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return pr.position + Vector2.Scale(pr.size, a);
        }

        internal override Vector3 GetLocalPositionCore()
        {
            if (IsDrivenByRootCanvas)
            {
                // Overlay and camera canvases are handled the same here: both are centred on the
                // screen. In Unity, a screen-space camera canvas is instead placed in front of its
                // camera at the plane distance.
                return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, m_LocalPosition.z);
            }
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }

        internal override void SetLocalPositionCore(Vector3 v)
        {
            m_LocalPosition.z = v.z;
            if (IsDrivenByRootCanvas) return;
            m_AnchoredPosition = new Vector2(v.x, v.y) - AnchorReference();
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }
}
