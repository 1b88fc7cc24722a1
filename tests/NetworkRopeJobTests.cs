using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>J10 network sync, J11 authored ropes, J12 photobooth, J13 moved pickups.</summary>
    public class NetworkRopeJobTests
    {
        internal const string Tag = "telvedex.Airport_Remixed";
        private const string Main = "Airport Remixed/AR_Main";
        private const string BoothScreen = Main + "/AR_Photobooth_Stuff/Screen";

        /// <summary>The player is in a room (master or guest) when the game loads the Airport.</summary>
        internal static void EnterAirportInRoom(bool asMaster)
        {
            TestHost.LoadPlugin();
            PhotonHost.JoinRoom(asMaster);
            PhotonHost.SetTime(1000.0);
            GameHost.LoadScene("Airport");
            for (int i = 0; i < 600 && !AirportLayoutLoadFlow.LoopsReady; i++)
            {
                TestHost.Frames(1);
            }
            Assert.True(AirportLayoutLoadFlow.LoopsReady, "the load flow did not finish");
        }

        /// <summary>Another player's event 187 arrives.</summary>
        internal static void Receive(params object[] payload)
        {
            PhotonHost.Deliver(187, payload, 1);
        }

        internal static List<object[]> Sent(string kind)
        {
            return PhotonHost.Outbox.Where(e => e.code == 187 && (string)((object[])e.content)[1] == kind)
                .Select(e => (object[])e.content).ToList();
        }

        [Fact]
        public void J10_SyncInAStandInRoom()
        {
            EnterAirportInRoom(asMaster: false);
            Transform shuttle = TestHost.Find(Main + "/AR_Cube_Shuttle").transform;
            Vector3 rest = shuttle.position;

            // A guest holds its loop until the master's epoch comes, then seeks into its cycle.
            TestHost.Seconds(1f);
            Assert.Equal(rest, shuttle.position);
            double epoch = PhotonNetwork.Time - 3.0;
            Receive(Tag, "loopclk", "", epoch);
            Assert.Equal(epoch, AirportFunctionLoop.Epoch);
            Assert.NotEqual(rest, shuttle.position);

            PhotonHost.Outbox.Clear();

            // Run here: a world effect and a listened button go to the others; the menu does not.
            TestHost.Use("Map/Photobooth/Door");
            Assert.Equal(new object[] { Tag, "seq", "fn-6c2e9d14" }, Assert.Single(PhotonHost.Outbox).content);
            Assert.Equal(ReceiverGroup.Others, PhotonHost.Outbox[0].options.Receivers);
            TestHost.Use(BoothScreen);
            Assert.True(AirportAnimMenu.IsOpen);
            Assert.Single(PhotonHost.Outbox);
            FunctionJobTests.Click("Flash");
            TestHost.Frames(1);
            Assert.Equal(new object[] { Tag, "button", "btn-078ba4e2" }, PhotonHost.Outbox[1].content);
            // Another player given the click's events replays them unsent and runs the step-less
            // button's fallback once.
            Animator signboard = TestHost.Find("Map/Signboard").GetComponent<Animator>();
            int pulses = signboard.Calls.Count(c => c == "SetTrigger Pulse");
            foreach (var sent in PhotonHost.Outbox.Skip(1).ToList())
            {
                Receive((object[])sent.content);
            }
            TestHost.Frames(1);
            Assert.Equal(pulses + 1, signboard.Calls.Count(c => c == "SetTrigger Pulse"));
            Assert.Equal(3, PhotonHost.Outbox.Count);

            // Become master, a player joins, a guest asks: each time the clock goes out.
            PhotonHost.Outbox.Clear();
            PhotonHost.SwitchMaster(PhotonNetwork.LocalPlayer);
            PhotonHost.AddPlayer();
            Receive(Tag, "loopreq", "");
            Assert.Equal(3, PhotonHost.Outbox.Count);
            Assert.All(Sent("loopclk"), c => Assert.Equal(epoch, c[3]));
        }

        [Fact]
        public void J11_AuthoredRopesHangAndAreClimbedLocally()
        {
            EnterAirportInRoom(asMaster: false);
            Assert.True(TestHost.Logged("Rope hang retry: 2 hanging. AR_FireRope=12, AR_SpoolRope=40"));
            var ropes = new List<Rope>();
            foreach (string name in new[] { "AR_FireRope", "AR_SpoolRope" })
            {
                GameObject anchor = TestHost.Find(Main + "/" + name);
                Rope rope = Assert.Single(anchor.GetComponentsInChildren<Rope>());
                Assert.Equal(anchor.GetComponent<RopeAnchor>().anchorPoint.position,
                    rope.simulationSegments[0].GetComponent<RopeSegment>().tiePoint);
                Assert.All(rope.simulationSegments, s => Assert.Same(rope, s.GetComponent<RopeSegment>().rope));
                Assert.All(rope.simulationSegments, s => Assert.True(s.GetComponent<Collider>().isTrigger));
                // A guest's room-object view reads as its own.
                Assert.True(rope.photonView.IsMine);
                ropes.Add(rope);
            }
            AirportRopeSpawn.RetryHang();
            Assert.Same(ropes[0], Assert.Single(TestHost.Find(Main + "/AR_FireRope").GetComponentsInChildren<Rope>()));

            // A vanilla rope keeps the game's rule: not this guest's, so not climbable.
            Rope vanilla = Object.Instantiate(Resources.Load<GameObject>("Ropes/Rope")).GetComponent<Rope>();
            vanilla.AddSegment();
            vanilla.isClimbable = true;
            Assert.False(vanilla.photonView.IsMine);
            Assert.False(GameHost.Use(vanilla.simulationSegments[0].gameObject).allowed);

            // Grabbing an authored segment empties the hands and sends its index.
            Character player = GameHost.LocalPlayer;
            player.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(1));
            Assert.True(GameHost.Use(ropes[0].simulationSegments[5].gameObject).allowed);
            Assert.True(player.refs.items.currentSelectedSlot.IsNone);
            Assert.Same(ropes[0], player.data.heldRope);
            Assert.Equal(5, player.data.heldRopeSegment);

            // Host change, a joining player and an ownership move leave authored ropes alone.
            PhotonHost.SwitchMaster(PhotonNetwork.LocalPlayer);
            PhotonHost.AddPlayer();
            ropes[0].photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
            vanilla.photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
            Assert.All(ropes, r => Assert.Equal(0, r.networkHandlerCalls));
            Assert.Equal(3, vanilla.networkHandlerCalls);
        }

        [Fact]
        public void J12_PhotoboothFollowsThePlayer()
        {
            TestHost.EnterAirport();
            var kiosk = TestHost.Find("Map/Photobooth/Kiosk").GetComponent<AirportPhotoboothKiosk>();
            GameObject screen = TestHost.Find(BoothScreen);
            screen.SetActive(false);
            kiosk.screen = null;
            TestHost.Frames(1);
            Assert.Same(screen, kiosk.screen);
            Assert.True(screen.activeSelf);

            var inside = new Vector3(-20f, 0f, -10f);
            foreach (Vector3 at in new[] { inside, GameHost.SpawnPoint, inside })
            {
                GameHost.Walk(at);
                TestHost.Frames(1);
                Assert.Equal(at == inside, kiosk.inPhotobooth);
                Assert.Equal(at == inside, kiosk.displayCamera.enabled);
            }
            // With the booth turned round, a player on its far side is outside whatever its x.
            TestHost.Find("Map/Photobooth").transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            GameHost.Walk(new Vector3(-25f, 0f, 20f));
            TestHost.Frames(1);
            Assert.False(kiosk.inPhotobooth);
            Object.Destroy(GameHost.LocalPlayer.gameObject);
            TestHost.Frames(2);
            Assert.False(kiosk.inPhotobooth);
            Assert.False(kiosk.displayCamera.enabled);
        }

        [Fact]
        public void J13_MovedBasketballIsPutBackAfterThePlayerAppears()
        {
            TestHost.LoadPlugin();
            GameHost.LoadScene("Airport");
            for (int i = 0; i < 60 && GameHost.LocalPlayer == null; i++)
            {
                TestHost.Frames(1);
            }
            // The ball sits at its baked pose, then rolls off before the load flow ends.
            Transform ball = TestHost.Find("Basketball").transform;
            Rigidbody body = ball.GetComponent<Rigidbody>();
            var baked = new Vector3(3f, 0.5f, 12f);
            Assert.Equal(baked, ball.position);
            Assert.False(AirportLayoutLoadFlow.LoopsReady);
            ball.position = new Vector3(9f, 0f, 9f);
            body.isKinematic = false;
            body.linearVelocity = Vector3.one;
            body.angularVelocity = Vector3.one;

            for (int i = 0; i < 600 && !AirportLayoutLoadFlow.LoopsReady; i++)
            {
                TestHost.Frames(1);
            }
            Assert.Equal(baked, ball.position);
            Assert.True(body.isKinematic);
            Assert.Equal(Vector3.zero, body.linearVelocity);
            Assert.Equal(Vector3.zero, body.angularVelocity);
            Assert.True(TestHost.Logged("Reapplied 1 moved airport pickup(s)."));
        }
    }
}
