/*
 * Drives the airport plug-in from a console as a player would: it loads the plug-in and the
 * Airport scene, steps up to 600 frames waiting for AirportLayoutLoadFlow.LoopsReady, then reads
 * one command per line until standard input ends. Run splits each line into a verb and an argument
 * and turns it into GameHost, EngineHost or scene lookups, stepping a frame after most commands
 * that change the game. Step prints the joined on-screen labels only when they differ from the
 * last printed set kept in _lastScreen, so the output shows changes alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using telvedex.Airport_Remixed;

// Plays the host's part: the mod loader loads the plug-in, the game loads its Airport scene, the
// engine steps frames, and the player's commands come in on standard input.
internal static class Program
{
    /// <summary>
    /// Starts empty, so a first frame with no labels prints nothing; the loading-screen-gone note
    /// appears only once labels were shown and then all cleared.
    /// </summary>
    private static string _lastScreen = string.Empty;

    private static void Main()
    {
        Chainloader.LoadPlugin(typeof(AirportRemixedPlugin));
        GameHost.LoadScene("Airport");
        // The wait is bounded: if LoopsReady never turns true, commands still start after 600
        // frames.
        for (int i = 0; i < 600 && !AirportLayoutLoadFlow.LoopsReady; i++)
        {
            Step(1);
        }

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Console.WriteLine("> " + line);
            Run(line);
        }
    }

    private static void Run(string line)
    {
        // Splits at the first space: 'walk 1 0 2' gives verb 'walk' and arg '1 0 2'; a line with
        // no space is all verb with an empty arg.
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string arg = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        switch (verb)
        {
            case "frames":
                int frames;
                if (int.TryParse(arg, out frames))
                {
                    Step(frames);
                    return;
                }
                // Breaking out lands on the unknown-command message below, as does a walk without
                // exactly three floats and a scene command with no name.
                break;
            case "press":
                List<KeyCode> keys = new List<KeyCode>();
                // 'press LeftControl+s' parses each name case-insensitively into a KeyCode; one
                // bad name aborts before any key is pressed, and the rest go down together.
                foreach (string name in arg.Split('+'))
                {
                    KeyCode key;
                    if (!Enum.TryParse(name.Trim(), true, out key))
                    {
                        Console.WriteLine("Unknown key: " + name);
                        return;
                    }
                    keys.Add(key);
                }
                EngineHost.Press(keys.ToArray());
                Step(1);
                // A player lets the keys go between two presses, so the next press is a key-down.
                Step(1);
                return;
            case "use":
                GameObject target = Find(arg);
                if (target == null)
                {
                    return;
                }
                // A null text means the object offers nothing to use, and no frame is stepped
                // then.
                var (text, allowed) = GameHost.Use(target);
                if (text == null)
                {
                    Console.WriteLine("Nothing to use on " + arg);
                    return;
                }
                Console.WriteLine("Use '" + text + "': " + (allowed ? "allowed" : "refused"));
                Step(1);
                return;
            case "click":
                Click(arg);
                return;
            case "walk":
                string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                float x, y, z;
                if (parts.Length == 3 && TryFloat(parts[0], out x) && TryFloat(parts[1], out y) && TryFloat(parts[2], out z))
                {
                    if (!GameHost.Walk(new Vector3(x, y, z)))
                    {
                        Console.WriteLine("The player can't walk now.");
                    }
                    Step(1);
                    return;
                }
                break;
            case "show":
                Show(arg);
                return;
            case "scene":
                if (arg.Length > 0)
                {
                    GameHost.LoadScene(arg);
                    Step(1);
                    return;
                }
                break;
        }

        Console.WriteLine("Unknown command: " + line);
    }

    private static void Step(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            EngineHost.Step();
            // The labels are compared as one joined string, so a change in their order also counts
            // as a new screen.
            string screen = string.Join(" | ", EngineHost.LastLabels);
            if (screen != _lastScreen)
            {
                _lastScreen = screen;
                Console.WriteLine(screen.Length == 0 ? "[screen] (loading screen gone)" : "[screen] " + screen);
            }
        }
    }

    private static GameObject Find(string path)
    {
        GameObject go = AirportLayoutLoader.FindSceneObject(path);
        if (go == null)
        {
            Console.WriteLine("Not found: " + path);
        }
        return go;
    }

    private static void Click(string label)
    {
        // Takes the first button whose text, searched in inactive children too, equals the label
        // exactly; with SortMode.None the search order is unspecified, so of two buttons with the
        // same label either may be clicked.
        foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
        {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null && text.text == label)
            {
                // Through the pointer's click, which skips a button that is not active or interactable.
                button.OnPointerClick(new PointerEventData(EventSystem.current));
                Step(1);
                return;
            }
        }
        Console.WriteLine("No button labelled " + label);
    }

    private static void Show(string path)
    {
        GameObject go = Find(path);
        if (go == null)
        {
            return;
        }

        Transform t = go.transform;
        Console.WriteLine(path + ": active=" + go.activeSelf + " position=" + t.position + " euler="
            + t.eulerAngles + " scale=" + t.localScale);
        // Lists every renderer at or under the object, inactive ones included, with its shared
        // materials; an empty slot prints as none.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            List<string> names = new List<string>();
            foreach (Material m in r.sharedMaterials)
            {
                names.Add(m != null ? m.name : "none");
            }
            Console.WriteLine("  " + r.name + (r.enabled ? "" : " (hidden)") + ": " + string.Join(", ", names));
        }
    }

    private static bool TryFloat(string text, out float value)
    {
        // Invariant culture, so '1.5' parses the same under any machine locale, and '1,5' is
        // refused.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
