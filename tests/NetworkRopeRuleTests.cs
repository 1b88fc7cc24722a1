using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static telvedex.Airport_Remixed.Tests.NetworkRopeJobTests;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>The rules under J10 to J13, called directly.</summary>
    public class NetworkRopeRuleTests
    {
        private static GameObject Box(string name)
        {
            var box = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            box.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            return box;
        }

        private static LayoutStep[] Hide(string target)
        {
            return new[] { new LayoutStep { kind = "toggle", poses = new[] { new LayoutPose { target = target } } } };
        }

        [Fact]
        public void MoveNet_OnEventBranches()
        {
            TestHost.Fresh();
            AirportMoveRuntime.Clear();
            PhotonHost.JoinRoom(asMaster: false);
            Renderer seqBox = Box("SeqBox").GetComponent<Renderer>();
            Renderer buttonBox = Box("ButtonBox").GetComponent<Renderer>();
            AirportMoveRuntime.Bind(new LayoutFunction { id = "fn-s", kind = "sequence", steps = Hide("SeqBox") });
            AirportMoveRuntime.Bind(new LayoutFunction
            {
                id = "fn-m", buttons = new[] { new LayoutMenuButton { id = "btn-b", steps = Hide("ButtonBox") } }
            });

            // Another code, a payload under two, another tag, or no target id: ignored.
            PhotonHost.Deliver(186, new object[] { Tag, "seq", "fn-s" }, 1);
            Receive(Tag);
            Receive("other.mod", "seq", "fn-s");
            Receive(Tag, "seq");
            Assert.True(seqBox.enabled);
            Receive(Tag, "seq", "fn-s");
            Receive(Tag, "button", "btn-b");
            Assert.False(seqBox.enabled);
            Assert.False(buttonBox.enabled);
            Assert.Empty(PhotonHost.Outbox);

            // A clock without its epoch, or with an int one, is dropped; double and float are taken.
            Receive(Tag, "loopclk", "");
            Receive(Tag, "loopclk", "", 5);
            Assert.False(AirportFunctionLoop.HasEpoch);
            Receive(Tag, "loopclk", "", 5.5);
            Assert.Equal(5.5, AirportFunctionLoop.Epoch);
            Receive(Tag, "loopclk", "", 7.25f);
            Assert.Equal(7.25, AirportFunctionLoop.Epoch);

            // Requests: a guest never answers, nor a master without an epoch; a master with one does.
            Receive(Tag, "loopreq", "");
            PhotonHost.JoinRoom(asMaster: true);
            AirportFunctionLoop.ClearEpoch();
            Receive(Tag, "loopreq", "");
            Assert.Empty(PhotonHost.Outbox);
            AirportFunctionLoop.SetEpoch(9.0);
            Receive(Tag, "loopreq", "");
            Assert.Equal(new object[] { Tag, "loopclk", "", 9.0 }, Assert.Single(PhotonHost.Outbox).content);
            Assert.Equal(ReceiverGroup.Others, PhotonHost.Outbox[0].options.Receivers);
        }

        [Fact]
        public void FunctionLoop_ClockRoomAndRestPoses()
        {
            TestHost.Fresh();
            AirportFunctionLoop.ClearAll();
            EngineHost.FrameRate = 1;

            // One change reported per entering or leaving; ClearAll forgets the room.
            Assert.False(AirportFunctionLoop.RoomChanged());
            PhotonHost.JoinRoom(asMaster: false);
            Assert.True(AirportFunctionLoop.RoomChanged());
            Assert.False(AirportFunctionLoop.RoomChanged());
            AirportFunctionLoop.ClearAll();
            Assert.True(AirportFunctionLoop.RoomChanged());

            // Phase: room time since the epoch modulo the cycle; 0 for a tiny cycle or a clock behind.
            PhotonHost.SetTime(100.0);
            Assert.Equal(0f, AirportFunctionLoop.Phase(0.01f));
            Assert.False(AirportFunctionLoop.HasEpoch);
            AirportFunctionLoop.SetEpoch(89.5);
            AirportFunctionLoop.SetEpoch(-3.0);
            Assert.Equal(2.5f, AirportFunctionLoop.Phase(4f), 3);
            AirportFunctionLoop.SetEpoch(105.0);
            Assert.Equal(0f, AirportFunctionLoop.Phase(4f));

            // A guest without an epoch asks the master each call for two seconds, then stops waiting.
            AirportFunctionLoop.ClearEpoch();
            TestHost.Frames(1);
            Assert.True(AirportFunctionLoop.WaitForHostClock());
            TestHost.Frames(1);
            Assert.False(AirportFunctionLoop.WaitForHostClock());
            Assert.Equal(2, Sent("loopreq").Count);
            Assert.Equal(ReceiverGroup.MasterClient, PhotonHost.Outbox[0].options.Receivers);
            // The master never waits, nor a guest with an epoch; seeding one sends it.
            PhotonHost.JoinRoom(asMaster: true);
            AirportFunctionLoop.ClearEpoch();
            Assert.False(AirportFunctionLoop.WaitForHostClock());
            PhotonHost.JoinRoom(asMaster: false);
            PhotonHost.Outbox.Clear();
            AirportFunctionLoop.Phase(4f);
            Assert.Equal(PhotonNetwork.Time, AirportFunctionLoop.Epoch, 3);
            Assert.Equal(AirportFunctionLoop.Epoch, Assert.Single(Sent("loopclk"))[3]);
            Assert.False(AirportFunctionLoop.WaitForHostClock());

            // Rest poses: the first capture counts; RestoreAll puts position, rotation and scale back.
            Transform piece = new GameObject("Piece").transform;
            piece.position = new Vector3(1f, 2f, 3f);
            piece.rotation = Quaternion.Euler(0f, 90f, 0f);
            AirportFunctionLoop.Capture(piece.gameObject);
            piece.position = Vector3.zero;
            piece.rotation = Quaternion.identity;
            piece.localScale = Vector3.one * 2f;
            AirportFunctionLoop.Capture(piece.gameObject);
            Assert.False(AirportFunctionLoop.TryRest(new GameObject("Other"), out _, out _));
            Assert.True(AirportFunctionLoop.TryRest(piece.gameObject, out Vector3 pos, out _));
            Assert.Equal(new Vector3(1f, 2f, 3f), pos);
            AirportFunctionLoop.RestoreAll();
            Assert.Equal(new Vector3(1f, 2f, 3f), piece.position);
            Assert.Equal(90f, piece.eulerAngles.y, 3);
            Assert.Equal(Vector3.one, piece.localScale);
        }

        private static Rope PlaceRope(string name, float length, string kind = AirportRopeSpawn.KindCannon)
        {
            Assert.True(AirportRopeSpawn.Place("id-" + name, "", name, Vector3.up * 10f, Vector3.zero, length, kind));
            return GameObject.Find(name).GetComponentInChildren<Rope>();
        }

        [Fact]
        public void RopeSpawn_AuthoredLengthsAndKinds()
        {
            TestHost.Fresh();
            GameHost.LoadScene("Lobby");

            // The whole part of the length, at least 2 and at most 40; unset takes the kind's default.
            Assert.Equal(20, PlaceRope("A", 20.7f).simulationSegments.Count);
            Assert.Equal(2, PlaceRope("B", 0.5f).simulationSegments.Count);
            Assert.Equal(40, PlaceRope("C", 100f).simulationSegments.Count);
            Assert.Equal(20, PlaceRope("D", 0f).simulationSegments.Count);
            Assert.Equal(40, PlaceRope("E", 0f, AirportRopeSpawn.KindSpool).simulationSegments.Count);

            // Spool by kind or by its source name: a bare anchor; otherwise the cannon's anchor with rope.
            Rope byName = PlaceRope(AirportRopeSpawn.SpoolSourceId, 5f);
            foreach (Rope spool in new[] { GameObject.Find("E").GetComponentInChildren<Rope>(), byName })
            {
                GameObject anchor = spool.attachedToAnchor.gameObject;
                Assert.Null(anchor.GetComponent<RopeAnchorWithRope>());
                Assert.Equal(AirportRopeSpawn.SpoolSourceId, anchor.GetComponent<AirportRemixedPiece>().source);
            }
            GameObject cannon = GameObject.Find("A");
            Assert.Same(cannon.GetComponentInChildren<Rope>(), cannon.GetComponent<RopeAnchorWithRope>().rope);
            Assert.Equal(AirportRopeSpawn.SourceId, cannon.GetComponent<AirportRemixedPiece>().source);

            // Authored: its own source tag (any case), or a rope on an authored anchor.
            cannon.GetComponent<AirportRemixedPiece>().source = "ar_firerope";
            Assert.True(AirportRopeSpawn.IsAuthored(cannon));
            Rope loose = new GameObject("Loose").AddComponent<Rope>();
            Assert.False(AirportRopeSpawn.IsAuthored(loose.gameObject));
            loose.attachedToAnchor = cannon.GetComponent<RopeAnchor>();
            Assert.True(AirportRopeSpawn.IsAuthored(loose.gameObject));
            loose.attachedToAnchor = new GameObject("Vanilla").AddComponent<RopeAnchor>();
            Assert.False(AirportRopeSpawn.IsAuthored(loose.gameObject));
            Assert.False(AirportRopeSpawn.IsAuthored(null));
        }

        [Fact]
        public void PhotoboothLoad_BoundsPlaneAndDirection()
        {
            TestHost.Fresh();
            GameHost.LoadScene("Airport");
            AirportPhotoboothLoad.CaptureVanilla();
            Transform booth = GameObject.Find("Map/Photobooth").transform;
            var kiosk = GameObject.Find("Map/Photobooth/Kiosk").GetComponent<AirportPhotoboothKiosk>();

            // Inside the booth's renderers counts without a kiosk; kiosk parts and far meshes don't.
            Assert.True(AirportPhotoboothLoad.IsOccupied(null, new Vector3(-20f, 1f, -10f)));
            // An inactive part adds no bounds, to the booth or to a prompt's hitbox.
            GameObject hidden = Box("Hidden");
            hidden.transform.SetParent(booth, false);
            hidden.SetActive(false);
            var between = new Vector3(-10f, 1f, -5f);
            Assert.False(AirportPhotoboothLoad.IsOccupied(null, between));
            Assert.True(LayoutSkip.TryVisualBounds(booth.gameObject, out Bounds visual));
            Assert.False(visual.Contains(between));
            var north = new Vector3(-20f, 1f, -4f);
            Transform kioskSign = Box("KioskSign").transform;
            kioskSign.SetParent(kiosk.transform);
            Transform farSign = Box("FarSign").transform;
            farSign.SetParent(booth);
            foreach (Transform sign in new[] { kioskSign, farSign })
            {
                sign.localScale = Vector3.one * 30f;
                sign.position = north;
            }
            farSign.position = new Vector3(-20f, 1f, 5f);
            Assert.False(AirportPhotoboothLoad.IsOccupied(null, north));

            // Behind the inside plane along the booth's inward axis counts, not a fixed world x.
            Vector3 west = new Vector3(-25f, 1f, 20f), east = new Vector3(-15f, 1f, 20f);
            Assert.True(AirportPhotoboothLoad.IsOccupied(kiosk, west));
            Assert.False(AirportPhotoboothLoad.IsOccupied(kiosk, east));
            // Turned half round since the capture, inward points the other way.
            booth.rotation = Quaternion.Euler(0f, 270f, 0f);
            Assert.True(AirportPhotoboothLoad.IsOccupied(kiosk, east));
            Assert.False(AirportPhotoboothLoad.IsOccupied(kiosk, west));

            // A kiosk whose plane is over 12 units from the booth claims nothing.
            kiosk.insidePlaneTf.position = booth.position + Vector3.right * 13f;
            Assert.False(AirportPhotoboothLoad.IsOccupied(kiosk, east));
        }

        [Fact]
        public void PickupLoad_RememberKeepsOnlyPickups()
        {
            TestHost.Fresh();
            AirportPickupLoad.Clear();
            Rigidbody Body(string name)
            {
                return new GameObject(name).AddComponent<Rigidbody>();
            }
            Rigidbody byPath = Body("Ball"), byObject = Body("Lollipop_Prop");
            Rigidbody clone = Body("Basketball(Clone)"), other = Body("Sign Post");
            byPath.transform.SetParent(new GameObject("Basketball (1)").transform);
            var pose = new Vector3(1f, 2f, 3f);
            AirportPickupLoad.Remember("Basketball (1)/Ball", byPath.gameObject, pose, Vector3.zero, Vector3.one, true);
            AirportPickupLoad.Remember("Props/Moved", byObject.gameObject, pose, Vector3.zero, Vector3.one, true);
            AirportPickupLoad.Remember("Basketball/Basketball(Clone)", clone.gameObject, pose, Vector3.zero, Vector3.one, true);
            AirportPickupLoad.Remember("Map/Sign Post", other.gameObject, pose, Vector3.zero, Vector3.one, true);

            // A pickup by path or by object is held at once; a pooled clone and other pieces are not.
            Assert.True(byPath.isKinematic);
            Assert.True(byObject.isKinematic);
            Assert.False(clone.isKinematic);
            Assert.False(other.isKinematic);
            AirportPickupLoad.Reapply();
            Assert.Equal(pose, byPath.transform.position);
            Assert.Equal(Vector3.zero, other.transform.position);
        }
    }
}
