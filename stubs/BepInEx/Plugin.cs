// Stand-in for the mod loader (BepInEx): the plug-in attributes, BaseUnityPlugin (Logger, Config, Info),
// PluginInfo and a chainloader that loads a plug-in type the way the loader does: [BepInPlugin] read,
// PluginInfo listed under its GUID, the component added to a GameObject kept across scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute");
            PluginInfo known;
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out known) && known.Instance == null
                ? known
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }

    public static class Paths
    {
        // The loader keeps its config under the game's folder; here that is the running program's.
        public static string ConfigPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        static Chainloader()
        {
            EngineHost.Resetting += Reset;
        }

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host side: loads one plug-in type (Awake and OnEnable run as the component is added).
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new ArgumentException("Plugin type " + pluginType.FullName + " has no [BepInPlugin] attribute");
            PluginInfo info;
            if (PluginInfos.TryGetValue(meta.GUID, out info) && info.Instance != null)
                throw new InvalidOperationException("A plugin with GUID " + meta.GUID + " is already loaded");
            info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;

            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            info.Instance = plugin;
            return plugin;
        }

        // Host side: a plug-in the loader knows of without loading it here (e.g. another mod present).
        public static PluginInfo RegisterInfo(string guid, string name, string version)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
            PluginInfos[guid] = info;
            return info;
        }

        public static void Reset()
        {
            PluginInfos.Clear();
            _manager = null;
        }
    }
}
