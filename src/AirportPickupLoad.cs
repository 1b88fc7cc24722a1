/*
 * Records where the layout put each airport pickup during loading, and puts each one back later.
 * Remember stores the path, local transform and active flag in a static list and freezes the
 * object's rigidbodies. Reapply looks each path up again, restores those values and freezes
 * physics again. Entries accumulate until Clear, and Reapply keeps them, so a second call repeats
 * the same placements.
 */
using System.Collections.Generic;
using UnityEngine;

namespace telvedex.Airport_Remixed;

/// <summary>
/// Moved world pickups live under LevelGeneration (skipped for full scene load).
/// Editor still saves their transforms and JSON still spawns HERE_ stand-ins for them.
/// After the mesh/collider merge (or old layout skip), put each pickup where the layout said.
/// </summary>
internal static class AirportPickupLoad
{
    private struct SavedPickup
    {
        public string path;
        public Vector3 position;
        public Vector3 euler;
        public Vector3 scale;
        public bool active;
    }

    private static readonly List<SavedPickup> Saved = new List<SavedPickup>();

    internal static void Clear() => Saved.Clear();

    internal static void Remember(string path, GameObject go, Vector3 position, Vector3 euler, Vector3 scale, bool active)
    {
        // Either the path or the object itself must qualify; anything else is dropped without its
        // physics being frozen.
        if (!LayoutSkip.IsAirportPickup(path) && !LayoutSkip.IsAirportPickup(go))
            return;

        Saved.Add(new SavedPickup
        {
            path = path,
            position = position,
            euler = euler,
            scale = scale,
            active = active,
        });
        HoldPhysics(go);
    }

    internal static void Reapply()
    {
        int reapplied = 0;
        for (int i = 0; i < Saved.Count; i++)
        {
            var pickup = Saved[i];
            var go = AirportLayoutLoader.FindSceneObject(pickup.path);
            // GameObject.Find is only a fallback, and it finds active objects only.
            if (go == null)
                go = GameObject.Find(pickup.path);
            if (go == null)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Pickup still missing after load: " + pickup.path);
                continue;
            }

            go.transform.localPosition = pickup.position;
            go.transform.localEulerAngles = pickup.euler;
            go.transform.localScale = pickup.scale;
            // The stored values are local, so they assume the object sits under the same parent as
            // when it was saved.
            go.transform.hasChanged = true;
            go.SetActive(pickup.active);
            HoldPhysics(go);
            reapplied++;
        }

        if (reapplied > 0)
        {
            AirportRemixedPlugin.Logger?.LogInfo(
                "Reapplied " + reapplied + " moved airport pickup(s).");
        }
    }

    private static void HoldPhysics(GameObject go)
    {
        if (go == null) return;
        // Inactive children are included, and both velocities are cleared so nothing keeps moving
        // once it is kinematic.
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
        {
            if (rb == null) continue;
            rb.isKinematic = true;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }
}
