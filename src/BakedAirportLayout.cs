/*
 * Builds and edits scene objects for a baked airport layout. Spawn either clones a template, taken
 * from the load flow's cache or found by scene path, or creates an empty object. It then places
 * the object in local space under a parent, tags it with an AirportRemixedPiece, and applies any
 * material, texture, color, UV and solid overrides. Modify does the same to an existing object
 * found by path and also records that object's placement with AirportPickupLoad. KeepVanillaMove
 * uses Modify to relocate original map objects into the remixed hierarchy and marks them as kept.
 * The other helpers look up objects, copy renderer materials, strip children, turn objects into
 * trigger volumes and remove objects that LayoutSkip flags as foreign mod objects.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    internal static partial class BakedAirportLayout
    {
        /// <summary>
        /// Each shorter overload fills in one more default and passes it on: no color (white),
        /// identity tile, zero offset, no texture. The overload taking a texture does the work.
        /// </summary>
        private static bool Spawn(string id, string source, string parent, string name,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid)
        {
            return Spawn(id, source, parent, name, position, euler, scale, active, material, solid, false, Color.white);
        }

        private static bool Spawn(string id, string source, string parent, string name,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid,
            bool setColor, Color color)
        {
            return Spawn(id, source, parent, name, position, euler, scale, active, material, solid, setColor, color,
                false, Vector2.one, Vector2.zero);
        }

        private static bool Spawn(string id, string source, string parent, string name,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid,
            bool setColor, Color color, bool setUv, Vector2 tile, Vector2 offset)
        {
            return Spawn(id, source, parent, name, position, euler, scale, active, material, solid, setColor, color,
                setUv, tile, offset, string.Empty);
        }

        /// <summary>
        /// Returns true when the entry is built, skipped or absorbed. Returns false only when there
        /// is nothing to build from, meaning no source and no name, or when the source cannot be
        /// resolved. The order is: skip, absorb, create, parent, transform, stamp, then look
        /// overrides.
        /// </summary>
        private static bool Spawn(string id, string source, string parent, string name,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid,
            bool setColor, Color color, bool setUv, Vector2 tile, Vector2 offset, string texture)
        {
            // Turns null into empty so the skip and absorb checks always get a string. An empty
            // source later means a bare GameObject is created instead of a clone.
            if (string.IsNullOrEmpty(source))
            {
                source = string.Empty;
            }

            // A skipped entry reports success, so callers do not count it as a failure.
            if (LayoutSkip.ShouldSkipSpawn(source, parent, name))
            {
                return true;
            }

            // When the load flow takes this entry as a child of an exploded rig, no new object is
            // made here and the entry still counts as handled.
            if (AirportLayoutLoadFlow.TryAbsorbExplodedRigChild(parent, source, name))
            {
                return true;
            }

            GameObject newObj;

            // With no source, the name is the only input, so an entry missing both cannot produce
            // anything.
            if (string.IsNullOrEmpty(source))
            {
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }

                newObj = new GameObject(name);
            }
            else
            {
                // The cached template from the load flow is tried first. A live scene lookup by
                // the same string is the fallback.
                GameObject template = AirportLayoutLoadFlow.GetTemplate(source);

                if (template == null)
                {
                    template = Find(source);
                }

                if (template == null)
                {
                    AirportRemixedPlugin.Logger?.LogWarning("Baked layout spawn source not found: " + source);
                    return false;
                }

                // Instantiate copies the whole template hierarchy and names the copy with a
                // "(Clone)" suffix. The name assignment below replaces that suffix, either with
                // the given name or with the template's own name.
                newObj = Object.Instantiate(template);

                if (string.IsNullOrEmpty(name))
                {
                    name = template.name;
                }
            }

            newObj.name = name;

            // If the parent path is not found, the object stays at the scene root, and the local
            // values below then act as world values.
            GameObject parentObj = Find(parent);

            if (parentObj != null)
            {
                newObj.transform.SetParent(parentObj.transform, false);
            }

            newObj.transform.localPosition = position;
            newObj.transform.localEulerAngles = euler;
            newObj.transform.localScale = scale;
            // Sets the transform's changed flag by hand, so code that polls Transform.hasChanged
            // sees the new placement.
            newObj.transform.hasChanged = true;
            newObj.SetActive(active);
            // Stamp adds AirportRemixedPiece if it is missing. That is why the piece lookups in
            // the texture and color steps find a component on a fresh spawn.
            Stamp(newObj, id, source, "spawn");

            // Overrides run in the order material, texture, color, UV. Only texture and color are
            // also written onto the piece.
            if (!string.IsNullOrEmpty(material))
            {
                LayoutMaterials.Apply(newObj, material);
            }

            if (!string.IsNullOrEmpty(texture))
            {
                LayoutMaterials.ApplyTexture(newObj, texture);
                AirportRemixedPiece pieceTex = newObj.GetComponent<AirportRemixedPiece>();
                if (pieceTex != null)
                {
                    pieceTex.texture = texture;
                    pieceTex.hasTexture = true;
                }
            }

            if (setColor)
            {
                LayoutMaterials.ApplyColorForced(newObj, color);
                AirportRemixedPiece pieceColor = newObj.GetComponent<AirportRemixedPiece>();
                if (pieceColor != null)
                {
                    pieceColor.hasColor = true;
                    pieceColor.color = color;
                }
            }

            if (setUv)
            {
                LayoutMaterials.ApplyUv(newObj, tile, offset);
            }

            // A spawn becomes solid when asked to, or when its source or name matches
            // ShouldSolidCube. So cubes and wall or window pieces get colliders even when the
            // entry says solid is false.
            if (solid || ShouldSolidCube(source, name))
            {
                LayoutColliders.EnsureSolid(newObj);
            }

            return true;
        }

        /// <summary>
        /// These overloads mirror the Spawn chain and fill the same defaults until the texture
        /// overload is reached.
        /// </summary>
        private static bool Modify(string id, string path, string parent,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid)
        {
            return Modify(id, path, parent, position, euler, scale, active, material, solid, false, Color.white);
        }

        private static bool Modify(string id, string path, string parent,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid, bool setColor, Color color)
        {
            return Modify(id, path, parent, position, euler, scale, active, material, solid, setColor, color, false, Vector2.one, Vector2.zero);
        }

        private static bool Modify(string id, string path, string parent,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid, bool setColor, Color color,
            bool setUv, Vector2 tile, Vector2 offset)
        {
            return Modify(id, path, parent, position, euler, scale, active, material, solid, setColor, color, setUv, tile, offset, string.Empty);
        }

        /// <summary>
        /// Edits an object that already exists. Unlike Spawn, a missing object is logged and
        /// returns false. The material, texture and UV calls pass an extra true that Spawn never
        /// passes. Solidity comes only from the flag, because ShouldSolidCube is not consulted.
        /// </summary>
        private static bool Modify(string id, string path, string parent,
            Vector3 position, Vector3 euler, Vector3 scale, bool active, string material, bool solid, bool setColor, Color color,
            bool setUv, Vector2 tile, Vector2 offset, string texture)
        {
            // Edits that LayoutSkip excludes count as handled and leave the object untouched.
            if (LayoutSkip.ShouldSkipEdit(path))
            {
                return true;
            }

            GameObject go = Find(path);

            if (go == null)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Baked layout object not found: " + path);
                return false;
            }

            GameObject parentObj = Find(parent);

            // Reparents only when the found parent differs from the current one. A missing parent
            // leaves the object where it is, so the local values apply relative to its existing
            // parent.
            if (parentObj != null && go.transform.parent != parentObj.transform)
            {
                go.transform.SetParent(parentObj.transform, false);
            }

            go.transform.localPosition = position;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = scale;
            go.transform.hasChanged = true;
            go.SetActive(active);
            Stamp(go, id, path, "modify");
            // Only Modify records a placement with AirportPickupLoad, keyed by the path before any
            // move. Spawned objects are never recorded here.
            AirportPickupLoad.Remember(path, go, position, euler, scale, active);

            if (!string.IsNullOrEmpty(material))
            {
                LayoutMaterials.Apply(go, material, true);
            }

            if (!string.IsNullOrEmpty(texture))
            {
                LayoutMaterials.ApplyTexture(go, texture, true);
                AirportRemixedPiece pieceTex = go.GetComponent<AirportRemixedPiece>();
                if (pieceTex != null)
                {
                    pieceTex.texture = texture;
                    pieceTex.hasTexture = true;
                }
            }

            if (setColor)
            {
                LayoutMaterials.ApplyColorForced(go, color);
                AirportRemixedPiece piece = go.GetComponent<AirportRemixedPiece>();
                if (piece != null)
                {
                    piece.hasColor = true;
                    piece.color = color;
                }
            }

            if (setUv)
            {
                LayoutMaterials.ApplyUv(go, tile, offset, true);
            }

            if (solid)
            {
                LayoutColliders.EnsureSolid(go);
            }

            return true;
        }

        /// <summary>
        /// Runs six kept-vanilla moves: four photobooth frames onto the seat group, the gate kiosk,
        /// and the photobooth screen. Each success adds one to modified and each failure adds one
        /// to skipped, so the caller's totals grow by six in all. The four frames share rotation
        /// and scale and differ only in X. The gaps between them are 0.795, 0.775 and 0.758 units
        /// (for example, -4.359071 minus -5.153651).
        /// </summary>
        private static void PlaceKeptVanillaMoves(ref int modified, ref int skipped)
        {
            if (KeepVanillaMove("del-ac06810d",
                "Map/Photobooth/Frame.003 (2)",
                "Airport Remixed/AR_Main/AR_Photobooth_Stuff/AR_Photobooth_Seats",
                "Frame.003 (2)",
                new Vector3(-4.359071f, 0.82873f, -5.71186f),
                new Vector3(270f, 270f, 0f),
                new Vector3(0.6467404f, 0.754806f, 0.754806f)))
            {
                modified++;
            }
            else
            {
                skipped++;
            }

            if (KeepVanillaMove("del-0b6b0c94",
                "Map/Photobooth/Frame.003 (3)",
                "Airport Remixed/AR_Main/AR_Photobooth_Stuff/AR_Photobooth_Seats",
                "Frame.003 (3)",
                new Vector3(-5.153651f, 0.82873f, -5.71186f),
                new Vector3(270f, 270f, 0f),
                new Vector3(0.6467404f, 0.754806f, 0.754806f)))
            {
                modified++;
            }
            else
            {
                skipped++;
            }

            if (KeepVanillaMove("del-e0227b8d",
                "Map/Photobooth/Frame.003 (4)",
                "Airport Remixed/AR_Main/AR_Photobooth_Stuff/AR_Photobooth_Seats",
                "Frame.003 (4)",
                new Vector3(-5.929065f, 0.82873f, -5.71186f),
                new Vector3(270f, 270f, 0f),
                new Vector3(0.6467404f, 0.754806f, 0.754806f)))
            {
                modified++;
            }
            else
            {
                skipped++;
            }

            if (KeepVanillaMove("del-31109131",
                "Map/Photobooth/Frame.003 (1)",
                "Airport Remixed/AR_Main/AR_Photobooth_Stuff/AR_Photobooth_Seats",
                "Frame.003 (1)",
                new Vector3(-6.687052f, 0.82873f, -5.71186f),
                new Vector3(270f, 270f, 0f),
                new Vector3(0.6467404f, 0.754806f, 0.754806f)))
            {
                modified++;
            }
            else
            {
                skipped++;
            }

            // The kiosk has its own helper because its source path is worked out at run time
            // rather than given as a literal.
            if (KeepVanillaGateKiosk())
            {
                modified++;
            }
            else
            {
                skipped++;
            }

            // The screen is placed directly under AR_Photobooth_Stuff and named Screen.
            // EnsurePhotoboothMenuPrompt looks up exactly that path.
            if (KeepVanillaMove("edit-335759fb",
                "Map/Photobooth/PhotoBooth 1/Screen",
                "Airport Remixed/AR_Main/AR_Photobooth_Stuff",
                "Screen",
                new Vector3(-5.505637f, 2.466682f, -5.433067f),
                new Vector3(270f, 270f, 0f),
                new Vector3(1.079352f, 1.079352f, 1.079352f)))
            {
                modified++;
            }
            else
            {
                skipped++;
            }
        }
        /// <summary>
        /// Finds the screen only after the move above has put it at this path, and otherwise
        /// returns without doing anything. It forces the screen active and gives its piece the same
        /// id the move used.
        /// </summary>
        private static void EnsurePhotoboothMenuPrompt()
        {
            GameObject screen = Find("Airport Remixed/AR_Main/AR_Photobooth_Stuff/Screen");
            if (screen == null)
            {
                return;
            }

            screen.SetActive(true);
            AirportRemixedPiece piece = screen.GetComponent<AirportRemixedPiece>();
            if (piece != null)
            {
                piece.id = "edit-335759fb";
            }
        }

        /// <summary>
        /// Tries the known map path first, then searches the whole scene, inactive objects
        /// included, for any object named AirportGateKiosk. The found object's real path is passed
        /// on so Modify can resolve it again. Returns false when both lookups fail.
        /// </summary>
        private static bool KeepVanillaGateKiosk()
        {
            GameObject kiosk = Find("Map/BL_Airport/Fences/Check In desk/AirportGateKiosk");
            if (kiosk == null)
            {
                kiosk = FindByName("AirportGateKiosk");
            }

            if (kiosk == null)
            {
                return false;
            }

            return KeepVanillaMove(
                "edit-1c08ae40",
                ScenePathOf(kiosk),
                "Airport Remixed/AR_Main",
                "AirportGateKiosk",
                new Vector3(-2.988703f, -12.510141f, 38.34356f),
                new Vector3(270f, 240.0003f, 0f),
                new Vector3(1.222923f, 1.222923f, 1.222923f));
        }

        /// <summary>
        /// Moves the object in as active, with no material and no forced collider. Returns true as
        /// soon as Modify succeeds, even if the follow-up lookup below finds nothing.
        /// </summary>
        private static bool KeepVanillaMove(string id, string path, string parent, string name, Vector3 localPosition, Vector3 euler, Vector3 scale)
        {
            if (!Modify(id, path, parent, localPosition, euler, scale, true, string.Empty, false))
            {
                return false;
            }

            // After reparenting, the old path may no longer resolve. The fallback joins the parent
            // and name: for example, "Frame.003 (2)" is looked for under
            // ".../AR_Photobooth_Stuff/AR_Photobooth_Seats/Frame.003 (2)".
            GameObject moved = Find(path);
            if (moved == null)
            {
                moved = Find(string.IsNullOrEmpty(parent) ? name : parent + "/" + name);
            }

            if (moved != null && !string.IsNullOrEmpty(name))
            {
                moved.name = name;
            }

            AirportRemixedPiece movedPiece = moved != null ? moved.GetComponent<AirportRemixedPiece>() : null;
            if (movedPiece != null)
            {
                // The keepVanilla flag is set only when the moved object was found again and
                // carries a piece.
                movedPiece.keepVanilla = true;
            }

            return true;
        }

        /// <summary>
        /// Copies sharedMaterials from renderers under the template's named child onto the spawned
        /// copy's child of the same name. Renderers are paired by index in GetComponentsInChildren
        /// order, inactive ones included.
        /// </summary>
        private static void RestoreNamedChildLook(string spawnedPath, string source, string childName)
        {
            GameObject spawned = Find(spawnedPath);
            GameObject template = AirportLayoutLoadFlow.GetTemplate(source);
            if (template == null)
            {
                template = Find(source);
            }

            if (spawned == null || template == null || string.IsNullOrEmpty(childName))
            {
                return;
            }

            GameObject srcChild = FindNamedChild(template, childName);
            GameObject dstChild = FindNamedChild(spawned, childName);
            if (srcChild == null || dstChild == null)
            {
                return;
            }

            Renderer[] srcRenderers = srcChild.GetComponentsInChildren<Renderer>(true);
            Renderer[] dstRenderers = dstChild.GetComponentsInChildren<Renderer>(true);
            // Only the shorter list is walked. For example, 3 template renderers and 2 spawned
            // ones copy only pairs 0 and 1.
            int renderCount = srcRenderers.Length < dstRenderers.Length ? srcRenderers.Length : dstRenderers.Length;

            for (int i = 0; i < renderCount; i++)
            {
                if (srcRenderers[i] == null || dstRenderers[i] == null)
                {
                    continue;
                }

                // Assigning sharedMaterials points the destination at the same material assets and
                // does not create per-renderer instances.
                dstRenderers[i].sharedMaterials = srcRenderers[i].sharedMaterials;
            }
        }

        /// <summary>
        /// Removes children of the object at objectPath. Each name is a relative path resolved one
        /// segment at a time with Transform.Find. For example, "Frame/Glass" finds Frame and then
        /// Glass under it, and stops at the first segment that is missing.
        /// </summary>
        private static void StripOmitted(string objectPath, params string[] names)
        {
            GameObject go = Find(objectPath);

            if (go == null)
            {
                return;
            }

            if (names == null)
            {
                return;
            }

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];

                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                Transform child = go.transform;
                string[] segs = name.Split('/');

                for (int s = 0; s < segs.Length && child != null; s++)
                {
                    child = child.Find(segs[s]);
                }

                // The comparison stops the root object itself from being destroyed. Object.Destroy
                // takes effect at the end of the frame, so the child stays reachable until then.
                if (child != null && child != go.transform)
                {
                    Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Scans every Transform in loaded scenes, inactive ones included, and returns the first
        /// exact name match. With FindObjectsSortMode.None the order is unspecified, so duplicate
        /// names give an arbitrary match.
        /// </summary>
        private static GameObject FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    return all[i].gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// GetComponentsInChildren includes the root's own Transform, so the root can match its own
        /// name. Inactive descendants are searched as well.
        /// </summary>
        private static GameObject FindNamedChild(GameObject root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    return all[i].gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up through the parents and prepends each name, producing "Root/.../Parent/Name". A
        /// null object gives an empty string.
        /// </summary>
        private static string ScenePathOf(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }

            string path = go.name;
            Transform p = go.transform.parent;
            while (p != null)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }

            return path;
        }

        /// <summary>
        /// Matches the literal source "Map/Cube", authored splits by name or source, or names with
        /// one of the listed prefixes. Every check is ordinal and case-sensitive, so
        /// "AR_MainWall_03" matches and "ar_cube" does not.
        /// </summary>
        private static bool ShouldSolidCube(string source, string name)
        {
            if (string.Equals(source, "Map/Cube", System.StringComparison.Ordinal))
            {
                return true;
            }

            if (LayoutSkip.IsAuthoredSplit(name) || LayoutSkip.IsAuthoredSplit(source))
            {
                return true;
            }

            return name != null && (name.StartsWith("AR_Cube", System.StringComparison.Ordinal)
                || name.StartsWith("AR_MainWindow", System.StringComparison.Ordinal)
                || name.StartsWith("AR_Main_Bottom_Window", System.StringComparison.Ordinal)
                || name.StartsWith("AR_MainWall", System.StringComparison.Ordinal)
                || name.StartsWith("AR_GuardGlass", System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Adds the piece component if it is missing. The id is overwritten only when a non-empty
        /// one is given, so an earlier id survives an empty one. Source and op are always
        /// overwritten, and null becomes empty.
        /// </summary>
        private static void Stamp(GameObject target, string id, string source, string op)
        {
            if (target == null)
            {
                return;
            }

            AirportRemixedPiece piece = target.GetComponent<AirportRemixedPiece>();

            if (piece == null)
            {
                piece = target.AddComponent<AirportRemixedPiece>();
            }

            if (!string.IsNullOrEmpty(id))
            {
                piece.id = id;
            }

            piece.source = source ?? string.Empty;
            piece.op = op ?? string.Empty;
        }

        /// <summary>
        /// Turns the object into a trigger volume. Renderers are hidden unless the airport editor
        /// is loaded, where they stay visible.
        /// </summary>
        private static void HideVolume(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            bool hideVisual = !AirportLayoutLoader.IsAirportEditorLoaded();
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && hideVisual)
                {
                    renderers[i].enabled = false;
                }
            }

            Collider[] cols = target.GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null)
                {
                    continue;
                }

                MeshCollider mc = cols[i] as MeshCollider;

                // Unity rejects non-convex MeshColliders as triggers, so they are made convex
                // first.
                if (mc != null && !mc.convex)
                {
                    mc.convex = true;
                }

                cols[i].isTrigger = true;
                cols[i].enabled = true;
            }

            // With no collider anywhere under the target, a unit BoxCollider is added. Its size is
            // in local space, so its real extent follows the object's scale.
            if (cols.Length == 0)
            {
                BoxCollider box = target.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = Vector3.one;
            }
        }

        /// <summary>
        /// Returns true when the load flow defers the destroy. Otherwise it returns the loader's
        /// result from removing the path now.
        /// </summary>
        private static bool Destroy(string path)
        {
            if (AirportLayoutLoadFlow.DeferDestroy(path))
            {
                return true;
            }

            return AirportLayoutLoader.DestroyLayoutPath(path);
        }

        /// <summary>
        /// Deactivates rather than destroys. A path that is not found is ignored silently.
        /// </summary>
        private static void Hide(string path)
        {
            GameObject go = Find(path);

            if (go != null)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Collects matches first and destroys them afterwards. Player objects and names that
        /// LayoutSkip skips are never collected.
        /// </summary>
        private static void CleanupForeignModObjects()
        {
            Transform[] all = Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            System.Collections.Generic.List<GameObject> residue = new System.Collections.Generic.List<GameObject>();
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null || LayoutSkip.IsPlayerObjectName(t.name) || LayoutSkip.ShouldSkip(t.name))
                {
                    continue;
                }

                if (!LayoutSkip.IsForeignModObject(t.name))
                {
                    continue;
                }

                // An object whose direct parent is also flagged is left out, because destroying
                // that parent removes it too.
                if (t.parent != null && LayoutSkip.IsForeignModObject(t.parent.name))
                {
                    continue;
                }

                residue.Add(t.gameObject);
            }

            for (int i = 0; i < residue.Count; i++)
            {
                if (residue[i] != null)
                {
                    Object.Destroy(residue[i]);
                }
            }
        }

        /// <summary>
        /// Every path lookup in this class goes through here to the loader's scene search.
        /// </summary>
        private static GameObject Find(string path)
        {
            return AirportLayoutLoader.FindSceneObject(path);
        }
    }
}
