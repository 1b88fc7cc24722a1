/*
 * Runs layout-defined functions at runtime: it registers them, attaches interaction prompts or
 * contact triggers to their target objects, and plays their step lists as per-frame jobs that
 * move, toggle, animate, re-skin, spawn or chain other functions. Bind collects functions,
 * FinishBind builds prompts and starts background work, and Tick must then be called every frame
 * to follow prompts, advance jobs, fire delayed auto-runs and keep loops in step. A local
 * activation raises a Photon event for the other players, while replays through RunSeqId or
 * RunButton with fromLocal false skip local-only effects such as menus and teleports. Loop jobs
 * derive their position in the cycle from a shared room clock, so every player seeks to the same
 * phase. All state is static and shared, and Clear resets it.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace telvedex.Airport_Remixed
{
    internal static class AirportMoveRuntime
    {
        /// <summary>
        /// Photon event code passed to every RaiseEvent call in this class.
        /// </summary>
        internal const byte EventCode = 187;
        /// <summary>
        /// Sent as the first element of every payload this class raises.
        /// </summary>
        internal const string Magic = "telvedex.Airport_Remixed";

        /// <summary>
        /// A pending delayed re-run of a trigger function. Tick counts wait down by frame time, and
        /// id lets CancelAuto drop it before it fires.
        /// </summary>
        private sealed class AutoWait
        {
            public string id;
            public float wait;
            public LayoutFunction fn;
        }

        /// <summary>
        /// One object's interpolation from a start pose to an end pose. t is normalized progress,
        /// advanced by StepJob and started above zero when a loop is sought mid-move. pathFromRot
        /// and useTurn carry the end rotation of an earlier move of the same object in the same
        /// job, which shapes curved paths.
        /// </summary>
        private sealed class MoveTrack
        {
            public GameObject go;
            public Vector3 fromPos;
            public Quaternion fromRot;
            public Vector3 toPos;
            public Quaternion toRot;
            public float speed;
            public bool easeIn;
            public bool easeOut;
            public bool curve;
            public bool facePath;
            public bool useTurn;
            public float tilt;
            public float bend;
            public Quaternion pathFromRot;
            public float t;
        }

        /// <summary>
        /// A running step list. step holds the index of the last step in the current concurrent
        /// group, wait is the longest delay left in that group, and moves are its tracks running
        /// side by side. lockIds is filled only for uninterruptible jobs, and wraps counts loop
        /// restarts within a single tick.
        /// </summary>
        private sealed class SeqJob
        {
            public string id;
            public LayoutStep[] steps;
            public bool random;
            public bool advanceState;
            public bool fromLocal;
            public bool uninterruptible;
            public bool loop;
            public int wraps;
            public GameObject fallback;
            public int step;
            public float wait;
            public readonly List<int> lockIds = new List<int>();
            public readonly List<MoveTrack> moves = new List<MoveTrack>();
        }

        /// <summary>
        /// Every bound function in bind order. Lookups by id return the first match.
        /// </summary>
        private static readonly List<LayoutFunction> Functions = new List<LayoutFunction>();
        /// <summary>
        /// Keyed by target object, so each object carries at most one prompt and a later function
        /// on the same object replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<GameObject, AirportFnPrompt> Prompts = new Dictionary<GameObject, AirportFnPrompt>();
        private static readonly List<SeqJob> Jobs = new List<SeqJob>();
        /// <summary>
        /// Round-robin cursor per "jobId:stepIndex" key, holding the next pose to pick. It persists
        /// across runs until Clear.
        /// </summary>
        private static readonly Dictionary<string, int> PoseCursor = new Dictionary<string, int>();
        /// <summary>
        /// Next state index per function id. A missing entry means the function's startState
        /// applies.
        /// </summary>
        private static readonly Dictionary<string, int> StateCursor = new Dictionary<string, int>();
        private static readonly List<AutoWait> Autos = new List<AutoWait>();
        /// <summary>
        /// Shared result list for CollectTargets. It is only valid until the next CollectTargets
        /// call.
        /// </summary>
        private static readonly List<GameObject> TargetScratch = new List<GameObject>(8);
        /// <summary>
        /// Scratch lock list filled by FillLockIds. Because it is reused, StartSteps copies its
        /// contents into the job instead of keeping the list.
        /// </summary>
        private static readonly List<int> IncomingLock = new List<int>(8);
        /// <summary>
        /// Ids of auto triggers already started, so ArmBackground, which runs every tick, starts
        /// each of them once until Clear. A null id is stored under the empty string.
        /// </summary>
        private static readonly HashSet<string> StartedBackground = new HashSet<string>();
        private static readonly HashSet<string> WarnedEmptyLoop = new HashSet<string>();
        /// <summary>
        /// Simulated pose per object instance id while a loop's timeline is measured or sought.
        /// Each pass clears it and rebuilds it.
        /// </summary>
        private static readonly Dictionary<int, Vector3> LoopPos = new Dictionary<int, Vector3>(8);
        private static readonly Dictionary<int, Quaternion> LoopRot = new Dictionary<int, Quaternion>(8);
        /// <summary>
        /// Component created lazily by EnsureNet and kept across scene loads.
        /// </summary>
        private static AirportMoveNet _net;

        /// <summary>
        /// Null or disabled functions are rejected. Prompts and background jobs do not exist until
        /// FinishBind runs after all Bind calls.
        /// </summary>
        public static bool Bind(LayoutFunction function)
        {
            if (function == null || !function.enabled) return false;
            AirportAnimPlayback.Normalize(function);
            Functions.Add(function);
            EnsureNet();
            return true;
        }

        /// <summary>
        /// Converts an older move behavior into a prompt trigger that moves its target to the end
        /// pose. Empty text becomes "Open" and a non-positive number becomes speed 1, so number 0
        /// gives speed 1 and number 2.5 gives speed 2.5.
        /// </summary>
        public static bool BindLegacyMove(LayoutBehavior behavior)
        {
            if (behavior == null) return false;
            return Bind(new LayoutFunction
            {
                id = behavior.id, kind = "trigger", triggerKind = "prompt",
                target = behavior.target, targetId = behavior.targetId,
                prompt = string.IsNullOrEmpty(behavior.text) ? "Open" : behavior.text,
                action = "move",
                end = behavior.end, endEuler = behavior.endEuler, hasEnd = true,
                speed = behavior.number <= 0f ? 1f : behavior.number
            });
        }

        public static int PromptCount { get { return Prompts.Count; } }

        /// <summary>
        /// Call once after all Bind calls. It discards any existing prompts and rebuilds them from
        /// the current function list.
        /// </summary>
        public static void FinishBind()
        {
            RebuildPrompts();
            ArmBackground();
        }

        public static void NotifySceneReady()
        {
            ArmBackground();
        }

        /// <summary>
        /// Per-frame driver. The order is menu, then prompt following, then job stepping, then
        /// delayed auto-runs, then loop clock resync, and finally background arming, so anything
        /// started or cleared earlier in the frame is seen by the later stages.
        /// </summary>
        public static void Tick()
        {
            AirportAnimMenu.Tick();
            foreach (KeyValuePair<GameObject, AirportFnPrompt> kv in Prompts)
                if (kv.Value != null) kv.Value.Follow();
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                // A runFn step may restart a job below this one and shift the list, so the
                // finished job is removed by reference; one that restarted itself is already gone.
                SeqJob job = Jobs[i];
                if (StepJob(job)) continue;
                Jobs.Remove(job);
                // Only jobs started with advanceState (trigger runs through PlayFunction) can
                // schedule an auto-run when they finish. Loop jobs, button jobs and auto-trigger
                // jobs never do.
                if (job != null && job.advanceState)
                    ArmAutoAfter(job.id);
            }
            // Each expired entry is removed before its function runs, so the run's own CancelAuto
            // finds nothing left to cancel. The run uses broadcast true, so the player who armed
            // it, the master or an offline player, sends it to the others.
            for (int i = Autos.Count - 1; i >= 0; i--)
            {
                Autos[i].wait -= Time.deltaTime;
                if (Autos[i].wait > 0f) continue;
                LayoutFunction fn = Autos[i].fn;
                Autos.RemoveAt(i);
                RunFunction(fn, true);
            }

            // When the room changes, a known epoch lets loops re-seek at once. Without one, the
            // master is asked for its clock, and loops wait until ApplyLoopClock receives it.
            if (AirportFunctionLoop.RoomChanged())
            {
                if (AirportFunctionLoop.HasEpoch) ReseekLoops();
                else BroadcastLoopRequest();
            }

            // Called every frame so that background work starts as soon as AirportFunctionLoop
            // allows it, and loops whose job has ended are restarted.
            ArmBackground();
        }

        /// <summary>
        /// Uses the prompt of the function's current state, falling back to the function's own
        /// prompt. The result is trimmed, and an empty result becomes "Open".
        /// </summary>
        internal static string PromptOf(LayoutFunction fn)
        {
            LayoutFnState st = AirportAnimPlayback.StateAt(fn, StateIndex(fn));
            if (st != null) return Sanitize(st.prompt, "Open");
            return Sanitize(fn != null ? fn.prompt : null, "Open");
        }

        /// <summary>
        /// Uses the state title or the function title, trimmed. When both are empty it falls back
        /// to the prompt text.
        /// </summary>
        internal static string TitleOf(LayoutFunction fn)
        {
            LayoutFnState st = AirportAnimPlayback.StateAt(fn, StateIndex(fn));
            string title = st != null ? st.title : (fn != null ? fn.title : null);
            if (!string.IsNullOrEmpty(title)) return title.Trim();
            return PromptOf(fn);
        }

        /// <summary>
        /// Tears down all prompts, destroys every AirportFnContact in the scene, including inactive
        /// ones, and resets jobs, cursors, pending auto-runs and loop data. Functions must then be
        /// bound again before anything runs.
        /// </summary>
        public static void Clear()
        {
            AirportAnimMenu.Close();
            foreach (KeyValuePair<GameObject, AirportFnPrompt> kv in Prompts)
                if (kv.Value != null) kv.Value.Teardown();
            Prompts.Clear();
            AirportFnContact[] contacts = UnityEngine.Object.FindObjectsByType<AirportFnContact>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < contacts.Length; i++)
                if (contacts[i] != null) UnityEngine.Object.Destroy(contacts[i]);
            Functions.Clear();
            Jobs.Clear();
            PoseCursor.Clear();
            StateCursor.Clear();
            Autos.Clear();
            StartedBackground.Clear();
            WarnedEmptyLoop.Clear();
            AirportFunctionLoop.ClearAll();
        }

        /// <summary>
        /// fromLocal is true only for the player who clicked. That player closes the menu and sends
        /// a "button" event, but only when the button has a world effect or some trigger listens
        /// for it. Everyone then plays the button's steps on the button's target, or the menu's
        /// target when the button has none, and runs every listening trigger.
        /// </summary>
        internal static void RunButton(string buttonId, bool fromLocal)
        {
            if (string.IsNullOrEmpty(buttonId)) return;
            LayoutFunction menuFn;
            LayoutMenuButton button = FindMenuButton(buttonId, out menuFn);
            if (fromLocal)
            {
                AirportAnimMenu.Close();
                if (AirportAnimPlayback.ButtonHasWorldEffect(button) || HasButtonListeners(buttonId))
                    Broadcast("button", buttonId);
            }
            if (button != null)
            {
                if (button.action == "openMenu")
                {
                    // Menus open only for the player who clicked, never for replays.
                    if (fromLocal) OpenMenu(button.actionMenuId);
                }
                else
                {
                    StartSteps(button.id, button.steps, menuFn != null && menuFn.random,
                        FindTarget(button.target, button.targetId) ?? (menuFn != null ? FindTarget(menuFn.target, menuFn.targetId) : null),
                        false, fromLocal);
                    // A button without steps falls back to the function named in actionMenuId, or
                    // to a fixed function for the listed button ids. Only the clicker runs it and
                    // sends it as a "seq" event, so other players run it once, from that event.
                    if (fromLocal && (button.steps == null || button.steps.Length == 0))
                    {
                        LayoutFunction fallback = FindFunctionById(button.actionMenuId) ?? FindPhotoboothMenuFunction(button);
                        if (fallback != null) RunFunction(fallback, true);
                    }
                }
            }

            // Listening triggers run with broadcast false on every player. Each player runs them
            // from the button event, so none of them sends a second event.
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || !string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(fn.triggerKind, "button", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(fn.listenButtonId, buttonId, StringComparison.Ordinal)) continue;
                RunFunction(fn, false);
            }
        }

        /// <summary>
        /// Returns the first button with this exact id across all menu-kind functions and outputs
        /// the menu that owns it. When nothing matches, both the result and menu are null.
        /// </summary>
        private static LayoutMenuButton FindMenuButton(string buttonId, out LayoutFunction menu)
        {
            menu = null;
            if (string.IsNullOrEmpty(buttonId)) return null;
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || fn.buttons == null) continue;
                if (!string.Equals(fn.kind, "menu", StringComparison.OrdinalIgnoreCase)) continue;
                for (int b = 0; b < fn.buttons.Length; b++)
                {
                    LayoutMenuButton button = fn.buttons[b];
                    if (button == null || !string.Equals(button.id, buttonId, StringComparison.Ordinal)) continue;
                    menu = fn;
                    return button;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same filter as the listener loop in RunButton: a trigger of trigger kind
        /// "button" whose listenButtonId matches exactly.
        /// </summary>
        private static bool HasButtonListeners(string buttonId)
        {
            if (string.IsNullOrEmpty(buttonId)) return false;
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || !string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(fn.triggerKind, "button", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(fn.listenButtonId, buttonId, StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// broadcast marks a local activation. The blocked check comes first, so a function whose
        /// objects are locked by an uninterruptible job neither plays nor sends. openMenu functions
        /// open only locally and never send. Other functions send a "seq" event only when they have
        /// a world effect, then play with fromLocal equal to broadcast.
        /// </summary>
        internal static void RunFunction(LayoutFunction fn, bool broadcast)
        {
            if (fn == null) return;
            if (FunctionBlocked(fn)) return;
            if (fn.action == "openMenu")
            {
                if (broadcast) PlayFunction(fn, true);
                return;
            }
            if (broadcast && AirportAnimPlayback.FunctionHasWorldEffect(fn)) Broadcast("seq", fn.id);
            PlayFunction(fn, broadcast);
        }

        /// <summary>
        /// A runFn function without playable steps forwards to the function named in actionMenuId,
        /// recursively, with the same fromLocal. Otherwise the current state's steps are played.
        /// </summary>
        private static void PlayFunction(LayoutFunction fn, bool fromLocal)
        {
            if (fn == null) return;
            if (fn.action == "openMenu")
            {
                if (fromLocal) OpenMenu(fn.actionMenuId);
                return;
            }
            if (fn.action == "runFn" && !AirportAnimPlayback.HasPlayableSteps(fn))
            {
                PlayFunction(FindFunctionById(fn.actionMenuId), fromLocal);
                return;
            }

            // A manual run drops any pending auto-run of the same function, so the auto-run cannot
            // fire on top of it.
            CancelAuto(fn.id);
            int index = StateIndex(fn);
            LayoutFnState state = AirportAnimPlayback.StateAt(fn, index);
            // A state without its own steps falls back to the function's step list.
            LayoutStep[] steps = state != null && state.steps != null ? state.steps : fn.steps;

            GameObject fallback = FindTarget(fn.target, fn.targetId);
            FillLockIds(steps, fallback, IncomingLock);
            // Checked again here because RunSeqId and runFn steps enter PlayFunction without going
            // through FunctionBlocked.
            if (BlockedByRunning(fn.id, IncomingLock)) return;

            // Only trigger functions advance state. The cursor moves before the steps start, so
            // the refreshed prompt already shows the next state's text while the current state's
            // steps play.
            bool advance = string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase);
            if (advance && AirportAnimPlayback.StateCount(fn) > 0)
            {
                StateCursor[fn.id] = AirportAnimPlayback.NextStateIndex(fn, index);
                RefreshPrompt();
            }
            StartSteps(fn.id, steps, fn.random, fallback, advance, fromLocal);
        }

        /// <summary>
        /// Exact, case-sensitive id lookup. A request for one fixed id is answered with the
        /// function of another fixed id.
        /// </summary>
        private static LayoutFunction FindFunctionById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (string.Equals(id, "fn-38920e94", StringComparison.Ordinal))
            {
                id = "fn-a322b4e5";
            }
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn != null && string.Equals(fn.id, id, StringComparison.Ordinal)) return fn;
            }
            return null;
        }

        /// <summary>
        /// Maps three fixed button ids to fixed function ids and returns null for any other button.
        /// RunButton uses it only when the button has no steps and no function is named in
        /// actionMenuId.
        /// </summary>
        private static LayoutFunction FindPhotoboothMenuFunction(LayoutMenuButton button)
        {
            if (button == null) return null;
            if (string.Equals(button.id, "btn-078ba4e2", StringComparison.Ordinal))
                return FindFunctionById("fn-5b4b2393");
            if (string.Equals(button.id, "btn-18ab9384", StringComparison.Ordinal))
                return FindFunctionById("fn-eaeacc6c");
            if (string.Equals(button.id, "btn-014d5437", StringComparison.Ordinal))
                return FindFunctionById("fn-1457e09e");
            return null;
        }

        internal static void RefreshPrompt()
        {
            GUIManager gui = GUIManager.instance;
            if (gui != null) gui.RefreshInteractablePrompt();
        }

        /// <summary>
        /// Local activation: same as RunFunction(fn, true).
        /// </summary>
        internal static void RunFunction(LayoutFunction fn)
        {
            RunFunction(fn, true);
        }

        /// <summary>
        /// Matches only menu-kind functions with this exact id. An unknown or null id does nothing.
        /// </summary>
        internal static void OpenMenu(string menuId)
        {
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || !string.Equals(fn.kind, "menu", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fn.id, menuId, StringComparison.Ordinal)) { AirportAnimMenu.Open(fn); return; }
            }
        }

        /// <summary>
        /// Replays a function received from another player. fromLocal false skips menus, teleports,
        /// afflictions and interactions, and nothing is sent again.
        /// </summary>
        internal static void RunSeqId(string id)
        {
            RunSeqIdLocal(id, false);
        }

        private static void RunSeqIdLocal(string id, bool fromLocal)
        {
            PlayFunction(FindFunctionById(id), fromLocal);
        }

        /// <summary>
        /// Null, empty or whitespace-only text gives the fallback. Otherwise the text is trimmed,
        /// so "  Open door " gives "Open door".
        /// </summary>
        internal static string Sanitize(string text, string fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            text = text.Trim();
            return text.Length == 0 ? fallback : text;
        }

        /// <summary>
        /// Starts background work for trigger functions that have no running job: loop triggers get
        /// a loop job and auto triggers run once. Nothing starts until AirportFunctionLoop allows
        /// running and has the host clock, after which the epoch is ensured so that phases can be
        /// computed.
        /// </summary>
        private static void ArmBackground()
        {
            if (!AirportFunctionLoop.CanRun()) return;
            EnsureNet();
            if (AirportFunctionLoop.WaitForHostClock()) return;
            AirportFunctionLoop.EnsureEpoch();
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || !string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)) continue;
                // A loop whose job has ended is started again here on a later tick, because it no
                // longer has a job.
                if (HasJob(fn.id)) continue;
                if (AirportFunctionLoop.IsLoop(fn)) StartLoopJob(fn);
                else if (string.Equals(fn.triggerKind, "auto", StringComparison.OrdinalIgnoreCase)
                    && !StartedBackground.Contains(fn.id ?? string.Empty))
                {
                    StartedBackground.Add(fn.id ?? string.Empty);
                    StartSteps(fn.id, fn.steps, fn.random, FindTarget(fn.target, fn.targetId), false, false);
                }
            }
        }

        /// <summary>
        /// Sends the current epoch to the other players as a reliable event. Nothing is sent
        /// outside a room or before an epoch exists, and any exception from the send is discarded.
        /// </summary>
        internal static void BroadcastLoopClock()
        {
            try
            {
                if (!PhotonNetwork.InRoom || !AirportFunctionLoop.HasEpoch) return;
                // Loop clock payload is [Magic, ClockKind, "", epoch], sent to the other players
                // only.
                object[] content = new object[] { Magic, AirportFunctionLoop.ClockKind, string.Empty, AirportFunctionLoop.Epoch };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks only the master client for its loop clock. The payload is [Magic, RequestKind, ""].
        /// Exceptions are discarded.
        /// </summary>
        internal static void BroadcastLoopRequest()
        {
            try
            {
                if (!PhotonNetwork.InRoom) return;
                object[] content = new object[] { Magic, AirportFunctionLoop.RequestKind, string.Empty };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the received epoch, then restarts every loop job so that each one seeks to its
        /// phase under the new clock.
        /// </summary>
        internal static void ApplyLoopClock(double epoch)
        {
            AirportFunctionLoop.SetEpoch(epoch);
            ReseekLoops();
        }

        /// <summary>
        /// Drops only loop jobs. ArmBackground recreates them at once, sought to the current phase,
        /// while one-shot jobs keep running.
        /// </summary>
        private static void ReseekLoops()
        {
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                if (Jobs[i] != null && Jobs[i].loop) Jobs.RemoveAt(i);
            }
            ArmBackground();
        }

        private static bool HasJob(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < Jobs.Count; i++)
            {
                if (Jobs[i] != null && string.Equals(Jobs[i].id, id, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a loop job for a trigger's own steps. Every target's rest pose is captured first,
        /// and the cycle length is simulated from those rest poses. A cycle under 0.05 s is refused
        /// with a single warning. A phase above 0.001 s starts the job mid-cycle, so with a 4 s
        /// cycle and phase 2.5 it starts 2.5 s in. Otherwise it starts at step 0.
        /// </summary>
        private static void StartLoopJob(LayoutFunction fn)
        {
            if (fn == null || HasJob(fn.id)) return;
            LayoutStep[] steps = fn.steps;
            if (steps == null || steps.Length == 0) return;
            GameObject fallback = FindTarget(fn.target, fn.targetId);
            CaptureLoopTargets(steps, fallback);
            float cycle = LoopCycleSeconds(steps, fallback);
            if (cycle < 0.05f)
            {
                string loopId = fn.id ?? string.Empty;
                if (WarnedEmptyLoop.Add(loopId))
                    AirportRemixedPlugin.Logger?.LogWarning("Loop '" + loopId + "' has no move/wait time, so it was not started.");
                return;
            }
            SeqJob job = new SeqJob();
            job.id = fn.id ?? string.Empty;
            job.steps = steps;
            job.random = false;
            job.fallback = fallback;
            job.loop = true;
            float phase = AirportFunctionLoop.Phase(cycle);
            if (phase > 0.001f)
            {
                if (SeekLoop(job, phase)) Jobs.Add(job);
                return;
            }
            job.step = 0;
            if (!BeginStep(job)) return;
            Jobs.Add(job);
        }

        /// <summary>
        /// Records rest poses for the fallback, every anim target and every pose target before
        /// anything moves. SeedLoopPose later measures from these rest poses rather than from live
        /// transforms.
        /// </summary>
        private static void CaptureLoopTargets(LayoutStep[] steps, GameObject fallback)
        {
            AirportFunctionLoop.Capture(fallback);
            if (steps == null) return;
            for (int i = 0; i < steps.Length; i++)
            {
                LayoutStep st = steps[i];
                if (st == null) continue;
                AirportFunctionLoop.Capture(FindTarget(st.animTarget, st.animTargetId));
                if (st.poses == null) continue;
                for (int p = 0; p < st.poses.Length; p++)
                    if (st.poses[p] != null) AirportFunctionLoop.Capture(FindTarget(st.poses[p].target, st.poses[p].targetId));
            }
        }

        /// <summary>
        /// Simulates one pass of the loop without touching the scene. Each group of concurrent
        /// steps lasts as long as its longest step, and moves are timed from the simulated pose of
        /// their object. For example, a group of a 2 s move and a 3 s delay, followed by an
        /// animation step of 0.5 s, gives a total of 3.5 s.
        /// </summary>
        private static float LoopCycleSeconds(LayoutStep[] steps, GameObject fallback)
        {
            LoopPos.Clear();
            LoopRot.Clear();
            SeedLoopPose(fallback);
            if (steps == null) return 0f;
            float total = 0f;
            int i = 0;
            while (i < steps.Length)
            {
                int end = AirportAnimPlayback.GroupEnd(steps, i);
                float dur = 0f;
                for (int j = i; j <= end; j++) dur = Mathf.Max(dur, StepLoopSeconds(steps[j], fallback));
                // Poses are committed only after the whole group is measured, so every step in a
                // group is timed from the pose that held before the group.
                for (int j = i; j <= end; j++) CommitLoopPose(steps[j], fallback);
                total += dur;
                i = end + 1;
            }
            return total;
        }

        /// <summary>
        /// Walks the groups, adding up their time, until the phase falls inside one of them or the
        /// last group is reached. Earlier groups are snapped straight to their end state, and the
        /// chosen group's steps start at fraction u. With groups of 2 s and 3 s and a phase of 3.5,
        /// the first group is snapped, local is 1.5 and u is 0.5. It returns false when nothing
        /// could be started.
        /// </summary>
        private static bool SeekLoop(SeqJob job, float phase)
        {
            LoopPos.Clear();
            LoopRot.Clear();
            SeedLoopPose(job.fallback);
            float acc = 0f;
            int i = 0;
            while (i < job.steps.Length)
            {
                int end = AirportAnimPlayback.GroupEnd(job.steps, i);
                float dur = 0f;
                for (int j = i; j <= end; j++) dur = Mathf.Max(dur, StepLoopSeconds(job.steps[j], job.fallback));
                // The last group also catches a phase beyond the total length, where u clamps to
                // 1.
                if (phase <= acc + dur || end == job.steps.Length - 1)
                {
                    float local = Mathf.Max(0f, phase - acc);
                    job.moves.Clear();
                    job.wait = 0f;
                    // Setting step to the group's last index lets Advance continue after the
                    // group.
                    job.step = end;
                    for (int j = i; j <= end; j++)
                    {
                        float u = dur > 0f ? Mathf.Clamp01(local / dur) : 1f;
                        SeekOne(job, job.steps[j], j, u);
                    }
                    // SeekOne only starts delays and moves, so a group with nothing left to run
                    // moves straight on to the next step.
                    return job.moves.Count > 0 || job.wait > 0f || BeginStepAfterSeek(job);
                }
                for (int j = i; j <= end; j++)
                {
                    SnapLoopStep(job.steps[j], job.fallback);
                    CommitLoopPose(job.steps[j], job.fallback);
                }
                acc += dur;
                i = end + 1;
            }
            return false;
        }

        /// <summary>
        /// Moves to the next step, or wraps to step 0 after the last step, when the sought group
        /// left nothing running.
        /// </summary>
        private static bool BeginStepAfterSeek(SeqJob job)
        {
            if (job.moves.Count > 0 || job.wait > 0f) return true;
            job.step++;
            if (job.step < job.steps.Length) return BeginStep(job);
            job.step = 0;
            return BeginStep(job);
        }

        /// <summary>
        /// Uses the captured rest pose when AirportFunctionLoop has one and the live transform
        /// otherwise.
        /// </summary>
        private static void SeedLoopPose(GameObject go)
        {
            if (go == null) return;
            int id = go.GetInstanceID();
            // A pose committed by an earlier group in this pass is kept; each pass clears first.
            if (LoopPos.ContainsKey(id)) return;
            Vector3 restPos;
            Quaternion restRot;
            if (AirportFunctionLoop.TryRest(go, out restPos, out restRot))
            {
                LoopPos[id] = restPos;
                LoopRot[id] = restRot;
            }
            else
            {
                LoopPos[id] = go.transform.position;
                LoopRot[id] = go.transform.rotation;
            }
        }

        /// <summary>
        /// Resolution order is the first pose's target, then the anim target, then the fallback.
        /// Only the first pose is used, unlike PickPose in StartOne.
        /// </summary>
        private static GameObject StepLoopTarget(LayoutStep step, GameObject fallback)
        {
            if (step == null) return fallback;
            if (step.poses != null && step.poses.Length > 0 && step.poses[0] != null)
            {
                GameObject pt = FindTarget(step.poses[0].target, step.poses[0].targetId);
                if (pt != null) return pt;
            }
            GameObject anim = FindTarget(step.animTarget, step.animTargetId);
            return anim != null ? anim : fallback;
        }

        /// <summary>
        /// Simulated length of one step: a delay is clamped to 0–30 s (a delay of 45 gives 30),
        /// animation kinds count as 0.5 s, and a move is timed from its object's simulated pose to
        /// its first pose at the step speed. A null kind counts as a move. Any other kind takes no
        /// time.
        /// </summary>
        private static float StepLoopSeconds(LayoutStep step, GameObject fallback)
        {
            if (step == null) return 0f;
            string kind = step.kind ?? "move";
            if (kind == "delay") return Mathf.Clamp(step.delay, 0f, 30f);
            if (AirportAnimPlayback.IsAnimKind(kind)) return 0.5f;
            if (kind != "move") return 0f;
            if (step.poses == null || step.poses.Length == 0 || step.poses[0] == null) return 0f;
            GameObject go = StepLoopTarget(step, fallback);
            if (go == null) return 0f;
            SeedLoopPose(go);
            int id = go.GetInstanceID();
            return AirportAnimPlayback.MoveDuration(LoopPos[id], step.poses[0].position, LoopRot[id],
                Quaternion.Euler(step.poses[0].euler), step.speed);
        }

        /// <summary>
        /// Only steps whose kind is exactly "move" and that have a first pose update the simulated
        /// pose.
        /// </summary>
        private static void CommitLoopPose(LayoutStep step, GameObject fallback)
        {
            if (step == null || step.kind != "move") return;
            if (step.poses == null || step.poses.Length == 0 || step.poses[0] == null) return;
            GameObject go = StepLoopTarget(step, fallback);
            if (go == null) return;
            int id = go.GetInstanceID();
            LoopPos[id] = step.poses[0].position;
            LoopRot[id] = Quaternion.Euler(step.poses[0].euler);
        }

        /// <summary>
        /// Applies a skipped step's end state instantly: toggles and materials take effect, and
        /// moves jump to their first pose. Animations, delays and every other kind leave the scene
        /// unchanged.
        /// </summary>
        private static void SnapLoopStep(LayoutStep step, GameObject fallback)
        {
            if (step == null) return;
            string kind = step.kind ?? "move";
            GameObject go = StepLoopTarget(step, fallback);
            if (AirportAnimPlayback.IsToggleKind(kind) && go != null)
            {
                AirportAnimPlayback.ApplyToggle(go, step.flag);
                return;
            }
            if (AirportAnimPlayback.IsMaterialKind(kind) && go != null)
            {
                string name = AirportAnimPlayback.MaterialName(step);
                if (!string.IsNullOrEmpty(name)) LayoutMaterials.Apply(go, name);
                return;
            }
            if (kind == "move" && go != null && step.poses != null && step.poses.Length > 0 && step.poses[0] != null)
            {
                go.transform.position = step.poses[0].position;
                go.transform.rotation = Quaternion.Euler(step.poses[0].euler);
            }
        }

        /// <summary>
        /// Starts one step of the sought group partway through. A delay keeps full*(1-u) seconds,
        /// so a 4 s delay at u 0.25 leaves 3 s. A move gets a track with t = u and its object is
        /// placed at the eased point immediately. Any other kind is not restarted.
        /// </summary>
        private static void SeekOne(SeqJob job, LayoutStep step, int index, float u)
        {
            if (job == null || step == null) return;
            string kind = step.kind ?? "move";
            if (kind == "delay")
            {
                float full = Mathf.Clamp(step.delay, 0f, 30f);
                job.wait = Mathf.Max(job.wait, full * (1f - u));
                return;
            }
            if (kind != "move") return;
            if (step.poses == null || step.poses.Length == 0 || step.poses[0] == null) return;
            GameObject go = StepLoopTarget(step, job.fallback);
            if (go == null) return;
            SeedLoopPose(go);
            int id = go.GetInstanceID();
            Vector3 fromPos;
            Quaternion fromRot;
            // The simulated pose can be missing only if seeding found nothing, in which case the
            // live transform is used.
            if (!LoopPos.TryGetValue(id, out fromPos)) fromPos = go.transform.position;
            if (!LoopRot.TryGetValue(id, out fromRot)) fromRot = go.transform.rotation;
            Vector3 targetPos = step.poses[0].position;
            Quaternion targetRot = Quaternion.Euler(step.poses[0].euler);
            MoveTrack track = new MoveTrack();
            track.go = go;
            track.fromPos = fromPos;
            track.fromRot = fromRot;
            track.toPos = targetPos;
            track.toRot = targetRot;
            track.speed = step.speed;
            track.easeIn = step.easeIn;
            track.easeOut = step.easeOut;
            track.t = u;
            BindCurveAuthored(track, job, go, index);
            FillPath(track, step);
            float eu = AirportAnimPlayback.Ease01(u, step.easeIn, step.easeOut);
            Vector3 p;
            Quaternion r;
            EvalMove(track, eu, out p, out r);
            go.transform.position = p;
            go.transform.rotation = r;
            job.moves.Add(track);
        }

        /// <summary>
        /// Starts a fresh job. Empty step lists and runs blocked by an uninterruptible job are
        /// ignored. A running job with the same id is replaced, which restarts it. The lock ids are
        /// copied out of the shared scratch list. If every step finishes instantly, BeginStep
        /// returns false and the job is never added.
        /// </summary>
        private static void StartSteps(string id, LayoutStep[] steps, bool random, GameObject fallback, bool advanceState, bool fromLocal)
        {
            if (steps == null || steps.Length == 0) return;
            FillLockIds(steps, fallback, IncomingLock);
            if (BlockedByRunning(id, IncomingLock)) return;
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                if (Jobs[i] != null && string.Equals(Jobs[i].id, id, StringComparison.Ordinal)) Jobs.RemoveAt(i);
            }
            SeqJob job = new SeqJob();
            job.id = id ?? string.Empty;
            job.steps = steps;
            job.random = random;
            job.fallback = fallback;
            job.advanceState = advanceState;
            job.fromLocal = fromLocal;
            job.uninterruptible = AirportAnimPlayback.AnyUninterruptible(steps);
            if (job.uninterruptible)
            {
                for (int l = 0; l < IncomingLock.Count; l++) job.lockIds.Add(IncomingLock[l]);
            }
            job.step = 0;
            if (!BeginStep(job)) return;
            Jobs.Add(job);
        }

        /// <summary>
        /// Picks the steps PlayFunction would choose and reports whether an uninterruptible job
        /// would block them.
        /// </summary>
        private static bool FunctionBlocked(LayoutFunction fn)
        {
            if (fn == null) return false;
            int index = StateIndex(fn);
            LayoutFnState state = AirportAnimPlayback.StateAt(fn, index);
            LayoutStep[] steps = state != null && state.steps != null ? state.steps : fn.steps;
            GameObject fallback = FindTarget(fn.target, fn.targetId);
            FillLockIds(steps, fallback, IncomingLock);
            return BlockedByRunning(fn.id, IncomingLock);
        }

        /// <summary>
        /// Only uninterruptible jobs block, either by sharing the id or by holding any of the same
        /// objects. A job holding [A] blocks an incoming [A, B], and an empty id never matches by
        /// id.
        /// </summary>
        private static bool BlockedByRunning(string id, List<int> incoming)
        {
            for (int i = 0; i < Jobs.Count; i++)
            {
                SeqJob job = Jobs[i];
                if (job == null || !job.uninterruptible) continue;
                if (!string.IsNullOrEmpty(id) && string.Equals(job.id, id, StringComparison.Ordinal)) return true;
                if (LocksOverlap(job.lockIds, incoming)) return true;
            }
            return false;
        }

        /// <summary>
        /// Empty or null lists never overlap. The pairwise check is fine for the handful of ids a
        /// step list holds.
        /// </summary>
        private static bool LocksOverlap(List<int> a, List<int> b)
        {
            if (a == null || b == null || a.Count == 0 || b.Count == 0) return false;
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                    if (a[i] == b[j]) return true;
            return false;
        }

        /// <summary>
        /// Collects the distinct instance ids of every anim target and every pose target. The
        /// fallback is locked only when no step names a resolvable object.
        /// </summary>
        private static void FillLockIds(LayoutStep[] steps, GameObject fallback, List<int> dest)
        {
            dest.Clear();
            if (steps != null)
            {
                for (int s = 0; s < steps.Length; s++)
                {
                    LayoutStep step = steps[s];
                    if (step == null) continue;
                    AddLock(dest, FindTarget(step.animTarget, step.animTargetId));
                    if (step.poses == null) continue;
                    for (int i = 0; i < step.poses.Length; i++)
                    {
                        if (step.poses[i] == null) continue;
                        AddLock(dest, FindTarget(step.poses[i].target, step.poses[i].targetId));
                    }
                }
            }
            if (dest.Count == 0 && fallback != null) AddLock(dest, fallback);
        }

        private static void AddLock(List<int> dest, GameObject go)
        {
            if (go == null) return;
            int id = go.GetInstanceID();
            if (!dest.Contains(id)) dest.Add(id);
        }

        /// <summary>
        /// Starts every step of the group that begins at job.step. When the group starts neither a
        /// move nor a wait, Advance runs at once in the same frame, so chains of instant steps can
        /// run through together. It returns false when the index is out of range or the sequence
        /// ends.
        /// </summary>
        private static bool BeginStep(SeqJob job)
        {
            if (job == null || job.steps == null || job.step < 0 || job.step >= job.steps.Length) return false;
            int index = job.step;
            int end = AirportAnimPlayback.GroupEnd(job.steps, index);
            job.moves.Clear();
            job.wait = 0f;
            for (int i = index; i <= end; i++) StartOne(job, job.steps[i], i);
            if (job.moves.Count == 0 && job.wait <= 0f) { job.step = end; return Advance(job); }
            job.step = end;
            return true;
        }

        /// <summary>
        /// Dispatches by kind, with null meaning a move. openMenu, closeMenu, teleport, afflict and
        /// interact act only for the local player. Spawn, animation, toggle, material, runFn and
        /// move steps run for every player. Delays and animations extend the group's wait, and
        /// moves add tracks.
        /// </summary>
        private static void StartOne(SeqJob job, LayoutStep step, int index)
        {
            if (job == null || step == null) return;
            string kind = step.kind ?? "move";
            if (kind == "openMenu")
            {
                if (job.fromLocal) OpenMenu(step.actionMenuId);
                return;
            }
            if (kind == "closeMenu")
            {
                if (job.fromLocal) AirportAnimMenu.CloseTarget(step.actionMenuId);
                return;
            }
            if (kind == "delay")
            {
                job.wait = Mathf.Max(job.wait, Mathf.Clamp(step.delay, 0f, 30f));
                return;
            }
            if (kind == "runFn")
            {
                // Runs synchronously and may start, replace or remove jobs in the list while Tick
                // is iterating it.
                RunSeqIdLocal(step.actionMenuId, job.fromLocal);
                return;
            }
            if (kind == "teleport")
            {
                if (!job.fromLocal) return;
                LayoutPose teleportPose = PickPose(job, step, index);
                if (teleportPose != null) AirportFnFx.Teleport(teleportPose.position);
                return;
            }
            if (kind == "afflict")
            {
                if (job.fromLocal) AirportFnFx.Afflict(step);
                return;
            }
            if (kind == "interact")
            {
                if (!job.fromLocal) return;
                LayoutPose interactPose = PickPose(job, step, index);
                GameObject interactTarget = interactPose == null ? job.fallback : (FindTarget(interactPose.target, interactPose.targetId) ?? job.fallback);
                AirportFnFx.Interact(interactTarget);
                return;
            }
            if (kind == "spawn")
            {
                LayoutPose spawnPose = PickPose(job, step, index);
                GameObject spawnTarget = spawnPose == null ? job.fallback : (FindTarget(spawnPose.target, spawnPose.targetId) ?? job.fallback);
                AirportFnFx.SpawnClone(spawnTarget, spawnPose, step);
                return;
            }
            if (AirportAnimPlayback.IsAnimKind(kind))
            {
                // The group waits for the clip length reported by PlayAction.
                GameObject animTarget = FindTarget(step.animTarget, step.animTargetId) ?? job.fallback;
                float animSeconds;
                AirportAnimPlayback.PlayAction(animTarget, kind, step.clipName, out animSeconds);
                job.wait = Mathf.Max(job.wait, animSeconds);
                return;
            }
            if (AirportAnimPlayback.IsToggleKind(kind) || AirportAnimPlayback.IsMaterialKind(kind))
            {
                ApplyFx(job, step, kind);
                return;
            }
            // A move starts from the live transform. A step without a pose, or with no resolvable
            // target and no fallback, is skipped.
            LayoutPose pose = PickPose(job, step, index);
            GameObject target = pose == null ? job.fallback : (FindTarget(pose.target, pose.targetId) ?? job.fallback);
            if (target == null || pose == null) return;
            MoveTrack track = new MoveTrack();
            track.go = target;
            track.fromPos = target.transform.position;
            track.fromRot = target.transform.rotation;
            track.toPos = pose.position;
            track.toRot = Quaternion.Euler(pose.euler);
            track.speed = step.speed;
            track.easeIn = step.easeIn;
            track.easeOut = step.easeOut;
            track.t = 0f;
            BindCurveAuthored(track, job, target, index);
            FillPath(track, step);
            job.moves.Add(track);
        }

        /// <summary>
        /// useTurn becomes true when an earlier move step in this job targeted the same object, and
        /// pathFromRot takes that step's end rotation.
        /// </summary>
        private static void BindCurveAuthored(MoveTrack move, SeqJob job, GameObject target, int index)
        {
            if (move == null) return;
            Quaternion prevRot;
            move.useTurn = FindPrevMoveRot(job, target, index, out prevRot);
            move.pathFromRot = prevRot;
        }

        /// <summary>
        /// Scans backwards for the nearest earlier move step, treating a null kind as a move, whose
        /// first pose resolves to target. Poses that resolve to nothing count as the fallback.
        /// Returns false with identity rotation when there is none.
        /// </summary>
        private static bool FindPrevMoveRot(SeqJob job, GameObject target, int index, out Quaternion rot)
        {
            rot = Quaternion.identity;
            if (job == null || job.steps == null || target == null) return false;
            for (int i = index - 1; i >= 0; i--)
            {
                LayoutStep st = job.steps[i];
                if (st == null || st.kind != null && st.kind != "move") continue;
                LayoutPose pose = st.poses != null && st.poses.Length > 0 ? st.poses[0] : null;
                if (pose == null) continue;
                GameObject go = FindTarget(pose.target, pose.targetId) ?? job.fallback;
                if (go != target) continue;
                rot = Quaternion.Euler(pose.euler);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A curved move with bend 0 gets bend 1 before clamping, so turning on curve alone still
        /// bends the path.
        /// </summary>
        private static void FillPath(MoveTrack move, LayoutStep step)
        {
            if (move == null || step == null) return;
            move.curve = step.curve;
            move.facePath = step.facePath;
            move.tilt = AirportAnimPlayback.ClampTilt(step.tilt);
            move.bend = AirportAnimPlayback.ClampBend(step.bend == 0f && step.curve ? 1f : step.bend);
        }

        /// <summary>
        /// u is already eased. Position follows the curve or a straight line, and rotation slerps
        /// between the end rotations unless facePath is set. With facePath, the object faces the
        /// tangent at u and banks by a tilt computed from the tangents at 0, 0.5 and 1.
        /// </summary>
        private static void EvalMove(MoveTrack move, float u, out Vector3 pos, out Quaternion rot)
        {
            Vector3 tangent;
            if (move.curve)
            {
                Quaternion pathFrom = move.useTurn ? move.pathFromRot : move.fromRot;
                pos = AirportAnimPlayback.CurvePoint(move.fromPos, move.toPos, pathFrom, move.toRot, move.bend, u, move.useTurn);
                tangent = AirportAnimPlayback.CurveTangent(move.fromPos, move.toPos, pathFrom, move.toRot, move.bend, u, move.useTurn);
            }
            else { pos = Vector3.Lerp(move.fromPos, move.toPos, u); tangent = move.toPos - move.fromPos; }
            if (!move.facePath)
            {
                rot = Quaternion.Slerp(move.fromRot, move.toRot, u);
                return;
            }
            Vector3 t0 = move.toPos - move.fromPos;
            Vector3 tMid = t0;
            Vector3 tEnd = t0;
            if (move.curve)
            {
                Quaternion pathFrom = move.useTurn ? move.pathFromRot : move.fromRot;
                t0 = AirportAnimPlayback.CurveTangent(move.fromPos, move.toPos, pathFrom, move.toRot, move.bend, 0f, move.useTurn);
                tMid = AirportAnimPlayback.CurveTangent(move.fromPos, move.toPos, pathFrom, move.toRot, move.bend, 0.5f, move.useTurn);
                tEnd = AirportAnimPlayback.CurveTangent(move.fromPos, move.toPos, pathFrom, move.toRot, move.bend, 1f, move.useTurn);
            }
            float bank = AirportAnimPlayback.TiltBank(t0, tMid, tEnd, move.tilt, u);
            rot = AirportAnimPlayback.FaceAlong(move.fromRot, tangent, t0, tMid, bank);
        }

        /// <summary>
        /// Toggles apply step.flag to every target. Materials apply by name to every target and do
        /// nothing when the name is empty.
        /// </summary>
        private static void ApplyFx(SeqJob job, LayoutStep step, string kind)
        {
            List<GameObject> targets = CollectTargets(job, step);
            if (AirportAnimPlayback.IsToggleKind(kind))
            {
                bool on = step.flag;
                for (int i = 0; i < targets.Count; i++) AirportAnimPlayback.ApplyToggle(targets[i], on);
                return;
            }
            string name = AirportAnimPlayback.MaterialName(step);
            if (string.IsNullOrEmpty(name)) return;
            for (int i = 0; i < targets.Count; i++) LayoutMaterials.Apply(targets[i], name);
        }

        /// <summary>
        /// Distinct resolved pose targets in order, or the job fallback when none resolve. The
        /// shared scratch list is returned.
        /// </summary>
        private static List<GameObject> CollectTargets(SeqJob job, LayoutStep step)
        {
            TargetScratch.Clear();
            if (step != null && step.poses != null)
            {
                for (int i = 0; i < step.poses.Length; i++)
                {
                    LayoutPose pose = step.poses[i];
                    if (pose == null) continue;
                    GameObject go = FindTarget(pose.target, pose.targetId);
                    if (go != null && !TargetScratch.Contains(go)) TargetScratch.Add(go);
                }
            }
            if (TargetScratch.Count == 0 && job != null && job.fallback != null) TargetScratch.Add(job.fallback);
            return TargetScratch;
        }

        /// <summary>
        /// Random selection is made fresh on every call when either the job or the step is random.
        /// Otherwise the cursor cycles per job and step index, so with 3 poses successive runs pick
        /// 0, 1, 2, 0. The modulo keeps the index in range even if the pose count changes.
        /// </summary>
        private static LayoutPose PickPose(SeqJob job, LayoutStep step, int stepIndex)
        {
            if (step == null || step.poses == null || step.poses.Length == 0) return null;
            int selected;
            if (job.random || step.random) selected = UnityEngine.Random.Range(0, step.poses.Length);
            else
            {
                string key = job.id + ":" + stepIndex.ToString();
                int cursor;
                if (!PoseCursor.TryGetValue(key, out cursor)) cursor = 0;
                selected = cursor % step.poses.Length;
                PoseCursor[key] = selected + 1;
            }
            return step.poses[selected];
        }

        /// <summary>
        /// Advances every track by frame time divided by its duration, so a 2 s move at 60 fps
        /// takes about 120 frames. Tracks whose object is gone are skipped and do not hold the job.
        /// The group ends when every track reaches t &gt;= 1 and the wait has run out.
        /// </summary>
        private static bool StepJob(SeqJob job)
        {
            if (job == null) return false;
            job.wraps = 0;
            bool done = true;
            for (int i = 0; i < job.moves.Count; i++)
            {
                MoveTrack move = job.moves[i];
                if (move == null || move.go == null) continue;
                float duration = AirportAnimPlayback.MoveDuration(move.fromPos, move.toPos, move.fromRot, move.toRot, move.speed);
                move.t += Time.deltaTime / duration;
                float u = AirportAnimPlayback.Ease01(move.t, move.easeIn, move.easeOut);
                Vector3 p;
                Quaternion r;
                EvalMove(move, u, out p, out r);
                move.go.transform.position = p;
                move.go.transform.rotation = r;
                if (move.t < 1f) done = false;
            }
            // The wait counts down while tracks move, so the group lasts as long as the longer of
            // the two.
            job.wait -= Time.deltaTime;
            if (!done || job.wait > 0f) return true;
            return Advance(job);
        }

        /// <summary>
        /// Starts the next group, or for loops wraps back to step 0. A second wrap within one tick
        /// ends the job instead of spinning through an instant loop. Non-loop jobs end after their
        /// last step.
        /// </summary>
        private static bool Advance(SeqJob job)
        {
            job.step++;
            if (job.step < job.steps.Length) return BeginStep(job);
            if (job.loop)
            {
                job.wraps++;
                if (job.wraps > 1) return false;
                job.step = 0;
                job.moves.Clear();
                job.wait = 0f;
                return BeginStep(job);
            }
            return false;
        }

        /// <summary>
        /// Uses the cursor, or startState when there is none, clamped to the state range: with 3
        /// states, 5 gives 2 and -1 gives 0. Functions without states always use 0.
        /// </summary>
        private static int StateIndex(LayoutFunction fn)
        {
            if (fn == null) return 0;
            int state;
            if (string.IsNullOrEmpty(fn.id) || !StateCursor.TryGetValue(fn.id, out state))
                state = fn.startState;
            int count = AirportAnimPlayback.StateCount(fn);
            return count <= 0 ? 0 : Mathf.Clamp(state, 0, count - 1);
        }

        /// <summary>
        /// Runs after an advancing job ends. If the function's now-current state has autoAfter &gt;
        /// 0, the function is scheduled to re-run after that many seconds, replacing any pending
        /// run. Only the master client, or a player outside a room, schedules it.
        /// </summary>
        private static void ArmAutoAfter(string id)
        {
            LayoutFunction fn = null;
            for (int i = 0; i < Functions.Count; i++)
            {
                if (Functions[i] != null && string.Equals(Functions[i].id, id, StringComparison.Ordinal))
                {
                    fn = Functions[i];
                    break;
                }
            }
            if (fn == null || !string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)) return;
            LayoutFnState state = AirportAnimPlayback.StateAt(fn, StateIndex(fn));
            if (state == null || state.autoAfter <= 0f) return;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            CancelAuto(fn.id);
            AutoWait wait = new AutoWait();
            wait.id = fn.id;
            wait.wait = state.autoAfter;
            wait.fn = fn;
            Autos.Add(wait);
        }

        /// <summary>
        /// Drops every pending auto-run with this id. A null or empty id does nothing.
        /// </summary>
        private static void CancelAuto(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            for (int i = Autos.Count - 1; i >= 0; i--)
            {
                if (Autos[i] != null && string.Equals(Autos[i].id, id, StringComparison.Ordinal)) Autos.RemoveAt(i);
            }
        }

        /// <summary>
        /// Only trigger functions that are not button, auto or loop triggers get an interaction.
        /// Area functions with an end pose and no target get a generated volume. Area and touch
        /// functions arm a contact component, reusing one already on the object, and all others get
        /// a prompt. Functions whose target cannot be resolved are skipped with a warning.
        /// </summary>
        private static void RebuildPrompts()
        {
            foreach (KeyValuePair<GameObject, AirportFnPrompt> kv in Prompts)
                if (kv.Value != null) kv.Value.Teardown();
            Prompts.Clear();
            for (int i = 0; i < Functions.Count; i++)
            {
                LayoutFunction fn = Functions[i];
                if (fn == null || !string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fn.triggerKind, "button", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fn.triggerKind, "auto", StringComparison.OrdinalIgnoreCase)) continue;
                if (AirportFunctionLoop.IsLoop(fn)) continue;
                GameObject go = FindTarget(fn.target, fn.targetId);
                if (go == null && AirportAnimPlayback.IsArea(fn) && fn.hasEnd)
                    go = AirportFnContact.EnsureVolume(fn);
                if (go == null)
                {
                    AirportRemixedPlugin.Logger?.LogWarning("Function '" + fn.id + "' target not found: " + fn.target
                        + " (photobooth=" + (AirportLayoutLoader.FindSceneObject("Map/Photobooth") != null) + ")");
                    continue;
                }
                if (AirportAnimPlayback.IsArea(fn) || AirportAnimPlayback.IsTouch(fn))
                {
                    AirportFnContact touch = go.GetComponent<AirportFnContact>();
                    if (touch == null) touch = go.AddComponent<AirportFnContact>();
                    touch.Arm(fn, AirportAnimPlayback.IsArea(fn));
                    AirportRemixedPlugin.Logger?.LogInfo((AirportAnimPlayback.IsArea(fn) ? "Area" : "Touch") + " trigger on '" + go.name + "'.");
                    continue;
                }
                // An earlier prompt on this object is torn down before its hooks are taken over.
                AirportFnPrompt replaced;
                if (Prompts.TryGetValue(go, out replaced) && replaced != null) replaced.Teardown();
                AirportFnPrompt prompt = new AirportFnPrompt();
                prompt.Attach(go, fn);
                Prompts[go] = prompt;
                AirportRemixedPlugin.Logger?.LogInfo("Prompt on '" + go.name + "' at " + go.transform.position + " text='" + prompt.Text() + "'");
            }
            AirportRemixedPlugin.Logger?.LogInfo("Airport function prompts attached: " + Prompts.Count + ".");
        }

        /// <summary>
        /// Resolution order is a piece with a matching id (skipping a piece named "Cube" directly
        /// under "Map"), then the exact scene path, then remapped paths, then a scene-wide name
        /// match. When an id was given, the search stops there. Otherwise it continues with a leaf
        /// name under the Photobooth root and then the fixed Photobooth fallbacks. Each step scans
        /// the scene, so calls are not cheap.
        /// </summary>
        private static GameObject FindTarget(string path, string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                AirportRemixedPiece[] pieces = UnityEngine.Object.FindObjectsByType<AirportRemixedPiece>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (pieces[i] == null || !string.Equals(pieces[i].id, id, StringComparison.Ordinal)) continue;
                    Transform tr = pieces[i].transform;
                    if (tr != null && tr.name == "Cube" && tr.parent != null && tr.parent.name == "Map") continue;
                    return pieces[i].gameObject;
                }
            }

            GameObject byPath = AirportLayoutLoader.FindSceneObject(path);
            if (byPath != null) return byPath;

            GameObject remapped = FindRemappedTarget(path);
            if (remapped != null) return remapped;

            GameObject exact = FindByExactName(path, !string.IsNullOrEmpty(id));
            if (exact != null) return exact;
            if (!string.IsNullOrEmpty(id)) return null;

            GameObject leaf = FindByLeafName(path);
            if (leaf != null) return leaf;

            return FindPhotoboothFallback(path);
        }

        /// <summary>
        /// Matches the last path segment, so "Map/Props/AR_Door" looks for "AR_Door". Without an
        /// id, only leaves starting with "AR_" are tried. The first exact name wins, and otherwise
        /// the first loose match is returned.
        /// </summary>
        private static GameObject FindByExactName(string path, bool anyLeaf)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int cut = path.LastIndexOf('/');
            string leaf = cut < 0 ? path : path.Substring(cut + 1);
            if (string.IsNullOrEmpty(leaf)) return null;
            if (!anyLeaf && !leaf.StartsWith("AR_", StringComparison.Ordinal)) return null;

            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            GameObject fuzzy = null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                if (all[i].name == leaf) return all[i].gameObject;
                if (fuzzy == null && AirportLayoutLoader.NamesMatchLoose(all[i].name, leaf)) fuzzy = all[i].gameObject;
            }
            return fuzzy;
        }

        /// <summary>
        /// Exact leaf name match among all children of the Photobooth root, inactive ones included.
        /// </summary>
        private static GameObject FindByLeafName(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int cut = path.LastIndexOf('/');
            string leaf = cut < 0 ? path : path.Substring(cut + 1);
            if (string.IsNullOrEmpty(leaf)) return null;

            GameObject root = FindPhotoboothRoot();
            if (root == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == leaf) return all[i].gameObject;
            }
            return null;
        }

        /// <summary>
        /// Tries the "Map/Photobooth" path first, then the first object named exactly "Photobooth"
        /// under any root of the active scene. Returns null when the scene is invalid.
        /// </summary>
        private static GameObject FindPhotoboothRoot()
        {
            GameObject booth = AirportLayoutLoader.FindSceneObject("Map/Photobooth");
            if (booth != null) return booth;
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid()) return null;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null) continue;
                Transform[] all = roots[i].GetComponentsInChildren<Transform>(true);
                for (int t = 0; t < all.Length; t++)
                {
                    if (all[t] != null && all[t].name == "Photobooth") return all[t].gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive keywords in the path map to fixed child names under the Photobooth
        /// root, tried in the order Door, Frame.003, Screen. A path containing several keywords
        /// gets the first one that resolves.
        /// </summary>
        private static GameObject FindPhotoboothFallback(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            GameObject root = FindPhotoboothRoot();
            if (root == null) return null;
            if (path.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == "Door") return all[i].gameObject;
                }
            }
            if (path.IndexOf("Frame.003", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == "Frame.003 (2)") return all[i].gameObject;
                }
            }
            if (path.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == "Screen") return all[i].gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Paths mentioning the remixed screen map to one fixed screen object. Paths mentioning the
        /// kiosk try three fixed locations in order.
        /// </summary>
        private static GameObject FindRemappedTarget(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (path.IndexOf("AR_Screen", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("AR_Photobooth_Stuff/Screen", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                GameObject screen = AirportLayoutLoader.FindSceneObject("Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen");
                if (screen != null) return screen;
            }
            if (path.IndexOf("AirportGateKiosk", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                GameObject kiosk = AirportLayoutLoader.FindSceneObject("Airport Remixed/AR_Main/AirportGateKiosk");
                if (kiosk != null) return kiosk;
                kiosk = AirportLayoutLoader.FindSceneObject("Airport Remixed/AR_Main/AR_Check_In_desk/AR_AllInOne_Kiosk/AirportGateKiosk");
                if (kiosk != null) return kiosk;
                kiosk = AirportLayoutLoader.FindSceneObject("Map/BL_Airport/Fences/Check In desk/AirportGateKiosk");
                if (kiosk != null) return kiosk;
            }
            return null;
        }

        /// <summary>
        /// Creates a single host object that survives scene loads, on the first Bind or
        /// ArmBackground.
        /// </summary>
        private static void EnsureNet()
        {
            if (_net != null) return;
            GameObject go = new GameObject("AR_MoveNet");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _net = go.AddComponent<AirportMoveNet>();
        }

        /// <summary>
        /// Sends [Magic, kind, id] reliably to the other players. Nothing is sent outside a room,
        /// and exceptions from the send are discarded so the caller carries on.
        /// </summary>
        private static void Broadcast(string kind, string id)
        {
            try
            {
                if (!PhotonNetwork.InRoom) return;
                object[] content = new object[] { Magic, kind, id ?? string.Empty };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
            }
            catch
            {
            }
        }
    }
}
