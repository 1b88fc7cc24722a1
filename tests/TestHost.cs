using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>
    /// Starts the plug-in as the host does: a fresh engine, the mod loader's chainloader, the
    /// game's Airport scene and its frames.
    /// </summary>
    internal static class TestHost
    {
        internal const string HarmonyId = "telvedex.Airport_Remixed.menu";
        internal static readonly List<string> Log = new List<string>();
        internal static readonly List<string> Screens = new List<string>();

        static TestHost()
        {
            ManualLogSource.LineWritten += line => Log.Add(line);
        }

        internal static string ConfigFile
        {
            get { return Path.Combine(Paths.ConfigPath, "telvedex.Airport_Remixed.cfg"); }
        }

        /// <summary>A new process as far as the host goes: no objects, no patches, no log.</summary>
        internal static void Fresh(bool keepConfig = false)
        {
            EngineHost.Reset();
            new Harmony(HarmonyId).UnpatchAll(HarmonyId);
            Log.Clear();
            Screens.Clear();
            if (!keepConfig && File.Exists(ConfigFile))
            {
                File.Delete(ConfigFile);
            }
        }

        internal static AirportRemixedPlugin LoadPlugin(bool keepConfig = false)
        {
            Fresh(keepConfig);
            return (AirportRemixedPlugin)Chainloader.LoadPlugin(typeof(AirportRemixedPlugin));
        }

        /// <summary>Loads the plug-in and the Airport scene, then steps until the load flow ends.</summary>
        internal static AirportRemixedPlugin EnterAirport()
        {
            return EnterAirport(LoadPlugin());
        }

        /// <summary>As EnterAirport, with the .cfg the test has written.</summary>
        internal static AirportRemixedPlugin EnterAirportKeepingConfig()
        {
            return EnterAirport(LoadPlugin(keepConfig: true));
        }

        private static AirportRemixedPlugin EnterAirport(AirportRemixedPlugin plugin)
        {
            GameHost.LoadScene("Airport");
            for (int i = 0; i < 600 && !AirportLayoutLoadFlow.LoopsReady; i++)
            {
                Frames(1);
            }
            Assert.True(AirportLayoutLoadFlow.LoopsReady, "the load flow did not finish");
            return plugin;
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineHost.Step();
                string screen = string.Join(" | ", EngineHost.LastLabels);
                if (Screens.Count == 0 || Screens[Screens.Count - 1] != screen)
                {
                    Screens.Add(screen);
                }
            }
        }

        internal static void Seconds(float seconds)
        {
            Frames(Mathf.CeilToInt(seconds * EngineHost.FrameRate));
        }

        /// <summary>The local player uses the piece at path, as the game does, then a frame runs.</summary>
        internal static (string text, bool allowed) Use(string path)
        {
            GameObject target = Find(path);
            Assert.NotNull(target);
            var result = GameHost.Use(target);
            Frames(1);
            return result;
        }

        internal static GameObject Find(string path)
        {
            return AirportLayoutLoader.FindSceneObject(path);
        }

        internal static bool Logged(string text)
        {
            return Log.Exists(line => line.Contains(text));
        }
    }
}
