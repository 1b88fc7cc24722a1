using UnityEngine;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>J2: entering the Airport builds the remixed airport from the bake.</summary>
    public class AirportBuildJobTests
    {
        private const string Main = "Airport Remixed/AR_Main";

        [Fact]
        public void J2_EnteringTheAirportBuildsTheRemixedLayout()
        {
            TestHost.EnterAirport();

            // The loading screen stepped through its texts and went away.
            Assert.Contains("Airport Remixed | Copying objects from vanilla…", TestHost.Screens);
            Assert.Contains("Airport Remixed | Removing unused vanilla…", TestHost.Screens);
            Assert.Equal(string.Empty, TestHost.Screens[TestHost.Screens.Count - 1]);
            Assert.True(TestHost.Logged("Baked airport layout: 10 spawned, 8 modified, 1 destroyed, 1 hidden, 0 skipped, 0 failed."));
            Assert.Null(GameObject.Find("AR_LayoutTemplates"));

            // Spawned copies: solid by the cube rule, styled, stripped and with a child's look back.
            GameObject shuttle = TestHost.Find(Main + "/AR_Cube_Shuttle");
            Assert.Equal("spawn", shuttle.GetComponent<AirportRemixedPiece>().op);
            Assert.False(shuttle.GetComponent<Collider>().isTrigger);
            Assert.Equal(TestHost.Find("Map/Cube").layer, shuttle.layer);
            GameObject sign = TestHost.Find(Main + "/AR_Sign_Red");
            Assert.Null(sign.transform.Find("Bolt"));
            Assert.StartsWith("Sign_Red", sign.GetComponent<Renderer>().sharedMaterial.name);
            Assert.StartsWith("Glass_Clear", sign.transform.Find("Plate").GetComponent<Renderer>().sharedMaterial.name);
            Assert.True(sign.GetComponent<AirportRemixedPiece>().hasColor);
            AirportRemixedPiece floor = TestHost.Find(Main + "/AR_Lobby_Floor").GetComponent<AirportRemixedPiece>();
            Assert.Equal("Checker_Tile", floor.texture);

            // Edits, the deferred destroy, the hide and the hidden function volume.
            Assert.Equal(new Vector3(2f, 0f, 8f), TestHost.Find("Map/BL_Airport/Seats").transform.localPosition);
            Assert.Null(TestHost.Find("Map/BL_Airport/Fences"));
            Assert.False(TestHost.Find("Map/Sign Post").activeSelf);
            GameObject volume = TestHost.Find(Main + "/AR_FnVolume_Lobby");
            Assert.False(volume.GetComponent<Renderer>().enabled);
            Assert.True(volume.GetComponent<Collider>().isTrigger);

            // Kept vanilla pieces moved under the remixed folders.
            Assert.NotNull(TestHost.Find(Main + "/AirportGateKiosk").GetComponent<AirportCheckInKiosk>());
            Assert.NotNull(TestHost.Find(Main + "/AR_Photobooth_Stuff/AR_Photobooth_Seats/Frame.003 (1)"));
            Assert.Equal("edit-335759fb", TestHost.Find(Main + "/AR_Photobooth_Stuff/Screen").GetComponent<AirportRemixedPiece>().id);

            // Functions bound, prompts attached, ropes hung, the basketball back in place.
            Assert.Equal(3, AirportMoveRuntime.PromptCount);
            Assert.True(TestHost.Logged("Authored ropes: 2 hanging"));
            Assert.Equal(new Vector3(3f, 0.5f, 12f), TestHost.Find("Basketball").transform.position);
            Assert.True(TestHost.Find("Basketball").GetComponent<Rigidbody>().isKinematic);

            // The shuttle loop runs once the player is there.
            Vector3 start = shuttle.transform.position;
            TestHost.Seconds(1f);
            Assert.NotEqual(start, shuttle.transform.position);
        }
    }
}
