// Stand-in for the engine's Transform and RectTransform (UnityEngine): local pose through the parent
// chain, world pose, parenting, sibling order, child lookup by name and the UI rectangle fields.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private bool m_hasChanged = true;

        // Only GameObject makes transforms.
        internal Transform()
        {
        }

        internal virtual void CopyPoseFrom(Transform other)
        {
            m_localPosition = other.m_localPosition;
            m_localRotation = other.m_localRotation;
            m_localScale = other.m_localScale;
        }

        public bool hasChanged
        {
            get { return m_hasChanged; }
            set { m_hasChanged = value; }
        }

        private void Changed()
        {
            m_hasChanged = true;
            foreach (Transform c in m_children)
                c.Changed();
        }

        // ---- local and world pose ----

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; Changed(); }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value.normalized; Changed(); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; Changed(); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition; }
            set { localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? (m_parent.rotation * m_localRotation).normalized : m_localRotation; }
            set { localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        // The product of the scales up the chain.
        public Vector3 lossyScale
        {
            // Multiplying the scales componentwise ignores rotation. Take a parent scaled (2,1,1)
            // with a child turned 90° about z: this stub gives (2,1,1). Unity derives lossyScale
            // from the world matrix and reports about (1,2,1).
            get { return m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(point) : point;
            return DivideScale(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_localRotation * Vector3.Scale(m_localScale, vector);
            return m_parent != null ? m_parent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_parent != null ? m_parent.InverseTransformVector(vector) : vector;
            return DivideScale(Quaternion.Inverse(m_localRotation) * v, m_localScale);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        // A zero scale axis gives 0 rather than infinity.
        private static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }

        private static float Div(float a, float b)
        {
            return Math.Abs(b) < 1e-12f ? 0f : a / b;
        }

        internal void SetWorldPose(Vector3 worldPosition, Quaternion worldRotation, Vector3 worldScale)
        {
            rotation = worldRotation;
            position = worldPosition;
            localScale = m_parent != null ? DivideScale(worldScale, m_parent.lossyScale) : worldScale;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                    t = t.m_parent;
                return t;
            }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_children[index];
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        // worldPositionStays false keeps the local values, so the object moves with its new parent.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent))
                return;
            if (p != null && p.IsChildOf(this))
            {
                EngineHost.ReportError("Can't parent '" + name + "' under its own child '" + p.name + "'.");
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            Attach(p, -1);
            if (worldPositionStays)
                SetWorldPose(wp, wr, ws);
            Changed();
            GameObject.RefreshTree(gameObject);
        }

        // Unhooks from the parent or the scene's roots; the object is nowhere until attached again.
        internal SceneData Detach()
        {
            SceneData scene = root.m_gameObject.m_rootScene;
            if (m_parent != null)
                m_parent.m_children.Remove(this);
            else if (scene != null)
                scene.roots.Remove(m_gameObject);
            m_parent = null;
            m_gameObject.m_rootScene = null;
            return scene;
        }

        // A root stays in its old scene unless one is given (Instantiate: the active scene).
        internal void Attach(Transform p, int index, SceneData sceneIfRoot = null)
        {
            SceneData old = Detach();
            m_parent = p;
            if (p != null)
            {
                if (index < 0 || index > p.m_children.Count)
                    p.m_children.Add(this);
                else
                    p.m_children.Insert(index, this);
            }
            else
            {
                SceneData scene = sceneIfRoot ?? old ?? SceneData.Active;
                m_gameObject.m_rootScene = scene;
                scene.roots.Add(m_gameObject);
            }
        }

        private List<Transform> SiblingList(out List<GameObject> roots)
        {
            roots = null;
            if (m_parent != null)
                return m_parent.m_children;
            SceneData s = m_gameObject.m_rootScene;
            if (s != null)
                roots = s.roots;
            return null;
        }

        public int GetSiblingIndex()
        {
            List<GameObject> roots;
            List<Transform> siblings = SiblingList(out roots);
            if (siblings != null)
                return siblings.IndexOf(this);
            return roots != null ? roots.IndexOf(m_gameObject) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            List<GameObject> roots;
            List<Transform> siblings = SiblingList(out roots);
            if (siblings != null)
                Move(siblings, this, index);
            else if (roots != null)
                Move(roots, m_gameObject, index);
        }

        private static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        // True for the object itself and for anything under parent.
        public bool IsChildOf(Transform parent)
        {
            if (parent == null)
                return false;
            for (Transform t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, parent))
                    return true;
            return false;
        }

        // Walks children by name, inactive ones included; "a/b" goes one level per segment.
        public Transform Find(string n)
        {
            if (n == null)
                return null;
            Transform t = this;
            foreach (string seg in n.Split('/'))
            {
                if (seg.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform c in t.m_children)
                {
                    if (c.name == seg)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToArray().GetEnumerator();
        }
    }

    /// <summary>
    /// The rectangle values here are stored on their own. Unlike Unity, setting anchoredPosition,
    /// sizeDelta, anchors, pivot or the offsets never moves localPosition or position in this stub.
    /// Moving the transform never changes them either.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_anchoredPosition = Vector2.zero;

        public RectTransform()
        {
        }

        internal override void CopyPoseFrom(Transform other)
        {
            base.CopyPoseFrom(other);
            if (other is RectTransform r)
            {
                m_anchorMin = r.m_anchorMin;
                m_anchorMax = r.m_anchorMax;
                m_pivot = r.m_pivot;
                m_sizeDelta = r.m_sizeDelta;
                m_anchoredPosition = r.m_anchoredPosition;
            }
        }

        public Vector2 anchorMin
        {
            get { return m_anchorMin; }
            set { m_anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_anchorMax; }
            set { m_anchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return m_pivot; }
            set { m_pivot = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_sizeDelta; }
            set { m_sizeDelta = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_anchoredPosition; }
            set { m_anchoredPosition = value; }
        }

        // Lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get
            {
                return new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x,
                    m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            }
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta = m_sizeDelta - d;
                m_anchoredPosition = m_anchoredPosition + new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
            }
        }

        // Upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get
            {
                return new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x),
                    m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            }
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta = m_sizeDelta + d;
                m_anchoredPosition = m_anchoredPosition + new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }
    }
}
