/*
 * Prepares layout functions and menu buttons for playback, and supplies the curve math and
 * animation calls used while they run. Normalize edits records in place: it turns older
 * single-action fields into step arrays, rewrites reversed clip steps as forward clips, gives
 * trigger functions at least one state, and makes sure each menu has a button that closes it.
 * GroupEnd, NextStateIndex and the world-effect checks read the flags, states and arrays that
 * Normalize fills in. The curve helpers (CurvePoint, CurveTangent, FaceAlong, TiltBank, Ease01)
 * turn a progress value between 0 and 1 into a position, a facing and a bank angle for a move. The
 * remaining methods sort step kinds and drive Animator or legacy Animation components, reporting a
 * duration in seconds; the class keeps no state of its own.
 */
using System;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    internal static class AirportAnimPlayback
    {
        /// <summary>
        /// Step kind names stored in LayoutStep.kind. Most checks compare them with ==, so they
        /// match only with exact case, while the trigger test in Normalize and IsLookPrompt ignore
        /// case.
        /// </summary>
        internal const string KindMove = "move";
        internal const string KindDelay = "delay";
        internal const string KindClip = "clip";
        internal const string KindClipReverse = "clipReverse";
        internal const string KindTrigger = "trigger";
        internal const string KindReplay = "replay";
        internal const string KindAnimBool = "animBool";
        internal const string KindOpenMenu = "openMenu";
        internal const string KindCloseMenu = "closeMenu";
        internal const string KindToggle = "toggle";
        internal const string KindMaterial = "material";
        internal const string KindTeleport = "teleport";
        internal const string KindAfflict = "afflict";
        internal const string KindRunFn = "runFn";
        internal const string KindInteract = "interact";

        /// <summary>
        /// Action values on functions and buttons. ActionOpenMenu and ActionMove hold the same text
        /// as KindOpenMenu and KindMove, but they are compared against the action field, not
        /// against a step kind.
        /// </summary>
        internal const string ActionOpenMenu = "openMenu";
        internal const string ActionMove = "move";
        internal const string ActionPlay = "play";
        /// <summary>
        /// Step kind read by IsSpawnKind; HasWorldSteps counts it as a world step because it is in
        /// none of the skipped groups.
        /// </summary>
        internal const string KindSpawn = "spawn";
        internal const string ActionRunFn = "runFn";
        /// <summary>
        /// triggerKind values; IsArea, IsTouch and IsLookPrompt compare them ignoring case.
        /// </summary>
        internal const string TriggerArea = "area";
        internal const string TriggerTouch = "touch";
        internal const string TriggerPrompt = "prompt";

        /// <summary>
        /// Edits the function in place and returns at once on null. Order matters: the step array
        /// is built before reverse clips are stripped and before EnsureStates wraps it into the
        /// first state.
        /// </summary>
        internal static void Normalize(LayoutFunction fn)
        {
            if (fn == null)
            {
                return;
            }

            // remove loop
            fn.loop = false;
            fn.loopCount = 0;

            // Missing or empty steps are rebuilt from the legacy fields, except on runFn
            // functions, which get an empty array so leftover hasEnd or menu fields cannot turn
            // into steps.
            if (fn.steps == null || fn.steps.Length == 0)
            {
                if (fn.action == ActionRunFn)
                {
                    fn.steps = new LayoutStep[0];
                }
                else
                {
                    fn.steps = LegacySteps(fn.action, fn.actionMenuId, fn.hasEnd, fn.end, fn.endEuler, fn.speed, fn.target, fn.targetId);
                }
            }

            StripReverse(fn.steps);

            // The first step always starts a group; together only ever links a step to the one
            // before it, which is how GroupEnd reads it.
            if (fn.steps != null && fn.steps.Length > 0 && fn.steps[0] != null)
            {
                fn.steps[0].together = false;
            }

            // Only trigger functions whose triggerKind differs from
            // AirportFunctionLoop.TriggerKind get states; both comparisons ignore case.
            if (string.Equals(fn.kind, KindTrigger, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fn.triggerKind, AirportFunctionLoop.TriggerKind, StringComparison.OrdinalIgnoreCase))
            {
                EnsureStates(fn);
                // EnsureStates has already run, so fn.steps here are the start state's steps. A
                // prompt trigger that has steps, directly or in any state, but whose action is
                // still runFn is switched to play.
                if (IsLookPrompt(fn) && HasPlayableSteps(fn) && fn.action == ActionRunFn)
                {
                    fn.action = ActionPlay;
                }
            }

            // A null button list becomes empty so the loop and EnsureCloseButton can walk it; each
            // button is normalized on its own before the close check.
            if (fn.buttons == null)
            {
                fn.buttons = new LayoutMenuButton[0];
            }

            for (int i = 0; i < fn.buttons.Length; i++)
            {
                Normalize(fn.buttons[i]);
            }

            EnsureCloseButton(fn);
        }

        /// <summary>
        /// Only functions whose kind is "menu", in any case, are touched. If some button already
        /// holds a closeMenu step, empty targets are filled with the menu id; otherwise a new Close
        /// button is added at the front.
        /// </summary>
        internal static void EnsureCloseButton(LayoutFunction fn)
        {
            if (fn == null || !string.Equals(fn.kind, "menu", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (HasCloseMenuStep(fn))
            {
                SyncCloseMenuTarget(fn);
                return;
            }

            LayoutMenuButton close = new LayoutMenuButton();
            // The id is "btn-" plus the first 8 hex digits of a new Guid in "N" format (32 digits,
            // no dashes). Once added, HasCloseMenuStep finds this step, so a repeat call adds no
            // second Close button.
            close.id = "btn-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            close.label = "Close";
            close.action = ActionPlay;
            close.speed = 1f;
            LayoutStep closeStep = new LayoutStep();
            closeStep.kind = KindCloseMenu;
            // A null menu id becomes empty; SyncCloseMenuTarget skips functions with an empty id,
            // so such a step keeps an empty target.
            closeStep.actionMenuId = fn.id ?? string.Empty;
            closeStep.poses = new LayoutPose[0];
            close.steps = new[] { closeStep };

            // The new list is one longer, with the Close button at index 0 and the old buttons
            // shifted by one, e.g. [A, B] becomes [Close, A, B].
            LayoutMenuButton[] next = new LayoutMenuButton[(fn.buttons != null ? fn.buttons.Length : 0) + 1];
            next[0] = close;
            if (fn.buttons != null)
            {
                for (int i = 0; i < fn.buttons.Length; i++)
                {
                    next[i + 1] = fn.buttons[i];
                }
            }

            fn.buttons = next;
        }

        /// <summary>
        /// Returns true at the first closeMenu step in any button, matched with exact case; null
        /// buttons and null step arrays are passed over. Which menu the step closes is not checked.
        /// </summary>
        internal static bool HasCloseMenuStep(LayoutFunction fn)
        {
            if (fn == null || fn.buttons == null)
            {
                return false;
            }

            for (int i = 0; i < fn.buttons.Length; i++)
            {
                LayoutMenuButton b = fn.buttons[i];
                if (b?.steps == null)
                {
                    continue;
                }
                for (int s = 0; s < b.steps.Length; s++)
                {
                    if (b.steps[s] != null && b.steps[s].kind == KindCloseMenu)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Fills only empty actionMenuId values on closeMenu steps with the function's id; a step
        /// that already names another menu keeps it. Does nothing when the function has no id.
        /// </summary>
        internal static void SyncCloseMenuTarget(LayoutFunction fn)
        {
            if (fn == null || string.IsNullOrEmpty(fn.id) || fn.buttons == null)
            {
                return;
            }

            for (int i = 0; i < fn.buttons.Length; i++)
            {
                LayoutMenuButton b = fn.buttons[i];
                if (b?.steps == null)
                {
                    continue;
                }
                for (int s = 0; s < b.steps.Length; s++)
                {
                    LayoutStep st = b.steps[s];
                    if (st == null || st.kind != KindCloseMenu)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(st.actionMenuId))
                    {
                        st.actionMenuId = fn.id;
                    }
                }
            }
        }

        /// <summary>
        /// Same legacy conversion as for functions but without the runFn exception, so a non-null
        /// button always ends with a step array, possibly empty, and no clipReverse steps.
        /// </summary>
        internal static void Normalize(LayoutMenuButton button)
        {
            if (button == null)
            {
                return;
            }

            if (button.steps == null || button.steps.Length == 0)
            {
                button.steps = LegacySteps(button.action, button.actionMenuId, button.hasEnd, button.end, button.endEuler, button.speed, button.target, button.targetId);
            }

            StripReverse(button.steps);
        }

        /// <summary>
        /// Rewrites clipReverse steps to clip in place, matching exact case. Normalize applies it
        /// to the function's steps, to each button, and through EnsureStates to each state of a
        /// trigger.
        /// </summary>
        internal static void StripReverse(LayoutStep[] steps)
        {
            if (steps == null)
            {
                return;
            }

            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] != null && steps[i].kind == KindClipReverse)
                {
                    steps[i].kind = KindClip;
                }
            }
        }

        /// <summary>
        /// True only when the function kind is trigger and triggerKind is prompt, both compared
        /// ignoring case.
        /// </summary>
        internal static bool IsLookPrompt(LayoutFunction fn)
        {
            if (fn == null || !string.Equals(fn.kind, KindTrigger, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return string.Equals(fn.triggerKind, TriggerPrompt, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the function's own steps or any state's steps are non-empty; null entries
        /// still count toward the length, so [null] counts as playable.
        /// </summary>
        internal static bool HasPlayableSteps(LayoutFunction fn)
        {
            if (fn == null)
            {
                return false;
            }
            if (fn.steps != null && fn.steps.Length > 0)
            {
                return true;
            }
            if (fn.states != null)
            {
                for (int i = 0; i < fn.states.Length; i++)
                {
                    if (fn.states[i] != null && fn.states[i].steps != null && fn.states[i].steps.Length > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// With existing states it strips reverse clips, replaces null step arrays with empty ones,
        /// then mirrors the start state onto the function. With none it wraps the function's
        /// current title, prompt and steps into a single state.
        /// </summary>
        internal static void EnsureStates(LayoutFunction fn)
        {
            if (fn == null)
            {
                return;
            }
            if (fn.states != null && fn.states.Length > 0)
            {
                for (int i = 0; i < fn.states.Length; i++)
                {
                    if (fn.states[i] != null)
                    {
                        StripReverse(fn.states[i].steps);
                        if (fn.states[i].steps == null)
                        {
                            fn.states[i].steps = new LayoutStep[0];
                        }
                    }
                }
                // startState is clamped into range without being written back: with 3 states, 5
                // picks index 2 and -1 picks 0. The function's steps then refer to the same array
                // as that state's steps, so an edit through either shows in both.
                int start = Mathf.Clamp(fn.startState, 0, fn.states.Length - 1);
                LayoutFnState active = fn.states[start];
                if (active != null)
                {
                    // If the start state is null, the function keeps its own title, prompt and
                    // steps.
                    fn.title = active.title;
                    fn.prompt = active.prompt;
                    fn.steps = active.steps;
                }
                return;
            }

            LayoutFnState state = new LayoutFnState();
            state.id = "state-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            state.name = "State 1";
            state.title = fn.title;
            // An empty or null prompt becomes "Use". next -1 sends NextStateIndex to the following
            // index; with one state (0 + 1) % 1 is 0, so it stays here.
            state.prompt = string.IsNullOrEmpty(fn.prompt) ? "Use" : fn.prompt;
            state.steps = fn.steps ?? new LayoutStep[0];
            state.next = -1;
            fn.states = new[] { state };
            fn.startState = 0;
        }

        internal static int StateCount(LayoutFunction fn)
        {
            if (fn == null || fn.states == null)
            {
                return 0;
            }
            return fn.states.Length;
        }

        /// <summary>
        /// Returns null for a null function, no states, or an index out of range, instead of
        /// throwing.
        /// </summary>
        internal static LayoutFnState StateAt(LayoutFunction fn, int index)
        {
            if (fn == null || fn.states == null || index < 0 || index >= fn.states.Length)
            {
                return null;
            }
            return fn.states[index];
        }

        /// <summary>
        /// Returns 0 when there are no states, and clamps current first. next -2 or a null state
        /// keeps the current index, an in-range next jumps there, and anything else wraps to the
        /// following state. With 3 states and current 2: next -1 gives 0, next 1 gives 1, next 7
        /// gives 0.
        /// </summary>
        internal static int NextStateIndex(LayoutFunction fn, int current)
        {
            int n = StateCount(fn);
            if (n <= 0)
            {
                return 0;
            }
            current = Mathf.Clamp(current, 0, n - 1);
            LayoutFnState s = fn.states[current];
            if (s == null || s.next == -2)
            {
                return current;
            }
            if (s.next >= 0 && s.next < n)
            {
                return s.next;
            }
            return (current + 1) % n;
        }

        /// <summary>
        /// Builds a one-step array from old single-action fields, or an empty array. openMenu with
        /// a menu id takes priority over the move fields; hasEnd alone is enough for a move even
        /// when the action is something else. A move speed of zero or less becomes 1.
        /// </summary>
        internal static LayoutStep[] LegacySteps(string action, string menuId, bool hasEnd, Vector3 end, Vector3 euler, float speed, string target, string targetId)
        {
            if (action == ActionOpenMenu && !string.IsNullOrEmpty(menuId))
            {
                LayoutStep step = new LayoutStep();
                step.kind = KindOpenMenu;
                step.actionMenuId = menuId;
                step.poses = new LayoutPose[0];
                return new[] { step };
            }

            if (hasEnd || action == ActionMove)
            {
                LayoutStep move = new LayoutStep();
                move.kind = KindMove;
                move.speed = speed <= 0f ? 1f : speed;
                LayoutPose pose = new LayoutPose();
                pose.position = end;
                pose.euler = euler;
                pose.target = target;
                pose.targetId = targetId;
                move.poses = new[] { pose };
                return new[] { move };
            }

            return new LayoutStep[0];
        }

        /// <summary>
        /// Limits the value to 0.05–300 and rounds to the nearest 0.05: 0.03 gives 0.05, 1.234
        /// gives round(24.68)/20 = 1.25, and 500 gives 300.
        /// </summary>
        internal static float ClampSpeed(float speed)
        {
            if (speed < 0.05f)
            {
                return 0.05f;
            }
            if (speed > 300f)
            {
                return 300f;
            }
            return Mathf.Round(speed * 20f) / 20f;
        }

        /// <summary>
        /// The result is the seconds argument passed through ClampSpeed, e.g. 2.37 gives
        /// round(47.4)/20 = 2.35.
        /// </summary>
        internal static float MoveDuration(Vector3 from, Vector3 to, Quaternion fromRot, Quaternion toRot, float seconds)
        {
            return ClampSpeed(seconds);
        }

        /// <summary>
        /// t is clamped to 0–1 first. Both flags give smoothstep, ease-in a square and ease-out its
        /// mirror; at t 0.5 these return 0.5, 0.25 and 0.75, and no easing returns 0.5. Every
        /// variant maps 0 to 0 and 1 to 1.
        /// </summary>
        internal static float Ease01(float t, bool easeIn, bool easeOut)
        {
            t = Mathf.Clamp01(t);
            if (easeIn && easeOut)
            {
                return t * t * (3f - 2f * t);
            }
            if (easeIn)
            {
                return t * t;
            }
            if (easeOut)
            {
                return t * (2f - t);
            }
            return t;
        }

        /// <summary>
        /// Limits to 0–2 in steps of 0.05, e.g. 1.37 gives round(27.4)/20 = 1.35.
        /// </summary>
        internal static float ClampTilt(float tilt)
        {
            if (tilt < 0f)
            {
                return 0f;
            }
            if (tilt > 2f)
            {
                return 2f;
            }
            return Mathf.Round(tilt * 20f) / 20f;
        }

        /// <summary>
        /// Limits to -4…4 in steps of 0.05 and keeps the sign, which ArcPoint and CircleTurn use to
        /// bow or turn to the other side: -5 gives -4 and 0.42 gives 0.4.
        /// </summary>
        internal static float ClampBend(float bend)
        {
            if (bend < -4f)
            {
                return -4f;
            }
            if (bend > 4f)
            {
                return 4f;
            }
            return Mathf.Round(bend * 20f) / 20f;
        }

        /// <summary>
        /// Quadratic Bezier from a to b whose control point sits beside the midpoint, pushed
        /// sideways by 0.35 × distance × bend; bend 0 gives a straight line. For a vertical delta,
        /// Cross(up, delta) is zero, so Cross(forward, delta) is used; only when a and b nearly
        /// coincide does it fall back to a plain lerp. Example: a (0,0,0), b (10,0,0), bend 1 gives
        /// side (0,0,-1), control (5,0,-3.5), and at t 0.5 the point (5,0,-1.75).
        /// </summary>
        internal static Vector3 ArcPoint(Vector3 a, Vector3 b, float bend, float t)
        {
            t = Mathf.Clamp01(t);
            Vector3 delta = b - a;
            Vector3 side = Vector3.Cross(Vector3.up, delta);
            if (side.sqrMagnitude < 0.0001f)
            {
                side = Vector3.Cross(Vector3.forward, delta);
            }
            if (side.sqrMagnitude < 0.0001f)
            {
                return Vector3.Lerp(a, b, t);
            }
            side.Normalize();
            Vector3 control = Vector3.Lerp(a, b, 0.5f) + side * (delta.magnitude * 0.35f * bend);
            float u = 1f - t;
            return u * u * a + 2f * u * t * control + t * t * b;
        }

        internal static Vector3 CurvePoint(Vector3 a, Vector3 b, Quaternion aRot, Quaternion bRot, float bend, float t)
        {
            return CurvePoint(a, b, aRot, bRot, bend, t, true);
        }

        /// <summary>
        /// CircleTurn is used only when a and b are apart, turning is allowed, and both poses have
        /// a horizontal heading with the two at least 18 degrees apart. Otherwise ArcPoint is used,
        /// and a bend of exactly 0 becomes 1 there, so the fallback path still bows sideways.
        /// </summary>
        internal static Vector3 CurvePoint(Vector3 a, Vector3 b, Quaternion aRot, Quaternion bRot, float bend, float t, bool turn)
        {
            t = Mathf.Clamp01(t);
            Vector3 delta = b - a;
            Vector3 h0;
            Vector3 h1;
            if (delta.magnitude < 0.0001f || !turn || !TryTurnHeadings(aRot, bRot, out h0, out h1))
            {
                return ArcPoint(a, b, bend == 0f ? 1f : bend, t);
            }
            return CircleTurn(a, b, h0, h1, bend, t);
        }

        internal static Vector3 CurveTangent(Vector3 a, Vector3 b, Quaternion aRot, Quaternion bRot, float bend, float t)
        {
            return CurveTangent(a, b, aRot, bRot, bend, t, true);
        }

        /// <summary>
        /// A finite difference over 0.02 of t, not normalized, so its length grows with the path
        /// length. Near the end the window shifts back: at t 1, t1 is 1 and t0 becomes 0.98; at t
        /// 0.5 it spans 0.5 to 0.52.
        /// </summary>
        internal static Vector3 CurveTangent(Vector3 a, Vector3 b, Quaternion aRot, Quaternion bRot, float bend, float t, bool turn)
        {
            float t0 = Mathf.Clamp01(t);
            float t1 = Mathf.Min(1f, t0 + 0.02f);
            if (t1 <= t0)
            {
                t0 = Mathf.Max(0f, t1 - 0.02f);
            }
            return CurvePoint(a, b, aRot, bRot, bend, t1, turn) - CurvePoint(a, b, aRot, bRot, bend, t0, turn);
        }

        /// <summary>
        /// PoseHeading returns either zero or a unit vector, so the length test only rejects a
        /// missing heading. Headings less than 18 degrees apart send CurvePoint to the arc
        /// fallback.
        /// </summary>
        private static bool TryTurnHeadings(Quaternion aRot, Quaternion bRot, out Vector3 h0, out Vector3 h1)
        {
            h0 = PoseHeading(aRot);
            h1 = PoseHeading(bRot);
            if (h0.sqrMagnitude < 0.04f || h1.sqrMagnitude < 0.04f)
            {
                return false;
            }
            return Vector3.Angle(h0, h1) >= 18f;
        }

        /// <summary>
        /// Projects the pose's forward and right axes onto the ground and keeps the longer
        /// projection; forward wins a tie, e.g. for a pure 90 degree yaw both are length 1 and
        /// forward is kept. If neither reaches 0.4 in length, the projected up axis is used
        /// instead. Returns zero when the chosen projection is shorter than 0.2, otherwise a unit
        /// vector.
        /// </summary>
        private static Vector3 PoseHeading(Quaternion rot)
        {
            Vector3[] axes = { Vector3.forward, Vector3.right };
            Vector3 best = Vector3.zero;
            float bestMag = 0f;
            for (int i = 0; i < axes.Length; i++)
            {
                Vector3 dir = rot * axes[i];
                dir.y = 0f;
                float m = dir.sqrMagnitude;
                if (m > bestMag)
                {
                    bestMag = m;
                    best = dir;
                }
            }
            if (bestMag < 0.16f)
            {
                Vector3 up = rot * Vector3.up;
                up.y = 0f;
                best = up;
            }
            if (best.sqrMagnitude < 0.04f)
            {
                return Vector3.zero;
            }
            return best.normalized;
        }

        // heading: left of rel (XZ cross sign, Unity left-handed)
        private static bool IsLeftOf(Vector3 heading, Vector3 rel)
        {
            // Heading (0,0,1) with rel (-1,0,0) gives a cross product y of -1, so rel lies to the
            // left. A degenerate vector also counts as left.
            heading.y = 0f;
            rel.y = 0f;
            if (heading.sqrMagnitude < 1e-8f || rel.sqrMagnitude < 1e-8f)
            {
                return true;
            }
            return Vector3.Cross(heading, rel).y < 0f;
        }

        /// <summary>
        /// Flat path in two parts: an arc leaving a along h0, then a straight tail to b, with
        /// height lerped from a.y to b.y by t on its own. The center sits beside a on b's side, or
        /// the other side for negative bend. The radius is half of b's sideways offset, at least
        /// 12% of the chord, times |bend| clamped to 0.25–4, where |bend| under 0.05 counts as 1.
        /// The sweep is the angle between the headings, at least 20 degrees, and t is spread by
        /// length over arc and tail.
        /// </summary>
        private static Vector3 CircleTurn(Vector3 a, Vector3 b, Vector3 h0, Vector3 h1, float bend, float t)
        {
            Vector3 delta = b - a;
            delta.y = 0f;
            float chord = delta.magnitude;
            float mag = Mathf.Abs(bend) < 0.05f ? 1f : Mathf.Abs(bend);
            mag = Mathf.Clamp(mag, 0.25f, 4f);
            Vector3 normal = Vector3.Cross(Vector3.up, h0);
            if (normal.sqrMagnitude < 1e-8f)
            {
                normal = Vector3.right;
            }
            normal.Normalize();
            Vector3 orbit = normal;
            if (IsLeftOf(h0, delta))
            {
                orbit = -orbit;
            }
            float spin = bend >= 0f ? 1f : -1f;
            orbit *= spin;
            float radius = Mathf.Max(Mathf.Abs(Vector3.Dot(delta, orbit)) * 0.5f, chord * 0.12f) * mag;
            float dirDeg = Vector3.Angle(h0, h1);
            if (dirDeg < 20f)
            {
                dirDeg = 20f;
            }
            if (Vector3.Dot(orbit, normal) < 0f)
            {
                dirDeg = -dirDeg;
            }
            Vector3 a0 = a;
            Vector3 b0 = b;
            a0.y = 0f;
            b0.y = 0f;

            // Example: a (0,0,0), b (4,0,4), h0 (0,0,1), h1 (1,0,0), bend 1 gives orbit (1,0,0),
            // radius max(2, 0.68) = 2, sweep 90, center (2,0,0), and an arc ending at (2,0,2). The
            // arc is π ≈ 3.14 long and the tail 2.83, so t 0.5 walks 2.99 and is still on the arc.
            Vector3 center = a0 + orbit * radius;
            Vector3 startRel = a0 - center;
            Vector3 arc0 = center + Quaternion.AngleAxis(dirDeg, Vector3.up) * startRel;
            float arcLen = radius * Mathf.Abs(dirDeg) * Mathf.Deg2Rad;
            float tailLen = Vector3.Distance(arc0, b0);
            float total = arcLen + tailLen;
            // When both arc and tail are near zero length, the point stays at a horizontally and
            // only its height changes.
            if (total < 0.0001f)
            {
                Vector3 straight = a;
                straight.y = Mathf.Lerp(a.y, b.y, t);
                return straight;
            }
            float walked = Mathf.Clamp01(t) * total;
            Vector3 flat;
            if (walked <= arcLen || tailLen < 0.0001f)
            {
                // A near-zero arc gives frac 1, so the point sits at the arc's end.
                float frac = arcLen < 0.0001f ? 1f : walked / arcLen;
                flat = center + Quaternion.AngleAxis(dirDeg * frac, Vector3.up) * startRel;
            }
            else
            {
                float tailFrac = (walked - arcLen) / tailLen;
                flat = Vector3.Lerp(arc0, b0, tailFrac);
            }
            flat.y = Mathf.Lerp(a.y, b.y, t);
            return flat;
        }

        /// <summary>
        /// Turns fromRot about world up by the yaw from the pose's own heading to the current
        /// tangent, routed through midTangent so a turn past 180 degrees keeps its sign (see
        /// WrappedYaw). It then rolls the result by bank degrees about the turned heading. A zero
        /// tangent returns fromRot unchanged; a pose with no heading starts from startTangent, or
        /// the tangent itself.
        /// </summary>
        internal static Quaternion FaceAlong(Quaternion fromRot, Vector3 tangent, Vector3 startTangent, Vector3 midTangent, float bank)
        {
            if (tangent.sqrMagnitude < 1e-8f)
            {
                return fromRot;
            }
            tangent.Normalize();
            Vector3 axis = PoseHeading(fromRot);
            Vector3 path = midTangent.sqrMagnitude > 1e-8f ? midTangent : tangent;
            if (axis.sqrMagnitude < 1e-8f)
            {
                axis = startTangent.sqrMagnitude > 1e-8f ? startTangent : tangent;
            }

            float yaw = WrappedYaw(axis, path, tangent);
            Quaternion turned = Quaternion.AngleAxis(yaw, Vector3.up) * fromRot;
            // A bank under 0.01 degrees skips the roll.
            if (Mathf.Abs(bank) < 0.01f)
            {
                return turned;
            }

            Vector3 bankAxis = PoseHeading(turned);
            bankAxis.y = 0f;
            if (bankAxis.sqrMagnitude < 1e-8f)
            {
                bankAxis = tangent;
            }
            bankAxis.Normalize();
            return Quaternion.AngleAxis(bank, bankAxis) * turned;
        }

        private static Vector3 TravelAxis(Quaternion rot, Vector3 hint)
        {
            Vector3[] axes = { Vector3.forward, Vector3.right, Vector3.up };
            bool hasHoriz = HorizSqr(rot * Vector3.forward) >= 0.16f || HorizSqr(rot * Vector3.right) >= 0.16f;
            int count = hasHoriz ? 2 : 3;
            Vector3 best = rot * Vector3.forward;
            float bestDot = -1f;
            Vector3 want = hint.sqrMagnitude > 1e-8f ? hint.normalized : Vector3.forward;
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = rot * axes[i];
                if (dir.sqrMagnitude < 1e-8f)
                {
                    continue;
                }
                float d = Mathf.Abs(Vector3.Dot(dir.normalized, want));
                if (d > bestDot)
                {
                    bestDot = d;
                    best = dir;
                }
            }
            if (Vector3.Dot(best, want) < 0f)
            {
                best = -best;
            }
            return best.normalized;
        }

        private static float HorizSqr(Vector3 v)
        {
            return v.x * v.x + v.z * v.z;
        }

        /// <summary>
        /// Signed yaw in degrees from start to now, positive clockwise seen from above as
        /// Vector3.SignedAngle about up, summed in two legs through mid so the total can pass ±180.
        /// Headings 0°, 135° and 270° give 135 + 135 = 270, where a direct SignedAngle would give
        /// -90. Zero start or now gives 0; a zero mid falls back to the direct angle.
        /// </summary>
        private static float WrappedYaw(Vector3 start, Vector3 mid, Vector3 now)
        {
            Vector3 a = start;
            Vector3 b = mid;
            Vector3 c = now;
            a.y = 0f;
            b.y = 0f;
            c.y = 0f;
            if (a.sqrMagnitude < 1e-8f || c.sqrMagnitude < 1e-8f)
            {
                return 0f;
            }
            a.Normalize();
            c.Normalize();
            if (b.sqrMagnitude < 1e-8f)
            {
                return Vector3.SignedAngle(a, c, Vector3.up);
            }
            b.Normalize();
            return Vector3.SignedAngle(a, b, Vector3.up) + Vector3.SignedAngle(b, c, Vector3.up);
        }

        /// <summary>
        /// Bank in degrees at progress u: zero when strength ≤ 0 or the total yaw is under 2
        /// degrees. Otherwise it is strength × 40 scaled by |yaw|/90 (capped at 1), shaped by
        /// sin(πu) so it is zero at both ends, with the sign opposite the yaw, capped at ±70.
        /// Strength 1, yaw 45 and u 0.5 give -20.
        /// </summary>
        internal static float TiltBank(Vector3 tanStart, Vector3 tanMid, Vector3 tanEnd, float strength, float u)
        {
            if (strength <= 0f)
            {
                return 0f;
            }
            float yaw = WrappedYaw(tanStart, tanMid, tanEnd);
            if (Mathf.Abs(yaw) < 2f)
            {
                return 0f;
            }
            float shape = Mathf.Sin(Mathf.PI * Mathf.Clamp01(u));
            float turn = Mathf.Clamp01(Mathf.Abs(yaw) / 90f) * strength * 40f;
            return Mathf.Clamp(-Mathf.Sign(yaw) * turn * shape, -70f, 70f);
        }

        /// <summary>
        /// Returns the last index of the run that starts at start, where each following step has
        /// together set; a null step ends the run. together flags [-, true, true, false] from 0
        /// give 2. A null array or a start out of range returns start unchanged.
        /// </summary>
        internal static int GroupEnd(LayoutStep[] steps, int start)
        {
            if (steps == null || start < 0 || start >= steps.Length)
            {
                return start;
            }
            int i = start;
            while (i + 1 < steps.Length && steps[i + 1] != null && steps[i + 1].together)
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Kinds that PlayAction routes to its animation paths; the match needs exact case, unlike
        /// the trigger test in Normalize.
        /// </summary>
        internal static bool IsAnimKind(string kind)
        {
            return kind == KindClip || kind == KindClipReverse || kind == KindTrigger || kind == KindReplay || kind == KindAnimBool;
        }

        internal static bool IsToggleKind(string kind)
        {
            return kind == KindToggle;
        }

        internal static bool IsMaterialKind(string kind)
        {
            return kind == KindMaterial;
        }

        /// <summary>
        /// HasWorldSteps skips these kinds along with menu UI and delay steps.
        /// </summary>
        internal static bool IsLocalOnlyKind(string kind)
        {
            return kind == KindTeleport || kind == KindAfflict || kind == KindInteract;
        }

        internal static bool IsMenuUiKind(string kind)
        {
            return kind == KindOpenMenu || kind == KindCloseMenu;
        }

        /// <summary>
        /// True at the first step that is not a menu UI, local-only or delay kind; a null kind
        /// counts as move, and unknown kinds count too. A null, empty or all-null array gives
        /// false.
        /// </summary>
        internal static bool HasWorldSteps(LayoutStep[] steps)
        {
            if (steps == null)
            {
                return false;
            }
            for (int i = 0; i < steps.Length; i++)
            {
                LayoutStep st = steps[i];
                if (st == null)
                {
                    continue;
                }
                string kind = st.kind ?? KindMove;
                if (IsMenuUiKind(kind) || IsLocalOnlyKind(kind) || kind == KindDelay)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// An openMenu action makes the result false whatever the steps hold; otherwise the
        /// function's steps, then each state's steps, are checked.
        /// </summary>
        internal static bool FunctionHasWorldEffect(LayoutFunction fn)
        {
            if (fn == null)
            {
                return false;
            }
            if (fn.action == ActionOpenMenu)
            {
                return false;
            }
            if (HasWorldSteps(fn.steps))
            {
                return true;
            }
            if (fn.states != null)
            {
                for (int i = 0; i < fn.states.Length; i++)
                {
                    if (fn.states[i] != null && HasWorldSteps(fn.states[i].steps))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same rule as for functions, applied to the button's own steps, since buttons have no
        /// states.
        /// </summary>
        internal static bool ButtonHasWorldEffect(LayoutMenuButton button)
        {
            if (button == null || button.action == ActionOpenMenu)
            {
                return false;
            }
            return HasWorldSteps(button.steps);
        }

        internal static bool IsSpawnKind(string kind)
        {
            return kind == KindSpawn;
        }

        /// <summary>
        /// True if any non-null step has uninterruptible set; null or empty arrays give false.
        /// </summary>
        internal static bool AnyUninterruptible(LayoutStep[] steps)
        {
            if (steps == null)
            {
                return false;
            }
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] != null && steps[i].uninterruptible)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike IsLookPrompt, IsArea and IsTouch do not check that the function kind is trigger;
        /// both ignore case.
        /// </summary>
        internal static bool IsArea(LayoutFunction fn)
        {
            return fn != null && string.Equals(fn.triggerKind, TriggerArea, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsTouch(LayoutFunction fn)
        {
            return fn != null && string.Equals(fn.triggerKind, TriggerTouch, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The material field wins; if it is empty, clipName is used, then an empty string, so
        /// callers never get null.
        /// </summary>
        internal static string MaterialName(LayoutStep step)
        {
            if (step == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(step.material))
            {
                return step.material;
            }
            return step.clipName ?? string.Empty;
        }

        /// <summary>
        /// Climbs from the object through every parent up to the scene root, matching the name
        /// "AR_KioskPrompt" exactly. A null object gives false.
        /// </summary>
        internal static bool IsKioskPromptObject(GameObject go)
        {
            Transform t = go != null ? go.transform : null;
            while (t != null)
            {
                if (t.name == "AR_KioskPrompt")
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Shows or hides the object by enabling renderers and colliders on it and on all children,
        /// inactive ones included; the objects' active flags stay as they are. Parts under an
        /// object named AR_KioskPrompt are left alone; because the check climbs past go, a go that
        /// itself sits under such an object changes nothing.
        /// </summary>
        internal static void ApplyToggle(GameObject go, bool visible)
        {
            if (go == null)
            {
                return;
            }
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                {
                    continue;
                }
                if (IsKioskPromptObject(r.gameObject))
                {
                    continue;
                }
                r.enabled = visible;
            }
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c == null)
                {
                    continue;
                }
                if (IsKioskPromptObject(c.gameObject))
                {
                    continue;
                }
                c.enabled = visible;
            }
        }

        /// <summary>
        /// trigger, animBool and replay have their own paths; every other kind, including clip and
        /// clipReverse, goes to PlayClip with name as the clip name. duration starts at 0.4 seconds
        /// and is replaced by the chosen path; false means nothing was played.
        /// </summary>
        internal static bool PlayAction(GameObject go, string kind, string name, out float duration)
        {
            duration = 0.4f;
            if (go == null)
            {
                return false;
            }
            if (kind == KindTrigger)
            {
                return FireTrigger(go, name, out duration);
            }
            if (kind == KindAnimBool)
            {
                return ToggleAnimBool(go, name, out duration);
            }
            if (kind == KindReplay)
            {
                return Replay(go, out duration);
            }
            return PlayClip(go, name, out duration);
        }

        /// <summary>
        /// Tries in order: each Animator, inactive ones included, until one accepts the clip; then
        /// the first legacy Animation that owns a clip of that name; then triggers named like the
        /// clip on all Animators. The first success wins and sets the duration.
        /// </summary>
        private static bool PlayClip(GameObject go, string clipName, out float duration)
        {
            duration = 0.4f;
            if (go == null || string.IsNullOrEmpty(clipName))
            {
                return false;
            }
            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator a = animators[i];
                if (TryPlayAnimatorClip(a, clipName, out duration))
                {
                    return true;
                }
            }
            Animation[] legacy = go.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < legacy.Length; i++)
            {
                Animation anim = legacy[i];
                if (anim == null || anim[clipName] == null)
                {
                    continue;
                }
                // The legacy clip restarts from time 0 at normal speed; its duration is the clip
                // length, at least 0.05.
                AnimationState state = anim[clipName];
                duration = Mathf.Max(0.05f, state.length);
                anim.enabled = true;
                state.speed = 1f;
                state.time = 0f;
                anim.Play(clipName);
                return true;
            }
            return FireTrigger(go, clipName, out duration);
        }

        private static bool TryPlayAnimatorClip(Animator animator, string clipName, out float duration)
        {
            // Duration comes from a controller clip with exactly this name, if there is one, and
            // otherwise stays 0.4. Enabling, AlwaysAnimate culling and speed 1 are set before the
            // state lookup, so they stay changed even when this returns false.
            duration = 0.4f;
            if (animator == null || string.IsNullOrEmpty(clipName))
            {
                return false;
            }
            AnimationClip clip = FindClip(animator, clipName);
            if (clip != null)
            {
                duration = Mathf.Max(0.05f, clip.length);
            }
            animator.enabled = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.speed = 1f;
            // The state is looked up by name hash on layer 0 only; on a hit it restarts at
            // normalized time 0, and Update(0) applies the first frame at once.
            int hash = Animator.StringToHash(clipName);
            if (animator.HasState(0, hash))
            {
                animator.Play(hash, 0, 0f);
                animator.Update(0f);
                return true;
            }
            animator.Play(clipName, 0, 0f);
            animator.Update(0f);
            // A clip whose state has another name plays nothing here, so it counts as a miss and
            // the trigger, legacy and other animators get their turn.
            if (animator.HasState(0, hash))
            {
                return true;
            }
            if (HasParameter(animator, clipName, AnimatorControllerParameterType.Trigger))
            {
                animator.SetTrigger(clipName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the trigger on every Animator that has a trigger parameter with exactly this name,
        /// not just the first. The duration is the longest GuessLength among them and never below
        /// 0.4; false when no Animator has the trigger.
        /// </summary>
        private static bool FireTrigger(GameObject go, string name, out float duration)
        {
            duration = 0.4f;
            if (go == null || string.IsNullOrEmpty(name))
            {
                return false;
            }
            bool any = false;
            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator a = animators[i];
                if (a == null)
                {
                    continue;
                }
                if (!HasParameter(a, name, AnimatorControllerParameterType.Trigger))
                {
                    continue;
                }
                a.enabled = true;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.speed = 1f;
                a.SetTrigger(name);
                duration = Mathf.Max(duration, GuessLength(a, name));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Flips the bool on each Animator that has it, each from its own current value, so
        /// Animators that start with different values stay different. The duration is worked out as
        /// in FireTrigger.
        /// </summary>
        private static bool ToggleAnimBool(GameObject go, string name, out float duration)
        {
            duration = 0.4f;
            if (go == null || string.IsNullOrEmpty(name))
            {
                return false;
            }
            bool any = false;
            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator a = animators[i];
                if (a == null)
                {
                    continue;
                }
                if (!HasParameter(a, name, AnimatorControllerParameterType.Bool))
                {
                    continue;
                }
                a.enabled = true;
                bool next = !a.GetBool(name);
                a.SetBool(name, next);
                duration = Mathf.Max(duration, GuessLength(a, name));
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Only the first non-null Animator is used: Rebind resets it to its defaults, then its
        /// current layer-0 state plays from the start. If there is none, the first non-null legacy
        /// Animation rewinds and plays. Returns true once either path is taken, even if nothing
        /// visible plays.
        /// </summary>
        private static bool Replay(GameObject go, out float duration)
        {
            duration = 0.4f;
            if (go == null)
            {
                return false;
            }
            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator a = animators[i];
                if (a == null)
                {
                    continue;
                }
                a.enabled = true;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.speed = 1f;
                a.Rebind();
                a.Update(0f);
                if (a.isInitialized)
                {
                    AnimatorStateInfo info = a.GetCurrentAnimatorStateInfo(0);
                    a.Play(info.fullPathHash, 0, 0f);
                    // The current state's length is taken when the Animator is initialized, then
                    // raised to at least the first controller clip's length, since GuessLength
                    // with an empty name matches the first non-null clip.
                    duration = Mathf.Max(0.05f, info.length);
                }
                duration = Mathf.Max(duration, GuessLength(a, string.Empty));
                return true;
            }
            Animation[] legacy = go.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < legacy.Length; i++)
            {
                Animation anim = legacy[i];
                if (anim == null)
                {
                    continue;
                }
                anim.enabled = true;
                anim.Rewind();
                anim.Play();
                if (anim.clip != null)
                {
                    duration = Mathf.Max(0.05f, anim.clip.length);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Length of the first controller clip named exactly name, or of the first clip at all when
        /// name is empty, at least 0.05; 0.4 when nothing matches. For triggers and bools this
        /// finds a length only when a clip shares the parameter's name.
        /// </summary>
        private static float GuessLength(Animator animator, string name)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return 0.4f;
            }
            AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
            if (clips == null)
            {
                return 0.4f;
            }
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip c = clips[i];
                if (c == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(name) || string.Equals(c.name, name, StringComparison.Ordinal))
                {
                    return Mathf.Max(0.05f, c.length);
                }
            }
            return 0.4f;
        }

        /// <summary>
        /// Exact, case-sensitive name match over the controller's clips; null when none matches or
        /// there is no controller.
        /// </summary>
        private static AnimationClip FindClip(Animator animator, string clipName)
        {
            if (animator == null || animator.runtimeAnimatorController == null || string.IsNullOrEmpty(clipName))
            {
                return null;
            }
            AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
            if (clips == null)
            {
                return null;
            }
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip c = clips[i];
                if (c != null && string.Equals(c.name, clipName, StringComparison.Ordinal))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Both the exact name and the given type must match, so a bool parameter with a trigger's
        /// name does not count.
        /// </summary>
        private static bool HasParameter(Animator animator, string name, AnimatorControllerParameterType type)
        {
            if (animator == null || string.IsNullOrEmpty(name) || animator.parameterCount <= 0)
            {
                return false;
            }
            for (int i = 0; i < animator.parameterCount; i++)
            {
                AnimatorControllerParameter param = animator.GetParameter(i);
                if (param == null)
                {
                    continue;
                }
                if (param.type == type && string.Equals(param.name, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
