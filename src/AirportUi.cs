/*
 * Builds the mod's menu buttons in the game's look. CreatePeakButton clones a button from the
 * pause menu's main page when one can be found, or else builds a plain Image and Button object
 * using the fixed colors below. It then gives the button a fixed 34-unit height and flexible
 * width, rewrites every text child to the label, and wires the click handler. The donor button and
 * the game font are cached in static fields once found; lookups that fail are retried on the next
 * call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace telvedex.Airport_Remixed;

/// <summary>
/// Editor-style buttons that match the game. They are cloned from a pause menu button when one
/// is available, otherwise built as a plain styled button, so Go To / nav buttons don't look
/// like mismatched stock Unity widgets.
/// </summary>
internal static class AirportUi
{
    private static readonly Color ButtonColor = new(0.1792453f, 0.1253449f, 0.09046815f, 0.7294118f);
    private static readonly Color ButtonHover = new(0.26f, 0.18f, 0.13f, 0.92f);
    private static readonly Color Accent = new(0.55f, 0.42f, 0.22f, 0.95f);
    private static readonly Color Cream = new(0.95f, 0.93f, 0.88f, 1f);

    private static GameObject _buttonDonor;
    private static TMP_FontAsset _cachedFont;

    internal static Button CreatePeakButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick)
    {
        // TryClonePauseButton returns null when there is no donor or an exception occurs, and that
        // falls through to the plain build.
        var go = TryClonePauseButton(parent, label) ?? CreatePlainButton(parent, label);

        var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        layout.minHeight = 34f;
        layout.preferredHeight = 34f;
        layout.flexibleWidth = 1f;

        // Runs on both kinds of button, so the label, font and stretching are set the same way
        // whether the button was cloned or built.
        NormalizeLabel(go, label);

        var button = go.GetComponent<Button>() ?? go.AddComponent<Button>();
        button.onClick.RemoveAllListeners();
        if (onClick != null)
            button.onClick.AddListener(onClick);

        // Forces a canvas layout pass so the new button's size is computed now rather than later
        // in the frame.
        Canvas.ForceUpdateCanvases();
        return button;
    }

    internal static void ApplyFont(TextMeshProUGUI text)
    {
        if (text == null) return;

        var font = GetGameFont();
        if (font != null) text.font = font;
    }

    private static GameObject TryClonePauseButton(Transform parent, string label)
    {
        try
        {
            var donor = ResolveButtonDonor();
            if (donor == null) return null;

            // worldPositionStays false keeps the donor's local layout under the new parent;
            // SetActive is needed because the donor can come from an inactive pause page.
            var go = Object.Instantiate(donor, parent, false);
            go.name = "AR_Btn_" + Sanitize(label);
            go.SetActive(true);

            // Localized text components on the copy are disabled before NormalizeLabel writes the
            // label.
            var loc = go.GetComponentsInChildren<LocalizedText>(true);
            for (int i = 0; i < loc.Length; i++)
                if (loc[i] != null) loc[i].enabled = false;

            return go;
        }
        catch
        {
            // Dropping the cached donor makes the next call look it up again.
            _buttonDonor = null;
            return null;
        }
    }

    private static GameObject ResolveButtonDonor()
    {
        // Unity's null check also treats a destroyed object as null, so a donor that was lost with
        // its scene is looked up again.
        if (_buttonDonor != null) return _buttonDonor;

        try
        {
            var page = GUIManager.instance != null ? GUIManager.instance.pauseMenuMainPage : null;
            if (page == null)
                page = Object.FindFirstObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);

            var pick = page != null
                ? page.m_resumeButton ?? page.m_settingsButton ?? page.m_quitButton
                : null;
            if (pick != null) _buttonDonor = pick.gameObject;
        }
        catch { }

        return _buttonDonor;
    }

    private static GameObject CreatePlainButton(Transform parent, string label)
    {
        var go = new GameObject("AR_Btn_" + Sanitize(label),
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);

        var image = go.GetComponent<Image>();
        image.color = ButtonColor;

        var button = go.GetComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = ButtonColor;
        colors.highlightedColor = ButtonHover;
        colors.pressedColor = Accent;
        button.colors = colors;

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        var rt = textGo.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        var tmp = textGo.AddComponent<TextMeshProUGUI>();
        tmp.text = label ?? string.Empty;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = Cream;
        ApplyFont(tmp);

        return go;
    }

    private static void NormalizeLabel(GameObject button, string label)
    {
        // A cloned button may carry a layout group or size fitter. These are centred and padded,
        // and horizontal fitting is turned off so the width comes from the LayoutElement set
        // earlier.
        var grp = button.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (grp != null)
        {
            grp.childAlignment = TextAnchor.MiddleCenter;
            grp.padding = new RectOffset(8, 8, 2, 2);
            grp.childForceExpandWidth = true;
            grp.childForceExpandHeight = true;
        }

        var fitter = button.GetComponent<ContentSizeFitter>();
        if (fitter != null)
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        foreach (var t in button.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (t == null) continue;
            t.gameObject.SetActive(true);
            t.enabled = true;
            t.text = label ?? string.Empty;
            t.alignment = TextAlignmentOptions.Center;
            t.color = Cream;
            // Text shrinks between 11 and 20 points and stays on one line, ending in an ellipsis
            // instead of wrapping.
            t.enableAutoSizing = true;
            t.fontSizeMin = 11f;
            t.fontSizeMax = 20f;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.enableWordWrapping = false;
            ApplyFont(t);

            // Walks from the text up to the button, without including the button, activating each
            // level and stretching it over its parent. Example: for Button/Content/Text, Text is
            // inset 8 on the left and right and 2 on the top and bottom, while Content fills its
            // parent flush.
            for (var p = t.transform; p != null && p != button.transform; p = p.parent)
            {
                p.gameObject.SetActive(true);
                var prt = p as RectTransform;
                if (prt != null)
                {
                    bool isGlyph = p == t.transform;
                    Stretch(prt, isGlyph ? 8f : 0f, isGlyph ? 2f : 0f);
                }

                var pfit = p.GetComponent<ContentSizeFitter>();
                if (pfit != null)
                    pfit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            }
        }
    }

    private static void Stretch(RectTransform rt, float padX, float padY)
    {
        // Anchors to the full parent and insets each side by the padding; zero padding fills the
        // parent exactly.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(padX, padY);
        rt.offsetMax = new Vector2(-padX, -padY);
    }

    private static TMP_FontAsset GetGameFont()
    {
        if (_cachedFont != null) return _cachedFont;

        try
        {
            if (GUIManager.instance != null)
            {
                // Text under GUIManager is preferred, including inactive children, and any scene
                // text is the fallback; only a found font is cached.
                var existing = GUIManager.instance.GetComponentInChildren<TextMeshProUGUI>(true);
                if (existing != null && existing.font != null)
                {
                    _cachedFont = existing.font;
                    return _cachedFont;
                }
            }

            var any = Object.FindFirstObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
            if (any != null && any.font != null)
                _cachedFont = any.font;
        }
        catch { }

        return _cachedFont;
    }

    private static string Sanitize(string s)
    {
        // Characters other than letters and digits become underscores, so "Go To!" names the
        // object AR_Btn_Go_To_; null or empty input gives Btn.
        if (string.IsNullOrEmpty(s)) return "Btn";
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
        return new string(chars);
    }
}
