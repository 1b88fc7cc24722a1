/*
 * Builds a fixed array of twelve LayoutFunction records and offers each, in array order, to
 * AirportMoveRuntime.Bind, returning how many it accepted. Each record names what it acts on by
 * scene path, some also by a targetId, and either lists steps of its own or, for the booth door,
 * has two states that each carry steps, title and prompt. Records also refer to one another by id:
 * the Flash Glass trigger listens for the Flash button's id, and the Welcome trigger's runFn step
 * names the Spin sequence. Targets such as AR_Sign_Red, AR_FnVolume_Lobby and AR_Cube_Shuttle are
 * paths of pieces that BakedAirportLayout spawns.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// The function list written by the editor's last bake, bound when no editor JSON is used.
    /// Layout/default-airport-layout.json holds the same functions.
    /// </summary>
    internal static class BakedAirportFunctions
    {
        /// <summary>
        /// Main is the same path as the AR_Main folder that BakedAirportLayout.Apply spawns; Door
        /// and Signboard point under the vanilla Map object.
        /// </summary>
        private const string Main = "Airport Remixed/AR_Main";
        private const string Door = "Map/Photobooth/Door";
        private const string Signboard = "Map/Signboard";

        /// <summary>
        /// Counts only records that AirportMoveRuntime.Bind accepts, so the result can be below the
        /// twelve built, and 0 means none bound; Functions builds a fresh array each call, so
        /// binding twice hands the runtime new objects.
        /// </summary>
        internal static int Bind()
        {
            int bound = 0;
            LayoutFunction[] functions = Functions();
            for (int i = 0; i < functions.Length; i++)
            {
                if (AirportMoveRuntime.Bind(functions[i]))
                {
                    bound++;
                }
            }

            return bound;
        }

        private static LayoutFunction[] Functions()
        {
            // The function ids are all distinct, and the three Photobooth button ids are separate
            // from them; of those buttons only Flash (btn-078ba4e2) is listened for in this list.
            return new[]
            {
                // The gate kiosk checks the player in through the vanilla kiosk it holds.
                new LayoutFunction
                {
                    // triggerKind picks how a trigger starts: this list uses prompt, button, area,
                    // touch, auto and loop, while kind separates triggers from the menu and
                    // sequence records.
                    id = "fn-0a61f3c2", kind = "trigger", name = "Gate Kiosk", triggerKind = "prompt",
                    target = Main + "/AirportGateKiosk", targetId = "edit-1c08ae40",
                    title = "Gate Kiosk", prompt = "Check in",
                    steps = new[] { new LayoutStep { kind = "interact", poses = new LayoutPose[0] } }
                },
                // The booth door opens, and closes again on its own after six seconds.
                new LayoutFunction
                {
                    id = "fn-6c2e9d14", kind = "trigger", name = "Booth Door", triggerKind = "prompt",
                    target = Door, title = "Booth Door", prompt = "Open",
                    states = new[]
                    {
                        new LayoutFnState
                        {
                            // Each state carries its own title and prompt, so the door offers Open
                            // in one state and Close in the other; the Closed state's move ends at
                            // (-20.9, 1.1, -8.1), yaw 180.
                            id = "state-1d7f0a3b", name = "Closed", title = "Booth Door", prompt = "Open",
                            steps = new[]
                            {
                                new LayoutStep
                                {
                                    // Only this move eases in and out and follows a curve; both
                                    // door moves run at speed 1.5 and are uninterruptible.
                                    kind = "move", speed = 1.5f, easeIn = true, easeOut = true, curve = true,
                                    uninterruptible = true,
                                    poses = new[] { Pose(Door, new Vector3(-20.9f, 1.1f, -8.1f), new Vector3(0f, 180f, 0f)) }
                                }
                            }
                        },
                        new LayoutFnState
                        {
                            id = "state-8b5e2c90", name = "Open", title = "Booth Door", prompt = "Close", autoAfter = 6f,
                            steps = new[]
                            {
                                new LayoutStep
                                {
                                    // The Open state's move goes straight to (-20, 1.1, -9), yaw
                                    // 90, and its state is the one with autoAfter set, to 6
                                    // seconds.
                                    kind = "move", speed = 1.5f, uninterruptible = true,
                                    poses = new[] { Pose(Door, new Vector3(-20f, 1.1f, -9f), new Vector3(0f, 90f, 0f)) }
                                }
                            }
                        }
                    }
                },
                // The booth screen runs the menu function, which the runtime redirects to the
                // current photobooth menu.
                new LayoutFunction
                {
                    id = "fn-3e8a1b57", kind = "trigger", name = "Booth Screen", triggerKind = "prompt",
                    target = "Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen", targetId = "edit-335759fb",
                    title = "Photobooth", prompt = "Use", action = "runFn", actionMenuId = "fn-38920e94"
                },
                new LayoutFunction
                {
                    id = "fn-a322b4e5", kind = "menu", name = "Photobooth", title = "Photobooth",
                    action = "openMenu", actionMenuId = "fn-a322b4e5",
                    steps = new[] { new LayoutStep { kind = "openMenu", actionMenuId = "fn-a322b4e5", poses = new LayoutPose[0] } },
                    buttons = new[]
                    {
                        new LayoutMenuButton { id = "btn-078ba4e2", label = "Flash" },
                        new LayoutMenuButton { id = "btn-18ab9384", label = "Lights" },
                        new LayoutMenuButton { id = "btn-014d5437", label = "Spin" }
                    }
                },
                // The three booth buttons have no steps and fall back to these.
                new LayoutFunction
                {
                    id = "fn-5b4b2393", kind = "sequence", name = "Flash", target = Signboard,
                    steps = new[]
                    {
                        new LayoutStep { kind = "trigger", clipName = "Pulse", animTarget = Signboard, poses = new LayoutPose[0] },
                        new LayoutStep { kind = "animBool", clipName = "Lit", animTarget = Signboard, together = true, poses = new LayoutPose[0] }
                    }
                },
                new LayoutFunction
                {
                    id = "fn-eaeacc6c", kind = "sequence", name = "Lights", target = Main + "/AR_Sign_Red",
                    steps = new[]
                    {
                        new LayoutStep { kind = "toggle", flag = false, poses = new[] { Pose(Main + "/AR_Sign_Red") } },
                        new LayoutStep { kind = "delay", delay = 1f, poses = new LayoutPose[0] },
                        new LayoutStep { kind = "toggle", flag = true, poses = new[] { Pose(Main + "/AR_Sign_Red") } }
                    }
                },
                new LayoutFunction
                {
                    id = "fn-1457e09e", kind = "sequence", name = "Spin", target = Signboard,
                    steps = new[]
                    {
                        new LayoutStep { kind = "clip", clipName = "Spin", animTarget = Signboard, poses = new LayoutPose[0] },
                        new LayoutStep { kind = "clipReverse", clipName = "FanSpin", animTarget = "Map/Fan", together = true, poses = new LayoutPose[0] },
                        new LayoutStep { kind = "replay", animTarget = Signboard, poses = new LayoutPose[0] }
                    }
                },
                // Listens to the booth's Flash button and swaps the red sign to glass.
                new LayoutFunction
                {
                    id = "fn-9d40c6e1", kind = "trigger", name = "Flash Glass", triggerKind = "button",
                    listenButtonId = "btn-078ba4e2", target = Main + "/AR_Sign_Red",
                    steps = new[] { new LayoutStep { kind = "material", material = "Glass_Clear", poses = new[] { Pose(Main + "/AR_Sign_Red") } } }
                },
                // Walking into the lounge volume hurts a little and puts up a copy of the vanilla
                // sign post for five seconds.
                new LayoutFunction
                {
                    id = "fn-2b7c5a08", kind = "trigger", name = "Lounge", triggerKind = "area",
                    hasEnd = true, end = new Vector3(-6f, 1f, 4f), endScale = new Vector3(3f, 2f, 3f),
                    steps = new[]
                    {
                        new LayoutStep { kind = "afflict", clipName = "Injury", speed = 0.2f, poses = new LayoutPose[0] },
                        new LayoutStep
                        {
                            kind = "spawn", lifetime = 5f, spawnId = "lounge-sign",
                            poses = new[] { Pose("Map/Sign Post", new Vector3(-6f, 0f, 7f), Vector3.zero) }
                        }
                    }
                },
                // Touching the hidden lobby volume sends the player to the gate.
                new LayoutFunction
                {
                    id = "fn-f4a91e36", kind = "trigger", name = "Lobby Warp", triggerKind = "touch",
                    target = Main + "/AR_FnVolume_Lobby", targetId = "spawn-d26a4e93",
                    steps = new[] { new LayoutStep { kind = "teleport", poses = new[] { Pose("", new Vector3(-3f, 0f, 36f), Vector3.zero) } } }
                },
                // Lights the sign once when the scene is ready, then plays the spin.
                new LayoutFunction
                {
                    id = "fn-7e15b2d9", kind = "trigger", name = "Welcome", triggerKind = "auto", target = Signboard,
                    steps = new[]
                    {
                        new LayoutStep { kind = "animBool", clipName = "Lit", animTarget = Signboard, poses = new LayoutPose[0] },
                        new LayoutStep { kind = "runFn", actionMenuId = "fn-1457e09e", poses = new LayoutPose[0] }
                    }
                },
                // The shuttle cube runs its curved route on the shared loop clock.
                new LayoutFunction
                {
                    id = "fn-c08d6f4b", kind = "trigger", name = "Shuttle", triggerKind = "loop",
                    target = Main + "/AR_Cube_Shuttle", targetId = "spawn-4a7d2c10",
                    steps = new[]
                    {
                        new LayoutStep
                        {
                            // Only the outbound leg curves, faces its path and tilts by 2; the
                            // return leg goes straight to (6, 0.5, 20), the spot where the baked
                            // layout spawns the shuttle, and a one-second delay follows each leg,
                            // so one pass is two moves and two seconds of waiting.
                            kind = "move", speed = 2f, curve = true, facePath = true, tilt = 2f,
                            poses = new[] { Pose(Main + "/AR_Cube_Shuttle", new Vector3(12f, 0.5f, 26f), new Vector3(0f, 90f, 0f)) }
                        },
                        new LayoutStep { kind = "delay", delay = 1f, poses = new LayoutPose[0] },
                        new LayoutStep
                        {
                            kind = "move", speed = 2f,
                            poses = new[] { Pose(Main + "/AR_Cube_Shuttle", new Vector3(6f, 0.5f, 20f), Vector3.zero) }
                        },
                        new LayoutStep { kind = "delay", delay = 1f, poses = new LayoutPose[0] }
                    }
                }
            };
        }

        /// <summary>
        /// Target-only pose for the toggle and material steps, which act on the named object;
        /// position and euler keep their default values.
        /// </summary>
        private static LayoutPose Pose(string target)
        {
            return new LayoutPose { target = target };
        }

        /// <summary>
        /// Used for the move, spawn and teleport poses; the teleport passes an empty target with
        /// only a position.
        /// </summary>
        private static LayoutPose Pose(string target, Vector3 position, Vector3 euler)
        {
            return new LayoutPose { target = target, position = position, euler = euler };
        }
    }
}
