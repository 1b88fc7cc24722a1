/*
 * Loads the saved airport layout JSON and binds its logic through AirportMoveRuntime, then logs
 * how many entries bound or were skipped. Functions come from the parsed JSON only when the
 * airport editor is loaded and the JSON lists functions or holds an explicit empty functions
 * array; otherwise the baked set is bound. The runtime is cleared first and FinishBind runs after
 * the function pass. Enabled legacy "move" behaviors are bound after that, so they always follow
 * the functions.
 */
using System;
using System.Collections.Generic;

namespace telvedex.Airport_Remixed;

/// <summary>
/// Binds editor-saved airport functions (animations, buttons) and legacy Move toggles.
/// </summary>
internal static class AirportBehaviorBinder
{
    /// <summary>
    /// A parse failure leaves a null layout, which falls through to the baked functions; persisted
    /// still carries whatever text was read.
    /// </summary>
    public static void ApplySaved()
    {
        string persisted;
        Apply(TryLoad(out persisted), persisted);
    }

    /// <summary>
    /// With no raw JSON, an empty functions array can't be shown to be explicit, so this overload
    /// binds the baked functions in that case.
    /// </summary>
    public static void Apply(AirportLayoutFile layout)
    {
        Apply(layout, null);
    }

    public static void Apply(AirportLayoutFile layout, string rawJson)
    {
        AirportMoveRuntime.Clear();

        int bound = 0;
        int skipped = 0;

        bool editorLoaded = AirportLayoutLoader.IsAirportEditorLoaded();
        // When this is true, layout and layout.functions are both non-null, which the loop below
        // and the final log rely on.
        bool useJsonFunctions = editorLoaded && ShouldUseJsonFunctions(layout, rawJson);

        if (useJsonFunctions)
        {
            for (int i = 0; i < layout.functions.Length; i++)
            {
                if (AirportMoveRuntime.Bind(layout.functions[i]))
                    bound++;
                else
                    skipped++;
            }
        }
        else
            bound += BakedAirportFunctions.Bind();

        AirportMoveRuntime.FinishBind();

        var behaviors = layout != null ? layout.behaviors : null;
        if (behaviors != null)
        {
            for (int i = 0; i < behaviors.Length; i++)
            {
                var b = behaviors[i];
                // Null or disabled entries are ignored and not counted; an entry with no kind
                // counts as skipped.
                if (b == null || !b.enabled) continue;

                if (string.IsNullOrEmpty(b.kind))
                { skipped++; continue; }

                if (string.Equals(b.kind, "move", StringComparison.OrdinalIgnoreCase))
                {
                    if (AirportMoveRuntime.BindLegacyMove(b)) bound++;
                    else skipped++;
                    continue;
                }

                // UnknownKinds is static and never cleared, so each distinct kind string warns
                // once per process; the set compares case-sensitively, so "Spin" and "spin" each
                // warn.
                if (UnknownKinds.Add(b.kind))
                {
                    AirportRemixedPlugin.Logger?.LogWarning(
                        "Airport Remixed has no handler yet for behavior kind '" + b.kind +
                        "'. Target: " + b.target + ". The scene still loaded.");
                }
                skipped++;
            }
        }

        AirportRemixedPlugin.Logger?.LogInfo("Airport layout behaviors: " + bound +
            " bound, " + skipped + " skipped" + (useJsonFunctions ? " (" + layout.functions.Length + " functions from editor JSON)." : " (last editor bake)."));

        if (bound == 0)
        {
            AirportRemixedPlugin.Logger?.LogWarning(
                "No airport functions bound — nothing was saved in the editor function list.");
        }
    }

    private static readonly HashSet<string> UnknownKinds = new HashSet<string>();

    // An explicit empty functions:[] means no airport logic.
    static bool ShouldUseJsonFunctions(AirportLayoutFile layout, string rawJson)
    {
        // A non-empty array always wins; an empty one counts only if the raw text also shows an
        // empty [] after the "functions" key.
        if (layout == null || layout.functions == null) return false;
        if (layout.functions.Length > 0) return true;
        return LooksLikeEmptyFunctionsArray(rawJson);
    }

    static bool LooksLikeEmptyFunctionsArray(string json)
    {
        if (string.IsNullOrEmpty(json)) return false;
        // Scans the text rather than the parsed object: it finds the first "functions" key, then
        // the first '[' after it, and checks that only spaces, tabs or line breaks come before
        // ']'. Example: "functions": [ \n ] returns true, while "functions": [{...}] stops at '{'
        // and returns false.
        int keyIndex = json.IndexOf("\"functions\"", StringComparison.Ordinal);
        if (keyIndex < 0) return false;
        int open = json.IndexOf('[', keyIndex);
        if (open < 0) return false;
        int j = open + 1;
        while (j < json.Length)
        {
            char c = json[j];
            if (c != ' ' && c != '\n' && c != '\r' && c != '\t') return c == ']';
            j++;
        }
        return false;
    }

    /// <summary>
    /// Totals the buttons and the pose entries under function, state and button steps, for the
    /// parse log only; null functions, steps and arrays add nothing.
    /// </summary>
    static void CountNested(AirportLayoutFile file, out int buttons, out int poses)
    {
        buttons = 0;
        poses = 0;
        if (file == null || file.functions == null) return;
        for (int i = 0; i < file.functions.Length; i++)
        {
            var fn = file.functions[i];
            if (fn == null) continue;
            if (fn.buttons != null) buttons += fn.buttons.Length;
            AddPoses(fn.steps, ref poses);
            if (fn.states != null)
            {
                for (int s = 0; s < fn.states.Length; s++)
                    if (fn.states[s] != null) AddPoses(fn.states[s].steps, ref poses);
                if (fn.buttons != null)
                {
                    for (int b = 0; b < fn.buttons.Length; b++)
                        if (fn.buttons[b] != null) AddPoses(fn.buttons[b].steps, ref poses);
                }
            }
        }
    }

    static void AddPoses(LayoutStep[] steps, ref int poses)
    {
        if (steps == null) return;
        for (int i = 0; i < steps.Length; i++)
            if (steps[i] != null && steps[i].poses != null) poses += steps[i].poses.Length;
    }

    static AirportLayoutFile TryLoad(out string json)
    {
        // json is set before parsing, so if Parse throws, the caller still receives the text
        // alongside a null layout.
        json = null;
        try
        {
            json = AirportLayoutLoader.LoadLayoutJsonForBehaviors();
            if (string.IsNullOrEmpty(json)) return null;

            var file = AirportLayoutFile.Parse(json);
            int nfn = file != null && file.functions != null ? file.functions.Length : 0;
            CountNested(file, out int nBtn, out int nPose);
            AirportRemixedPlugin.Logger?.LogInfo(
                "Parsed airport functions JSON: " + nfn + " function(s), " +
                nBtn + " menu button(s), " + nPose + " pose(s), " +
                (json != null ? json.Length : 0) + " chars after strip.");

            return file;
        }
        catch (Exception e)
        {
            AirportRemixedPlugin.Logger?.LogWarning("Could not load layout behaviors: " + e.Message);
            return null;
        }
    }
}
