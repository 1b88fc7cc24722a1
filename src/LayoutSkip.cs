/*
 * Classifies scene hierarchy paths, written as slash-separated object names, so layout code can
 * tell what to leave alone and what counts as booth, seat, hoop, split or pickup content. It also
 * tells which materials mark special volumes. ShouldSkip is the base guard; ShouldSkipEdit adds
 * kiosk prompts, and ShouldSkipSpawn combines both with a player-name check over source, parent
 * and new name. Most tests are ordinal, case-sensitive substring or prefix matches, while booth,
 * wall, seat and material tests ignore case. The class holds no state, and only TryVisualBounds
 * reads live objects.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed;

/// <summary>Paths that must never be cloned or moved by layout editor.</summary>
internal static class LayoutSkip
{
    /// <summary>
    /// Empty paths are never skipped. GAME/Menu is skipped because its root is protected, and
    /// Map/AR_FnSpawn_3 because it is a transient prop.
    /// </summary>
    public static bool ShouldSkip(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (IsTransientProp(path) || IsRuntimeRope(path) || IsBasketballItemClone(path))
        {
            return true;
        }

        return IsProtectedName(RootName(path));
    }

    public static bool ShouldSkipEdit(string path)
    {
        return ShouldSkip(path) || IsKioskPrompt(path);
    }

    /// <summary>Blocks spawning a duplicate player object (source, parent, or new-name guard).</summary>
    public static bool ShouldSkipSpawn(string source, string parent, string name)
    {
        if (ShouldSkip(source) || ShouldSkip(name) || ShouldSkip(parent))
        {
            return true;
        }

        if (IsPlayerObjectName(name) || IsPlayerObjectName(parent) || IsPlayerObjectName(source))
        {
            return true;
        }

        // ShouldSkip is already false for all three here, so this step adds only the kiosk-prompt
        // test.
        if (ShouldSkipEdit(source) || ShouldSkipEdit(name) || ShouldSkipEdit(parent))
        {
            return true;
        }

        return false;
    }

    public static bool IsPlayerObjectName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Case-sensitive: Player 2 matches by prefix and Map/Player 2 by the slash form, while
        // PlayerStart matches neither because it lacks the colon or space.
        return name.StartsWith("Player:", System.StringComparison.Ordinal)
               || name.StartsWith("Player ", System.StringComparison.Ordinal)
               || name.IndexOf("Player:", System.StringComparison.Ordinal) >= 0
               || name.IndexOf("/Player ", System.StringComparison.Ordinal) >= 0;
    }

    /// <summary>Top-level SpawnPoint only.</summary>
    public static bool IsPlayerSpawnOrBoarding(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Only slash-free paths qualify, so Map/SpawnPoint is rejected; SpawnPoint (2) passes and
        // SpawnPoints does not.
        if (path.IndexOf('/') < 0)
        {
            return IsSpawnPointName(path);
        }

        return false;
    }

    /// <summary>SpawnPoint or SpawnPoint (n).</summary>
    private static bool IsSpawnPointName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name == "SpawnPoint" || name.StartsWith("SpawnPoint (", System.StringComparison.Ordinal);
    }

    public static bool IsRuntimeRope(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // A match anywhere in the path counts, so every descendant of a rope armature is caught
        // too.
        return path.IndexOf("RopeDynamic", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("RopeBone", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("RopeSegment", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("Rope_Armature", System.StringComparison.Ordinal) >= 0;
    }

    public static bool IsAirportPickup(string path)
    {
        // Clones are rejected first, so a Basketball(Clone) pool item never counts as a pickup,
        // even at the root.
        if (string.IsNullOrEmpty(path) || IsBasketballItemClone(path))
        {
            return false;
        }

        var root = RootName(path);
        // Only the root name counts, and only these four exact names, so Basketball (4) or
        // Map/Basketball is not a pickup; the prop names below match anywhere.
        if (root == "Basketball" || root == "Basketball (1)" || root == "Basketball (2)" || root == "Basketball (3)")
        {
            return true;
        }

        return path.IndexOf("Binoculars_Prop", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("Bugle_Prop", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("Lollipop_Prop", System.StringComparison.Ordinal) >= 0
               || path.IndexOf("BingBong_Prop", System.StringComparison.Ordinal) >= 0;
    }

    public static bool IsAirportPickup(GameObject go)
    {
        if (go == null)
        {
            return false;
        }

        // Passes only the object's own name, so a child of Basketball is not a pickup unless its
        // own name matches.
        return IsAirportPickup(go.name);
    }

    /// <summary>Spawned pool items named Basketball(Clone).</summary>
    public static bool IsBasketballItemClone(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // There is no space before the parenthesis, so authored names like Basketball (1) never
        // match.
        return path.IndexOf("Basketball(Clone)", System.StringComparison.Ordinal) >= 0;
    }

    /// <summary>Airport basketballs and vanilla hoop stay put.</summary>
    public static bool IsKeptGameplay(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var root = RootName(path);
        // Compared against the root name only, so Hoop/Rim is kept but Map/Hoop is not.
        return root == "Basketball"
               || root == "Basketball (1)"
               || root == "Basketball (2)"
               || root == "Basketball (3)"
               || root == "Hoop";
    }

    /// <summary>Native basketball hoop.</summary>
    public static bool IsHoopPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var i = path.IndexOf('/');
        var root = i < 0 ? path : path.Substring(0, i);
        if (root == "Hoop")
        {
            return true;
        }

        var tail = i < 0 ? path : path.Substring(i + 1);
        // Map/HoopStand matches by tail prefix and Map/Court/Hoop by its ending, but
        // Map/Court/HoopStand fails every test because its tail starts with Court.
        return tail == "Hoop"
               || tail.StartsWith("Hoop", System.StringComparison.Ordinal)
               || tail.IndexOf("_Hoop", System.StringComparison.Ordinal) >= 0
               || path.EndsWith("/Hoop", System.StringComparison.Ordinal)
               || path.IndexOf("/Hoop/", System.StringComparison.Ordinal) >= 0;
    }

    /// <summary>Anything under Map/Photobooth.</summary>
    public static bool IsPhotobooth(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Matched anywhere in the path and ignoring case, so Map/Photobooth itself and a sibling
        // such as Map/Photobooth2 also count.
        return path.IndexOf("Map/Photobooth", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Stair template ends with /Stairs inside Photobooth.</summary>
    public static bool IsPhotoboothStairTemplate(string path)
    {
        // The leaf must be exactly Stairs, in any case; Stairs (1) does not match.
        return IsPhotobooth(path)
               && path.EndsWith("/Stairs", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPhotoboothSeat(string path)
    {
        // Only the last name is tested for Seat, so children under a seat node do not count unless
        // their own name contains it.
        return IsPhotobooth(path) && IsSeatLeaf(path);
    }

    /// <summary>Any path inside Photobooth except camera rig / cinematics.</summary>
    public static bool IsPhotoboothMoveAllowed(string path)
    {
        if (!IsPhotobooth(path) || IsPhotoboothSensitive(path))
        {
            return false;
        }

        return true;
    }

    /// <summary>Camera / UI / screens / cinematic rig inside a booth.</summary>
    public static bool IsPhotoboothSensitive(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Searched over the whole path, so anything below a node whose name contains Screen or
        // Camera is sensitive too; this test alone does not require the booth.
        return path.IndexOf("Camera", System.StringComparison.OrdinalIgnoreCase) >= 0
               || path.IndexOf("Canvas", System.StringComparison.OrdinalIgnoreCase) >= 0
               || path.IndexOf("Screen", System.StringComparison.OrdinalIgnoreCase) >= 0
               || path.IndexOf("LightGlow", System.StringComparison.OrdinalIgnoreCase) >= 0
               || path.IndexOf("Cinematic", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Vanilla climbing wall collection.</summary>
    public static bool IsClimbingWall(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        return path.IndexOf("Climbing Wall", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool SkipPhotoboothMaterial(string path)
    {
        return SkipCapturedAppearance(path);
    }

    public static bool SkipCapturedAppearance(string path)
    {
        return false;
    }

    /// <summary>Native sliding-door / kiosk objects keep their vanilla look.</summary>
    public static bool IsVanillaLookLocked(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Both names match anywhere in the path, ignoring case, so every child of the doors or
        // kiosk is locked as well.
        return path.IndexOf("Map/Sliding Doors", System.StringComparison.OrdinalIgnoreCase) >= 0
               || path.IndexOf("AirportGateKiosk", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Booth parts other than seats and the stair template.</summary>
    public static bool SkipPhotoboothSolid(string path)
    {
        // Map/Photobooth/Walls is included, while Map/Photobooth/Bench/Seat and
        // Map/Photobooth/Stairs are not.
        return IsPhotobooth(path) && !IsPhotoboothSeat(path) && !IsPhotoboothStairTemplate(path);
    }

    /// <summary>Authored split panes (AR_Split).</summary>
    public static bool IsAuthoredSplit(string path)
    {
        return !string.IsNullOrEmpty(path) && path.IndexOf("AR_Split", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Per-pane booth curtains.</summary>
    public static bool IsPhotoboothCurtain(string path)
    {
        if (string.IsNullOrEmpty(path) || !IsPhotobooth(path))
        {
            return false;
        }

        // Only the leaf is tested, so a child named Rod under a Curtain node is not a curtain.
        var i = path.LastIndexOf('/');
        var leaf = i < 0 ? path : path.Substring(i + 1);
        return leaf.IndexOf("Curtain", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsSplitMesh(string path) => IsVanillaSplitMesh(path) || IsAuthoredSplit(path);

    /// <summary>Native Splitmesh objects (not authored splits).</summary>
    public static bool IsVanillaSplitMesh(string path)
    {
        // The authored check runs first, so a path holding both Splitmesh and AR_Split counts only
        // as authored.
        if (string.IsNullOrEmpty(path) || IsAuthoredSplit(path))
        {
            return false;
        }

        return path.IndexOf("Splitmesh", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsFolderParent(string source, string name, UnityEngine.Vector3 scale)
    {
        return string.IsNullOrEmpty(source);
    }

    /// <summary>Merged renderer bounds, excluding kiosk prompts.</summary>
    public static bool TryVisualBounds(UnityEngine.GameObject go, out UnityEngine.Bounds bounds)
    {
        bounds = default;
        if (go == null)
        {
            return false;
        }

        var renderers = go.GetComponentsInChildren<UnityEngine.Renderer>(includeInactive: true);
        var found = false;
        for (var i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            // An inactive renderer has no bounds of its own, only an empty box at the origin.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
            {
                continue;
            }

            var rname = r.gameObject != null ? r.gameObject.name : null;
            // The name test alone matches only the exact name AR_KioskPrompt; the prefix test also
            // drops numbered copies such as AR_KioskPrompt (1).
            if (IsKioskPrompt(rname) || (r.gameObject != null && r.gameObject.name.StartsWith("AR_KioskPrompt", System.StringComparison.Ordinal)))
            {
                continue;
            }

            // The first renderer seeds the box instead of being encapsulated into the default,
            // which would pull in the world origin; the result is in world space.
            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }

        return found;
    }

    public static bool IsForeignModObject(string path) => false;

    public static bool IsFunctionVolumeMaterial(string material)
    {
        // Exact name match ignoring case; null gives false.
        return string.Equals(material, "Sprites-Default", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsGlassMaterial(string material)
    {
        return !string.IsNullOrEmpty(material)
               && material.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsVolumePlacement(bool volume, string material) => volume;

    public static bool IsWholeAirportRoot(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Exact and case-sensitive, so children such as Map/BL_Airport/Seats are not whole-airport
        // roots.
        return path == "Map" || path == "Map/BL_Airport" || path == "BL_Airport";
    }

    public static bool IsDummyCapturedColor(UnityEngine.Color color) => false;

    public static bool ShouldSkipModifyLook(string path) => false;

    /// <summary>Airport seating meshes outside the photobooth.</summary>
    public static bool IsVanillaAirportSeat(string path)
    {
        // Booth paths are excluded before any seat test, so booth seats never count here.
        if (string.IsNullOrEmpty(path) || IsPhotobooth(path))
        {
            return false;
        }

        if (path.IndexOf("Map/BL_Airport/Seats", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (path.IndexOf("AR_Main_Seats", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // "AR_Seats" counts only as the whole path, the root of one, or after a slash, so names
        // like "XAR_Seats" at the root are not matched.
        return path == "AR_Seats" || path.StartsWith("AR_Seats/", System.StringComparison.OrdinalIgnoreCase)
               || path.IndexOf("/AR_Seats", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsKioskPrompt(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Case-sensitive and only as the full path or final name, so AR_KioskPrompt (1) does not
        // match.
        return path == "AR_KioskPrompt" || path.EndsWith("/AR_KioskPrompt", System.StringComparison.Ordinal);
    }

    public static bool IsSeatLeaf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var i = path.LastIndexOf('/');
        var leaf = i < 0 ? path : path.Substring(i + 1);
        // Map/Seats/Bench is not a seat leaf because only Bench is tested, while Seating is.
        return leaf.IndexOf("Seat", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string RootName(string path)
    {
        // Every caller rules out null and empty paths first; the text before the first slash is
        // the root, or the whole path if there is none.
        var i = path.IndexOf('/');
        return i < 0 ? path : path.Substring(0, i);
    }

    public static bool IsTransientProp(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // AR_FnSpawn may appear anywhere, so all children of a spawned prop are transient as well.
        return path.IndexOf("AR_FnSpawn", System.StringComparison.Ordinal) >= 0
               || IsBasketballItemClone(path);
    }

    public static bool IsProtectedName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Exact and case-sensitive; ShouldSkip passes only the root name, so any match here blocks
        // the whole subtree.
        return name == "MainCamera"
               || name == "CinematicTest"
               || name == "PeakCinema"
               || name == "GAME"
               || name == "GUIManager"
               || name == "EventSystem"
               || name == "unused"
               || name == "NavigationContainerHandler";
    }
}
