// Stand-in for the engine's input, clock and window statics (UnityEngine): Input, KeyCode, Time,
// Cursor, CursorLockMode and Screen. The host (EngineHost) feeds the held keys and the frame time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Key names and numbers as the engine has them.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        private static HashSet<KeyCode> _now = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _before = new HashSet<KeyCode>();

        /// <summary>Host side (once per frame): the keys held this frame; edges come from the previous frame.</summary>
        internal static void BeginFrame(ICollection<KeyCode> held)
        {
            _before = _now;
            _now = held != null ? new HashSet<KeyCode>(held) : new HashSet<KeyCode>();
        }

        internal static void ResetState()
        {
            _now = new HashSet<KeyCode>();
            _before = new HashSet<KeyCode>();
        }

        /// <summary>True while the key is held.</summary>
        public static bool GetKey(KeyCode key) => _now.Contains(key);

        /// <summary>True only in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => _now.Contains(key) && !_before.Contains(key);
    }

    public static class Time
    {
        private static double _time;
        private static double _unscaledTime;
        private static double _realtime;

        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Advances only by the dt the host passes to Advance, unlike Unity, where
        /// realtimeSinceStartup follows the real clock and keeps running even while the game is
        /// paused.
        /// </summary>
        public static float realtimeSinceStartup => (float)_realtime;
        public static double realtimeSinceStartupAsDouble => _realtime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        /// <summary>Host side: one frame of dt seconds passes (game time scaled by timeScale).</summary>
        internal static void Advance(float dt)
        {
            if (dt < 0f)
                throw new ArgumentOutOfRangeException(nameof(dt));
            deltaTime = dt * timeScale;
            unscaledDeltaTime = dt;
            _time += deltaTime;
            _unscaledTime += dt;
            _realtime += dt;
            frameCount++;
        }

        internal static void ResetClock()
        {
            _time = 0;
            _unscaledTime = 0;
            _realtime = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        static Cursor()
        {
            EngineHost.Resetting += () =>
            {
                lockState = CursorLockMode.None;
                visible = true;
            };
        }

        /// <summary>
        /// Only stored in this stub; in Unity, setting lockState or visible locks, confines or
        /// hides the system mouse cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, where width and height report the
        /// current window's size in pixels.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }
}
