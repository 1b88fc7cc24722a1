// Stand-in for the engine's base object (UnityEngine.Object): name, instance id, destroyed-means-null
// equality, Destroy / DestroyImmediate, Instantiate (hierarchy copy with reference remapping),
// DontDestroyOnLoad and the scene-wide FindObjectsByType / FindFirstObjectByType searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

// The engine's serialization rules ([Serializable], [NonSerialized]) are read from the old flags.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    // Marks a non-public field that Instantiate copies like a public one.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int s_nextId;
        // Every object not yet destroyed, in creation order (destroyed ones are dropped lazily).
        internal static readonly List<Object> LiveObjects = new List<Object>();
        private static bool s_liveDirty;

        private int m_id;
        private string m_name = string.Empty;
        internal bool m_destroyed;
        internal bool m_destroying;

        public Object()
        {
            m_id = ++s_nextId;
            LiveObjects.Add(this);
        }

        public string name
        {
            get { return GetNameCore(); }
            set { SetNameCore(value); }
        }

        internal virtual string GetNameCore()
        {
            return m_name;
        }

        internal virtual void SetNameCore(string value)
        {
            m_name = value ?? string.Empty;
        }

        public int GetInstanceID()
        {
            return m_id;
        }

        internal static bool IsAlive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = !IsAlive(a);
            bool bDead = !IsAlive(b);
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object exists)
        {
            return IsAlive(exists);
        }

        public override bool Equals(object other)
        {
            if (other is Object o)
                return this == o;
            return other == null && m_destroyed;
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_liveDirty = true;
        }

        internal static void CompactLive()
        {
            if (!s_liveDirty)
                return;
            LiveObjects.RemoveAll(o => o.m_destroyed);
            s_liveDirty = false;
        }

        internal static void ResetAll()
        {
            foreach (Object o in LiveObjects)
                o.m_destroyed = true;
            LiveObjects.Clear();
            s_liveDirty = false;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        // Takes effect at the end of the frame (or t seconds later); until then the object stays usable.
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
                return;
            EngineHost.QueueDestroy(obj, t);
        }

        /// <summary>
        /// Unity refuses to destroy an asset through DestroyImmediate unless allowDestroyingAssets
        /// is passed. This stub makes no such check, so an object registered with Resources is
        /// destroyed like any other.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj) || obj.m_destroying)
                return;
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component c)
                c.DestroyComponent();
            else
            {
                obj.m_destroying = true;
                obj.MarkDestroyed();
            }
        }

        /// <summary>
        /// For a child object, Unity warns that DontDestroyOnLoad only works for root GameObjects
        /// or components on them. This stub gives no warning: it moves the child's whole root
        /// hierarchy into the DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c)
                go = c.gameObject;
            if (!IsAlive(go))
                return;
            GameObject root = go.transform.root.gameObject;
            SceneData scene = root.m_rootScene;
            if (scene == null || scene.isAssets || scene == SceneData.DontDestroy)
                return;
            scene.roots.Remove(root);
            root.m_rootScene = SceneData.DontDestroy;
            SceneData.DontDestroy.roots.Add(root);
        }

        // ---- Find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            List<T> found = new List<T>();
            Type t = typeof(T);
            if (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject) || t == typeof(Object))
            {
                bool include = findObjectsInactive == FindObjectsInactive.Include;
                foreach (SceneData scene in SceneData.Loaded())
                    foreach (GameObject root in scene.roots.ToArray())
                        CollectInScene(root, include, found);
            }
            else
            {
                // Materials, meshes and the like belong to no scene: every live one counts.
                foreach (Object o in LiveObjects)
                    if (!o.m_destroyed && o is T match)
                        found.Add(match);
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        private static void CollectInScene<T>(GameObject go, bool include, List<T> found) where T : Object
        {
            if (!include && !go.activeSelf)
                return;
            if (go is T g)
                found.Add(g);
            foreach (Component c in go.m_components)
                if (c is T match)
                    found.Add(match);
            foreach (Transform child in go.transform.m_children.ToArray())
                CollectInScene(child.gameObject, include, found);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            T[] all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateCore(original, null, false, false, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, parent, true, false, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)InstantiateCore(original, parent, true, worldPositionStays, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateCore(original, null, false, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, parent, true, false, true, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return InstantiateCore(original, null, false, false, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            return InstantiateCore(original, parent, true, worldPositionStays, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return InstantiateCore(original, null, false, false, true, position, rotation);
        }

        // A plain copy of a non-scene object (material, mesh, ...): a new id, live at once. Stand-ins
        // holding mutable collections override this to copy them.
        protected virtual Object CloneForInstantiate()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            copy.m_destroyed = false;
            copy.m_destroying = false;
            LiveObjects.Add(copy);
            return copy;
        }

        private static Object InstantiateCore(Object original, Transform parent, bool hasParent, bool worldStays,
            bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject;
            if (srcGo == null && original is Component comp)
                srcGo = comp.gameObject;
            if (srcGo == null)
            {
                Object plain = original.CloneForInstantiate();
                plain.name = original.name + "(Clone)";
                return plain;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> pairs = new List<Component>();
            GameObject copy = CloneTree(srcGo, map, pairs);
            copy.name = srcGo.name + "(Clone)";
            foreach (Component src in pairs)
                CopyFields(src, map[src], map, 0);

            Transform ct = copy.transform;
            Transform st = srcGo.transform;
            if (hasParent && IsAlive(parent))
            {
                ct.Attach(parent, -1);
                if (worldStays && !hasPose)
                    ct.SetWorldPose(st.position, st.rotation, st.lossyScale);
            }
            else
            {
                ct.Attach(null, -1, SceneData.Active);
                if (!hasPose)
                {
                    ct.position = st.position;
                    ct.rotation = st.rotation;
                }
            }
            if (hasPose)
            {
                ct.position = position;
                ct.rotation = rotation;
            }
            GameObject.RefreshTree(copy);

            if (original is Component oc)
                return map[oc];
            return copy;
        }

        // Builds the copy's objects and components (no messages yet); pairs collects the originals.
        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<Component> pairs)
        {
            GameObject go = new GameObject(src.name, src.transform is RectTransform, null);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.transform.CopyPoseFrom(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_components.ToArray())
            {
                if (c is Transform || c.m_destroyed)
                    continue;
                Component nc = Component.Create(c.GetType(), go);
                go.m_components.Add(nc);
                if (c is Behaviour b)
                    ((Behaviour)nc).m_enabled = b.m_enabled;
                map[c] = nc;
                pairs.Add(c);
            }
            foreach (Transform child in src.transform.m_children.ToArray())
            {
                GameObject cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.Attach(go.transform, -1);
            }
            return go;
        }

        // Copies public and [SerializeField] instance fields declared below the engine's own base types.
        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(Object)
                 && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                    | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0)
                        continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
                        continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
                }
            }
        }

        // References into the copied hierarchy go to the copies; lists, arrays and [Serializable]
        // classes (not the runtime's own) are new copies, so the copy never shares them with the original.
        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null list, array or [Serializable] class field stays null in the copy here.
            // Unity's serializer instead gives the copy an empty list or array, or a new default
            // instance of the class.
            if (v == null)
                return null;
            if (v is Object o)
                return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            // Delegate fields are shared between original and copy here. Unity does not serialize
            // plain delegates, so its copy keeps whatever the field initializer produced.
            if (t.IsValueType || v is string || v is Delegate || depth > 8)
                return v;
            if (v is Array a && a.Rank == 1)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                    nl.Add(CopyValue(item, map, depth + 1));
                return nl;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly && !t.FullName.StartsWith("System.", StringComparison.Ordinal))
            {
                object nv;
                try
                {
                    nv = Activator.CreateInstance(t, true);
                }
                catch (MissingMethodException)
                {
                    nv = RuntimeHelpers.GetUninitializedObject(t);
                }
                CopyFields(v, nv, map, depth + 1);
                return nv;
            }
            // Any other reference value, such as a Dictionary, a HashSet or a class without
            // [Serializable], is shared by original and copy in this stub. Unity does not
            // serialize such fields, so its copy keeps its own initializer value.
            return v;
        }
    }
}
