using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>J5 prompts, J6 menus, J7 area and touch triggers, J8 background functions, J9 step effects.</summary>
    public class FunctionJobTests
    {
        internal const string Door = "Map/Photobooth/Door";
        internal const string BoothScreen = "Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen";
        internal const string Kiosk = "Airport Remixed/AR_Main/AirportGateKiosk";
        internal const string SignRed = "Airport Remixed/AR_Main/AR_Sign_Red";
        internal const string Shuttle = "Airport Remixed/AR_Main/AR_Cube_Shuttle";
        private const string Lounge = "AR_AreaVolume_fn-2b7c5a08";
        private static readonly Vector3 LoungeSpot = new Vector3(-6f, 0f, 4f);
        private static readonly Vector3 Outside = new Vector3(0f, 0f, 0f);

        [Fact]
        public void J5_PromptsShowTheirStateMoveTheDoorAndHighlight()
        {
            TestHost.EnterAirport();
            GameObject door = TestHost.Find(Door);
            IInteractible doorHook = door.GetComponentInChildren<AirportFnHook>();
            IInteractible kioskHook = TestHost.Find(Kiosk).GetComponentInChildren<AirportFnHook>();
            Assert.Equal(("Booth Door", "Open"), (doorHook.GetName(), doorHook.GetInteractionText()));
            Assert.Equal(("Gate Kiosk", "Check in"), (kioskHook.GetName(), kioskHook.GetInteractionText()));

            Assert.Equal(("Open", true), TestHost.Use(Door));
            Assert.Equal(1f, Highlight(door));
            // The prompt already shows the next state while this state's 1.5 s move plays.
            Assert.Equal("Close", doorHook.GetInteractionText());
            // 0.5 s in: eased in and out (u = 0.259) on the curved path, not the straight line.
            TestHost.Frames(29);
            Near(new Vector3(-20.11f, 1.1f, -8.645f), door.transform.position, 0.02f);
            TestHost.Seconds(1.1f);
            Near(new Vector3(-20.9f, 1.1f, -8.1f), door.transform.position, 0.001f);
            Assert.Equal(180f, door.transform.eulerAngles.y, 2);

            // Looking away clears the highlight.
            TestHost.Use(Kiosk);
            Assert.Equal(0f, Highlight(door));

            // The open state's autoAfter closes the door six seconds later.
            TestHost.Seconds(5.5f);
            Near(new Vector3(-20.9f, 1.1f, -8.1f), door.transform.position, 0.001f);
            TestHost.Seconds(2.1f);
            Near(new Vector3(-20f, 1.1f, -9f), door.transform.position, 0.001f);
            Assert.Equal("Open", doorHook.GetInteractionText());

            // Prompts rebuilt within one frame keep a hook on each of the door's colliders.
            AirportMoveRuntime.FinishBind();
            TestHost.Frames(1);
            Assert.All(door.GetComponentsInChildren<Collider>(), c => Assert.NotNull(c.GetComponent<AirportFnHook>()));
            Assert.Equal(("Open", true), TestHost.Use(Door));
        }

        [Fact]
        public void J6_TheBoothMenuHoldsInputRunsButtonsAndCloses()
        {
            TestHost.EnterAirport();
            Character player = GameHost.LocalPlayer;
            GUIManager gui = GUIManager.instance;
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));

            Assert.Equal(("Use", true), TestHost.Use(BoothScreen));
            GameObject canvas = TestHost.Find("AR_AnimMenu");
            Assert.NotNull(canvas.GetComponent<Canvas>());
            Assert.Equal(new[] { "Photobooth", "Close", "Flash", "Lights", "Spin" },
                canvas.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            // A frame with the game's window, input and cursor updates: the menu keeps them.
            TestHost.Frames(1);
            Assert.True(gui.windowBlockingInput && gui.windowShowingCursor);
            Assert.False(player.CanDoInput());
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Assert.False(GameHost.Walk(LoungeSpot));

            // Flash has no steps: its fallback pulses the sign and flips Lit, and the trigger
            // listening to it gives the red sign a copy of the named glass material.
            Animator sign = TestHost.Find("Map/Signboard").GetComponent<Animator>();
            Click("Flash");
            Assert.False(AirportAnimMenu.IsOpen);
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            Assert.Equal(new[] { "SetTrigger Pulse", "SetBool Lit False" }, sign.Calls.TakeLast(2));
            Material glass = TestHost.Find("Map/Mirror (1)").GetComponent<Renderer>().sharedMaterial;
            foreach (Renderer r in TestHost.Find(SignRed).GetComponentsInChildren<Renderer>())
            {
                Assert.Equal("Glass_Clear", r.sharedMaterial.name);
                Assert.NotSame(glass, r.sharedMaterial);
            }
            TestHost.Frames(1);
            Assert.False(gui.windowBlockingInput);
            Assert.True(player.CanDoInput());

            TestHost.Use(BoothScreen);
            Click("Close");
            TestHost.Frames(1);
            Assert.False(AirportAnimMenu.IsOpen);
            Assert.Null(TestHost.Find("AR_AnimMenu"));

            TestHost.Use(BoothScreen);
            Assert.True(AirportAnimMenu.IsOpen);
            EngineHost.Press(KeyCode.Escape);
            TestHost.Frames(1);
            Assert.False(AirportAnimMenu.IsOpen);
            Assert.True(GameHost.Walk(LoungeSpot));
        }

        [Fact]
        public void J7_AreaRunsOncePerEntryAndTouchRunsOnContact()
        {
            TestHost.EnterAirport();
            Character player = GameHost.LocalPlayer;
            BoxCollider area = TestHost.Find(Lounge).GetComponent<BoxCollider>();
            Assert.True(area.isTrigger);

            // Each run of the lounge function adds 0.2 injury, although the player is in the
            // airport: once on entry, not on coming back within the cooldown, and not while
            // staying in.
            Assert.True(player.refs.afflictions.m_inAirport);
            WalkTo(LoungeSpot, 2);
            Assert.Equal(0.2f, Injury(player), 3);
            WalkTo(Outside, 2);
            WalkTo(LoungeSpot, 60);
            Assert.Equal(0.2f, Injury(player), 3);
            WalkTo(Outside, 60);
            WalkTo(LoungeSpot, 2);
            Assert.Equal(0.4f, Injury(player), 3);
            // Its spawn puts up one copy per key, gone after its five seconds.
            Assert.Single(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "AR_FnSpawn");
            TestHost.Seconds(3.5f);
            Assert.Null(GameObject.Find("AR_FnSpawn"));

            // Touching the hidden lobby volume warps the player once, through the warp RPC.
            WalkTo(new Vector3(4f, 0f, 6f), 2);
            Assert.Equal((1, new Vector3(-3f, 0f, 36f)), (player.warpCount, player.transform.position));

            // Clearing the bindings takes the contact and its trigger box off the volume.
            AirportMoveRuntime.Clear();
            TestHost.Frames(1);
            Assert.Null(TestHost.Find(Lounge).GetComponent<Collider>());
            Assert.Null(TestHost.Find(Lounge).GetComponent<AirportFnContact>());
        }

        [Fact]
        public void J8_AutoRunsOnceAndTheLoopFollowsTheSharedClock()
        {
            TestHost.EnterAirport();
            Animator sign = TestHost.Find("Map/Signboard").GetComponent<Animator>();
            GameObject shuttle = TestHost.Find(Shuttle);
            Vector3 a = new Vector3(6f, 0.5f, 20f);
            Vector3 b = new Vector3(12f, 0.5f, 26f);

            // The cycle: 2 s curved move to b, 1 s wait, 2 s move back to a, 1 s wait.
            TestHost.Seconds(1f);
            Vector3 mid = shuttle.transform.position;
            Assert.True(Vector3.Distance(mid, (a + b) * 0.5f) > 0.5f, "the first leg is curved: " + mid);
            TestHost.Seconds(1.5f);
            Near(b, shuttle.transform.position, 0.001f);
            TestHost.Seconds(3f);
            Near(a, shuttle.transform.position, 0.001f);
            TestHost.Seconds(3f);
            Near(b, shuttle.transform.position, 0.001f);
            Assert.Equal(1, sign.Calls.Count(c => c == "SetBool Lit True"));
        }

        [Fact]
        public void J9_EachBakedStepKindLeavesItsMark()
        {
            TestHost.EnterAirport();
            Animator sign = TestHost.Find("Map/Signboard").GetComponent<Animator>();
            Animation fan = TestHost.Find("Map/Fan").GetComponent<Animation>();
            // The auto trigger's runFn ran Spin: the sign's state, the fan's reversed clip played
            // forward, then the replay.
            TestHost.Seconds(2.5f);
            Assert.Equal(new[] { "SetBool Lit True", "Play Spin", "Rebind", "Play Spin" }, sign.Calls);
            Assert.Equal("FanSpin", fan.LastPlayed);

            // Lights: toggled off, then on again after its one-second delay.
            TestHost.Use(BoothScreen);
            Click("Lights");
            GameObject red = TestHost.Find(SignRed);
            Assert.All(red.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.All(red.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            TestHost.Seconds(1.1f);
            Assert.All(red.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));

            // Use vanilla object: the gate kiosk's function checks the player in.
            TestHost.Use(Kiosk);
            Assert.Equal(1, TestHost.Find(Kiosk).GetComponent<AirportCheckInKiosk>().checkInCount);

            // The door's uninterruptible move refuses a second use until it ends.
            TestHost.Use(Door);
            TestHost.Frames(10);
            TestHost.Use(Door);
            TestHost.Seconds(1.5f);
            Near(new Vector3(-20.9f, 1.1f, -8.1f), TestHost.Find(Door).transform.position, 0.001f);
            Assert.Equal("Close", TestHost.Use(Door).text);
        }

        internal static void Click(string label)
        {
            Button button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .First(b => b.GetComponentInChildren<TMP_Text>().text == label);
            button.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        private static void WalkTo(Vector3 position, int frames)
        {
            Assert.True(GameHost.Walk(position));
            TestHost.Frames(frames);
        }

        private static float Injury(Character player)
        {
            return player.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        }

        private static float Highlight(GameObject go)
        {
            var block = new MaterialPropertyBlock();
            go.GetComponent<MeshRenderer>().GetPropertyBlock(block);
            return block.GetFloat(Item.PROPERTY_INTERACTABLE);
        }

        internal static void Near(Vector3 expected, Vector3 actual, float tolerance)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", was " + actual);
        }
    }
}
