/*
 * Tests that drive the whole plugin through TestHost. They cover four behaviours: loading writes
 * the config and applies Harmony patches, going back to the Lobby resets menu, prompt and loop
 * state, a registered editor plugin leaves the Airport vanilla, and a key combination hides the
 * mirror camera for twenty seconds. Each test starts from a fresh host through LoadPlugin or
 * EnterAirport, then advances with Frames or Seconds so the plugin's per-frame code runs before
 * the assertions.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>J1 loading, J3 leaving and the editor, J4 mural mode.</summary>
    public class PluginJobTests
    {
        private const string MirrorCam = "Map/Mirror (1)/Mirror Cam";

        [Fact]
        public void J1_PluginLoadsWritesConfigAndPatches()
        {
            TestHost.LoadPlugin();

            Assert.Contains("[Info   : Airport Remixed] Plugin telvedex.Airport_Remixed is loaded.", TestHost.Log);
            string cfg = File.ReadAllText(TestHost.ConfigFile);
            Assert.Contains("[MuralMode]", cfg);
            Assert.Contains("RequireModifierKey = true", cfg);
            Assert.Contains("ModifierKey = LeftShift", cfg);
            Assert.Contains("MainKey = P", cfg);

            // Every [HarmonyPatch] class in src/ has its patch on the target method.
            var patchTypes = typeof(AirportRemixedPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            // The count is fixed, so adding or removing a patch class means changing this number.
            Assert.Equal(10, patchTypes.Count);
            foreach (var type in patchTypes)
            {
                // Merge folds the class's attributes into one target; a Getter target has to be
                // found with PropertyGetter, because AccessTools.Method looks up plain methods by
                // name.
                HarmonyMethod info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                MethodBase target = info.methodType == MethodType.Getter
                    ? AccessTools.PropertyGetter(info.declaringType, info.methodName)
                    : AccessTools.Method(info.declaringType, info.methodName);
                Patches patches = Harmony.GetPatchInfo(target);
                // LoadPlugin calls Fresh, which unpatches this id first, so only patches applied
                // by this load can satisfy the owner check.
                Assert.True(patches != null && patches.Owners.Contains(TestHost.HarmonyId), type.Name + " not applied");
            }
        }

        [Fact]
        public void J3_LeavingTheAirportResetsState()
        {
            TestHost.EnterAirport();
            TestHost.Use("Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen");
            Assert.True(AirportAnimMenu.IsOpen);

            GameHost.LoadScene("Lobby");
            // One frame lets the plugin react to the scene change before the checks.
            TestHost.Frames(1);

            Assert.False(AirportAnimMenu.IsOpen);
            Assert.Equal(0, AirportMoveRuntime.PromptCount);
            Assert.False(AirportLayoutLoadFlow.LoopsReady);
        }

        [Fact]
        public void J3_WithTheEditorTheSceneStaysVanilla()
        {
            TestHost.LoadPlugin();
            Chainloader.RegisterInfo("telvedex.Airport_Remixed_Editor", "Airport Remixed Editor", "1.0.0");
            GameHost.LoadScene("Airport");
            // Thirty frames give a load flow time to run; the checks then show that none did.
            TestHost.Frames(30);

            Assert.True(TestHost.Logged("Airport editor is loaded"));
            Assert.Null(TestHost.Find("Airport Remixed"));
            Assert.NotNull(TestHost.Find("Map/BL_Airport/Fences"));

            // The editor's destroys only hide the object and tag why.
            AirportLayoutLoader.DestroyLayoutPath("Map/Sign Post");
            TestHost.Frames(1);
            GameObject post = TestHost.Find("Map/Sign Post");
            Assert.NotNull(post);
            Assert.False(post.activeSelf);
            Assert.Equal("destroy", post.GetComponent<AirportRemixedPiece>().op);
        }

        [Fact]
        public void J4_MuralModeHidesTheMirrorCamForTwentySeconds()
        {
            TestHost.EnterAirport();
            GameObject cam = TestHost.Find(MirrorCam);

            // The default config requires the modifier, so P alone leaves the camera on.
            EngineHost.Press(KeyCode.P);
            TestHost.Frames(2);
            Assert.True(cam.activeSelf);

            EngineHost.Press(KeyCode.LeftShift, KeyCode.P);
            TestHost.Frames(1);
            Assert.False(cam.activeSelf);
            // Seconds turns time into CeilToInt(seconds * FrameRate) frames, so 19 s then 1.1 s
            // crosses the twenty-second mark only on the second call.
            TestHost.Seconds(19f);
            Assert.False(cam.activeSelf);
            TestHost.Seconds(1.1f);
            Assert.True(cam.activeSelf);

            // A second press within the twenty seconds restarts the timer.
            EngineHost.Press(KeyCode.LeftShift, KeyCode.P);
            TestHost.Seconds(10f);
            EngineHost.Press(KeyCode.LeftShift, KeyCode.P);
            // With the restart, 15 s here is 25 s after the first press but only 15 s after the
            // second, so the camera stays hidden until 5.1 s more.
            TestHost.Seconds(15f);
            Assert.False(cam.activeSelf);
            TestHost.Seconds(5.1f);
            Assert.True(cam.activeSelf);
            Assert.False(TestHost.Logged("Mirror Cam not found"));
        }

        [Theory]
        [InlineData("RequireModifierKey = true", "RequireModifierKey = false", KeyCode.P)]
        [InlineData("MainKey = P", "MainKey = M", KeyCode.M)]
        public void J4_MuralModeKeysComeFromTheConfig(string from, string to, KeyCode alone)
        {
            TestHost.LoadPlugin();
            // LoadPlugin wrote the default file; after one line is edited,
            // EnterAirportKeepingConfig loads the plugin again without deleting it, so the edited
            // value is read.
            File.WriteAllText(TestHost.ConfigFile, File.ReadAllText(TestHost.ConfigFile).Replace(from, to));
            TestHost.EnterAirportKeepingConfig();
            GameObject cam = TestHost.Find(MirrorCam);

            EngineHost.Press(alone);
            TestHost.Frames(2);
            // Without the modifier rule the main key alone toggles; with it, only the new key
            // with the modifier does.
            bool requireModifier = from.StartsWith("MainKey");
            Assert.Equal(requireModifier, cam.activeSelf);
            if (requireModifier)
            {
                EngineHost.Press(KeyCode.LeftShift, alone);
                TestHost.Frames(1);
                Assert.False(cam.activeSelf);
            }
        }
    }
}
