// Stand-in for the engine's GameObject and Component (UnityEngine): scene membership, activation,
// component lookup (self first, then depth-first in child order), AddComponent and GameObject.Find.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        // Set on roots only: the scene (or the asset store) the hierarchy lives in.
        internal SceneData m_rootScene;
        private Transform m_transform;

        /// <summary>
        /// A plain field in this stub, so any int is kept. Unity's layer property accepts only
        /// layers 0 to 31 and logs an error for any other value.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false, SceneData.Active)
        {
        }

        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components ?? Type.EmptyTypes, typeof(RectTransform)) >= 0, SceneData.Active)
        {
            if (components == null)
                return;
            foreach (Type t in components)
                if (t != null && !typeof(Transform).IsAssignableFrom(t))
                    AddComponent(t);
        }

        // scene null: the copy Instantiate builds, placed by its caller.
        internal GameObject(string name, bool rect, SceneData scene)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (scene != null)
            {
                m_rootScene = scene;
                scene.roots.Add(this);
            }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public Scene scene
        {
            get
            {
                SceneData s = transform.root.gameObject.m_rootScene;
                return s != null && !s.isAssets ? new Scene(s) : default(Scene);
            }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf)
                        return false;
                return true;
            }
        }

        // Active in a loaded scene: only then do behaviours get messages.
        internal bool IsLive
        {
            get
            {
                if (m_destroyed || !activeInHierarchy)
                    return false;
                SceneData s = m_transform.root.m_gameObject.m_rootScene;
                return s != null && !s.isAssets && s.loaded;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            RefreshTree(this);
        }

        // Brings every behaviour under go in line with its object's state (Awake, OnEnable, OnDisable).
        internal static void RefreshTree(GameObject go)
        {
            if (!IsAlive(go))
                return;
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                    mb.EngineRefresh();
            foreach (Transform child in go.m_transform.m_children.ToArray())
                RefreshTree(child.m_gameObject);
        }

        internal void DestroyTree()
        {
            List<GameObject> all = new List<GameObject>();
            CollectTree(this, all);
            foreach (GameObject g in all)
                g.m_destroying = true;
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb)
                        mb.EngineDisable();
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb)
                        mb.EngineDestroy();
            m_transform.Detach();
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components)
                {
                    c.m_destroying = true;
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_transform.m_children)
                CollectTree(child.m_gameObject, all);
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a component type.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                    ReplaceTransform();
                return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
            }
            Component c = Component.Create(componentType, this);
            m_components.Add(c);
            if (c is MonoBehaviour mb)
                mb.EngineRefresh();
            return c;
        }

        // A RectTransform added later takes the plain Transform's place, children and pose.
        private void ReplaceTransform()
        {
            Transform old = m_transform;
            RectTransform rt = new RectTransform();
            rt.m_gameObject = this;
            rt.CopyPoseFrom(old);
            rt.m_parent = old.m_parent;
            if (old.m_parent != null)
                old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (Transform child in old.m_children)
            {
                child.m_parent = rt;
                rt.m_children.Add(child);
            }
            old.m_children.Clear();
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.MarkDestroyed();
        }

        /// <summary>
        /// Here a T that is neither a Component nor an interface matches nothing and gives default.
        /// Unity instead throws an ArgumentException saying the requested type must derive from
        /// Component or MonoBehaviour or be an interface.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T match && !c.m_destroyed)
                    return match;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed)
                    return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            AddOwn(this, found);
            return found.ToArray();
        }

        private static void AddOwn<T>(GameObject go, List<T> found)
        {
            foreach (Component c in go.m_components)
                if (c is T match && !c.m_destroyed)
                    found.Add(match);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            AddOwn(go, found);
            foreach (Transform child in go.m_transform.m_children)
                CollectChildren(child.m_gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy)
                    AddOwn(t.m_gameObject, found);
            return found.ToArray();
        }

        // ---- Find ----

        // Active objects only. "A/B/C" is a path from a root; a bare name matches any active object.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] segs = name.TrimStart('/').Split('/');
            foreach (SceneData scene in SceneData.Loaded())
            {
                foreach (GameObject root in scene.roots.ToArray())
                {
                    GameObject hit = segs.Length == 1 ? FindAnyActive(root, segs[0]) : FindPath(root, segs, 0);
                    if (hit != null)
                        return hit;
                }
            }
            return null;
        }

        private static GameObject FindAnyActive(GameObject go, string name)
        {
            if (!go.m_activeSelf)
                return null;
            if (go.name == name)
                return go;
            foreach (Transform child in go.m_transform.m_children)
            {
                GameObject hit = FindAnyActive(child.m_gameObject, name);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        private static GameObject FindPath(GameObject go, string[] segs, int i)
        {
            if (!go.m_activeSelf || go.name != segs[i])
                return null;
            if (i == segs.Length - 1)
                return go;
            foreach (Transform child in go.m_transform.m_children)
            {
                GameObject hit = FindPath(child.m_gameObject, segs, i + 1);
                if (hit != null)
                    return hit;
            }
            return null;
        }
    }

    public class Component : Object
    {
        [ThreadStatic]
        private static GameObject s_creatingFor;
        internal GameObject m_gameObject;

        /// <summary>
        /// Unity throws a UnityException when gameObject is read from inside a MonoBehaviour
        /// constructor. This stub instead hands the constructor the object that Create is adding
        /// the component to.
        /// </summary>
        public Component()
        {
            // Set before the derived constructor body runs, so it may already use gameObject.
            m_gameObject = s_creatingFor;
        }

        internal static Component Create(Type type, GameObject go)
        {
            GameObject outer = s_creatingFor;
            s_creatingFor = go;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = go;
                return c;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            finally
            {
                s_creatingFor = outer;
            }
        }

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject != null ? m_gameObject.transform : null; }
        }

        internal override string GetNameCore()
        {
            return m_gameObject != null ? m_gameObject.name : base.GetNameCore();
        }

        internal override void SetNameCore(string value)
        {
            if (m_gameObject != null)
                m_gameObject.name = value;
            else
                base.SetNameCore(value);
        }

        internal void DestroyComponent()
        {
            if (this is Transform)
            {
                EngineHost.ReportError("Can't destroy Transform component of '" + name + "'; destroy the GameObject instead.");
                return;
            }
            m_destroying = true;
            if (this is MonoBehaviour mb)
            {
                mb.EngineDisable();
                mb.EngineDestroy();
            }
            if (m_gameObject != null)
                m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentInParent<T>(includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInParent<T>(includeInactive);
        }
    }
}
