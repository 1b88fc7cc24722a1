// Stand-in for the engine's Resources (UnityEngine): assets the game registers under a path (in no
// scene), Load / LoadAll by path, and FindObjectsOfTypeAll over every live object.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<KeyValuePair<string, Object>> s_assets = new List<KeyValuePair<string, Object>>();

        // Host side: a GameObject is taken out of its scene (and off its parent) and becomes an
        // asset, seen only by Load, LoadAll and FindObjectsOfTypeAll. The same path again replaces it.
        public static void Register(string path, Object asset)
        {
            if (!Object.IsAlive(asset))
                throw new ArgumentException("Resources.Register: the asset is null or destroyed.");
            path = Normalize(path);
            if (asset is GameObject go)
            {
                go.transform.Attach(null, -1, SceneData.Assets);
                GameObject.RefreshTree(go);
            }
            s_assets.RemoveAll(p => string.Equals(p.Key, path, StringComparison.OrdinalIgnoreCase));
            s_assets.Add(new KeyValuePair<string, Object>(path, asset));
        }

        public static T Load<T>(string path) where T : Object
        {
            path = Normalize(path);
            foreach (KeyValuePair<string, Object> p in s_assets)
            {
                if (string.Equals(p.Key, path, StringComparison.OrdinalIgnoreCase))
                {
                    T match = As<T>(p.Value);
                    if (match != null)
                        return match;
                }
            }
            return null;
        }

        public static Object Load(string path)
        {
            return Load<Object>(path);
        }

        // Every asset at or under the folder ("" for all), in registration order.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Normalize(path);
            List<T> found = new List<T>();
            foreach (KeyValuePair<string, Object> p in s_assets)
            {
                bool inFolder = folder.Length == 0
                                || string.Equals(p.Key, folder, StringComparison.OrdinalIgnoreCase)
                                || p.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
                T match = inFolder ? As<T>(p.Value) : null;
                if (match != null)
                    found.Add(match);
            }
            return found.ToArray();
        }

        // Every live object of the type: scene objects (inactive too), assets, materials, textures.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object.CompactLive();
            List<T> found = new List<T>();
            foreach (Object o in Object.LiveObjects)
                if (o is T match && !o.m_destroyed)
                    found.Add(match);
            return found.ToArray();
        }

        private static T As<T>(Object asset) where T : Object
        {
            if (!Object.IsAlive(asset))
                return null;
            if (asset is T direct)
                return direct;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)))
                return go.GetComponent<T>();
            return null;
        }

        private static string Normalize(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim('/');
        }

        internal static void ResetState()
        {
            s_assets.Clear();
        }
    }
}
