/*
 * Runs the plugin that reacts to scene loads, applies the airport layout through a guarded
 * coroutine and hides the mirror camera for a fixed time on a hotkey. It also declares the
 * serializable layout data types and a tolerant JSON reader that reads only the functions array.
 * OnSceneLoaded resets all per-scene state first, then starts ApplyLayoutRoutine, which steps
 * AirportLayoutLoadFlow.Run and cancels it on any exception. The reader finds arrays by text
 * search and bracket matching, cuts each top-level object out, reads it with JsonUtility and then
 * re-reads the nested steps, poses, states and buttons arrays by the same method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple lets the attribute appear once per named assembly; the constructor ignores its
    /// argument and keeps no state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// BepInProcess limits loading to the process named in the attribute.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInProcess("PEAK.exe")]
    public class AirportRemixedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static patch and helper classes can log; it stays null until Awake runs,
        /// which is why the photobooth patch uses Logger?.
        /// </summary>
        public static ManualLogSource Logger;

        /// <summary>
        /// Seconds the mirror camera stays off after the hotkey, measured in Time.time.
        /// </summary>
        private const float MirrorCamToggleDuration = 20f;

        /// <summary>
        /// The three config entries are null until BindConfig runs in Awake, so CheckMuralModeKey
        /// must not run before then.
        /// </summary>
        private ConfigEntry<KeyCode> muralModeModifierKey;
        private ConfigEntry<KeyCode> muralModeMainKey;
        private ConfigEntry<bool> muralModeRequireModifier;

        private bool isAirportScene;
        /// <summary>
        /// Set per airport load; true means the layout is left alone for that scene.
        /// </summary>
        private bool holdLayoutForEditor;

        /// <summary>
        /// The toggle flag and the time of the last press drive the countdown in Update.
        /// </summary>
        private bool mirrorCamToggled;
        private float mirrorCamToggleTime;

        /// <summary>
        /// Logger is set before BindConfig and PatchAll so that both can log; PatchAll applies
        /// every Harmony patch class in this assembly, including the photobooth Update postfix.
        /// </summary>
        private void Awake()
        {
            Logger = base.Logger;
            Logger.LogInfo("Plugin telvedex.Airport_Remixed is loaded.");

            BindConfig();

            Harmony harmony = new Harmony("telvedex.Airport_Remixed.menu");
            harmony.PatchAll();
        }

        private void BindConfig()
        {
            // Defaults give Shift+P: the main key with the modifier held.
            muralModeRequireModifier = Config.Bind(
                "MuralMode", "RequireModifierKey", true,
                "Whether MuralMode requires a modifier key to be held down");

            muralModeModifierKey = Config.Bind(
                "MuralMode", "ModifierKey", KeyCode.LeftShift,
                "The modifier key for MuralMode (only used if RequireModifierKey is true)");

            muralModeMainKey = Config.Bind(
                "MuralMode", "MainKey", KeyCode.P,
                "The main key to trigger MuralMode");
        }

        /// <summary>
        /// The handler is attached only while the plugin is enabled; OnDisable removes it and also
        /// tears down any running layout work.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ResetAirportState();
        }

        /// <summary>
        /// The order matters: a press in this frame restarts the timer before the timeout check, so
        /// pressing at t=100 keeps the camera off until the first frame with Time.time &gt;= 120.
        /// </summary>
        private void Update()
        {
            if (CheckMuralModeKey())
                ToggleMirrorCam();

            AirportMoveRuntime.Tick();

            if (mirrorCamToggled && Time.time - mirrorCamToggleTime >= MirrorCamToggleDuration)
                RestoreMirrorCam();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a scene named exactly "Airport" counts.
            isAirportScene = scene.name == "Airport";

            // The reset runs on every load, including scenes other than the airport, so a flow
            // still running from the previous scene is stopped and cancelled.
            ResetAirportState();

            if (!isAirportScene)
                return;

            // When the editor is present the coroutine is never started and the scene stays as
            // loaded.
            holdLayoutForEditor = AirportLayoutLoader.IsAirportEditorLoaded();
            if (holdLayoutForEditor)
            {
                Logger.LogInfo("Airport editor is loaded — leaving vanilla. The editor loads Parents projects.");
                return;
            }

            StartCoroutine(ApplyLayoutRoutine());
        }

        private void OnGUI()
        {
            AirportLayoutLoadFlow.OnGUI();
        }

        /// <summary>
        /// StopAllCoroutines ends ApplyLayoutRoutine. Cancel clears the load flow's own state. The
        /// cleared flag stops Update from counting down to a restore.
        /// </summary>
        private void ResetAirportState()
        {
            StopAllCoroutines();
            AirportLayoutLoadFlow.Cancel();
            mirrorCamToggled = false;
            AirportMoveRuntime.Clear();
        }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so MoveNext runs inside the try
        /// and the yield happens after it. Any exception from the flow cancels it, logs the message
        /// once and ends the routine. Yielded values are passed through unchanged, so whatever the
        /// flow yields still controls the wait.
        /// </summary>
        private IEnumerator ApplyLayoutRoutine()
        {
            IEnumerator flow = AirportLayoutLoadFlow.Run();
            while (true)
            {
                object current;
                try
                {
                    if (!flow.MoveNext())
                        yield break;
                    current = flow.Current;
                }
                catch (Exception ex)
                {
                    AirportLayoutLoadFlow.Cancel();
                    Logger.LogError("Failed to apply airport layout: " + ex.Message);
                    yield break;
                }

                yield return current;
            }
        }

        /// <summary>
        /// GetKeyDown is true only on the frame of the press, so holding P fires once. With
        /// RequireModifierKey false the modifier is ignored; with it true, P alone returns false.
        /// </summary>
        private bool CheckMuralModeKey()
        {
            if (!Input.GetKeyDown(muralModeMainKey.Value))
                return false;
            return !muralModeRequireModifier.Value || Input.GetKey(muralModeModifierKey.Value);
        }

        private void ToggleMirrorCam()
        {
            // The loader's lookup also finds the camera while it is off, so a second press
            // restarts the timer.
            GameObject mirrorCam = AirportLayoutLoader.FindSceneObject("Map/Mirror (1)/Mirror Cam");
            if (mirrorCam == null)
            {
                Logger.LogWarning("Mirror Cam not found at path: Map/Mirror (1)/Mirror Cam");
                return;
            }

            // Deactivating rather than destroying lets RestoreMirrorCam find and re-enable the
            // same object later.
            mirrorCam.SetActive(false);
            mirrorCamToggled = true;
            mirrorCamToggleTime = Time.time;
        }

        /// <summary>
        /// If the camera can't be found, the flag stays true, so Update retries the restore every
        /// frame after the 20 s mark.
        /// </summary>
        private void RestoreMirrorCam()
        {
            GameObject mirrorCam = AirportLayoutLoader.FindSceneObject("Map/Mirror (1)/Mirror Cam");
            if (mirrorCam == null)
                return;

            mirrorCam.SetActive(true);
            mirrorCamToggled = false;
        }

    }

    [Serializable]
    public class AirportLayoutFile
    {
        /// <summary>
        /// Also the default for version, so a new instance reports the current version.
        /// </summary>
        public const string CurrentVersion = "5";

        public string version = CurrentVersion;
        /// <summary>
        /// Parse never fills behaviors, triggers or placements, so they stay null on a parsed
        /// layout.
        /// </summary>
        public LayoutBehavior[] behaviors;
        public LayoutTrigger[] triggers;
        public LayoutFunction[] functions;
        public LayoutPlacement[] placements;

        /// <summary>Tolerant parse that recovers only the <c>functions</c> array, object by object.</summary>
        public static AirportLayoutFile Parse(string json)
        {
            // Empty or null input gives null, not an empty layout; callers must check for that.
            if (string.IsNullOrEmpty(json))
                return null;
            // A leading BOM would otherwise be the first character of the text searched below.
            if (json[0] == '\uFEFF') // tolerate a UTF-8 BOM
                json = json.Substring(1);

            AirportLayoutFile layout = new AirportLayoutFile();
            LayoutFunction[] parsed;
            bool hasKey;
            // When there is no functions key, functions stays null. When the key exists but its
            // array is missing or unterminated, functions becomes an empty array instead.
            if (TryParseFunctions(json, out parsed, out hasKey) && hasKey)
                layout.functions = parsed ?? new LayoutFunction[0];
            return layout;
        }

        /// <summary>True when the JSON contains a <c>functions</c> key, even an empty or unterminated one. Each function object is parsed on its own.</summary>
        public static bool TryParseFunctions(string json, out LayoutFunction[] functions, out bool hasKey)
        {
            functions = null;
            hasKey = false;
            if (string.IsNullOrEmpty(json))
                return false;

            // A plain text search, so the first occurrence is taken wherever it sits, even at a
            // nested level.
            int key = json.IndexOf("\"functions\"", StringComparison.Ordinal);
            if (key < 0)
                return false;
            hasKey = true;

            // A missing '[' or an unbalanced array still counts as having the key, so the result
            // is an empty array and true.
            int open = json.IndexOf('[', key);
            if (open < 0)
            {
                functions = new LayoutFunction[0];
                return true;
            }
            int close = MatchingBracket(json, open);
            if (close < 0)
            {
                functions = new LayoutFunction[0];
                return true;
            }

            // The substring includes both brackets, which is the form TopLevelObjects expects.
            List<string> entries = TopLevelObjects(json.Substring(open, close - open + 1));
            List<LayoutFunction> parsed = new List<LayoutFunction>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                LayoutFunction fn;
                // Only ArgumentException is caught, so a function object that JsonUtility rejects
                // is dropped alone and the others survive; any other exception reaches the caller.
                try { fn = ParseOneFunction(entries[i]); }
                catch (ArgumentException) { fn = null; }
                // Functions without an id are dropped even when they parse.
                if (fn != null && !string.IsNullOrEmpty(fn.id))
                    parsed.Add(fn);
            }
            functions = parsed.ToArray();
            return true;
        }

        private static LayoutFunction ParseOneFunction(string objectJson)
        {
            // JsonUtility fills the flat fields first. Each nested array is then replaced or
            // patched from the hand-cut text below.
            LayoutFunction fn = JsonUtility.FromJson<LayoutFunction>(objectJson);
            if (fn == null)
                return null;

            LayoutStep[] steps = ParseSteps(objectJson);
            // The hand-parsed steps win when there are any or when JsonUtility produced none.
            // Otherwise the typed steps are kept and only their empty pose lists are filled.
            if (steps.Length > 0 || fn.steps == null)
                fn.steps = steps;
            else
                FillMissingPoses(fn.steps, objectJson);
            fn.states = ParseStates(objectJson, fn.states);
            fn.buttons = ParseButtons(objectJson, fn.buttons);
            return fn;
        }

        /// <summary>Parses the first <c>steps</c> array step by step, with their poses.</summary>
        private static LayoutStep[] ParseSteps(string json)
        {
            // ExtractNamedArray takes the first "steps" key anywhere in this text, at any depth.
            string section = ExtractNamedArray(json, "steps");
            if (string.IsNullOrEmpty(section))
                return new LayoutStep[0];

            List<string> entries = TopLevelObjects(section);
            List<LayoutStep> steps = new List<LayoutStep>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                LayoutStep step = JsonUtility.FromJson<LayoutStep>(entries[i]);
                if (step == null)
                    continue;
                LayoutPose[] poses = ParsePoses(entries[i]);
                // Same rule as for steps: the hand-parsed poses replace the typed ones when
                // non-empty or when the typed array is null.
                if (poses.Length > 0 || step.poses == null)
                    step.poses = poses;
                steps.Add(step);
            }
            return steps.ToArray();
        }

        private static LayoutPose[] ParsePoses(string stepJson)
        {
            string section = ExtractNamedArray(stepJson, "poses");
            if (string.IsNullOrEmpty(section))
                return new LayoutPose[0];

            List<string> entries = TopLevelObjects(section);
            List<LayoutPose> poses = new List<LayoutPose>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                LayoutPose pose = JsonUtility.FromJson<LayoutPose>(entries[i]);
                if (pose != null)
                    poses.Add(pose);
            }
            return poses.ToArray();
        }

        /// <summary>Fills in poses for steps that deserialised without any.</summary>
        private static void FillMissingPoses(LayoutStep[] steps, string functionJson)
        {
            if (steps == null || steps.Length == 0)
                return;

            string section = ExtractNamedArray(functionJson, "steps");
            if (string.IsNullOrEmpty(section))
                return;

            List<string> entries = TopLevelObjects(section);
            // Typed steps and text entries are paired by index, up to the shorter count; with 3
            // steps and 2 entries, only steps 0 and 1 are checked.
            int count = Mathf.Min(steps.Length, entries.Count);
            for (int i = 0; i < count; i++)
            {
                if (steps[i] == null)
                    continue;
                // Poses are filled only for steps whose poses are null or empty; existing ones are
                // kept.
                if (steps[i].poses == null || steps[i].poses.Length == 0)
                    steps[i].poses = ParsePoses(entries[i]);
            }
        }

        /// <summary>Parses the states one by one, falling back to the typed states when none are found.</summary>
        private static LayoutFnState[] ParseStates(string functionJson, LayoutFnState[] fallback)
        {
            string section = ExtractNamedArray(functionJson, "states");
            // The typed fallback, or an empty array, is used both when there is no states array
            // and when it holds no objects.
            if (string.IsNullOrEmpty(section))
                return fallback ?? new LayoutFnState[0];

            List<string> entries = TopLevelObjects(section);
            if (entries.Count == 0)
                return fallback ?? new LayoutFnState[0];

            List<LayoutFnState> states = new List<LayoutFnState>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                LayoutFnState state = JsonUtility.FromJson<LayoutFnState>(entries[i]);
                if (state == null)
                    continue;
                // Each state's own steps are re-read from that state's object text, with the same
                // precedence rule as for the function's steps.
                LayoutStep[] steps = ParseSteps(entries[i]);
                if (steps.Length > 0 || state.steps == null)
                    state.steps = steps;
                states.Add(state);
            }
            return states.ToArray();
        }

        private static LayoutMenuButton[] ParseButtons(string functionJson, LayoutMenuButton[] fallback)
        {
            string section = ExtractNamedArray(functionJson, "buttons");
            if (string.IsNullOrEmpty(section))
                return fallback ?? new LayoutMenuButton[0];

            List<string> entries = TopLevelObjects(section);
            if (entries.Count == 0)
                return fallback ?? new LayoutMenuButton[0];

            List<LayoutMenuButton> buttons = new List<LayoutMenuButton>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                LayoutMenuButton button = JsonUtility.FromJson<LayoutMenuButton>(entries[i]);
                if (button == null)
                    continue;
                // Buttons get the same per-entry step handling as states.
                LayoutStep[] steps = ParseSteps(entries[i]);
                if (steps.Length > 0 || button.steps == null)
                    button.steps = steps;
                buttons.Add(button);
            }
            return buttons.ToArray();
        }

        /// <summary>Returns the <c>[...]</c> after the first <c>"name"</c> key, at any depth.</summary>
        private static string ExtractNamedArray(string json, string name)
        {
            // The name is matched with its quotes, so "steps" does not match inside a key such as
            // "stepsX".
            int key = json.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
            if (key < 0)
                return null;
            // The first '[' after the key is taken, whatever lies between the two.
            int open = json.IndexOf('[', key);
            if (open < 0)
                return null;
            int close = MatchingBracket(json, open);
            // Returns null when the key, the '[' or its matching ']' is missing; callers treat
            // null and empty alike.
            return close < 0 ? null : json.Substring(open, close - open + 1);
        }

        /// <summary>The top-level object substrings inside an array. Quote aware.</summary>
        private static List<string> TopLevelObjects(string arrayJson)
        {
            // Cuts out each {...} directly inside the first array. Commas, whitespace and scalar
            // items are skipped; scanning stops at a ']' met between objects or at an unbalanced
            // '{'. For [{"a":1},{"b":{}}] the result is two entries.
            List<string> objects = new List<string>();
            if (string.IsNullOrEmpty(arrayJson))
                return objects;

            int i = 0;
            while (i < arrayJson.Length && arrayJson[i] != '[')
                i++;
            // Steps past the '['. When none exists, i ends beyond the length and the list stays
            // empty.
            i++;
            while (i < arrayJson.Length)
            {
                char c = arrayJson[i];
                if (c == ']')
                    break;
                if (c != '{')
                {
                    i++;
                    continue;
                }
                int close = MatchingBrace(arrayJson, i);
                if (close < 0)
                    break;
                objects.Add(arrayJson.Substring(i, close - i + 1));
                i = close + 1;
            }
            return objects;
        }

        /// <summary>
        /// Counts only braces and skips string contents, honouring backslash escapes. For {a{b}c}
        /// the depth goes 1, 2, 1, 0, so the result is 6; in {"x":"}"} the quoted brace is ignored.
        /// Returns -1 when the object never closes.
        /// </summary>
        private static int MatchingBrace(string json, int open)
        {
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escaped) { escaped = false; continue; }
                    if (c == '\\') { escaped = true; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>Cuts the JSON right after the functions array and closes the object.</summary>
        public static string WithoutPlacements(string json)
        {
            // Keeps everything up to and including the functions array, then closes the object.
            // Keys before functions stay and keys after it are lost. The input comes back
            // unchanged when there is no key or the array is unbalanced.
            if (string.IsNullOrEmpty(json))
                return json;
            int key = json.IndexOf("\"functions\"", StringComparison.Ordinal);
            if (key < 0)
                return json;
            int open = json.IndexOf('[', key);
            if (open < 0)
                return json;
            int close = MatchingBracket(json, open);
            if (close < 0)
                return json;
            // For {"version":"5","functions":[...],"placements":[...]} this yields
            // {"version":"5","functions":[...] followed by a newline and }.
            return json.Substring(0, close + 1) + "\n}";
        }

        // Depth in [] only, string aware.
        private static int MatchingBracket(string json, int open)
        {
            // Mirror of MatchingBrace for square brackets; braces are not counted, so the caller
            // must start on a '['.
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escaped) { escaped = false; continue; }
                    if (c == '\\') { escaped = true; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '[') depth++;
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Plain data read by JsonUtility; field initializers such as enabled = true are the values
    /// when a key is absent.
    /// </summary>
    [Serializable]
    public class LayoutBehavior
    {
        public string id;
        public bool enabled = true;
        public string kind;
        public string target;
        public string targetId;
        public string component;
        public string member;
        public string text;
        public string extra;
        public Vector3 vector;
        public Vector3 start;
        public Vector3 end;
        public Vector3 startEuler;
        public Vector3 endEuler;
        public float number;
        public bool flag;
    }

    [Serializable]
    public class LayoutTrigger
    {
        public string id;
        public bool enabled = true;
        /// <summary>
        /// Defaults for a trigger whose JSON omits these keys.
        /// </summary>
        public string kind = "prompt";
        public string target;
        public string targetId;
        public string mode = "cycle";
        public string prompt = "Open";
        public float speed = 1f;
        public int startStop;
        public LayoutStop[] stops;
    }

    [Serializable]
    public class LayoutStop
    {
        public string id;
        public string name;
        public string prompt;
        public string menuLabel;
        public Vector3 position;
        public Vector3 euler;
    }

    [Serializable]
    public class LayoutFunction
    {
        public string id;
        public bool enabled = true;
        public string kind = "menu";
        public string name = "Menu";
        public string target;
        public string targetId;
        public string title;
        public string triggerKind = "prompt";
        public string prompt = "Open";
        public string action = "none";
        public string listenButtonId;
        public string actionMenuId;
        public float speed = 1f;
        public Vector3 end;
        public Vector3 endEuler;
        public Vector3 endScale;
        public bool hasEnd;
        public bool loop;
        public int loopCount;
        public bool random;
        public LayoutStep[] steps;
        public LayoutFnState[] states;
        public int startState;
        public LayoutMenuButton[] buttons;
    }

    [Serializable]
    public class LayoutFnState
    {
        public string id;
        public string name = "State";
        public string title;
        public string prompt = "Open";
        /// <summary>
        /// Defaults to -1 when the key is absent, not to 0.
        /// </summary>
        public int next = -1;
        public float autoAfter;
        public LayoutStep[] steps;
    }

    [Serializable]
    public class LayoutMenuButton
    {
        public string id;
        public string label = "Button";
        public string action = "none";
        public string actionMenuId;
        public string target;
        public string targetId;
        public float speed = 1f;
        public Vector3 end;
        public Vector3 endEuler;
        public bool hasEnd;
        public LayoutStep[] steps;
    }

    [Serializable]
    public class LayoutStep
    {
        public float delay;
        public string kind = "move";
        public float speed = 1f;
        public string clipName;
        public bool random;
        public string actionMenuId;
        public string animTarget;
        public string animTargetId;
        public bool together;
        public string material;
        public float bend = 1f;
        public bool flag;
        public bool uninterruptible;
        public bool easeIn;
        public bool easeOut;
        public bool curve;
        public bool facePath;
        public float tilt;
        public float lifetime;
        public string spawnId;
        public LayoutPose[] poses;
    }

    [Serializable]
    public class LayoutPose
    {
        public bool hasScale;
        public string target;
        public string targetId;
        public string material;
        public bool setUv;
        public Vector2 offset;
        /// <summary>
        /// Tile defaults to (1,1) when omitted, while offset and color default to zero.
        /// </summary>
        public Vector2 tile = Vector2.one;
        public bool setColor;
        public Color color;
        public Vector3 position;
        public Vector3 euler;
        public Vector3 scale;
    }

    [Serializable]
    public class LayoutPlacement
    {
        public string id;
        public string group;
        public string op;
        public string source;
        public string parent;
        public string name;
        public bool setPosition;
        public Vector3 position;
        public bool setRotation;
        public Vector3 euler;
        public bool setScale;
        public Vector3 scale;
        public string material;
        public string texture;
        public bool setTexture;
        /// <summary>
        /// Like LayoutPose, tile defaults to (1,1) and active to true.
        /// </summary>
        public Vector2 tile = Vector2.one;
        public bool setColor;
        public Color color;
        public bool setUv;
        public Vector2 offset;
        public bool setActive;
        public bool active = true;
        public bool solid;
    }
}
