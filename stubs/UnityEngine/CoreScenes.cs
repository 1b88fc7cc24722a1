// Stand-in for the engine's scene management (UnityEngine.SceneManagement): Scene, SceneManager and
// LoadSceneMode. One scene is loaded at a time, beside the DontDestroyOnLoad scene; scene content is
// built by the game's stand-in through SceneManager.SceneBuilder.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    // A scene's roots in order; the asset store (Resources) is a scene that is never loaded.
    internal sealed class SceneData
    {
        internal static SceneData Active = new SceneData("Untitled");
        internal static SceneData DontDestroy = new SceneData("DontDestroyOnLoad");
        internal static readonly SceneData Assets = new SceneData("Assets") { loaded = false, isAssets = true };
        private static int s_nextHandle;

        internal readonly string name;
        internal readonly int handle;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool loaded = true;
        internal bool isAssets;

        internal SceneData(string name)
        {
            this.name = name;
            handle = ++s_nextHandle;
        }

        // The loaded scenes as searches see them: the active scene, then DontDestroyOnLoad.
        internal static IEnumerable<SceneData> Loaded()
        {
            yield return Active;
            yield return DontDestroy;
        }

        internal static void ResetAll()
        {
            Assets.roots.Clear();
            Active = new SceneData("Untitled");
            DontDestroy = new SceneData("DontDestroyOnLoad");
        }
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData m_data;

        internal Scene(SceneData data)
        {
            m_data = data;
        }

        public string name
        {
            get { return m_data != null ? m_data.name : null; }
        }

        public int handle
        {
            get { return m_data != null ? m_data.handle : 0; }
        }

        public bool isLoaded
        {
            get { return m_data != null && m_data.loaded; }
        }

        public bool IsValid()
        {
            return m_data != null && m_data.loaded;
        }

        public GameObject[] GetRootGameObjects()
        {
            return m_data != null ? m_data.roots.ToArray() : new GameObject[0];
        }

        public bool Equals(Scene other)
        {
            return ReferenceEquals(m_data, other.m_data);
        }

        public override bool Equals(object obj)
        {
            return obj is Scene s && Equals(s);
        }

        public override int GetHashCode()
        {
            return handle;
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return !a.Equals(b);
        }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // Host side, set by the game's stand-in: builds the named scene's content into the new active scene.
        public static Action<string> SceneBuilder;

        public static Scene GetActiveScene()
        {
            return new Scene(SceneData.Active);
        }

        // Synchronous: the old scene's roots are destroyed (OnDisable, OnDestroy), the new scene is
        // built, then sceneLoaded runs.
        public static void LoadScene(string sceneName)
        {
            SceneData old = SceneData.Active;
            foreach (GameObject root in old.roots.ToArray())
                Object.DestroyNow(root);
            old.loaded = false;
            SceneData.Active = new SceneData(sceneName);
            Action<string> builder = SceneBuilder;
            if (builder != null)
                builder(sceneName);
            Action<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null)
                return;
            Scene scene = new Scene(SceneData.Active);
            foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try
                {
                    h(scene, LoadSceneMode.Single);
                }
                catch (Exception ex)
                {
                    EngineHost.ReportException("sceneLoaded", ex);
                }
            }
        }

        internal static void ResetState()
        {
            sceneLoaded = null;
            SceneBuilder = null;
        }
    }
}
