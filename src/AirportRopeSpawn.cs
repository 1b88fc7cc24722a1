/*
 * Spawns authored rope anchors at layout positions, hangs a climbable rope on each, and makes
 * players able to grab those ropes while every client simulates them on its own. PlaceNow puts
 * down either a cannon-style anchor, whose prefab carries its own rope prefab, or a spool anchor,
 * which gets a rope prefab from the spool item. Each anchor is tagged with an AirportRemixedPiece,
 * and each rope is marked and has its PhotonViews recorded in LocalSimViewIds. WaitAndHang and
 * RetryHang first replay deferred placements, then scan the scene to hang or re-tie ropes on
 * authored anchors. The Harmony patches read LocalSimViewIds and the piece tags to allow grabbing,
 * report the views as locally owned and skip the rope's network handlers.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// Prefab caches, the deferred list and the view-ID set are static, so they last for the whole
    /// run; LocalSimViewIds is only ever added to.
    /// </summary>
    internal static class AirportRopeSpawn
    {
        /// <summary>
        /// These values are written to AirportRemixedPiece.source, and IsAuthored matches either of
        /// them without regard to case to recognise pieces placed here.
        /// </summary>
        internal const string SourceId = "AR_FireRope";
        internal const string SpoolSourceId = "AR_SpoolRope";
        /// <summary>
        /// Stored in piece.ropeKind. IsSpool also treats SpoolSourceId as a spool kind, and a name
        /// equal to SpoolSourceId also makes a spool.
        /// </summary>
        internal const string KindCannon = "cannon";
        internal const string KindSpool = "spool";
        /// <summary>
        /// Used when the requested length is 0.1 or less. For example, a spool placed with length 0
        /// gets 40, which AttachRopeLocal then clamps into the range from 2 to Rope.MaxSegments.
        /// </summary>
        internal const float DefaultLength = 20f;
        internal const float DefaultSpoolLength = 40f;
        /// <summary>
        /// Tried in order with Resources.Load before TryGetCannonPrefab falls back to its broader
        /// and slower searches.
        /// </summary>
        private static readonly string[] CannonPaths =
        {
            "0_Items/Rope Cannon",
            "0_Items/RopeShooter",
            "0_Items/Rope CannonItem"
        };
        private static readonly string[] SpoolItemPaths =
        {
            "0_Items/Rope Spool",
            "0_Items/RopeSpool"
        };
        /// <summary>
        /// First key FindSpool tries in the item database; the result is used only if
        /// IsRegularSpool accepts it, otherwise the lookup by name follows.
        /// </summary>
        private const ushort RopeSpoolItemId = 65;
        /// <summary>
        /// FlushDeferred drains this list at the start of WaitAndHang and RetryHang, and its
        /// remaining count appears in their log lines.
        /// </summary>
        private static readonly List<PendingPlace> DeferredPlaces = new List<PendingPlace>();
        /// <summary>
        /// Holds the Unity instance IDs of every PhotonView under ropes hung here; IsLocalSimView
        /// reads it for the ownership and grab patches.
        /// </summary>
        private static readonly HashSet<int> LocalSimViewIds = new HashSet<int>();
        /// <summary>
        /// Captures every argument of a placement so FlushDeferred can replay PlaceNow with the
        /// same values.
        /// </summary>
        private struct PendingPlace
        {
            public string id;
            public string parent;
            public string name;
            public Vector3 localPosition;
            public Vector3 euler;
            public float length;
            public string kind;
        }
        /// <summary>
        /// The cannon cache is filled by the first non-null prefab found. The spool caches
        /// short-circuit the search only when both are set.
        /// </summary>
        private static GameObject CachedCannonPrefab;
        private static GameObject CachedSpoolAnchor;
        private static GameObject CachedSpoolRope;

        /// <summary>
        /// Defaults the kind to cannon, but IsSpool still picks a spool when name equals
        /// SpoolSourceId.
        /// </summary>
        internal static bool Place(string id, string parent, string name, Vector3 localPosition, Vector3 euler, float length)
        {
            return Place(id, parent, name, localPosition, euler, length, KindCannon);
        }

        internal static bool Place(string id, string parent, string name, Vector3 localPosition, Vector3 euler, float length, string kind)
        {
            // Places at once. Returns false only when prefabs are missing or instantiation fails;
            // a rope that fails to hang inside HangSpool or HangCannon still yields true.
            return PlaceNow(id, parent, name, localPosition, euler, length, kind);
        }

        private static void QueuePlace(string id, string parent, string name, Vector3 localPosition, Vector3 euler, float length, string kind)
        {
            // The request is stored unchanged and is placed on the next FlushDeferred.
            PendingPlace pending = new PendingPlace { id = id, parent = parent, name = name, localPosition = localPosition, euler = euler, length = length, kind = kind };
            DeferredPlaces.Add(pending);
        }

        private static bool PlaceNow(string id, string parent, string name, Vector3 localPosition, Vector3 euler, float length, string kind)
        {
            bool spool = IsSpool(kind, name);
            GameObject prefab;
            GameObject ropePrefab = null;
            if (spool)
            {
                if (!TryGetSpoolPrefabs(out prefab, out ropePrefab))
                {
                    AirportRemixedPlugin.Logger?.LogWarning("Spool rope prefabs missing.");
                    return false;
                }
            }
            else if (!TryGetCannonPrefab(out prefab))
            {
                AirportRemixedPlugin.Logger?.LogWarning("Fire rope prefab missing.");
                return false;
            }

            // If a parent name is given but not found, parentGo stays null, and localPosition and
            // euler are used as world values.
            GameObject parentGo = string.IsNullOrEmpty(parent) ? null : AirportLayoutLoader.FindSceneObject(parent);
            Vector3 worldPos = localPosition;
            Quaternion rot = Quaternion.Euler(euler);
            if (parentGo != null)
            {
                // Converts to world space so the object is created at its final pose. For example,
                // an unrotated parent at (10,0,0) with localPosition (0,5,0) spawns at (10,5,0).
                worldPos = parentGo.transform.TransformPoint(localPosition);
                rot = parentGo.transform.rotation * rot;
            }

            GameObject go = InstantiateOrNull(prefab, worldPos, rot);
            if (go == null)
            {
                AirportRemixedPlugin.Logger?.LogWarning($"Fire rope instantiate failed for {id ?? name}.");
                return false;
            }
            go.name = string.IsNullOrEmpty(name) ? (spool ? SpoolSourceId : SourceId) : name;
            if (parentGo != null)
                go.transform.SetParent(parentGo.transform, true);
            go.transform.localPosition = localPosition;
            go.transform.localEulerAngles = euler;
            // Reuses a piece component if the prefab already carries one, so an anchor never ends
            // up with two tags.
            AirportRemixedPiece piece = go.GetComponent<AirportRemixedPiece>();
            if (piece == null)
                piece = go.AddComponent<AirportRemixedPiece>();
            piece.id = id;
            piece.source = spool ? SpoolSourceId : SourceId;
            piece.op = "spawn";
            piece.ropeKind = spool ? KindSpool : KindCannon;
            // Same fallback as HangAuthored uses, so later retry passes compute the same length
            // for this piece.
            float ropeLength = length > 0.1f ? length : (spool ? DefaultSpoolLength : DefaultLength);
            piece.ropeLength = ropeLength;

            // Ghost is cleared on the prefab's own anchor before any rope is hung on it.
            RopeAnchor anchor = go.GetComponent<RopeAnchor>();
            if (anchor != null)
                anchor.Ghost = false;

            // A spool anchor takes the rope prefab found with the spool item; a cannon anchor uses
            // the ropePrefab held by its own RopeAnchorWithRope.
            if (spool)
                HangSpool(go, ropePrefab, ropeLength);
            else
                HangCannon(go, ropeLength);

            return true;
        }

        /// <summary>
        /// Runs as a coroutine. It makes at most 12 hang passes, one per frame, and stops early
        /// once every authored anchor has a hanging rope. If ropes appear on the third pass, it
        /// stops after three passes; with no authored anchors, all 12 passes run.
        /// </summary>
        internal static IEnumerator WaitAndHang()
        {
            FlushDeferred();
            for (int attempt = 0; attempt < 12; attempt++)
            {
                HangAuthored();
                if (AllAuthoredHaveClimbable())
                    break;
                yield return null;
            }
            int climbable = CountClimbable();
            AirportRemixedPlugin.Logger?.LogInfo(
                $"Authored ropes: {climbable} hanging, {DeferredPlaces.Count} still deferred. {DescribeHanging()}");
        }

        /// <summary>
        /// Makes one pass without waiting. It warns when placements are still deferred or when no
        /// anchor has a hanging rope, and otherwise logs at info level.
        /// </summary>
        internal static void RetryHang()
        {
            FlushDeferred();
            HangAuthored();
            int climbable = CountClimbable();
            if (DeferredPlaces.Count > 0 || climbable == 0)
                AirportRemixedPlugin.Logger?.LogWarning(
                    $"Rope hang retry: {climbable} hanging, {DeferredPlaces.Count} still deferred. {DescribeHanging()}");
            else
                AirportRemixedPlugin.Logger?.LogInfo($"Rope hang retry: {climbable} hanging. {DescribeHanging()}");
        }

        /// <summary>
        /// Takes a snapshot and clears the list before replaying it, so the list is empty
        /// afterward. Failed entries are logged and dropped, not queued again.
        /// </summary>
        private static void FlushDeferred()
        {
            if (DeferredPlaces.Count == 0)
                return;
            List<PendingPlace> pending = new List<PendingPlace>(DeferredPlaces);
            DeferredPlaces.Clear();
            for (int i = 0; i < pending.Count; i++)
            {
                PendingPlace p = pending[i];
                if (!PlaceNow(p.id, p.parent, p.name, p.localPosition, p.euler, p.length, p.kind))
                    AirportRemixedPlugin.Logger?.LogWarning($"Deferred rope place failed: {(p.name ?? p.id)}");
            }
        }

        /// <summary>
        /// True for an object tagged with either source id. Also true for a Rope whose attached
        /// anchor carries such a tag, even if the rope itself has no tag. Null gives false.
        /// </summary>
        internal static bool IsAuthored(GameObject go)
        {
            if (go == null)
                return false;
            AirportRemixedPiece piece = go.GetComponent<AirportRemixedPiece>();
            if (piece != null
                && (string.Equals(piece.source, SourceId, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(piece.source, SpoolSourceId, System.StringComparison.OrdinalIgnoreCase)))
                return true;
            Rope rope = go.GetComponent<Rope>();
            if (rope != null && rope.attachedToAnchor != null)
            {
                AirportRemixedPiece parentPiece = rope.attachedToAnchor.GetComponent<AirportRemixedPiece>();
                if (parentPiece != null
                    && (string.Equals(parentPiece.source, SourceId, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(parentPiece.source, SpoolSourceId, System.StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Views are keyed by Unity instance ID, which is never reused within a run, so views of
        /// ropes from an earlier load never match a new view.
        /// </summary>
        internal static bool IsLocalSimView(PhotonView view)
        {
            // Only views added by RegisterLocalSim can match; a null view gives false.
            return view != null && LocalSimViewIds.Contains(view.GetInstanceID());
        }

        /// <summary>
        /// A rope counts if one of its views is registered, or if it or its anchor is tagged by
        /// this class; null gives false, so the patches let the original code run.
        /// </summary>
        internal static bool ShouldLocalSim(Rope rope)
        {
            if (rope == null)
                return false;
            PhotonView view = rope.photonView;
            if (view != null && IsLocalSimView(view))
                return true;
            return IsAuthored(rope.gameObject);
        }

        /// <summary>
        /// Includes inactive children, so views that are disabled when the rope is hung are
        /// registered too.
        /// </summary>
        private static void RegisterLocalSim(GameObject ropeGo)
        {
            if (ropeGo == null)
                return;
            PhotonView[] views = ropeGo.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                PhotonView v = views[i];
                if (v != null)
                    LocalSimViewIds.Add(v.GetInstanceID());
            }
        }

        /// <summary>
        /// Sets the segment length on the anchor's RopeAnchorWithRope and fills its anchor
        /// reference if empty. If a rope already hangs, it only re-ties it. Otherwise it creates
        /// the prefab's rope at the anchor point and records it in ropeInstance and rope. Returns
        /// quietly when any needed part is missing.
        /// </summary>
        private static void HangCannon(GameObject go, float length)
        {
            RopeAnchorWithRope raw = go.GetComponent<RopeAnchorWithRope>();
            if (raw == null)
                return;
            raw.ropeSegmentLength = length;
            if (raw.anchor == null)
                raw.anchor = go.GetComponent<RopeAnchor>();
            // The early return keeps repeated passes from stacking a second rope on the same
            // anchor.
            if (HasClimbable(go))
            {
                TieIfReady(raw.rope, raw.anchor);
                return;
            }
            GameObject prefab = raw.ropePrefab;
            if (prefab == null)
                return;
            // Hangs from the anchor point if there is one, otherwise from the anchor object's own
            // position.
            Transform hang = raw.anchor != null && raw.anchor.anchorPoint != null ? raw.anchor.anchorPoint : go.transform;
            GameObject ropeGo = InstantiateOrNull(prefab, hang.position, hang.rotation);
            if (ropeGo == null)
                return;
            ropeGo.transform.SetParent(go.transform, true);
            Rope rope = ropeGo.GetComponent<Rope>();
            if (rope == null)
            {
                // A rope object without a Rope component is destroyed so no stray object stays
                // under the anchor.
                Object.Destroy(ropeGo);
                return;
            }
            MarkRope(ropeGo, SourceId);
            RegisterLocalSim(ropeGo);
            raw.ropeInstance = ropeGo;
            raw.rope = rope;
            AttachRopeLocal(rope, raw.anchor, length);
        }

        /// <summary>
        /// Works like HangCannon, except that a spool anchor holds no rope reference, so an
        /// existing rope is found by scanning the scene with FindAttachedRope.
        /// </summary>
        private static void HangSpool(GameObject go, GameObject ropePrefab, float length)
        {
            RopeAnchor anchor = go.GetComponent<RopeAnchor>();
            if (anchor == null || ropePrefab == null)
                return;
            if (HasClimbable(go))
            {
                TieIfReady(FindAttachedRope(anchor), anchor);
                return;
            }
            Transform hang = anchor.anchorPoint != null ? anchor.anchorPoint : go.transform;
            GameObject ropeGo = InstantiateOrNull(ropePrefab, hang.position, hang.rotation);
            if (ropeGo == null)
                return;
            ropeGo.transform.SetParent(go.transform, true);
            Rope rope = ropeGo.GetComponent<Rope>();
            if (rope == null)
            {
                Object.Destroy(ropeGo);
                return;
            }
            MarkRope(ropeGo, SpoolSourceId);
            RegisterLocalSim(ropeGo);
            AttachRopeLocal(rope, anchor, length);
        }

        /// <summary>
        /// Sets the length and the climbable and anchored state, points the bone visualizer at the
        /// anchor, then grows simulation segments to the wanted count before tying and preparing
        /// colliders.
        /// </summary>
        private static void AttachRopeLocal(Rope rope, RopeAnchor anchor, float length)
        {
            if (rope == null || anchor == null)
                return;
            // A requested length of 1.5 becomes 2, and lengths above Rope.MaxSegments are cut to
            // it.
            float ropeLength = Mathf.Clamp(length, 2f, Rope.MaxSegments);
            rope.Segments = ropeLength;
            rope.creatorLeft = false;
            rope.isClimbable = true;
            if (rope.ropeBoneVisualizer == null)
                rope.ropeBoneVisualizer = rope.GetComponentInChildren<RopeBoneVisualizer>();
            rope.attachedToAnchor = anchor;
            rope.attachmenState = Rope.ATTACHMENT.anchored;
            if (rope.ropeBoneVisualizer != null && anchor.anchorPoint != null)
                rope.ropeBoneVisualizer.StartTransform = anchor.anchorPoint;

            // The segment count is the floored length, so 20.7 gives 20. The guard and the
            // no-growth break stop the loop even if AddSegment adds nothing or keeps adding.
            int wanted = Mathf.Clamp(Mathf.FloorToInt(ropeLength), 1, Rope.MaxSegments);
            int guard = 0;
            while (rope.simulationSegments.Count < wanted && guard < Rope.MaxSegments)
            {
                int before = rope.simulationSegments.Count;
                rope.AddSegment();
                if (rope.simulationSegments.Count <= before)
                    break;
                guard++;
            }

            // Tying must follow segment creation, because TieIfReady needs segment 0 to exist.
            TieIfReady(rope, anchor);
            PrepareClimbable(rope);
        }

        /// <summary>
        /// Pins the first simulation segment to the anchor point's current world position; it does
        /// nothing if the rope, anchor, anchor point or segments are missing.
        /// </summary>
        private static void TieIfReady(Rope rope, RopeAnchor anchor)
        {
            if (rope == null || anchor == null || anchor.anchorPoint == null)
                return;
            List<Transform> segments = rope.simulationSegments;
            if (segments == null || segments.Count == 0)
                return;
            RopeSegment first = segments[0].GetComponent<RopeSegment>();
            if (first != null)
                first.Tie(anchor.anchorPoint.position);
        }

        /// <summary>
        /// Scans every Rope in the scene, inactive ones included, and returns the first attached to
        /// this anchor. The full scan runs for each piece in HangAuthored, CountClimbable and
        /// DescribeHanging.
        /// </summary>
        private static Rope FindAttachedRope(RopeAnchor anchor)
        {
            if (anchor == null)
                return null;
            Rope[] ropes = Object.FindObjectsByType<Rope>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < ropes.Length; i++)
            {
                if (ropes[i] != null && ropes[i].attachedToAnchor == anchor)
                    return ropes[i];
            }
            return null;
        }

        /// <summary>
        /// Sets the state flags again and writes each segment's back-reference to the rope, which
        /// the grab patches read. Every collider under each segment, inactive ones included, is
        /// enabled and made a trigger.
        /// </summary>
        private static void PrepareClimbable(Rope rope)
        {
            if (rope == null)
                return;
            rope.creatorLeft = false;
            rope.attachmenState = Rope.ATTACHMENT.anchored;
            rope.isClimbable = true;
            List<Transform> segments = rope.simulationSegments;
            if (segments == null)
                return;
            for (int i = 0; i < segments.Count; i++)
            {
                if (segments[i] == null)
                    continue;
                RopeSegment segment = segments[i].GetComponent<RopeSegment>();
                if (segment != null)
                    segment.rope = rope;
                Collider[] colliders = segments[i].GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < colliders.Length; j++)
                {
                    if (colliders[j] == null)
                        continue;
                    colliders[j].enabled = true;
                    colliders[j].isTrigger = true;
                }
            }
        }

        /// <summary>
        /// op "rope" separates rope objects from anchor pieces (op "spawn"), so HangAuthored and
        /// IsAnchorPiece skip ropes and count anchors only.
        /// </summary>
        private static void MarkRope(GameObject ropeGo, string source)
        {
            if (ropeGo == null)
                return;
            AirportRemixedPiece p = ropeGo.GetComponent<AirportRemixedPiece>();
            if (p == null)
                p = ropeGo.AddComponent<AirportRemixedPiece>();
            p.source = source;
            p.op = "rope";
        }

        /// <summary>
        /// Returns null for a null prefab so callers handle a missing prefab and a failed spawn
        /// through the same check.
        /// </summary>
        private static GameObject InstantiateOrNull(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (prefab == null)
                return null;

            return Object.Instantiate(prefab, pos, rot);
        }

        /// <summary>
        /// Search order is the cache, the fixed paths, every GameObject under 0_Items/, the
        /// ropeAnchorWithRopePref fields of loaded PeakSequence objects, then those of RopeShooter
        /// objects. The first non-null prefab is cached and returned.
        /// </summary>
        private static bool TryGetCannonPrefab(out GameObject prefab)
        {
            if (CachedCannonPrefab != null)
            {
                prefab = CachedCannonPrefab;
                return true;
            }
            prefab = null;
            for (int p = 0; p < CannonPaths.Length; p++)
            {
                GameObject item = Resources.Load<GameObject>(CannonPaths[p]);
                prefab = PrefabFromCannon(item);
                if (RememberCannon(prefab))
                    return true;
            }
            // Loads every GameObject in the folder; this is reached only when the fixed paths
            // yield nothing.
            GameObject[] all = Resources.LoadAll<GameObject>("0_Items/");
            for (int i = 0; i < all.Length; i++)
            {
                prefab = PrefabFromCannon(all[i]);
                if (RememberCannon(prefab))
                    return true;
            }
            // FindObjectsOfTypeAll also returns assets and inactive objects, not only live scene
            // instances.
            PeakSequence[] sequences = Resources.FindObjectsOfTypeAll<PeakSequence>();
            for (int i = 0; i < sequences.Length; i++)
            {
                if (sequences[i] != null && RememberCannon(sequences[i].ropeAnchorWithRopePref))
                {
                    prefab = CachedCannonPrefab;
                    return true;
                }
            }
            RopeShooter[] shooters = Resources.FindObjectsOfTypeAll<RopeShooter>();
            for (int i = 0; i < shooters.Length; i++)
            {
                if (shooters[i] != null && RememberCannon(shooters[i].ropeAnchorWithRopePref))
                {
                    prefab = CachedCannonPrefab;
                    return true;
                }
            }
            prefab = null;
            return false;
        }

        /// <summary>
        /// The anchor prefab comes from the spool's RopeTier and the rope prefab from the spool. If
        /// RopeTier is missing, the cached anchor keeps its old value and the call can return false
        /// while the rope is still cached.
        /// </summary>
        private static bool TryGetSpoolPrefabs(out GameObject anchorPrefab, out GameObject ropePrefab)
        {
            if (CachedSpoolAnchor != null && CachedSpoolRope != null)
            {
                anchorPrefab = CachedSpoolAnchor;
                ropePrefab = CachedSpoolRope;
                return true;
            }
            anchorPrefab = null;
            ropePrefab = null;
            RopeSpool spool = FindSpool();
            if (spool == null)
                return false;
            RopeTier tier = spool.GetComponent<RopeTier>();
            if (tier != null)
                CachedSpoolAnchor = tier.anchorPrefab;
            CachedSpoolRope = spool.ropePrefab;
            anchorPrefab = CachedSpoolAnchor;
            ropePrefab = CachedSpoolRope;
            return anchorPrefab != null && ropePrefab != null;
        }

        /// <summary>
        /// Tries the item database by id and then by name, swallowing any exception so failures
        /// fall through to the fixed Resources paths. It then tries every loaded RopeSpool that has
        /// a rope prefab. Anti-rope spools are rejected at each stage.
        /// </summary>
        private static RopeSpool FindSpool()
        {
            try
            {
                Item item;
                if (ItemDatabase.TryGetItem(RopeSpoolItemId, out item) && IsRegularSpool(item))
                    return item.GetComponent<RopeSpool>();
                if (ItemDatabase.TryGetItem("Rope Spool", out item) && IsRegularSpool(item))
                    return item.GetComponent<RopeSpool>();
            }
            catch
            {
            }
            for (int p = 0; p < SpoolItemPaths.Length; p++)
            {
                GameObject item = Resources.Load<GameObject>(SpoolItemPaths[p]);
                RopeSpool spool = item != null ? item.GetComponent<RopeSpool>() : null;
                if (spool != null && !spool.isAntiRope)
                    return spool;
            }
            RopeSpool[] spools = Resources.FindObjectsOfTypeAll<RopeSpool>();
            for (int i = 0; i < spools.Length; i++)
            {
                if (spools[i] != null && !spools[i].isAntiRope && spools[i].ropePrefab != null)
                    return spools[i];
            }
            return null;
        }

        /// <summary>
        /// Rejects items that are also rope shooters and spools marked isAntiRope; a null item
        /// gives false.
        /// </summary>
        private static bool IsRegularSpool(Item item)
        {
            if (item == null || item.GetComponent<RopeShooter>() != null)
                return false;
            RopeSpool spool = item.GetComponent<RopeSpool>();
            return spool != null && !spool.isAntiRope;
        }

        /// <summary>
        /// Returns the shooter's anchor-with-rope prefab, not the item itself, checking the root
        /// and then children, inactive ones included.
        /// </summary>
        private static GameObject PrefabFromCannon(GameObject item)
        {
            if (item == null)
                return null;
            RopeShooter shooter = item.GetComponent<RopeShooter>();
            if (shooter == null)
                shooter = item.GetComponentInChildren<RopeShooter>(true);
            if (shooter != null)
                return shooter.ropeAnchorWithRopePref;
            return null;
        }

        /// <summary>
        /// Only a non-null prefab is cached, and the true result lets each search loop stop at the
        /// first hit.
        /// </summary>
        private static bool RememberCannon(GameObject prefab)
        {
            if (prefab == null)
                return false;
            CachedCannonPrefab = prefab;
            return true;
        }

        /// <summary>
        /// Comparison ignores case; a null kind and name give false, which selects the cannon path.
        /// </summary>
        private static bool IsSpool(string kind, string name)
        {
            return string.Equals(kind, KindSpool, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, SpoolSourceId, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, SpoolSourceId, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For each authored anchor piece, a rope that already hangs is re-tied, and otherwise a
        /// rope is hung. The kind and length are rebuilt from the piece's stored fields, so this
        /// pass also covers pieces not placed in the current session.
        /// </summary>
        private static void HangAuthored()
        {
            AirportRemixedPiece[] pieces = Object.FindObjectsByType<AirportRemixedPiece>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (AirportRemixedPiece piece in pieces)
            {
                if (piece == null || !IsAuthored(piece.gameObject) || string.Equals(piece.op, "rope", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                if (HasClimbable(piece.gameObject))
                {
                    RopeAnchorWithRope raw = piece.GetComponent<RopeAnchorWithRope>();
                    if (raw != null)
                        TieIfReady(raw.rope, raw.anchor);
                    else
                    {
                        RopeAnchor anchor = piece.GetComponent<RopeAnchor>();
                        TieIfReady(FindAttachedRope(anchor), anchor);
                    }
                    continue;
                }
                // A piece stored with ropeLength 0 and ropeKind "spool" gets 40; with any other
                // kind it gets 20.
                float length = piece.ropeLength > 0.1f ? piece.ropeLength : (IsSpool(piece.ropeKind, piece.name) ? DefaultSpoolLength : DefaultLength);
                // Checking source as well catches spool pieces whose ropeKind and name do not say
                // spool.
                if (IsSpool(piece.ropeKind, piece.name) || string.Equals(piece.source, SpoolSourceId, System.StringComparison.OrdinalIgnoreCase))
                {
                    GameObject anchorPrefab, ropePrefab;
                    if (TryGetSpoolPrefabs(out anchorPrefab, out ropePrefab))
                        HangSpool(piece.gameObject, ropePrefab, length);
                }
                else
                {
                    HangCannon(piece.gameObject, length);
                }
            }
        }

        /// <summary>
        /// Needs at least one anchor, so an empty scene counts as not done and WaitAndHang runs all
        /// its passes.
        /// </summary>
        private static bool AllAuthoredHaveClimbable()
        {
            int authored = CountAuthoredAnchors();
            return authored > 0 && CountClimbable() == authored;
        }

        /// <summary>
        /// Counts anchor pieces, not ropes, so one anchor with a hanging rope adds exactly one.
        /// </summary>
        private static int CountClimbable()
        {
            int count = 0;
            AirportRemixedPiece[] pieces = Object.FindObjectsByType<AirportRemixedPiece>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (AirportRemixedPiece piece in pieces)
            {
                if (!IsAnchorPiece(piece))
                    continue;
                if (HasClimbable(piece.gameObject))
                    count++;
            }
            return count;
        }

        private static int CountAuthoredAnchors()
        {
            int count = 0;
            AirportRemixedPiece[] pieces = Object.FindObjectsByType<AirportRemixedPiece>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (AirportRemixedPiece piece in pieces)
            {
                if (IsAnchorPiece(piece))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// An anchor is an authored piece whose op is anything but "rope".
        /// </summary>
        private static bool IsAnchorPiece(AirportRemixedPiece piece)
        {
            if (piece == null || !IsAuthored(piece.gameObject))
                return false;
            return !string.Equals(piece.op, "rope", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the rope held by RopeAnchorWithRope first, then falls back to a scene scan for a
        /// rope attached to the RopeAnchor.
        /// </summary>
        private static bool HasClimbable(GameObject go)
        {
            if (go == null)
                return false;
            RopeAnchorWithRope raw = go.GetComponent<RopeAnchorWithRope>();
            if (HasHangingRope(raw != null ? raw.rope : null))
                return true;
            RopeAnchor anchor = go.GetComponent<RopeAnchor>();
            return HasHangingRope(FindAttachedRope(anchor));
        }

        private static bool HasHangingRope(Rope rope)
        {
            // Requires the anchored state and more than one segment, so a rope with a single
            // segment is not counted as hanging.
            return rope != null && rope.attachmenState == Rope.ATTACHMENT.anchored && rope.simulationSegments != null && rope.simulationSegments.Count > 1;
        }

        /// <summary>
        /// Builds entries such as "AR_FireRope=20" from each anchor's name and its rope's segment
        /// count, using 0 when no rope is found and "none" when no anchors exist.
        /// </summary>
        private static string DescribeHanging()
        {
            List<string> parts = new List<string>();
            AirportRemixedPiece[] pieces = Object.FindObjectsByType<AirportRemixedPiece>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (AirportRemixedPiece piece in pieces)
            {
                if (!IsAnchorPiece(piece))
                    continue;
                Rope rope = null;
                RopeAnchorWithRope raw = piece.GetComponent<RopeAnchorWithRope>();
                if (raw != null)
                    rope = raw.rope;
                if (rope == null)
                    rope = FindAttachedRope(piece.GetComponent<RopeAnchor>());
                int segments = rope != null && rope.simulationSegments != null ? rope.simulationSegments.Count : 0;
                parts.Add($"{piece.name ?? piece.id ?? "?"}={segments}");
            }
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Only turns false into true, for climbable ropes that qualify for local simulation, when the
    /// player has stamina and is not already climbing this same rope; a true result is never
    /// changed.
    /// </summary>
    [HarmonyPatch(typeof(RopeSegment), "IsInteractible")]
    internal static class Patch_AuthoredRopeCanGrab
    {
        static void Postfix(RopeSegment __instance, Character interactor, ref bool __result)
        {
            if (__result || __instance == null || interactor == null)
                return;
            Rope rope = __instance.rope;
            if (rope == null || !AirportRopeSpawn.ShouldLocalSim(rope))
                return;
            if (!rope.isClimbable || interactor.OutOfStamina())
                return;
            if (interactor.data.isRopeClimbing && interactor.data.heldRope == rope)
                return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(RopeSegment), "Interact")]
    internal static class Patch_AuthoredRopeGrab
    {
        /// <summary>
        /// Returning true runs the original Interact for ordinary ropes. For ropes that qualify for
        /// local simulation, the original is always skipped, and the grab is sent here instead.
        /// </summary>
        static bool Prefix(RopeSegment __instance, Character interactor)
        {
            if (__instance == null || interactor == null)
                return true;
            // Falls back to a parent Rope when the back-reference is missing, and writes it back
            // before grabbing.
            Rope rope = __instance.rope != null ? __instance.rope : __instance.GetComponentInParent<Rope>();
            if (rope == null || !AirportRopeSpawn.ShouldLocalSim(rope))
                return true;
            if (interactor.refs == null || interactor.refs.ropeHandling == null || !interactor.refs.ropeHandling.canInteractWithRope)
                return false;
            try
            {
                __instance.rope = rope;
                // The equipped slot is set to None before the grab.
                if (interactor.refs.items != null)
                    interactor.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                // The segment index is the sibling index minus two, clamped at zero: sibling 5
                // gives 3, and siblings 0 and 1 give 0.
                int segmentIndex = __instance.transform.GetSiblingIndex() - 2;
                if (segmentIndex < 0)
                    segmentIndex = 0;
                // Without any PhotonView, no grab is sent, and the original is still skipped.
                PhotonView view = rope.photonView != null ? rope.photonView : rope.GetComponent<PhotonView>();
                if (view == null)
                    return false;
                interactor.refs.ropeHandling.GrabRopeRpc(view, segmentIndex);
            }
            catch (System.Exception ex)
            {
                // A failed grab is logged and the method still returns false, so the original
                // Interact does not run afterward.
                AirportRemixedPlugin.Logger?.LogWarning("Authored rope grab failed: " + ex.Message);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PhotonView), "IsMine", MethodType.Getter)]
    internal static class Patch_AuthoredRopeIsMine
    {
        /// <summary>
        /// Only turns false into true, for views registered by RegisterLocalSim, so each client
        /// that hung the rope treats that view as its own.
        /// </summary>
        static void Postfix(PhotonView __instance, ref bool __result)
        {
            if (__result || __instance == null)
                return;
            if (AirportRopeSpawn.IsLocalSimView(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Rope), "OnMasterClientSwitched")]
    internal static class Patch_AuthoredRopeMasterSwitch
    {
        static bool Prefix(Rope __instance)
        {
            // Skips the rope's master-switch handler for ropes that qualify for local simulation;
            // a null rope lets it run.
            return !AirportRopeSpawn.ShouldLocalSim(__instance);
        }
    }

    [HarmonyPatch(typeof(Rope), "OnOwnershipTransfered")]
    internal static class Patch_AuthoredRopeOwnership
    {
        static bool Prefix(Rope __instance)
        {
            // Likewise skips the ownership-transfer handler for those ropes.
            return !AirportRopeSpawn.ShouldLocalSim(__instance);
        }
    }

    [HarmonyPatch(typeof(Rope), "OnPlayerEnteredRoom")]
    internal static class Patch_AuthoredRopeRejoin
    {
        static bool Prefix(Rope __instance)
        {
            // Likewise skips the player-joined handler for those ropes, leaving other ropes
            // unchanged.
            return !AirportRopeSpawn.ShouldLocalSim(__instance);
        }
    }
}
