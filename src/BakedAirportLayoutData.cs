/*
 * Rebuilds the mod's airport in one fixed pass: it clears objects left by other mods and runtime
 * ropes, spawns a folder tree, copies vanilla pieces into it, edits, destroys and hides vanilla
 * objects, places two ropes, applies fix-ups and logs a tally before binding saved functions.
 * Spawn, Modify, Destroy and the rope placer each return a bool, which Count turns into a done
 * count or a failure, so a failed entry is counted and the pass goes on.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// The entry list written by the editor's last bake. Each entry resolves its paths when it
    /// runs, so an entry may only name vanilla objects or pieces made by an earlier entry.
    /// </summary>
    internal static partial class BakedAirportLayout
    {
        private const string Root = "Airport Remixed";
        private const string Main = "Airport Remixed/AR_Main";
        private const string BoothStuff = "Airport Remixed/AR_Main/AR_Photobooth_Stuff";

        internal static void Apply()
        {
            int spawned = 0;
            int modified = 0;
            int destroyed = 0;
            int hidden = 0;
            int skipped = 0;
            int failed = 0;

            CleanupForeignModObjects();
            AirportLayoutLoader.CleanupRuntimeRopes();

            // Folders: an empty source makes a bare object that later entries parent to.
            Count(Spawn("grp-5e0c71a2", "", "", "Airport Remixed",
                Vector3.zero, Vector3.zero, Vector3.one, true, "", false), ref spawned, ref failed);
            // Folders go in parent-first order: Root, then AR_Main, AR_Photobooth_Stuff and
            // AR_Photobooth_Seats, so each parent path exists before its child asks for it.
            Count(Spawn("grp-9b14d3f0", "", Root, "AR_Main",
                Vector3.zero, Vector3.zero, Vector3.one, true, "", false), ref spawned, ref failed);
            Count(Spawn("grp-27c6e8b5", "", Main, "AR_Photobooth_Stuff",
                Vector3.zero, Vector3.zero, Vector3.one, true, "", false), ref spawned, ref failed);
            Count(Spawn("grp-c3f1a09d", "", BoothStuff, "AR_Photobooth_Seats",
                Vector3.zero, Vector3.zero, Vector3.one, true, "", false), ref spawned, ref failed);

            // Copies of vanilla pieces.
            Count(Spawn("spawn-4a7d2c10", "Map/Cube", Main, "AR_Cube_Shuttle",
                new Vector3(6f, 0.5f, 20f), Vector3.zero, new Vector3(1.5f, 0.25f, 1.5f), true, "", false),
                ref spawned, ref failed);
            Count(Spawn("spawn-8e3b5f61", "Map/Sign Post", Main, "AR_Sign_Red",
                new Vector3(-3f, 0f, 14f), new Vector3(0f, 90f, 0f), Vector3.one, true, "Sign_Red", false,
                true, new Color(1f, 0.25f, 0.2f, 1f)), ref spawned, ref failed);
            Count(Spawn("spawn-1f9c0b7e", "Map/Cube", Main, "AR_Lobby_Floor",
                new Vector3(0f, -0.05f, 10f), Vector3.zero, new Vector3(12f, 0.1f, 12f), true, "Tiles_Floor", false,
                false, Color.white, true, new Vector2(4f, 4f), new Vector2(0.5f, 0f), "Checker_Tile"),
                ref spawned, ref failed);
            Count(Spawn("spawn-d26a4e93", "Map/Cube", Main, "AR_FnVolume_Lobby",
                new Vector3(4f, 1f, 6f), Vector3.zero, new Vector3(2f, 2f, 2f), true, "", false),
                ref spawned, ref failed);
            // Find runs only after the volume's Spawn above; the Lobby Warp function later targets
            // this hidden cube by the same path.
            HideVolume(Find(Main + "/AR_FnVolume_Lobby"));

            // The copied sign drops its bolt and gets the plate's vanilla look back after the
            // whole-piece material above.
            StripOmitted(Main + "/AR_Sign_Red", "Bolt");
            RestoreNamedChildLook(Main + "/AR_Sign_Red", "Map/Sign Post", "Plate");

            // Edits of vanilla objects.
            Count(Modify("edit-6b0e2d47", "Map/BL_Airport/Seats", "Map/BL_Airport",
                new Vector3(2f, 0f, 8f), new Vector3(0f, 180f, 0f), Vector3.one, true, "", false),
                ref modified, ref failed);
            Count(Modify("edit-a84f1c3e", "Basketball", "",
                new Vector3(3f, 0.5f, 12f), Vector3.zero, Vector3.one, true, "", false),
                ref modified, ref failed);
            Count(Destroy("Map/BL_Airport/Fences"), ref destroyed, ref failed);
            // The vanilla sign post is hidden only after the AR_Sign_Red copy and
            // RestoreNamedChildLook have used it as a source.
            Hide("Map/Sign Post");
            // Counted whatever Hide did, so hidden tallies calls, not objects found.
            hidden++;

            // Adds to modified and skipped only, never to failed.
            PlaceKeptVanillaMoves(ref modified, ref skipped);

            Count(AirportRopeSpawn.Place("rope-0c5e9a12", Main, "AR_FireRope",
                new Vector3(-8f, 6f, 16f), Vector3.zero, 12f), ref spawned, ref failed);
            Count(AirportRopeSpawn.Place("rope-71d2b8f4", Main, "AR_SpoolRope",
                new Vector3(-10f, 6f, 16f), Vector3.zero, 0f, AirportRopeSpawn.KindSpool), ref spawned, ref failed);

            LayoutColliders.FixHoop(Find("Hoop"));
            EnsurePhotoboothMenuPrompt();
            LayoutMaterials.RestoreSavedPieceColors();

            // The ?. drops the summary when the plug-in has no Logger.
            AirportRemixedPlugin.Logger?.LogInfo("Baked airport layout: " + spawned + " spawned, " + modified
                + " modified, " + destroyed + " destroyed, " + hidden + " hidden, " + skipped + " skipped, "
                + failed + " failed.");

            // Functions bind last, once every piece they target exists.
            AirportBehaviorBinder.ApplySaved();
        }

        /// <summary>
        /// Example: Spawn results true, true, false leave spawned up by 2 and failed up by 1.
        /// </summary>
        private static void Count(bool ok, ref int done, ref int failed)
        {
            if (ok)
            {
                done++;
            }
            else
            {
                failed++;
            }
        }
    }
}
