using HarmonyLib;
using System;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    // Photobooth helpers for the airport.
    // - Decide whether a point is inside the booth from the "Map/Photobooth"
    //   renderers, the kiosk's inside plane and the booth's captured rotation.
    // - Keep the photo-booth menu screen enabled.
    internal static class AirportPhotoboothLoad
    {
        private const string BoothPath = "Map/Photobooth";
        private const string MenuScreenPath = "Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen";
        private static bool _captured;
        internal static void CaptureVanilla()
        {
            _captured = false;
            // Reset first so a failed capture leaves identity, and IsCharacterInside then uses the
            // booth's current rotation unchanged.
            _vanillaRotation = Quaternion.identity;

            GameObject booth = AirportLayoutLoader.FindSceneObject(BoothPath);
            if (booth == null)
                return;

            // Capture the baked rotation so the inside test is placement-agnostic.
            _vanillaRotation = booth.transform.rotation;
            _captured = true;
        }

        // The custom menu screen, found by path or by its piece id.
        internal static GameObject FindMenuScreen()
        {
            GameObject byPath = AirportLayoutLoader.FindSceneObject(MenuScreenPath);
            if (byPath != null)
                return byPath;

            // Fall back to the piece carrying the screen's id.
            AirportRemixedPiece[] all = UnityEngine.Object.FindObjectsByType<AirportRemixedPiece>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                // Matched by exact ordinal id; inactive pieces are included so a hidden screen can
                // still be found.
                if (all[i] != null && string.Equals(all[i].id, "edit-335759fb", StringComparison.Ordinal))
                    return all[i].gameObject;
            }

            return null;
        }

        // Final "inside the photo booth" test: the booth bounds first, then the
        // kiosk's inside plane and the direction test.
        internal static bool IsOccupied(AirportPhotoboothKiosk kiosk, Vector3 worldPoint)
        {
            // The bounds test runs first and needs no kiosk, so a null kiosk can still report
            // occupied.
            if (IsInsideBooth(worldPoint))
                return true;

            if (kiosk == null || kiosk.insidePlaneTf == null)
                return false;

            GameObject booth = AirportLayoutLoader.FindSceneObject(BoothPath);
            if (booth != null)
            {
                // Keep this kiosk tied to the baked booth it belongs to so other
                // kiosks elsewhere in the airport can never claim this point.
                Vector3 offset = kiosk.insidePlaneTf.position - booth.transform.position;
                // A kiosk whose inside plane is more than 12 units from the booth pivot never
                // claims the point; with no booth the check is skipped.
                if (offset.sqrMagnitude > KioskPlacementTolerance * KioskPlacementTolerance)
                    return false;
            }

            // The direction test decides; it turns with the booth, where a fixed world x would not.
            return IsCharacterInside(kiosk, worldPoint);
        }

        // Direction based test: the point lies behind the inside plane along the booth's
        // inward axis, with the captured baked rotation cancelled out.
        internal static bool IsCharacterInside(AirportPhotoboothKiosk kiosk, Vector3 worldPoint)
        {
            if (kiosk == null || kiosk.insidePlaneTf == null)
                return false;

            GameObject booth = AirportLayoutLoader.FindSceneObject(BoothPath);
            Transform boothTransform = booth != null ? booth.transform : kiosk.transform;

            Quaternion vanilla = _captured ? _vanillaRotation : Quaternion.identity;
            // Removes the baked rotation and applies the current one, so if the booth is unrotated
            // since capture, inward is world +x.
            Vector3 inward = boothTransform.rotation * Quaternion.Inverse(vanilla) * Vector3.right;
            // Guards against a near-zero axis before the dot product.
            if (inward.sqrMagnitude < 0.0001f)
                inward = Vector3.right;

            Vector3 toSeat = worldPoint - kiosk.insidePlaneTf.position;
            // Strictly negative: a point exactly on the plane is outside.
            return Vector3.Dot(toSeat, inward) < 0f;
        }

        // True when the screen sits under the "Airport Remixed" root.
        internal static bool IsRemixedMenuScreen(GameObject screen)
        {
            if (screen == null)
                return false;

            for (Transform t = screen.transform; t != null; t = t.parent)
            {
                if (t.name == "Airport Remixed")
                    return true;
            }

            return false;
        }

        // Keep the photo booth menu visible at all times, and point the kiosk's
        // screen field at it.
        internal static void KeepMenuScreenOn(AirportPhotoboothKiosk kiosk)
        {
            GameObject screen = FindMenuScreen();
            if (screen == null)
                return;

            // Rebinds the kiosk only when its screen differs, avoiding a write every frame.
            if (kiosk != null && (kiosk.screen == null || kiosk.screen != screen))
                kiosk.screen = screen;

            if (!screen.activeSelf)
                screen.SetActive(true);
        }

        // True when worldPoint is inside the bounds of the booth's renderers,
        // excluding the kiosk branches and meshes far from the booth.
        private static bool IsInsideBooth(Vector3 worldPoint)
        {
            GameObject booth = AirportLayoutLoader.FindSceneObject(BoothPath);
            if (booth == null)
                return false;

            Vector3 boothPosition = booth.transform.position;

            Renderer[] renderers = booth.GetComponentsInChildren<Renderer>(true);
            Bounds boothBounds = default;
            bool hasBounds = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // An inactive renderer has no bounds of its own, only an empty box at the origin.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;

                // Skip meshes that sit far from the booth's pivot.
                if ((r.transform.position - boothPosition).sqrMagnitude > LocalMeshMaxOffset * LocalMeshMaxOffset)
                    continue;

                if (IsKioskBranch(r.transform))
                    continue;

                if (!hasBounds)
                {
                    boothBounds = r.bounds;
                    hasBounds = true;
                }
                else
                {
                    // Bounds are world-space renderer bounds, so their union is axis-aligned in
                    // world space.
                    boothBounds.Encapsulate(r.bounds);
                }
            }

            if (!hasBounds)
            {
                // Fallback: a generous box around the booth transform.
                boothBounds = new Bounds(boothPosition + Vector3.up * 1.8f, new Vector3(4.5f, 4.0f, 4.5f));
                return boothBounds.Contains(worldPoint);
            }

            // Expand a little so edge seats still count as inside.
            boothBounds.Expand(InsideExpansion);
            return boothBounds.Contains(worldPoint);
        }

        // True if this transform lives under a kiosk object.
        private static bool IsKioskBranch(Transform t)
        {
            while (t != null)
            {
                string n = t.name ?? string.Empty;
                // Case-insensitive prefix on any ancestor, so anything under an object named like
                // Kiosk... is excluded.
                if (n.StartsWith("Kiosk", StringComparison.OrdinalIgnoreCase))
                    return true;
                t = t.parent;
            }
            return false;
        }

        // Captured baked rotation of "Map/Photobooth" (world).
        private static Quaternion _vanillaRotation = Quaternion.identity;

        private const float LocalMeshMaxOffset = 10f;
        private const float InsideExpansion = 1.25f;
        private const float KioskPlacementTolerance = 12f;
    }

    // Keeps the menu screen on and sets the kiosk's inside state and display
    // camera from the booth tests for the local character.
    [HarmonyPatch(typeof(AirportPhotoboothKiosk), "Update")]
    internal static class Patch_PhotoboothInside
    {
        private static bool _logged;

        private static void Postfix(AirportPhotoboothKiosk __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                // Always keep the screen on.
                AirportPhotoboothLoad.KeepMenuScreenOn(__instance);

                Character localCharacter = Character.localCharacter;
                // With no local character the booth reads unoccupied and the display camera is
                // turned off.
                bool occupied = localCharacter != null && AirportPhotoboothLoad.IsOccupied(__instance, localCharacter.Center);

                __instance.inPhotobooth = occupied;

                if (__instance.displayCamera != null)
                    __instance.displayCamera.enabled = occupied;
            }
            catch (Exception ex)
            {
                // Logs only the first failure for the session so a per-frame error does not flood
                // the log.
                if (!_logged)
                {
                    _logged = true;
                    AirportRemixedPlugin.Logger?.LogError("Photobooth Update failed: " + ex);
                }
            }
        }
    }
}
