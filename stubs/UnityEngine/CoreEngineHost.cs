// Stand-in for the engine's player loop (host side, no engine counterpart): the host steps frames,
// holds and presses keys, reads the last frame's GUI labels and resets the whole engine between runs.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        private struct PendingDestroy
        {
            public Object target;
            public float due;
        }

        private static readonly List<PendingDestroy> s_destroys = new List<PendingDestroy>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        private static readonly List<string> s_errors = new List<string>();
        private static string[] s_labels = new string[0];

        // Frames per second of the stepped clock: each Step advances time by 1 / FrameRate.
        public static int FrameRate = 60;

        // Raised at the end of Reset so other stand-ins can clear their statics.
        public static event Action Resetting;

        public static int FrameCount { get; private set; }

        // GUI.Label texts drawn in the last frame's OnGUI pass.
        public static IReadOnlyList<string> LastLabels
        {
            get { return s_labels; }
        }

        // Exceptions thrown by script messages, coroutines and sceneLoaded handlers, and engine
        // errors; the engine logs them and carries on, as the real one does.
        public static IReadOnlyList<string> Errors
        {
            get { return s_errors; }
        }

        public static void Hold(params KeyCode[] keys)
        {
            s_held.UnionWith(keys);
        }

        public static void Release(params KeyCode[] keys)
        {
            s_held.ExceptWith(keys);
        }

        // Held for the next stepped frame only.
        public static void Press(params KeyCode[] keys)
        {
            s_pressed.UnionWith(keys);
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step();
        }

        public static void Step()
        {
            FrameCount++;
            Time.Advance(1f / Math.Max(1, FrameRate));
            HashSet<KeyCode> keys = new HashSet<KeyCode>(s_held);
            keys.UnionWith(s_pressed);
            s_pressed.Clear();
            Input.BeginFrame(keys);

            MonoBehaviour[] snapshot = MonoBehaviour.AllBehaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
                if (mb.m_onEnabled && !mb.m_started && !mb.m_destroyed)
                    mb.EngineStart();
            foreach (MonoBehaviour mb in snapshot)
                if (mb.m_onEnabled && !mb.m_destroyed)
                    mb.EngineSend("Update");

            Coroutine.ResumeAll(FrameCount);

            GUI.BeginFrame();
            foreach (MonoBehaviour mb in MonoBehaviour.AllBehaviours.ToArray())
                if (mb.m_onEnabled && !mb.m_destroyed)
                    mb.EngineSend("OnGUI");
            s_labels = GUI.Labels.ToArray();

            FlushDestroys();
            MonoBehaviour.AllBehaviours.RemoveAll(mb => mb.m_destroyed);
            Object.CompactLive();
        }

        internal static void QueueDestroy(Object target, float t)
        {
            s_destroys.Add(new PendingDestroy { target = target, due = Time.time + Math.Max(0f, t) });
        }

        // Destroys whatever is due; destroys queued by OnDestroy handlers run in the same pass.
        private static void FlushDestroys()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                List<Object> due = new List<Object>();
                float now = Time.time + 1e-5f;
                s_destroys.RemoveAll(p =>
                {
                    if (p.due > now)
                        return false;
                    due.Add(p.target);
                    return true;
                });
                if (due.Count == 0)
                    return;
                foreach (Object o in due)
                    Object.DestroyNow(o);
            }
        }

        internal static void ReportException(string where, Exception ex)
        {
            ReportError("Exception in " + where + ": " + ex);
        }

        internal static void ReportError(string message)
        {
            s_errors.Add(message);
            Console.Error.WriteLine(message);
        }

        // Drops every scene, DontDestroyOnLoad object, asset, live object, coroutine and pending
        // destroy (no messages run), and resets the clock, input, GUI labels and scene hooks.
        public static void Reset()
        {
            Object.ResetAll();
            MonoBehaviour.AllBehaviours.Clear();
            Coroutine.Running.Clear();
            s_destroys.Clear();
            SceneData.ResetAll();
            Resources.ResetState();
            SceneManager.ResetState();
            s_held.Clear();
            s_pressed.Clear();
            s_errors.Clear();
            s_labels = new string[0];
            FrameCount = 0;
            FrameRate = 60;
            Time.ResetClock();
            Input.ResetState();
            GUI.BeginFrame();
            Action handlers = Resetting;
            if (handlers != null)
                handlers();
        }
    }
}
