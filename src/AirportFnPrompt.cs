/*
 * Turns a layout object into an interactable kiosk that runs a layout function. Attach tears down
 * any previous target, switches on the target's disabled colliders, builds a trigger box sized to
 * the object's visual bounds, and puts an AirportFnHook on that box and on each other child
 * collider. Each hook forwards interaction, hover and text queries back to the owning prompt,
 * which defers to AirportMoveRuntime for text and execution. Follow and CanUse both block use
 * while AirportAnimMenu is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    internal sealed class AirportFnPrompt
    {
        /// <summary>
        /// Set by Attach even when the target is null, so Text, Title and CanUse still report on it
        /// after a null attach.
        /// </summary>
        internal LayoutFunction Function;
        private readonly List<AirportFnHook> _hooks = new List<AirportFnHook>();
        private readonly List<Collider> _disabled = new List<Collider>();

        private GameObject _go;
        private GameObject _hitbox;
        private MaterialPropertyBlock _mpb;
        private MeshRenderer[] _meshes;

        internal void Attach(GameObject target, LayoutFunction function)
        {
            // Tearing down first lets the same prompt move to a new target without leaving old
            // hooks or a second hitbox behind.
            Teardown();
            Function = function;
            _go = target;
            if (_go == null) { return; }

            _mpb = new MaterialPropertyBlock();
            _meshes = _go.GetComponentsInChildren<MeshRenderer>(true);

            foreach (Collider col in _go.GetComponentsInChildren<Collider>(true))
            {
                if (col == null) { continue; }
                // Colliders on objects named like the prompt's own hitbox stay as they are; every
                // other disabled collider under the target is switched on.
                if (!col.enabled && (col.gameObject == null || !col.gameObject.name.StartsWith("AR_KioskPrompt", StringComparison.Ordinal)))
                {
                    col.enabled = true;
                }
            }

            // The hitbox is hooked first, then child colliders are hooked with the hitbox excluded
            // so it is not handled twice.
            _hitbox = BuildKioskHitbox(_go);
            if (_hitbox != null) { AddHook(_hitbox); }
            HookChildColliders(_go, _hitbox);
        }

        internal void Teardown()
        {
            for (int i = 0; i < _hooks.Count; i++)
            {
                // Removed at once: a hook still pending destruction would be found and reused by
                // an Attach in the same frame, then vanish at frame end.
                if (_hooks[i] != null) { UnityEngine.Object.DestroyImmediate(_hooks[i]); }
            }
            _hooks.Clear();

            for (int i = 0; i < _disabled.Count; i++)
            {
                if (_disabled[i] != null) { _disabled[i].enabled = true; }
            }
            _disabled.Clear();

            // Destroy is deferred to frame end; the name filter in HookChildColliders keeps a
            // later Attach from hooking this dying box.
            if (_hitbox != null) { UnityEngine.Object.Destroy(_hitbox); }
            _hitbox = null;

            if (_go != null)
            {
                Collider[] cols = _go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] != null && !cols[i].enabled &&
                        (cols[i].gameObject == null || !cols[i].gameObject.name.StartsWith("AR_KioskPrompt", StringComparison.Ordinal)))
                    {
                        cols[i].enabled = true;
                    }
                }
            }
            _go = null;
            _meshes = null;
        }

        internal void Follow()
        {
            // The box is deactivated while the animation menu is open, and only updates when
            // Follow is called.
            if (_hitbox != null) { _hitbox.SetActive(!AirportAnimMenu.IsOpen); }
        }

        internal string Text()
        {
            return AirportMoveRuntime.PromptOf(Function);
        }

        internal string Title()
        {
            return AirportMoveRuntime.TitleOf(Function);
        }

        internal void Interact()
        {
            if (Function != null) { AirportMoveRuntime.RunFunction(Function, true); }
        }

        internal bool CanUse()
        {
            return Function != null && !AirportAnimMenu.IsOpen;
        }

        internal void Hover(bool on)
        {
            // Does nothing before an Attach with a live target or after Teardown, since both
            // fields are null then.
            if (_mpb == null || _meshes == null) { return; }
            try
            {
                // One shared block sets the interactable value to 1 on hover and 0 otherwise on
                // every renderer under the target; any exception is swallowed.
                _mpb.SetFloat(Item.PROPERTY_INTERACTABLE, on ? 1f : 0f);
                for (int i = 0; i < _meshes.Length; i++)
                {
                    if (_meshes[i] != null) { _meshes[i].SetPropertyBlock(_mpb); }
                }
            }
            catch { }
        }

        private void AddHook(GameObject go)
        {
            if (go == null) { return; }
            AirportFnHook hook = go.GetComponent<AirportFnHook>();
            // An existing hook is reused and re-owned, so a later prompt attaching to the same
            // object takes it over; Contains keeps the list free of duplicates.
            if (hook == null) { hook = go.AddComponent<AirportFnHook>(); }
            hook.Owner = this;
            if (!_hooks.Contains(hook)) { _hooks.Add(hook); }
        }

        private void HookChildColliders(GameObject target, GameObject hitbox)
        {
            if (target == null) { return; }
            Collider[] cols = target.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || cols[i].gameObject == null) { continue; }
                if (hitbox != null && cols[i].gameObject == hitbox) { continue; }
                if (cols[i].gameObject.name.StartsWith("AR_KioskPrompt", StringComparison.Ordinal)) { continue; }
                AddHook(cols[i].gameObject);
            }
        }

        private static GameObject BuildKioskHitbox(GameObject target)
        {
            // The layer comes from a kiosk found in the scene when there is one, else the Item
            // layer by name, and falls back to 0 when the name lookup gives -1.
            int layer = LayerMask.NameToLayer("Item");
            GameObject donor = DonorKiosk();
            if (donor != null) { layer = donor.layer; }
            if (layer < 0) { layer = 0; }

            Vector3 size = new Vector3(2.2f, 2.6f, 1.6f);
            Vector3 rootCenter = Vector3.zero;

            GameObject hitbox = new GameObject("AR_KioskPrompt");
            hitbox.transform.SetParent(target.transform, false);
            hitbox.transform.localRotation = Quaternion.identity;
            hitbox.transform.localScale = Vector3.one;
            hitbox.layer = layer;

            Bounds visualBounds;
            if (LayoutSkip.TryVisualBounds(target, out visualBounds))
            {
                // BoxCollider size is in local units, so world bounds are divided by the absolute
                // lossy scale per axis; width 2 at scale 2 gives 1, and near-zero scales keep the
                // world size.
                hitbox.transform.position = visualBounds.center;
                Vector3 worldSize = visualBounds.size;
                Vector3 lossyScale = target.transform.lossyScale;
                size = new Vector3(
                    Mathf.Abs(lossyScale.x) < 0.0001f ? worldSize.x : worldSize.x / Mathf.Abs(lossyScale.x),
                    Mathf.Abs(lossyScale.y) < 0.0001f ? worldSize.y : worldSize.y / Mathf.Abs(lossyScale.y),
                    Mathf.Abs(lossyScale.z) < 0.0001f ? worldSize.z : worldSize.z / Mathf.Abs(lossyScale.z));
            }
            else
            {
                // Without visual bounds the default 2.2 x 2.6 x 1.6 box is centred one unit above
                // the target's origin.
                hitbox.transform.localPosition = Vector3.zero;
                rootCenter = new Vector3(0f, 1f, 0f);
            }

            // Every axis gets 0.6 of padding and a floor: a 1.0-wide object becomes 1.6, a
            // 0.5-wide one 1.4, and the default size becomes 2.8 x 3.2 x 2.2.
            size.x = Mathf.Max(1.4f, size.x + 0.6f);
            size.y = Mathf.Max(1.8f, size.y + 0.6f);
            size.z = Mathf.Max(1.4f, size.z + 0.6f);

            BoxCollider box = hitbox.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            box.center = rootCenter;
            return hitbox;
        }

        // Only for its layer id.
        private static GameObject DonorKiosk()
        {
            AirportCheckInKiosk check = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
            if (check != null) { return check.gameObject; }
            AirportInviteFriendsKiosk invite = UnityEngine.Object.FindFirstObjectByType<AirportInviteFriendsKiosk>();
            return invite != null ? invite.gameObject : null;
        }
    }

    /// <summary>
    /// Put on hitbox and collider objects; every IInteractible call goes to Owner, and with no
    /// owner it is never interactible and reports "Open" as text and name.
    /// </summary>
    internal sealed class AirportFnHook : MonoBehaviour, IInteractible
    {
        internal AirportFnPrompt Owner;

        public bool IsInteractible(Character interactor)
        {
            return Owner != null && Owner.CanUse();
        }

        public void Interact(Character interactor)
        {
            if (Owner != null) { Owner.Interact(); }
        }

        public void HoverEnter()
        {
            if (Owner != null) { Owner.Hover(true); }
        }

        public void HoverExit()
        {
            if (Owner != null) { Owner.Hover(false); }
        }

        public Vector3 Center()
        {
            return transform.position;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public string GetInteractionText()
        {
            return Owner != null ? Owner.Text() : "Open";
        }

        public string GetName()
        {
            return Owner != null ? Owner.Title() : "Open";
        }
    }

}
