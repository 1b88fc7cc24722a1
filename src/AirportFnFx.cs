/*
 * Carries out the effects that layout function steps ask for on the local player's client: warping
 * the local character with an RPC, raising or lowering one affliction bar, firing the interaction
 * of an object a piece holds, and spawning a non-networked copy of an object at a pose.
 * AirportFnContact sits on a placed function piece. It detects the local character through trigger
 * and collision callbacks plus a per-frame bounds poll, and calls AirportMoveRuntime.RunFunction
 * once per entry, limited by a cooldown. AirportFnSpawnLive keeps a static key-to-clone table, so
 * SpawnClone makes one live copy per key until that copy is destroyed.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// Runtime effects triggered by <see cref="LayoutFunction"/> steps:
    /// affliction, teleport, spawn-clone, use-object.
    /// </summary>
    internal static class AirportFnFx
    {
        // --- Teleport ---------------------------------------------------

        internal static void Teleport(Vector3 position)
        {
            // Only the local character is moved; with no character or no PhotonView the call does
            // nothing.
            Character ch = Character.localCharacter;
            if (ch == null || ch.photonView == null) return;
            try
            {
                // The warp is sent as an RPC to RpcTarget.All, which includes this client, so the
                // local move also happens through the RPC. Any exception is only logged.
                ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
            }
            catch (Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Teleport failed: " + ex.Message);
            }
        }

        // --- Affliction -------------------------------------------------

        /// <summary>Add/subtract a local affliction. Uses a positive <see cref="LayoutStep.speed"/> as the amount (default 0.1); <see cref="LayoutStep.flag"/> subtracts.</summary>
        internal static void Afflict(LayoutStep step)
        {
            Character ch = Character.localCharacter;
            if (ch == null || ch.refs == null || ch.refs.afflictions == null || step == null) return;

            CharacterAfflictions.STATUSTYPE type;
            // Case is ignored. An empty or null clipName parses to the enum's default member, and
            // a name that matches no member falls back to Injury.
            if (!TryParseStatus(step.clipName, out type))
            {
                type = CharacterAfflictions.STATUSTYPE.Injury;
            }

            // Example: a speed of 0 or below becomes 0.1, so with flag set the delta is -0.1; a
            // speed of 0.25 with flag clear gives +0.25.
            float amount = step.speed;
            if (amount <= 0f) amount = 0.1f;
            ApplyStatus(ch.refs.afflictions, type, step.flag ? -amount : amount);
        }

        /// <summary>Signed amount; negative subtracts.</summary>
        internal static void ApplyStatus(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type, float delta)
        {
            // Deltas below 0.0001 in size do nothing; this matches the tolerance that the later
            // unchanged-bar checks use.
            if (aff == null || Mathf.Abs(delta) < 0.0001f) return;

            // Clears m_inAirport before changing the status; any exception from that is ignored
            // and the change still goes ahead.
            try { if (aff.m_inAirport) aff.m_inAirport = false; }
            catch { }

            try
            {
                // before lets each fallback tell whether the previous call moved the bar. Example
                // subtract: before 0.3, delta -0.1; if SubtractStatus left the bar at 0.2999 or
                // above, SetStatus writes max(0, 0.2) = 0.2.
                float before = aff.GetCurrentStatus(type);
                if (delta < 0f)
                {
                    // SubtractStatus first; set the value directly only if it no-op'd.
                    aff.SubtractStatus(type, -delta, false, false);
                    if (aff.GetCurrentStatus(type) >= before - 0.0001f)
                        aff.SetStatus(type, Mathf.Max(0f, before + delta), true);
                }
                else
                {
                    // When AddStatus reports false, AdjustStatus is tried next. SetStatus with
                    // before + delta is called only if the bar still has not risen past before +
                    // 0.0001.
                    bool added = aff.AddStatus(type, delta, false, true, true, false);
                    if (!added)
                    {
                        try { aff.AdjustStatus(type, delta, false); } catch { }
                        if (aff.GetCurrentStatus(type) <= before + 0.0001f)
                            aff.SetStatus(type, before + delta, true);
                    }
                }

                // Last resort: if none of the calls moved the bar, WriteBar puts the value
                // straight into the status array, floored at zero.
                if (Mathf.Abs(aff.GetCurrentStatus(type) - before) < 0.0001f)
                    WriteBar(aff, type, before + delta);
            }
            catch (Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Affliction failed: " + ex.Message);
            }
        }

        /// <summary>Fallback write to the status array when the public calls left the bar unchanged.</summary>
        private static void WriteBar(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type, float value)
        {
            try
            {
                // The enum value is used as the array index. An index outside the array leaves the
                // array untouched, and any exception is swallowed.
                var bars = aff.currentStatuses;
                int i = (int)type;
                if (bars != null && i >= 0 && i < bars.Length)
                    bars[i] = Mathf.Max(0f, value);
            }
            catch { }
        }

        // --- Interact ---------------------------------------------------

        /// <summary>Trigger the vanilla object a piece already holds (kiosk etc.).</summary>
        internal static void Interact(GameObject go)
        {
            // A missing object or local character ends the call without a log entry.
            Character ch = Character.localCharacter;
            if (ch == null || go == null) return;

            // Prefer the check-in kiosk component when the piece is a kiosk.
            var checkIn = FindCheckInKiosk(go);
            // When FindCheckInKiosk found nothing, a piece whose name contains AirportGateKiosk is
            // checked for the component on its own object only.
            if (checkIn == null && go != null && go.name.IndexOf("AirportGateKiosk", StringComparison.OrdinalIgnoreCase) >= 0)
                checkIn = go.GetComponent<AirportCheckInKiosk>();
            if (checkIn != null)
            {
                try
                {
                    // Interact_CastFinished is tried first. If it throws, the plain Interact is
                    // tried once; if that also throws, the search below continues.
                    checkIn.Interact_CastFinished(ch);
                    return;
                }
                catch (Exception ex)
                {
                    AirportRemixedPlugin.Logger?.LogWarning("Gate kiosk Interact_CastFinished failed: " + ex.Message);
                    try { checkIn.Interact(ch); return; } catch { }
                }
            }

            // Children, inactive ones included, are searched first; parents are searched only when
            // no child has an IInteractible.
            var list = go.GetComponentsInChildren<IInteractible>(true);
            if (list == null || list.Length == 0)
                list = go.GetComponentsInParent<IInteractible>(true);
            // A kiosk that failed both calls above is not used again.
            IInteractible first = null;
            // Picks the first candidate that reports IsInteractible, else the first candidate
            // seen. Example: [A not ready, B ready] yields B; [A not ready, C not ready] yields A,
            // which is still called.
            for (int i = 0; i < list.Length; i++)
            {
                var it = list[i];
                if (it == null || it is AirportFnHook || ReferenceEquals(it, checkIn)) continue;
                bool ready = it.IsInteractible(ch);
                if (first == null || ready) first = it;
                if (ready) break;
            }
            if (first == null)
            {
                // With no candidate, the nearest active AirportCheckInKiosk in the scene is used,
                // unless it is the kiosk whose calls already failed.
                var gateKiosk = FindGateKioskNear(go);
                if (gateKiosk != null && gateKiosk != checkIn) first = gateKiosk;
            }
            if (first == null)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Use vanilla object: no IInteractible on '" + go.name + "'.");
                return;
            }
            first.Interact(ch);
        }

        // --- Spawn clone ------------------------------------------------

        /// <summary>Instantiate a copy of a static object at a pose and optionally destroy after lifetime.</summary>
        internal static GameObject SpawnClone(GameObject source, LayoutPose pose, LayoutStep step)
        {
            if (source == null || pose == null) return null;
            // Reuse the clone while the trigger stays inside instead of stacking per overlap poll.
            string spawnKey = AirportFnSpawnLive.Key(step, pose);
            // When a clone for this key still exists, the method returns null. Callers therefore
            // get null both on failure and when the live copy is being kept.
            if (AirportFnSpawnLive.Exists(spawnKey)) return null;

            GameObject clone;
            try
            {
                // Instantiate copies the source with its children; the copy is activated below
                // even if the source was inactive.
                clone = UnityEngine.Object.Instantiate(source);
            }
            catch (Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning("Spawn object failed: " + ex.Message);
                return null;
            }

            clone.name = "AR_FnSpawn";
            clone.SetActive(true);
            // PhotonViews are removed from the copy so the clone stays a local object. Destroy
            // takes effect at the end of the frame.
            StripNetwork(clone);
            // Parenting keeps the world pose, and position and euler are then set in world space.
            // The parent only affects scale, which SetWorldScale compensates for.
            if (source.transform.parent != null)
                clone.transform.SetParent(source.transform.parent, true);
            clone.transform.position = pose.position;
            clone.transform.eulerAngles = pose.euler;
            // A scale near zero in length is ignored, and the copied scale is kept.
            if (pose.hasScale && pose.scale.sqrMagnitude > 0.0001f)
                SetWorldScale(clone.transform, pose.scale);
            if (!string.IsNullOrEmpty(pose.material))
                LayoutMaterials.Apply(clone, pose.material);
            // Colors that LayoutSkip.IsDummyCapturedColor flags are not applied.
            if (pose.setColor && !LayoutSkip.IsDummyCapturedColor(pose.color))
                LayoutMaterials.ApplyColor(clone, pose.color);
            if (pose.setUv)
                LayoutMaterials.ApplyUv(clone, pose.tile, pose.offset);
            LayoutColliders.EnsureSolid(clone);
            // Registers the clone under its key, which blocks further spawns for that key until
            // the clone is destroyed.
            AirportFnSpawnLive.Attach(clone, spawnKey);

            // Lifetime is clamped to 0–3600 seconds. A lifetime of 0 or a null step leaves the
            // clone in place; a timed clone frees its key when it is destroyed.
            float life = step != null ? Mathf.Clamp(step.lifetime, 0f, 3600f) : 0f;
            if (life > 0.0001f)
                UnityEngine.Object.Destroy(clone, life);

            return clone;
        }

        private static void StripNetwork(GameObject go)
        {
            // Inactive children are included, so no PhotonView survives on the copy.
            var pvs = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < pvs.Length; i++)
            {
                if (pvs[i] != null) UnityEngine.Object.Destroy(pvs[i]);
            }
        }

        /// <summary>Set world-space localScale by solving for localScale under the clone's parent.</summary>
        private static void SetWorldScale(Transform t, Vector3 worldScale)
        {
            if (t == null) return;
            // Example: parent lossyScale (2, 1, 0.5) and wanted world scale (1, 1, 1) give
            // localScale (0.5, 1, 2). An axis whose parent scale is near zero takes the wanted
            // value unchanged.
            var p = t.parent;
            if (p == null) { t.localScale = worldScale; return; }
            var pw = p.lossyScale;
            t.localScale = new Vector3(
                Mathf.Abs(pw.x) < 0.0001f ? worldScale.x : worldScale.x / pw.x,
                Mathf.Abs(pw.y) < 0.0001f ? worldScale.y : worldScale.y / pw.y,
                Mathf.Abs(pw.z) < 0.0001f ? worldScale.z : worldScale.z / pw.z);
        }

        // --- Helpers ----------------------------------------------------

        /// <summary>Own AirportCheckInKiosk, or the first one in the scene for gate-named pieces.</summary>
        private static AirportCheckInKiosk FindCheckInKiosk(GameObject go)
        {
            // Checks its own children, inactive ones included, then its parents; the name test
            // below widens the search only after both fail.
            var kiosk = go.GetComponentInChildren<AirportCheckInKiosk>(true);
            if (kiosk != null) return kiosk;
            kiosk = go.GetComponentInParent<AirportCheckInKiosk>();
            if (kiosk != null) return kiosk;

            string n = go.name ?? string.Empty;
            bool likelyGate = n.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              n.IndexOf("AirportGateKiosk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              n.IndexOf("CheckIn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              n.IndexOf("Check-In", StringComparison.OrdinalIgnoreCase) >= 0;
            // For names containing Gate, CheckIn or Check-In (case ignored), the first
            // AirportCheckInKiosk found in the scene is returned, wherever it stands.
            if (!likelyGate) return null;

            return UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        }

        private static AirportCheckInKiosk FindGateKioskNear(GameObject go)
        {
            // Only active kiosks count. A single kiosk is returned whatever its distance; with
            // several, the smallest squared distance to go wins, and ties keep the earlier one.
            var all = UnityEngine.Object.FindObjectsByType<AirportCheckInKiosk>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (all == null || all.Length == 0) return null;
            if (all.Length == 1) return all[0];
            if (go == null) return all[0];

            var best = all[0];
            float bestSqr = (best.transform.position - go.transform.position).sqrMagnitude;
            for (int i = 1; i < all.Length; i++)
            {
                var k = all[i];
                if (k == null) continue;
                float sqr = (k.transform.position - go.transform.position).sqrMagnitude;
                if (sqr < bestSqr) { best = k; bestSqr = sqr; }
            }
            return best;
        }

        internal static bool TryParseStatus(string name, out CharacterAfflictions.STATUSTYPE type)
        {
            type = default(CharacterAfflictions.STATUSTYPE);
            // An empty or null name succeeds with the enum's default member, which Afflict then
            // uses as is.
            if (string.IsNullOrEmpty(name)) return true;
            try
            {
                // Case is ignored, and Enum.Parse also accepts numeric strings, which can produce
                // a value that has no named member.
                type = (CharacterAfflictions.STATUSTYPE)Enum.Parse(typeof(CharacterAfflictions.STATUSTYPE), name, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static string[] StatusNames()
        {
            // Enum.GetNames returns the names ordered by their underlying values.
            return Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE));
        }
    }

    /// <summary>Auto contact volume for a placed function piece (end transform).</summary>
    internal sealed class AirportFnContact : MonoBehaviour
    {
        /// <summary>
        /// The function run on entry; PollOverlap and TryEnterCharacter do nothing while it is
        /// null.
        /// </summary>
        internal LayoutFunction Function;

        /// <summary>
        /// Instance ids of characters counted as inside. An id must leave this set before another
        /// entry can fire.
        /// </summary>
        private readonly HashSet<int> _inside = new HashSet<int>();
        /// <summary>
        /// Earliest time of the next run for each character id. Example: a run at Time.time 10
        /// blocks further runs until 10.85.
        /// </summary>
        private readonly Dictionary<int, float> _lockUntil = new Dictionary<int, float>();
        private const float Cooldown = 0.85f;

        private struct ColliderState
        {
            public Collider collider;
            public bool isTrigger;
            public bool enabled;
            public bool convex;
        }

        /// <summary>
        /// Original collider settings that PrepareVolume records, so that Restore can write them
        /// back.
        /// </summary>
        private readonly List<ColliderState> _saved = new List<ColliderState>();

        private struct RendererState
        {
            public Renderer renderer;
            public bool enabled;
        }

        private readonly List<RendererState> _savedRenderers = new List<RendererState>();
        /// <summary>
        /// The BoxCollider this component added, from either prep path; Restore destroys it.
        /// </summary>
        private Collider _addedTrigger;
        private bool _prepared;
        private Rigidbody _addedBody;
        /// <summary>
        /// Settings of a Rigidbody that was already present. Restore writes them back when no body
        /// was added.
        /// </summary>
        private bool _bodyKinematic, _bodyGravity, _bodyDetects;

        /// <summary>Areas prepare at spawn; touch pieces add a small trigger only when needed.</summary>
        internal void Arm(LayoutFunction function, bool areaVolume)
        {
            // Arm can be called more than once: PrepareVolume returns at once when already
            // prepared, and EnsureTouchTrigger returns when it already added a box.
            Function = function;
            if (areaVolume)
                PrepareVolume();
            else
                EnsureTouchTrigger();
        }

        /// <summary>Find or create a non-visual marker at the end pose for an area volume.</summary>
        internal static GameObject EnsureVolume(LayoutFunction fn)
        {
            // An end pose is required. The marker is looked up by name, so each call for the same
            // function id reuses and repositions it.
            if (fn == null || !fn.hasEnd) return null;
            string name = "AR_AreaVolume_" + fn.id;
            var go = GameObject.Find(name);
            if (go == null) go = new GameObject(name);
            go.transform.position = fn.end;
            go.transform.eulerAngles = fn.endEuler;
            Vector3 s = fn.endScale;
            // A near-zero end scale becomes (1, 1, 1).
            if (s.sqrMagnitude < 0.0001f) s = Vector3.one;
            go.transform.localScale = s;
            return go;
        }

        /// <summary>Undo area prep: renderers and colliders back as they were.</summary>
        internal void Restore()
        {
            // On the touch-trigger path only the added box needs removing.
            if (!_prepared)
            {
                if (_addedTrigger != null)
                    Destroy(_addedTrigger);
                _addedTrigger = null;
                return;
            }

            for (int i = 0; i < _savedRenderers.Count; i++)
            {
                if (_savedRenderers[i].renderer != null)
                    _savedRenderers[i].renderer.enabled = _savedRenderers[i].enabled;
            }
            for (int i = 0; i < _saved.Count; i++)
            {
                if (_saved[i].collider == null) continue;
                _saved[i].collider.isTrigger = _saved[i].isTrigger;
                _saved[i].collider.enabled = _saved[i].enabled;
                // Convex is written back only for mesh colliders, the only type whose convex flag
                // was saved.
                if (_saved[i].collider is MeshCollider mc) mc.convex = _saved[i].convex;
            }
            if (_addedTrigger != null)
                Destroy(_addedTrigger);
            _addedTrigger = null;
            // A body the prep added goes; one it found gets its own settings back.
            var rb = GetComponent<Rigidbody>();
            if (_addedBody != null) Destroy(_addedBody);
            else if (rb != null) { rb.isKinematic = _bodyKinematic; rb.useGravity = _bodyGravity; rb.detectCollisions = _bodyDetects; }
            _addedBody = null;
            // Clearing the flag and lists lets a later PrepareVolume record fresh original state.
            _prepared = false;
            _saved.Clear();
            _savedRenderers.Clear();
        }

        private void OnDestroy()
        {
            // Destroying the component reverts the piece, so removing it never leaves hidden
            // renderers or trigger colliders behind.
            Restore();
        }

        /// <summary>Area copies are invisible; triggers only (restored when disarmed).</summary>
        internal void PrepareVolume()
        {
            // Without this guard, a second call would record the already-changed values as the
            // originals.
            if (_prepared) return;
            _prepared = true;

            var renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                _savedRenderers.Add(new RendererState { renderer = renderers[i], enabled = renderers[i].enabled });
                // Renderers in inactive children are hidden too, so the volume stays invisible.
                renderers[i].enabled = false;
            }

            var cols = GetComponentsInChildren<Collider>(true);
            bool hasCollider = false;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                _saved.Add(new ColliderState { collider = cols[i], isTrigger = cols[i].isTrigger, enabled = cols[i].enabled, convex = cols[i] is MeshCollider mc && mc.convex });
                var mesh = cols[i] as MeshCollider;
                // Unity does not let non-convex mesh colliders act as triggers, so each one is
                // made convex first.
                if (mesh != null && !mesh.convex)
                    mesh.convex = true;
                cols[i].isTrigger = true;
                cols[i].enabled = true;
                hasCollider = true;
            }

            // With no collider anywhere, a one-unit box trigger in local space is added.
            if (!hasCollider)
            {
                var box = gameObject.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = Vector3.one;
                _addedTrigger = box;
            }

            var rb = GetComponent<Rigidbody>();
            // Unity reports trigger contacts only when one side has a Rigidbody. A body added here
            // is kept so Restore can destroy it; a found body has its three settings saved first.
            if (rb == null) rb = _addedBody = gameObject.AddComponent<Rigidbody>();
            else { _bodyKinematic = rb.isKinematic; _bodyGravity = rb.useGravity; _bodyDetects = rb.detectCollisions; }
            // Kinematic so trigger callbacks still fire without the volume moving.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
        }

        private void EnsureTouchTrigger()
        {
            if (_addedTrigger != null) return;
            var cols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                // Any existing trigger collider, inactive children included, makes the added box
                // unnecessary.
                if (cols[i] != null && cols[i].isTrigger) return; // already triggerish collider
            }
            var box = gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one;
            _addedTrigger = box;
        }

        private void OnTriggerEnter(Collider other)
        {
            TryEnter(other);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Collisions feed the same entry path as triggers, so solid touch pieces fire too.
            TryEnter(collision != null ? collision.collider : null);
        }

        private void OnTriggerExit(Collider other)
        {
            TryExit(other);
        }

        private void OnCollisionExit(Collision collision)
        {
            TryExit(collision != null ? collision.collider : null);
        }

        /// <summary>Trigger/collision callbacks do not always fire on procedural meshes; poll overlap.</summary>
        private void Update()
        {
            PollOverlap();
        }

        private void PollOverlap()
        {
            // Polling covers only the local character, which is the only one TryEnterCharacter
            // accepts anyway.
            Character loc = Character.localCharacter;
            if (loc == null || Function == null) return;

            Collider charCollider = loc.GetComponent<Collider>();
            if (charCollider == null) charCollider = loc.GetComponentInChildren<Collider>();
            // Without a collider on the character, a 0.8 × 2 × 0.8 box centred one unit above its
            // position is used as its bounds.
            Bounds charBounds = charCollider != null
                ? charCollider.bounds
                : new Bounds(loc.transform.position + Vector3.up, new Vector3(0.8f, 2f, 0.8f));

            // Axis-aligned world bounds are compared, not exact shapes. Disabled colliders are
            // skipped.
            var cols = GetComponentsInChildren<Collider>(true);
            bool overlap = false;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || !cols[i].enabled) continue;
                if (cols[i].bounds.Intersects(charBounds)) { overlap = true; break; }
            }

            // While the overlap lasts, TryEnterCharacter stops early because the id is already in
            // _inside. Losing the overlap removes the id, so the next overlap counts as a new
            // entry.
            if (overlap)
                TryEnterCharacter(loc);
            else
                _inside.Remove(loc.GetInstanceID());
        }

        private void TryEnter(Collider other)
        {
            TryEnterCharacter(CharacterFrom(other));
        }

        private void TryEnterCharacter(Character ch)
        {
            // Only the local character triggers functions, even when another player's collider
            // enters.
            if (ch == null || ch != Character.localCharacter || Function == null) return;
            int id = ch.GetInstanceID();
            // The id is added before the cooldown test. An entry blocked by the cooldown still
            // counts as inside, so it fires only after the character leaves and enters again.
            if (!_inside.Add(id)) return;

            float until;
            if (_lockUntil.TryGetValue(id, out until) && Time.time < until) return;
            _lockUntil[id] = Time.time + Cooldown;

            AirportMoveRuntime.RunFunction(Function, true);
        }

        private void TryExit(Collider other)
        {
            // Colliders with no Character on their object or its parents are ignored.
            Character ch = CharacterFrom(other);
            if (ch == null) return;
            _inside.Remove(ch.GetInstanceID());
        }

        private static Character CharacterFrom(Collider other)
        {
            if (other == null) return null;
            return other.GetComponentInParent<Character>();
        }
    }

    /// <summary>Tags a spawn-clone so polling does not create a new copy every frame.</summary>
    internal sealed class AirportFnSpawnLive : MonoBehaviour
    {
        public string key;

        /// <summary>
        /// Static table shared by every clone. A destroyed clone compares equal to null, so Exists
        /// reports false for it even before OnDestroy removes the entry.
        /// </summary>
        private static readonly Dictionary<string, AirportFnSpawnLive> Live =
            new Dictionary<string, AirportFnSpawnLive>();

        internal static string Key(LayoutStep step, LayoutPose pose)
        {
            // Example: with no spawnId, targetId "a", target "b" and position (1.5, 2, 0.12345),
            // the key is "a|b|1.5,2,0.123". Poses that match to three decimals share a key.
            if (step != null && !string.IsNullOrEmpty(step.spawnId))
                return step.spawnId;
            // A null pose gives the fixed key "spawn".
            if (pose == null) return "spawn";
            return (pose.targetId ?? string.Empty) + "|" + (pose.target ?? string.Empty) + "|" +
                   pose.position.x.ToString("0.###") + "," + pose.position.y.ToString("0.###") + "," + pose.position.z.ToString("0.###");
        }

        internal static bool Exists(string spawnKey)
        {
            if (string.IsNullOrEmpty(spawnKey)) return false;
            AirportFnSpawnLive existing;
            if (!Live.TryGetValue(spawnKey, out existing)) return false;
            return existing != null;
        }

        internal static void Attach(GameObject go, string spawnKey)
        {
            if (go == null || string.IsNullOrEmpty(spawnKey)) return;
            var live = go.GetComponent<AirportFnSpawnLive>();
            if (live == null) live = go.AddComponent<AirportFnSpawnLive>();
            live.key = spawnKey;
            // A later Attach with the same key replaces the table entry.
            Live[spawnKey] = live;
        }

        private void OnDestroy()
        {
            AirportFnSpawnLive current;
            // The entry is removed only if it still points at this component, so a newer clone
            // registered under the same key keeps its entry.
            if (!string.IsNullOrEmpty(key) && Live.TryGetValue(key, out current) && current == this)
                Live.Remove(key);
        }
    }
}
