using System.Reflection;
using UnityEngine;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>The rules under J14 to J17: LayoutSkip, loose names and "#n", the empty functions array.</summary>
    public class LayoutRuleTests
    {
        [Fact]
        public void SkipSpawnAndEditGuards()
        {
            // Runtime props, ropes and pooled balls anywhere in the path; protected names at the root only.
            Assert.True(LayoutSkip.ShouldSkip("Airport Remixed/AR_FnSpawn_3"));
            Assert.True(LayoutSkip.ShouldSkip("Map/Rope_Armature"));
            Assert.True(LayoutSkip.ShouldSkip("Map/Basketball(Clone)"));
            Assert.True(LayoutSkip.ShouldSkip("GUIManager/PauseMenu"));
            Assert.False(LayoutSkip.ShouldSkip("Map/GUIManager"));
            Assert.False(LayoutSkip.ShouldSkip(null));

            // Edits also skip the plug-in's own kiosk prompts, but not look-alike names.
            Assert.False(LayoutSkip.ShouldSkip("Map/Door/AR_KioskPrompt"));
            Assert.True(LayoutSkip.ShouldSkipEdit("Map/Door/AR_KioskPrompt"));
            Assert.False(LayoutSkip.ShouldSkipEdit("Map/Door/AR_KioskPrompt (1)"));

            // Spawns never copy or parent to a player object, nor to anything skipped.
            Assert.True(LayoutSkip.ShouldSkipSpawn("Player: Local", "", "Copy"));
            Assert.True(LayoutSkip.ShouldSkipSpawn("Map/Cube", "Map/Player Rig", "Copy"));
            Assert.True(LayoutSkip.ShouldSkipSpawn("Map/Cube", "", "AR_KioskPrompt"));
            Assert.True(LayoutSkip.ShouldSkipSpawn("Map/Cube", "EventSystem", "Copy"));
            Assert.False(LayoutSkip.ShouldSkipSpawn("Map/Cube", "Airport Remixed/AR_Main", "PlayerSpawner"));

            // Only a top-level SpawnPoint or SpawnPoint (n).
            Assert.True(LayoutSkip.IsPlayerSpawnOrBoarding("SpawnPoint (2)"));
            Assert.False(LayoutSkip.IsPlayerSpawnOrBoarding("Map/SpawnPoint"));
            Assert.False(LayoutSkip.IsPlayerSpawnOrBoarding("SpawnPoints"));
        }

        [Fact]
        public void PickupsAndHoop()
        {
            // The airport's balls by root name and the props anywhere, in exact case; pooled clones are not pickups.
            Assert.True(LayoutSkip.IsAirportPickup("Basketball (2)/Mesh"));
            Assert.True(LayoutSkip.IsAirportPickup("Map/Shelf/Bugle_Prop"));
            Assert.False(LayoutSkip.IsAirportPickup("Map/Shelf/bugle_prop"));
            Assert.False(LayoutSkip.IsAirportPickup("Basketball (1)/Basketball(Clone)"));
            Assert.False(LayoutSkip.IsAirportPickup("Map/Basketball"));

            // Kept gameplay is decided by the root; the hoop by the root or the rest of the path.
            Assert.True(LayoutSkip.IsKeptGameplay("Hoop/Net"));
            Assert.False(LayoutSkip.IsKeptGameplay("Map/Hoop"));
            Assert.True(LayoutSkip.IsHoopPath("Map/Hoop"));
            Assert.True(LayoutSkip.IsHoopPath("Map/Court/Hoop/Rim"));
            Assert.True(LayoutSkip.IsHoopPath("Map/Street_Hoop"));
            Assert.False(LayoutSkip.IsHoopPath("Map/Court/Hoops"));
            Assert.False(LayoutSkip.IsHoopPath("Map/Court/BigHoop"));
        }

        [Fact]
        public void PhotoboothSeatsSplitsAndKioskPrompt()
        {
            // Booth parts move unless they are its camera, canvas or screen rig; only seats and
            // the stair template get solid colliders.
            Assert.True(LayoutSkip.IsPhotoboothMoveAllowed("Map/Photobooth/Door"));
            Assert.False(LayoutSkip.IsPhotoboothMoveAllowed("map/photobooth/PhotoBooth 1/Screen"));
            Assert.False(LayoutSkip.IsPhotoboothMoveAllowed("Map/Photobooth/Kiosk/Display Camera"));
            Assert.False(LayoutSkip.IsPhotoboothMoveAllowed("Map/Door"));
            Assert.True(LayoutSkip.SkipPhotoboothSolid("Map/Photobooth/Door"));
            Assert.False(LayoutSkip.SkipPhotoboothSolid("Map/Photobooth/Bench Seat"));
            Assert.False(LayoutSkip.SkipPhotoboothSolid("Map/Photobooth/Stairs"));
            Assert.True(LayoutSkip.SkipPhotoboothSolid("Map/Photobooth/Stairs/Step"));
            Assert.True(LayoutSkip.IsPhotoboothCurtain("Map/Photobooth/Pane/Curtain_L"));
            Assert.False(LayoutSkip.IsPhotoboothCurtain("Map/Photobooth/Curtain Rail/Pane"));

            // Airport seats outside the booth; "AR_Seats" only as a whole segment start.
            Assert.True(LayoutSkip.IsVanillaAirportSeat("Map/BL_Airport/Seats/Seat (1)"));
            Assert.True(LayoutSkip.IsVanillaAirportSeat("Airport Remixed/AR_Seats (2)"));
            Assert.False(LayoutSkip.IsVanillaAirportSeat("XAR_Seats"));
            Assert.False(LayoutSkip.IsVanillaAirportSeat("Map/Photobooth/AR_Seats"));

            // Authored splits are never vanilla split meshes, though both are splits.
            Assert.True(LayoutSkip.IsVanillaSplitMesh("Map/Wall_Splitmesh"));
            Assert.False(LayoutSkip.IsVanillaSplitMesh("AR_Split_Wall/Splitmesh"));
            Assert.True(LayoutSkip.IsSplitMesh("AR_Split_Wall/Splitmesh"));
            Assert.False(LayoutSkip.IsSplitMesh("Map/Wall"));

            Assert.True(LayoutSkip.IsKioskPrompt("AR_KioskPrompt"));
            Assert.False(LayoutSkip.IsKioskPrompt("Map/XAR_KioskPrompt"));
        }

        [Fact]
        public void LooseNamesAndSiblingIndexes()
        {
            // A space and an underscore match each other; case and other characters do not.
            Assert.True(AirportLayoutLoader.NamesMatchLoose("Big Crate_1", "Big_Crate 1"));
            Assert.True(AirportLayoutLoader.NamesMatchLoose(null, null));
            Assert.False(AirportLayoutLoader.NamesMatchLoose("Sign Post", "sign post"));
            Assert.False(AirportLayoutLoader.NamesMatchLoose("Sign Post", "Sign-Post"));
            Assert.False(AirportLayoutLoader.NamesMatchLoose("", null));

            // "#n" at the end gives a sibling index; at the start, at the end or not a number it is literal.
            Assert.Equal(("Gate", 2), Segment("Gate#2"));
            Assert.Equal(("A#1", 3), Segment("A#1#3"));
            Assert.Equal(("#2", -1), Segment("#2"));
            Assert.Equal(("Gate#", -1), Segment("Gate#"));
            Assert.Equal(("Gate#A", -1), Segment("Gate#A"));

            // At the root "#n" must be the exact index; below it, a wrong index falls back to the name.
            TestHost.Fresh();
            new GameObject("Gate");
            GameObject second = new GameObject("Gate");
            new GameObject("Desk").transform.SetParent(second.transform, false);
            Assert.Same(second, AirportLayoutLoader.FindSceneObject("Gate#1"));
            Assert.Null(AirportLayoutLoader.FindSceneObject("Gate#5"));
            Assert.Equal("Desk", AirportLayoutLoader.FindSceneObject("Gate#1/Desk#4").name);
            Assert.Null(AirportLayoutLoader.FindSceneObject("Gate#0/Desk"));
        }

        [Fact]
        public void ExplicitEmptyFunctionsArrayMeansNoFunctions()
        {
            Assert.True(UseJson("{\"functions\": [ \n ]}"));
            // Every entry dropped is not an explicit empty array.
            Assert.False(UseJson("{\"functions\":[{\"kind\":\"menu\"}]}"));
            Assert.True(UseJson("{\"functions\":[{\"id\":\"fn-1\"}]}"));
            Assert.False(UseJson("{\"version\":\"5\"}"));
        }

        private static (string, int) Segment(string segment)
        {
            object[] args = { segment, null, null };
            typeof(AirportLayoutLoader).GetMethod("ParseSegment", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return ((string)args[1], (int)args[2]);
        }

        private static bool UseJson(string json)
        {
            MethodInfo rule = typeof(AirportBehaviorBinder).GetMethod("ShouldUseJsonFunctions", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)rule.Invoke(null, new object[] { AirportLayoutFile.Parse(json), json });
        }
    }
}
