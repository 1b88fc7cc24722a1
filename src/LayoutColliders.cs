/*
 * Adds solid, non-trigger colliders to layout objects and adjusts hoop colliders. EnsureSolid
 * leaves any object with a kept gameplay or hoop name in its ancestor chain untouched, then runs
 * EnsureSolidCore inside a catch that logs the error and returns zero. The core visits every mesh
 * filter below the root. It forces existing colliders solid, or else adds a mesh collider, with a
 * box from the mesh bounds as fallback. If nothing became solid, it fits one box to a renderer's
 * world bounds. New colliders take the Map/Cube floor layer when that object exists.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed;

internal static class LayoutColliders
{
    /// <summary>
    /// True when the object or any descendant, active or not, has an enabled non-trigger collider;
    /// null gives false.
    /// </summary>
    public static bool HasSolidCollider(GameObject go)
    {
        if (go == null)
        {
            return false;
        }

        var cols = go.GetComponentsInChildren<Collider>(includeInactive: true);
        for (var i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null && cols[i].enabled && !cols[i].isTrigger)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Layer of the vanilla airport floor (Map/Cube), or 0 if not found.</summary>
    public static int CollisionLayerHint()
    {
        var cube = GameObject.Find("Map/Cube");
        return cube != null ? cube.layer : 0;
    }

    public static int EnsureSolid(GameObject root)
    {
        return EnsureSolid(root, CollisionLayerHint());
    }

    public static int EnsureSolid(GameObject root, int layerHint)
    {
        // Returns 0 before touching any component, so kept basketballs, hoops and everything under
        // them keep their colliders and layer unchanged.
        if (root == null || IsKeptGameplayObject(root) || IsHoopObject(root))
        {
            return 0;
        }

        try
        {
            return EnsureSolidCore(root, layerHint);
        }
        catch (System.Exception ex)
        {
            AirportRemixedPlugin.Logger?.LogWarning("EnsureSolid failed on " + root.name + ": " + ex.Message);
            return 0;
        }
    }

    private static bool IsKeptGameplayObject(GameObject go)
    {
        // Walks from the object up to the scene root, testing each name alone; for a slash-free
        // name IsKeptGameplay compares the whole name, so a child Rim under Hoop matches at its
        // parent.
        for (var t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            if (LayoutSkip.IsKeptGameplay(t.name))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsHoopObject(GameObject go)
    {
        for (var t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            if (LayoutSkip.IsHoopPath(t.name) || LayoutSkip.IsHoopPath(t.gameObject.name))
            {
                return true;
            }
        }

        return go != null && LayoutSkip.IsHoopPath(go.name);
    }

    /// <summary>Hoop mesh colliders must not be convex; colliders under a Net node become triggers.</summary>
    public static int FixHoop(GameObject hoop)
    {
        if (hoop == null)
        {
            return 0;
        }

        var changes = 0;
        // Counts each change made. A net's mesh collider keeps its convex shape, as a concave
        // mesh can't be a trigger.
        var cols = hoop.GetComponentsInChildren<Collider>(includeInactive: true);
        // Each collider changes at most once: outside a net only convex is cleared, and inside a
        // net only the trigger flag is set.
        for (var i = 0; i < cols.Length; i++)
        {
            var col = cols[i];
            if (col == null)
            {
                continue;
            }

            var meshCollider = col as MeshCollider;
            if (meshCollider != null && meshCollider.convex && !IsUnderNet(col.transform))
            {
                meshCollider.convex = false;
                changes++;
            }

            if (IsUnderNet(col.transform) && (col is BoxCollider || meshCollider != null) && !col.isTrigger)
            {
                col.isTrigger = true;
                changes++;
            }
        }

        return changes;
    }

    private static bool IsUnderNet(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            if (string.Equals(t.name, "Net", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static int EnsureSolidCore(GameObject root, int layerHint)
    {
        var added = 0;

        var meshFilters = root.GetComponentsInChildren<MeshFilter>(includeInactive: true);
        for (var i = 0; i < meshFilters.Length; i++)
        {
            var mf = meshFilters[i];
            if (mf == null || mf.sharedMesh == null)
            {
                continue;
            }

            var go = mf.gameObject;
            // If the object already had a usable collider, it is made solid and no second collider
            // is added; it also does not count toward the returned total.
            if (MakeExistingSolid(go))
            {
                continue;
            }

            if (TryAddMeshCollider(go, mf.sharedMesh) || TryAddBoxCollider(go, mf.sharedMesh))
            {
                // A hint of 0 means the floor was not found, and 0 is also the Default layer, so
                // the layer is left alone.
                if (layerHint != 0)
                {
                    go.layer = layerHint;
                }

                added++;
            }
        }

        // Reached only when no mesh filter gave anything solid, for example a hierarchy whose
        // renderers have no mesh filter; the first renderer found sizes one box on the root.
        if (added == 0 && !HasSolidCollider(root))
        {
            var renderer = root.GetComponentInChildren<Renderer>(includeInactive: true);
            if (renderer != null && TryAddBoxFromRenderer(root, renderer))
            {
                if (layerHint != 0)
                {
                    root.layer = layerHint;
                }

                added++;
            }
        }

        // Roots still on the Default layer that have a solid collider anywhere below, including
        // ones that were only re-enabled, also get the hint.
        if (layerHint != 0 && HasSolidCollider(root) && root.layer == 0)
        {
            root.layer = layerHint;
        }

        return added;
    }

    private static bool MakeExistingSolid(GameObject go)
    {
        var cols = go.GetComponents<Collider>();
        var changed = false;
        for (var i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null)
            {
                continue;
            }

            var meshCollider = cols[i] as MeshCollider;
            // A mesh collider with no mesh is left as is and does not count, so the caller adds a
            // new collider to that object.
            if (meshCollider != null && meshCollider.sharedMesh == null)
            {
                continue;
            }

            cols[i].isTrigger = false;
            cols[i].enabled = true;
            changed = true;
        }

        return changed;
    }

    private static bool TryAddMeshCollider(GameObject go, Mesh mesh)
    {
        try
        {
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            mc.convex = false;
            mc.isTrigger = false;
            return true;
        }
        catch (System.Exception ex)
        {
            AirportRemixedPlugin.Logger?.LogWarning("MeshCollider failed on " + go.name + ": " + ex.Message);
            return false;
        }
    }

    private static bool TryAddBoxCollider(GameObject go, Mesh mesh)
    {
        if (mesh == null)
        {
            return false;
        }

        var bc = go.AddComponent<BoxCollider>();
        bc.center = mesh.bounds.center;
        bc.size = mesh.bounds.size;
        bc.isTrigger = false;
        return true;
    }

    private static bool TryAddBoxFromRenderer(GameObject root, Renderer renderer)
    {
        var worldBounds = renderer.bounds;
        var bc = root.AddComponent<BoxCollider>();
        // Renderer bounds are a world-space box, so the center is moved into the root's local
        // space and the size is divided by the absolute lossy scale, because the collider is
        // scaled by the transform: world size 4 at scale -2 gives size 2.
        bc.center = root.transform.InverseTransformPoint(worldBounds.center);
        var scale = root.transform.lossyScale;
        bc.size = new Vector3(
            SafeDivide(worldBounds.size.x, scale.x),
            SafeDivide(worldBounds.size.y, scale.y),
            SafeDivide(worldBounds.size.z, scale.z));
        bc.isTrigger = false;
        return true;
    }

    private static float SafeDivide(float value, float scale)
    {
        // Near-zero scales would inflate the size, so below 0.0001 the world size is kept: width 4
        // at scale 0.00005 stays 4.
        return Mathf.Abs(scale) < 0.0001f ? value : value / Mathf.Abs(scale);
    }
}
