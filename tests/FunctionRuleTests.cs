/*
 * Unit tests for the rules beneath the function jobs, each building LayoutFunction, LayoutStep and
 * LayoutPose data by hand. The first group calls AirportAnimPlayback's static helpers directly,
 * with no scene set up. The runtime tests put the plugin into a scene first (LoadPlugin with
 * LoadScene, or EnterAirport), Bind a function before RunFunction or ApplyLoopClock, and let moves
 * play with Frames or Seconds. Non-public static methods of AirportMoveRuntime are reached by
 * reflection through Runtime. Path constants and Near come from FunctionJobTests through the
 * static using.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static telvedex.Airport_Remixed.Tests.FunctionJobTests;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>The rules under J5-J9, grouped by part.</summary>
    public class FunctionRuleTests
    {
        // ---- AirportAnimPlayback: normalising, states, groups ----

        [Fact]
        public void Normalize_RebuildsLegacyStepsReverseClipsStatesAndTheCloseButton()
        {
            // A legacy function keeps its one action in flat fields and has neither steps nor
            // states; the zero speed and true loop show how Normalize rewrites such values.
            var legacy = new LayoutFunction
            {
                id = "fn-a", kind = "trigger", prompt = "", action = "move", speed = 0f, loop = true,
                target = "T", targetId = "t-1", end = new Vector3(1f, 2f, 3f), endEuler = new Vector3(0f, 90f, 0f)
            };
            // Normalize builds one move step from the flat fields: its first pose takes target,
            // targetId, end and endEuler, the zero speed comes back as 1, and loop is turned off.
            AirportAnimPlayback.Normalize(legacy);
            LayoutStep move = Assert.Single(legacy.steps);
            Assert.Equal(("move", 1f, "T", "t-1"), (move.kind, move.speed, move.poses[0].target, move.poses[0].targetId));
            Assert.Equal((new Vector3(1f, 2f, 3f), new Vector3(0f, 90f, 0f)), (move.poses[0].position, move.poses[0].euler));
            Assert.False(legacy.loop);
            // A trigger without states gets one wrapping its steps, with "Use" for a blank prompt.
            LayoutFnState only = Assert.Single(legacy.states);
            // next -1 is the value NextStateIndex steps on with: in the test below, state 2 with
            // -1 leads to 3.
            Assert.Equal(("Use", -1), (only.prompt, only.next));
            // Same, not Equal: the state holds the function's own steps array, so a change made
            // through either is seen by both.
            Assert.Same(legacy.steps, only.steps);

            // An openMenu action becomes an openMenu step carrying the id of the menu to open.
            var menuRun = new LayoutFunction { kind = "trigger", action = "openMenu", actionMenuId = "fn-m" };
            AirportAnimPlayback.Normalize(menuRun);
            Assert.Equal(("openMenu", "fn-m"), (menuRun.steps[0].kind, menuRun.steps[0].actionMenuId));
            // A runFn sequence ends with an empty steps array, not null, even with hasEnd set.
            var runFn = new LayoutFunction { kind = "sequence", action = "runFn", hasEnd = true };
            AirportAnimPlayback.Normalize(runFn);
            Assert.Empty(runFn.steps);

            // Reverse clips play forward, in the states and in the steps, where a leading together
            // is dropped; the start state (clamped) gives the title, prompt and steps; a prompt that
            // would only run a function plays its steps instead.
            var stated = new LayoutFunction
            {
                kind = "trigger", triggerKind = "prompt", action = "runFn", startState = 7,
                states = new[]
                {
                    new LayoutFnState { title = "A", prompt = "Go", steps = new[] { Step("clipReverse") } },
                    new LayoutFnState { title = "B", prompt = "Back", steps = new[] { Step("clipReverse", together: true) } }
                }
            };
            // startState 7 is clamped to 1, the last of two states, so B's title and prompt are
            // taken; the prompt trigger's runFn action comes back as play.
            AirportAnimPlayback.Normalize(stated);
            Assert.Equal(("B", "Back", "play"), (stated.title, stated.prompt, stated.action));
            Assert.Same(stated.states[1].steps, stated.steps);
            Assert.Equal(("clip", "clip"), (stated.states[0].steps[0].kind, stated.states[1].steps[0].kind));
            var seq = new LayoutFunction { kind = "sequence", steps = new[] { Step("clipReverse", true) } };
            AirportAnimPlayback.Normalize(seq);
            Assert.Equal(("clip", false), (seq.steps[0].kind, seq.steps[0].together));

            // Menus get a Close button first, unless a button already closes: then only its blank
            // target is filled.
            var menu = new LayoutFunction { id = "fn-m", kind = "menu", buttons = new[] { new LayoutMenuButton { label = "A" } } };
            // The added Close button's one step closes this very menu, by the menu's own id fn-m.
            AirportAnimPlayback.Normalize(menu);
            Assert.Equal(new[] { "Close", "A" }, menu.buttons.Select(b => b.label));
            Assert.Equal(("closeMenu", "fn-m"), (menu.buttons[0].steps[0].kind, menu.buttons[0].steps[0].actionMenuId));
            var closing = new LayoutFunction
            {
                id = "fn-n", kind = "menu",
                buttons = new[] { new LayoutMenuButton { label = "Bye", steps = new[] { Step("closeMenu") } } }
            };
            AirportAnimPlayback.Normalize(closing);
            // Single: the Bye button already closes, so no Close is added, and its blank
            // actionMenuId is filled with fn-n.
            Assert.Equal("fn-n", Assert.Single(closing.buttons).steps[0].actionMenuId);
        }

        /// <summary>
        /// Traced from each index: 0 (next -2) gives 0, 1 jumps to its next 0, 2 (next -1) steps on
        /// to 3, and 3 (next 9, past the last index 4) gives 4.
        /// </summary>
        [Fact]
        public void NextStateIndex_KeepsJumpsOrWraps()
        {
            var fn = new LayoutFunction
            {
                states = new[]
                {
                    new LayoutFnState { next = -2 }, new LayoutFnState { next = 0 }, new LayoutFnState { next = -1 },
                    new LayoutFnState { next = 9 }, null
                }
            };
            Assert.Equal(0, AirportAnimPlayback.NextStateIndex(fn, 0));
            Assert.Equal(0, AirportAnimPlayback.NextStateIndex(fn, 1));
            Assert.Equal(3, AirportAnimPlayback.NextStateIndex(fn, 2));
            Assert.Equal(4, AirportAnimPlayback.NextStateIndex(fn, 3));
            // A missing state stays; an index out of range is clamped first.
            Assert.Equal(4, AirportAnimPlayback.NextStateIndex(fn, 12));
            Assert.Equal(0, AirportAnimPlayback.NextStateIndex(fn, -3));
            fn.states = new[] { new LayoutFnState(), new LayoutFnState() };
            // Two states with default fields: from the last index the result is 0.
            Assert.Equal(0, AirportAnimPlayback.NextStateIndex(fn, 1));
            // A function with no states gives 0 for any index.
            Assert.Equal(0, AirportAnimPlayback.NextStateIndex(new LayoutFunction(), 3));
        }

        /// <summary>
        /// GroupEnd returns the last index of the group starting at its index: that step plus each
        /// following step marked together. From 0 the together delay and clip join the move, giving
        /// 2; the move at 3 is followed by a null, giving 3; from 5, the last step, and from 9,
        /// past the end, the index comes back as given.
        /// </summary>
        [Fact]
        public void GroupEnd_JoinsTogetherStepsUpToANull()
        {
            LayoutStep[] steps = { Step("move"), Step("delay", true), Step("clip", true), Step("move"), null, Step("move", true) };
            Assert.Equal(2, AirportAnimPlayback.GroupEnd(steps, 0));
            Assert.Equal(3, AirportAnimPlayback.GroupEnd(steps, 3));
            Assert.Equal(5, AirportAnimPlayback.GroupEnd(steps, 5));
            Assert.Equal(9, AirportAnimPlayback.GroupEnd(steps, 9));
        }

        // ---- AirportAnimPlayback: motion ----

        [Fact]
        public void EaseAndClamps_ShapeAndHoldTheirValues()
        {
            // Both eases give 3t² − 2t³ = 0.1875 − 0.03125 = 0.15625 at t 0.25; ease-in alone is
            // t² = 0.0625, ease-out alone 1 − (1 − t)² = 0.4375, and neither leaves t as it is; t
            // outside 0..1 is held to the range.
            Assert.Equal(0.15625f, AirportAnimPlayback.Ease01(0.25f, true, true), 5);
            Assert.Equal(0.0625f, AirportAnimPlayback.Ease01(0.25f, true, false), 5);
            Assert.Equal(0.4375f, AirportAnimPlayback.Ease01(0.25f, false, true), 5);
            Assert.Equal(0.25f, AirportAnimPlayback.Ease01(0.25f, false, false), 5);
            Assert.Equal((0f, 1f), (AirportAnimPlayback.Ease01(-1f, true, false), AirportAnimPlayback.Ease01(1.5f, false, true)));

            // Speed is held to 0.05..300, bend to −4..4 and tilt to 0..2; values inside the range
            // land on a multiple of 0.05 (1.23 gives 1.25, 0.33 gives 0.35).
            Assert.Equal((0.05f, 300f, 1.25f),
                (AirportAnimPlayback.ClampSpeed(0f), AirportAnimPlayback.ClampSpeed(1000f), AirportAnimPlayback.ClampSpeed(1.23f)));
            Assert.Equal((-4f, 4f, 0.35f),
                (AirportAnimPlayback.ClampBend(-5f), AirportAnimPlayback.ClampBend(5f), AirportAnimPlayback.ClampBend(0.33f)));
            Assert.Equal((0f, 2f, 0.35f),
                (AirportAnimPlayback.ClampTilt(-1f), AirportAnimPlayback.ClampTilt(15f), AirportAnimPlayback.ClampTilt(0.33f)));
        }

        [Fact]
        public void CurveFaceAndBank_OnKnownInputs()
        {
            Quaternion fwd = Quaternion.identity;
            Quaternion east = Quaternion.Euler(0f, 90f, 0f);
            // Without a turn, a bezier arc bowed 35% of the chord to the side (a zero bend
            // counts as 1); a vertical move bows along -x.
            Near(new Vector3(5f, 0f, -1.75f), AirportAnimPlayback.CurvePoint(Vector3.zero, new Vector3(10f, 0f, 0f), fwd, fwd, 0f, 0.5f, false), 1e-4f);
            // At t 0.5 a quadratic bezier lies halfway to its control point: 35% of the 10-unit
            // chord puts that point 3.5 to the side, so the curve passes 1.75 off the chord, on -z
            // for the flat move above and on -x here.
            Near(new Vector3(-1.75f, 5f, 0f), AirportAnimPlayback.CurvePoint(Vector3.zero, new Vector3(0f, 10f, 0f), fwd, fwd, 1f, 0.5f, true), 1e-4f);
            // Headings 90 degrees apart: a circle turn of radius 5 about (5, 0, 0), then a
            // straight tail to the end; a negative bend turns the other way round.
            Vector3 b = new Vector3(10f, 0f, 10f);
            // t is a share of the path's length. With bend 1 the quarter arc (5 × π/2 = 7.854) and
            // the 7.071 tail from (5, 0, 5) make 14.925, so t 0.5 is 7.46 along, still on the arc
            // about 85.5 degrees round. With bend −1 the arc ends at (−5, 0, 5) and the tail runs
            // 15.81, so that point falls at t = 7.854 / 23.662.
            Near(new Vector3(4.609f, 0f, 4.985f), AirportAnimPlayback.CurvePoint(Vector3.zero, b, fwd, east, 1f, 0.5f), 1e-3f);
            Near(new Vector3(-5f, 0f, 5f), AirportAnimPlayback.CurvePoint(Vector3.zero, b, fwd, east, -1f, 7.854f / 23.662f), 1e-2f);
            Near(b, AirportAnimPlayback.CurvePoint(Vector3.zero, b, fwd, east, 1f, 1f), 1e-4f);

            // Facing: yaw from the pose's heading through the mid tangent, then the bank rolls
            // about the new heading.
            Vector3 north = Vector3.forward, ne = new Vector3(1f, 0f, 1f), eastDir = Vector3.right;
            Near(new Vector3(0f, 90f, 0f), AirportAnimPlayback.FaceAlong(fwd, eastDir, north, ne, 0f).eulerAngles, 1e-3f);
            // The 30 degree bank comes out as the roll (z) on top of the 90 degree yaw.
            Near(new Vector3(0f, 90f, 30f), AirportAnimPlayback.FaceAlong(fwd, eastDir, north, ne, 30f).eulerAngles, 1e-3f);
            // A zero second direction gives no heading, so the rotation passed in comes back
            // unchanged and the bank is not applied.
            Assert.Equal(fwd, AirportAnimPlayback.FaceAlong(fwd, Vector3.zero, north, ne, 30f));

            // Bank: 40 degrees a unit of strength at a 90 degree turn, against the turn, as
            // sin(pi u), held to 70; no bank under a 2 degree turn.
            Assert.Equal(-40f, AirportAnimPlayback.TiltBank(north, ne, eastDir, 1f, 0.5f), 3);
            Assert.Equal(-28.284f, AirportAnimPlayback.TiltBank(north, ne, eastDir, 1f, 0.25f), 2);
            // A 90 degree turn to the left at strength 2 would bank +80, held to 70.
            Assert.Equal(70f, AirportAnimPlayback.TiltBank(north, new Vector3(-1f, 0f, 1f), Vector3.left, 2f, 0.5f), 3);
            // North to (0.01, 0, 1) turns about 0.57 degrees, under the 2 degree floor.
            Assert.Equal(0f, AirportAnimPlayback.TiltBank(north, north, new Vector3(0.01f, 0f, 1f), 2f, 0.5f));
        }

        // ---- AirportMoveRuntime ----

        [Fact]
        public void PickPose_TakesEachStepsPosesInTurnUntilClear()
        {
            // The AR_ prefix lets FindTarget find these probes by leaf name without an id.
            TestHost.LoadPlugin();
            GameHost.LoadScene("Lobby");
            GameObject a = new GameObject("AR_ProbeA"), b = new GameObject("AR_ProbeB");
            var fn = new LayoutFunction
            {
                id = "fn-pose", kind = "sequence",
                steps = new[]
                {
                    Moves("AR_ProbeA", 1f, 2f, 3f),
                    Moves("AR_ProbeB", 10f, 20f)
                }
            };
            // Bind comes before RunFunction; each step moves its own target, A through three poses
            // and B through two.
            AirportMoveRuntime.Bind(fn);
            string seen = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                AirportMoveRuntime.RunFunction(fn, false);
                TestHost.Frames(8);
                seen += a.transform.position.x + "/" + b.transform.position.x + " ";
            }
            // Each run takes the step's next pose in turn: A goes 1, 2, 3 and back to 1, B
            // alternates 10 and 20, so the fourth run reads 1/20.
            Assert.Equal("1/10 2/20 3/10 1/20 ", seen);

            // After Clear and a fresh Bind, the turns start again from each step's first pose.
            AirportMoveRuntime.Clear();
            AirportMoveRuntime.Bind(fn);
            AirportMoveRuntime.RunFunction(fn, false);
            TestHost.Frames(8);
            Assert.Equal((1f, 10f), (a.transform.position.x, b.transform.position.x));
        }

        [Fact]
        public void FindTarget_TriesPieceIdPathRemapsThenNames()
        {
            TestHost.EnterAirport();
            GameObject red = TestHost.Find(SignRed);
            // A matching piece id wins over the path, except a piece called Cube under Map.
            Assert.Same(red, FindTarget("Map/Signboard", "spawn-8e3b5f61"));
            TestHost.Find("Map/Cube").AddComponent<AirportRemixedPiece>().id = "edit-cube";
            Assert.Null(FindTarget("", "edit-cube"));
            // An id that matches no piece falls back to the exact path.
            Assert.Same(TestHost.Find("Map/Signboard"), FindTarget("Map/Signboard", "gone"));
            // Fixed remaps for the screen and the gate kiosk.
            Assert.Same(TestHost.Find(BoothScreen), FindTarget("Old/AR_Screen", null));
            Assert.Same(TestHost.Find(Kiosk), FindTarget("Old/Desk/AirportGateKiosk", null));
            // By name: without an id only AR_ leaves, spaces matching underscores; with an id
            // any leaf, and nothing past that.
            Assert.Same(red, FindTarget("Old/AR_Sign Red", null));
            Assert.Null(FindTarget("Old/Signboard", null));
            // With an id, even the unmatched "gone", the plain leaf Signboard is looked up by
            // name.
            Assert.Same(TestHost.Find("Map/Signboard"), FindTarget("Old/Signboard", "gone"));
            // Then a leaf under the photobooth, then its door by a loose name.
            Assert.Same(TestHost.Find("Map/Photobooth/Kiosk"), FindTarget("Old/Kiosk", null));
            Assert.Same(TestHost.Find(Door), FindTarget("Old/Booth Door L", null));
            Assert.Null(FindTarget("Old/Booth Door L", "gone"));
        }

        [Fact]
        public void LoopCycleSecondsAndSeek_TimeGroupsAndStartMidCycle()
        {
            TestHost.EnterAirport();
            GameObject probe = new GameObject("AR_LoopProbe", typeof(MeshFilter), typeof(MeshRenderer));
            // A group lasts as long as its slowest step: delays held to 30 s, animations 0.5 s,
            // other kinds nothing.
            Assert.Equal(6f, Cycle(Delay(2f), Delay(5f, true), Move("AR_LoopProbe", new Vector3(0f, 0f, 4f), 1f)), 3);
            // The 40 s delay is held to 30 and its together clip counts 0.5, so that group is 30;
            // the lone clip adds 0.5 and the toggle 0: 30.5.
            Assert.Equal(30.5f, Cycle(Delay(40f), Step("clip", true), Step("clip"), Step("toggle")), 3);

            // Started 3.5 s into its 6 s cycle, the loop snaps the first group (move and toggle)
            // and starts the second a quarter of the way along, from where the first ended.
            TestHost.Seconds(4f);
            AirportMoveRuntime.Clear();
            var loop = new LayoutFunction
            {
                id = "fn-loop", kind = "trigger", triggerKind = "loop", target = "AR_LoopProbe",
                steps = new[]
                {
                    Move("AR_LoopProbe", new Vector3(0f, 0f, 4f), 2f), Step("toggle", true),
                    Move("AR_LoopProbe", new Vector3(4f, 0f, 4f), 4f), Delay(1f, true)
                }
            };
            AirportMoveRuntime.Bind(loop);
            AirportMoveRuntime.ApplyLoopClock(AirportFunctionLoop.Now() - 3.5);
            // The groups last 2 s and 4 s, a 6 s cycle; 3.5 − 2 = 1.5 s into the 4 s move from (0,
            // 0, 4) to (4, 0, 4) gives x = 1.5, and half a second later 2 of 4 s gives x = 2.
            Near(new Vector3(1.5f, 0f, 4f), probe.transform.position, 1e-3f);
            Assert.False(probe.GetComponent<MeshRenderer>().enabled);
            TestHost.Seconds(0.5f);
            Near(new Vector3(2f, 0f, 4f), probe.transform.position, 0.02f);

            // A loop with no time is refused, with one warning.
            AirportMoveRuntime.Bind(new LayoutFunction { id = "fn-idle", kind = "trigger", triggerKind = "loop", steps = new[] { Step("toggle") } });
            TestHost.Frames(3);
            Assert.Single(TestHost.Log, l => l.Contains("Loop 'fn-idle' has no move/wait time"));
        }

        [Fact]
        public void RunFn_RestartsAJobBelowItWhileTheFinishedJobEnds()
        {
            TestHost.EnterAirport();
            AirportMoveRuntime.Clear();
            GameObject probe = new GameObject("AR_RunFnProbe", typeof(MeshFilter), typeof(MeshRenderer));
            var slow = new LayoutFunction { id = "fn-slow", kind = "sequence", target = "AR_RunFnProbe", steps = new[] { Delay(1f), Step("toggle") } };
            // The runFn step names the function to run through actionMenuId.
            var kick = new LayoutFunction
            {
                id = "fn-kick", kind = "sequence",
                steps = new[] { Delay(0.2f), new LayoutStep { kind = "runFn", actionMenuId = "fn-slow", poses = new LayoutPose[0] } }
            };
            AirportMoveRuntime.Bind(slow);
            AirportMoveRuntime.Bind(kick);
            AirportMoveRuntime.RunFunction(slow, false);
            AirportMoveRuntime.RunFunction(kick, false);

            // Restarted at 0.2 s, the slow job toggles the probe off one second later.
            TestHost.Seconds(1.1f);
            // At 1.1 s the probe is still shown: the first run's toggle, due at 1.0 s, never
            // fired.
            Assert.True(probe.GetComponent<MeshRenderer>().enabled);
            TestHost.Seconds(0.2f);
            Assert.False(probe.GetComponent<MeshRenderer>().enabled);
        }

        // ---- AirportFnFx ----

        [Fact]
        public void ApplyStatus_RaisesInTheAirportSubtractsToZeroAndSkipsTinyDeltas()
        {
            TestHost.Fresh();
            var aff = new GameObject("P").AddComponent<CharacterAfflictions>();
            aff.m_inAirport = true;
            var injury = CharacterAfflictions.STATUSTYPE.Injury;

            // 0.00005 is small enough to be skipped: the bar stays 0 and m_inAirport keeps its
            // value.
            AirportFnFx.ApplyStatus(aff, injury, 0.00005f);
            Assert.Equal((0f, true), (aff.GetCurrentStatus(injury), aff.m_inAirport));
            // A real change lands although m_inAirport was set, and the flag reads false
            // afterwards.
            AirportFnFx.ApplyStatus(aff, injury, 0.5f);
            Assert.Equal((0.5f, false), (aff.GetCurrentStatus(injury), aff.m_inAirport));
            AirportFnFx.ApplyStatus(aff, injury, -0.2f);
            Assert.Equal(0.3f, aff.GetCurrentStatus(injury), 5);
            // 0.3 − 1 would go below zero and is held at 0.
            AirportFnFx.ApplyStatus(aff, injury, -1f);
            Assert.Equal(0f, aff.GetCurrentStatus(injury));

            // Afflict steps: the named bar (any case), else Injury; 0.1 when unset; flag subtracts.
            Character ch = GameHost.SpawnPlayer(true);
            AirportFnFx.Afflict(new LayoutStep { clipName = "cold", speed = 0f });
            AirportFnFx.Afflict(new LayoutStep { clipName = "Nope", speed = 0.4f });
            AirportFnFx.Afflict(new LayoutStep { clipName = "Injury", speed = 0.1f, flag = true });
            // Cold gets the 0.1 default for speed 0; Injury gets 0.4 from the unknown name, less
            // 0.1 from the flagged step: 0.3.
            Assert.Equal(0.1f, ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold), 5);
            Assert.Equal(0.3f, ch.refs.afflictions.GetCurrentStatus(injury), 5);
        }

        [Fact]
        public void SpawnKey_IsTheSpawnIdElseTargetAndPosition()
        {
            var pose = new LayoutPose { targetId = "t-1", target = "Map/Sign Post", position = new Vector3(1.23456f, 0f, -2f) };
            Assert.Equal("lounge", AirportFnSpawnLive.Key(new LayoutStep { spawnId = "lounge" }, pose));
            // Without a spawnId the key joins targetId, target and the position rounded to three
            // decimals: 1.23456 gives 1.235, while 0 and −2 print with none.
            Assert.Equal("t-1|Map/Sign Post|1.235,0,-2", AirportFnSpawnLive.Key(new LayoutStep(), pose));
            // With neither step nor pose the key is the fixed word spawn.
            Assert.Equal("spawn", AirportFnSpawnLive.Key(null, null));
        }

        [Fact]
        public void Contact_AreaHidesAndTriggersUntilDestroyedTouchAddsABox()
        {
            TestHost.LoadPlugin();
            GameHost.LoadScene("Lobby");
            GameObject piece = new GameObject("Piece", typeof(MeshFilter), typeof(MeshRenderer));
            BoxCollider off = new GameObject("Part").AddComponent<BoxCollider>();
            off.transform.SetParent(piece.transform);
            off.enabled = false;
            MeshCollider shell = new GameObject("Shell").AddComponent<MeshCollider>();
            shell.transform.SetParent(piece.transform);
            var area = piece.AddComponent<AirportFnContact>();
            // true arms the piece as an area: the checks below find it hidden, both child
            // colliders made enabled triggers, the mesh one convex, and a kinematic Rigidbody
            // added.
            area.Arm(new LayoutFunction(), true);
            Assert.False(piece.GetComponent<MeshRenderer>().enabled);
            Assert.True(off.isTrigger && off.enabled);
            Assert.True(shell.convex && shell.isTrigger);
            Assert.True(piece.GetComponent<Rigidbody>().isKinematic);
            Object.Destroy(area);
            // Object.Destroy takes effect at the end of the frame, so one frame passes before
            // checking that the renderer and both colliders are back as they were.
            TestHost.Frames(1);
            Assert.True(piece.GetComponent<MeshRenderer>().enabled);
            Assert.False(off.isTrigger || off.enabled);
            Assert.False(shell.convex || shell.isTrigger);

            // A touch piece without a trigger gets a box trigger, removed with the contact; one
            // with a trigger gets none.
            var touch = piece.AddComponent<AirportFnContact>();
            touch.Arm(new LayoutFunction(), false);
            Assert.True(piece.GetComponent<BoxCollider>().isTrigger);
            Object.Destroy(touch);
            TestHost.Frames(1);
            Assert.Null(piece.GetComponent<BoxCollider>());
            // The child box stays disabled; being marked a trigger is enough for Arm to add no
            // box.
            off.isTrigger = true;
            piece.AddComponent<AirportFnContact>().Arm(new LayoutFunction(), false);
            Assert.Null(piece.GetComponent<BoxCollider>());
        }

        private static GameObject FindTarget(string path, string id)
        {
            return Runtime<GameObject>("FindTarget", path, id);
        }

        private static float Cycle(params LayoutStep[] steps)
        {
            return Runtime<float>("LoopCycleSeconds", steps, null);
        }

        private static T Runtime<T>(string name, params object[] args)
        {
            // GetMethod looks the method up by name alone, so an overloaded name would throw
            // AmbiguousMatchException; an exception thrown inside the method comes out wrapped in
            // TargetInvocationException.
            return (T)typeof(AirportMoveRuntime).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static LayoutStep Step(string kind, bool together = false)
        {
            return new LayoutStep { kind = kind, together = together, poses = new LayoutPose[0] };
        }

        private static LayoutStep Delay(float seconds, bool together = false)
        {
            LayoutStep step = Step("delay", together);
            step.delay = seconds;
            return step;
        }

        private static LayoutStep Move(string target, Vector3 to, float seconds)
        {
            // speed holds the move's length in seconds, as the 1 s move in the cycle test shows.
            return new LayoutStep { kind = "move", speed = seconds, poses = new[] { new LayoutPose { target = target, position = to } } };
        }

        private static LayoutStep Moves(string target, params float[] xs)
        {
            // One pose per x, all on one target; 0.05 is the lowest value ClampSpeed keeps.
            return new LayoutStep
            {
                kind = "move", speed = 0.05f,
                poses = xs.Select(x => new LayoutPose { target = target, position = new Vector3(x, 0f, 0f) }).ToArray()
            };
        }
    }
}
