/*
 * Shows a screen-overlay click menu built from a LayoutFunction and takes the game's input and
 * cursor while it is open. Open closes any previous menu and saves the cursor state. It then sets
 * GUIManager's blocking and cursor flags and builds a canvas whose buttons call
 * AirportMoveRuntime.RunButton by id; Close destroys the canvas and restores the cursor. Three
 * Harmony postfixes read IsOpen to keep the window flags set, force Character.CanDoInput to false
 * and unlock the cursor, and Tick reapplies the capture and closes the menu on Escape.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace telvedex.Airport_Remixed
{
    /// <summary>Cursor/block flags so the player can click UI in airport.</summary>
    internal static class AirportMenuInput
    {
        /// <summary>
        /// Releasing with false clears only the two GUIManager flags. The cursor is left alone, and
        /// Close restores it from the saved values.
        /// </summary>
        internal static void Capture(bool capture)
        {
            var gui = GUIManager.instance;
            if (gui != null)
            {
                gui.windowBlockingInput = capture;
                gui.windowShowingCursor = capture;
            }
            if (capture)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
    internal static class Patch_MenuWindowStatus
    {
        private static void Postfix(GUIManager __instance)
        {
            // Runs after UpdateWindowStatus, so that method's own result cannot clear the flags
            // while the menu is open.
            if (__instance == null || !AirportAnimMenu.IsOpen) return;
            __instance.windowBlockingInput = true;
            __instance.windowShowingCursor = true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "CanDoInput")]
    internal static class Patch_MenuCanDoInput
    {
        private static void Postfix(ref bool __result)
        {
            // While the menu is open, the character's input check reports false, so keys and
            // clicks do not also drive the character.
            if (AirportAnimMenu.IsOpen) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CursorHandler), "Update")]
    internal static class Patch_MenuCursor
    {
        private static void Postfix()
        {
            if (!AirportAnimMenu.IsOpen) return;
            // Applied after CursorHandler.Update, so the cursor stays free even if that method
            // changes it.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>Click menu: one canvas at a time, buttons run LayoutButton by id.</summary>
    internal static class AirportAnimMenu
    {
        /// <summary>
        /// _prevLock and _prevVisible hold the cursor state from before the current menu opened;
        /// Close writes them back.
        /// </summary>
        private static GameObject _root;
        private static CursorLockMode _prevLock;
        private static bool _prevVisible;

        internal static bool IsOpen { get; private set; }
        /// <summary>Menu layout id currently drawn, or null.</summary>
        internal static string OpenMenuId { get; private set; }

        internal static void Open(LayoutFunction menu)
        {
            // Closing first restores the earlier cursor before it is saved again, so opening one
            // menu over another keeps the state from before the first.
            Close();
            if (menu == null) return;
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;
            IsOpen = true;
            AirportMenuInput.Capture(true);

            _root = new GameObject("AR_AnimMenu");
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // An overlay canvas with override sorting 540 draws above canvases that have lower
            // sorting orders.
            canvas.sortingOrder = 540;
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
            _root.AddComponent<GraphicRaycaster>();
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Match 1 scales by height against 1080, so the 380 × 460 panel keeps the same share
            // of the screen height at any resolution.
            scaler.matchWidthOrHeight = 1f;

            // The buttons need an EventSystem to receive clicks, so one is created if none exists
            // and kept across scene loads.
            if (EventSystem.current == null)
            {
                var es = new GameObject("AR_AnimMenu_EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
                UnityEngine.Object.DontDestroyOnLoad(es);
            }

            var panel = Panel(_root.transform, new Vector2(380f, 460f));
            var vlg = panel.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            vlg.padding = new RectOffset(16, 16, 16, 16);
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            Label(panel.transform, AirportMoveRuntime.Sanitize(menu.name, "Menu"), 24f);
            // OpenMenuId is set even when the menu has no buttons.
            OpenMenuId = menu.id;

            if (menu.buttons == null) return;
            for (int i = 0; i < menu.buttons.Length; i++)
            {
                var b = menu.buttons[i];
                if (b == null) continue;
                // Copying the id into a per-iteration local makes each button's callback run its
                // own button.
                string id = b.id;
                AirportUi.CreatePeakButton(
                    panel.transform,
                    AirportMoveRuntime.Sanitize(b.label, "Button"),
                    () => AirportMoveRuntime.RunButton(id, true));
            }
        }

        internal static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            OpenMenuId = null;

            if (IsOpen)
            {
                IsOpen = false;
                AirportMenuInput.Capture(false);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
            IsOpen = false;
        }

        internal static void CloseTarget(string menuId)
        {
            // A null or empty id closes whatever menu is open; otherwise the menu closes only when
            // the id matches.
            if (string.IsNullOrEmpty(menuId) || string.Equals(menuId, OpenMenuId, StringComparison.Ordinal))
                Close();
        }

        internal static void Tick()
        {
            if (!IsOpen) return;
            // Capture is reapplied on every tick while the menu is open, so the flags come back
            // even if other code cleared them.
            AirportMenuInput.Capture(true);
            if (Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        private static GameObject Panel(Transform parent, Vector2 size)
        {
            var go = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = new Color(0.08f, 0.06f, 0.05f, 0.94f);
            return go;
        }

        private static void Label(Transform parent, string text, float size)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.text = text ?? string.Empty;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.color = new Color(0.95f, 0.93f, 0.88f, 1f);
            AirportUi.ApplyFont(t);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 32f;
            le.preferredHeight = 36f;
        }
    }
}
