/*
 * Runs the remixed airport load as a coroutine. It waits for the vanilla airport map, builds the
 * layout and then removes the vanilla objects it no longer uses. Then it hangs ropes, waits for
 * the local character and marks the scene ready, while OnGUI draws a full-screen status panel.
 * While the layout is applied, DeferDestroy only hides and queues objects, so GetTemplate can
 * still copy them from the live scene into an inactive holder. Run clears the templates after the
 * bake and before the queued destroys run, and Cancel stops everything without destroying what was
 * queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    internal static class AirportLayoutLoadFlow
    {
        /// <summary>
        /// Template copies keyed by scene path with ordinal comparison; an entry whose object was
        /// destroyed is treated as missing and rebuilt by GetTemplate.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Paths queued by DeferDestroy while deferral is on; FlushDestroys destroys them in the
        /// order they were added.
        /// </summary>
        private static readonly List<string> DeferredDestroys = new List<string>();
        /// <summary>
        /// Inactive root that parents every template copy; destroying it in ClearTemplates removes
        /// all templates at once.
        /// </summary>
        private static GameObject _holder;
        private static bool _deferDestroy;
        private static bool _showHud;
        private static bool _loopsReady;
        private static string _status = string.Empty;
        private static Texture2D _pixel;

        /// <summary>
        /// True only after Run has finished every step; Cancel sets it back to false.
        /// </summary>
        internal static bool LoopsReady => _loopsReady;

        internal static IEnumerator Run()
        {
            _showHud = true;
            _loopsReady = false;
            _status = "Waiting for vanilla airport…";
            var wait = 0;
            // Polls once per frame for at most 90 frames, then carries on even if the map was
            // never found.
            while (AirportLayoutLoader.FindSceneObject("Map/BL_Airport") == null && wait < 90)
            {
                wait++;
                yield return null;
            }

            yield return null;
            BeginTemplates();
            // From here until the bake ends, vanilla objects marked for removal stay in the scene,
            // hidden, so they can still be found and copied as templates.
            _deferDestroy = true;
            DeferredDestroys.Clear();
            AirportPhotoboothLoad.CaptureVanilla();
            AirportPickupLoad.Clear();

            _status = "Copying objects from vanilla…";
            // Yielding after each status change gives OnGUI a frame to show the new text before
            // the blocking step that follows.
            yield return null;
            BakedAirportLayout.Apply();

            // Templates are dropped before the queued destroys run, so no copy outlives the bake.
            ClearTemplates();
            _status = "Removing unused vanilla…";
            yield return null;
            _deferDestroy = false;
            FlushDestroys();

            yield return null;
            _status = "Hanging ropes…";
            // Steps the rope coroutine by hand and passes on each yielded value, so its own waits
            // are honoured by whatever runs this coroutine.
            var hang = AirportRopeSpawn.WaitAndHang();
            while (hang.MoveNext())
            {
                yield return hang.Current;
            }

            // The panel is hidden before waiting for the character, so the game view is visible
            // during this wait.
            _showHud = false;
            _status = string.Empty;
            var waitChar = 0;
            // Waits at most 300 frames; the retries below run even if no local character appeared.
            while (Character.localCharacter == null && waitChar < 300)
            {
                waitChar++;
                yield return null;
            }

            // Ten more frames pass before rope hanging is retried and pickups are reapplied.
            for (var i = 0; i < 10; i++)
            {
                yield return null;
            }

            AirportRopeSpawn.RetryHang();
            AirportPickupLoad.Reapply();
            _loopsReady = true;
            AirportMoveRuntime.NotifySceneReady();
        }

        /// <summary>
        /// Ends the load early: hides the panel, turns deferral off, forgets queued paths without
        /// destroying them and destroys all templates.
        /// </summary>
        internal static void Cancel()
        {
            _showHud = false;
            _loopsReady = false;
            _deferDestroy = false;
            DeferredDestroys.Clear();
            ClearTemplates();
        }

        internal static bool TryAbsorbExplodedRigChild(string parent, string source, string name)
        {
            return false;
        }

        /// <summary>
        /// Returns a cached inactive copy of the scene object at source, or builds one. Networked
        /// descendants are moved out and the remaining view IDs are zeroed during Instantiate, so
        /// the copy carries neither; both are put back afterwards.
        /// </summary>
        internal static GameObject GetTemplate(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            GameObject cached;
            if (Templates.TryGetValue(source, out cached) && cached != null)
            {
                return cached;
            }

            var live = AirportLayoutLoader.FindSceneObject(source);
            if (live == null)
            {
                return null;
            }

            var holder = GetHolder();
            var detached = new List<Transform>();
            var parents = new List<Transform>();
            var indexes = new List<int>();
            // Each moved child's old parent and sibling index are recorded at the same list
            // position, for RestoreDetachedChildren.
            DetachNetworkedChildren(live.transform, detached, parents, indexes);
            var views = live.GetComponentsInChildren<PhotonView>(true);
            var viewIds = new int[views.Length];
            for (var i = 0; i < views.Length; i++)
            {
                // Null views and views whose ID is already 0 are left untouched and are not
                // restored below.
                viewIds[i] = views[i] != null ? views[i].ViewID : 0;
                if (views[i] != null && viewIds[i] != 0)
                {
                    views[i].ViewID = 0;
                }
            }

            GameObject copy = null;
            // The finally block gives the live object its view IDs and children back even if
            // Instantiate throws.
            try
            {
                copy = UnityEngine.Object.Instantiate(live);
            }
            finally
            {
                for (var i = 0; i < views.Length; i++)
                {
                    if (views[i] != null && viewIds[i] != 0)
                    {
                        views[i].ViewID = viewIds[i];
                    }
                }

                RestoreDetachedChildren(detached, parents, indexes);
            }

            if (copy == null)
            {
                return null;
            }

            // Any PhotonView still on the copy, such as one on its root, is removed so the
            // template holds no networked component.
            var copyViews = copy.GetComponentsInChildren<PhotonView>(true);
            for (var i = 0; i < copyViews.Length; i++)
            {
                if (copyViews[i] != null)
                {
                    UnityEngine.Object.Destroy(copyViews[i]);
                }
            }

            // For a live object named "Gate" the template is named "Gate_ARTemplate"; false keeps
            // its local transform under the inactive holder.
            copy.name = live.name + "_ARTemplate";
            copy.transform.SetParent(holder.transform, false);
            copy.SetActive(false);
            Templates[source] = copy;
            return copy;
        }

        /// <summary>
        /// Returns the live object at path if it exists, otherwise a fresh clone of a template for
        /// it. If no template exists for the full path, it looks up the last segment as a child of
        /// the parent path's template.
        /// </summary>
        internal static GameObject FindOrCloneForModify(string path)
        {
            var live = AirportLayoutLoader.FindSceneObject(path);
            if (live != null)
            {
                return live;
            }

            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var template = GetTemplate(path);
            if (template == null)
            {
                // For "Map/A/B" the parent template is "Map/A" and the child is "B"; a path with
                // no slash, or only a leading one, skips this fallback.
                var lastSlash = path.LastIndexOf('/');
                if (lastSlash > 0)
                {
                    var parentTemplate = GetTemplate(path.Substring(0, lastSlash));
                    var childName = path.Substring(lastSlash + 1);
                    if (parentTemplate != null && !string.IsNullOrEmpty(childName))
                    {
                        var child = parentTemplate.transform.Find(childName);
                        if (child == null)
                        {
                            // When Find fails, direct children are scanned by exact name, and the
                            // last match wins.
                            for (var i = 0; i < parentTemplate.transform.childCount; i++)
                            {
                                var candidate = parentTemplate.transform.GetChild(i);
                                if (candidate != null && candidate.name == childName)
                                {
                                    child = candidate;
                                }
                            }
                        }

                        template = child != null ? child.gameObject : null;
                    }
                }
            }

            if (template == null)
            {
                return null;
            }

            // The clone has no parent and is named after the last path segment, e.g. "B" for
            // "Map/A/B"; it is activated even though templates are stored inactive.
            var clone = UnityEngine.Object.Instantiate(template);
            var views = clone.GetComponentsInChildren<PhotonView>(true);
            for (var i = 0; i < views.Length; i++)
            {
                if (views[i] != null)
                {
                    UnityEngine.Object.Destroy(views[i]);
                }
            }

            var slash = path.LastIndexOf('/');
            clone.name = slash < 0 ? path : path.Substring(slash + 1);
            clone.SetActive(true);
            AirportRemixedPlugin.Logger?.LogWarning("Recreated missing modify target from template: " + path);
            return clone;
        }

        /// <summary>
        /// Moves each PhotonView-bearing descendant of root, but not root itself, to the scene
        /// root, keeping its world pose. A view already under a moved transform is skipped, since
        /// it left together with that ancestor.
        /// </summary>
        private static void DetachNetworkedChildren(Transform root, List<Transform> detached, List<Transform> parents, List<int> indexes)
        {
            if (root == null)
            {
                return;
            }

            var views = root.GetComponentsInChildren<PhotonView>(true);
            for (var i = 0; i < views.Length; i++)
            {
                var view = views[i];
                if (view == null || view.transform == root)
                {
                    continue;
                }

                var t = view.transform;
                var insideDetached = false;
                for (var j = 0; j < detached.Count; j++)
                {
                    if (detached[j] != null && t.IsChildOf(detached[j]))
                    {
                        insideDetached = true;
                        break;
                    }
                }

                if (insideDetached)
                {
                    continue;
                }

                detached.Add(t);
                parents.Add(t.parent);
                indexes.Add(t.GetSiblingIndex());
                t.SetParent(null, true);
            }
        }

        private static void RestoreDetachedChildren(List<Transform> detached, List<Transform> parents, List<int> indexes)
        {
            // Uses the parent stored at the same list position; a missing entry reparents to the
            // scene root.
            if (detached == null)
            {
                return;
            }

            // Restored last-detached first: each index was taken after the earlier siblings had
            // left, so it only holds once they are back.
            for (var i = detached.Count - 1; i >= 0; i--)
            {
                var t = detached[i];
                if (t == null)
                {
                    continue;
                }

                var parent = i < parents.Count ? parents[i] : null;
                t.SetParent(parent, true);
                if (parent != null && i < indexes.Count)
                {
                    // The index is clamped in case the parent's child count changed while the
                    // child was away.
                    t.SetSiblingIndex(Mathf.Clamp(indexes[i], 0, parent.childCount - 1));
                }
            }
        }

        /// <summary>
        /// Returns false when deferral is off or path is empty. Otherwise it hides the object if
        /// found and queues the path, returning true even if nothing was found.
        /// </summary>
        internal static bool DeferDestroy(string path)
        {
            if (!_deferDestroy || string.IsNullOrEmpty(path))
            {
                return false;
            }

            var live = AirportLayoutLoader.FindSceneObject(path);
            if (live != null)
            {
                live.SetActive(false);
            }

            DeferredDestroys.Add(path);
            return true;
        }

        /// <summary>
        /// Does nothing while the panel is hidden; otherwise it covers the whole screen in a
        /// near-opaque dark brown and centres the title and current status in light tan.
        /// </summary>
        internal static void OnGUI()
        {
            if (!_showHud)
            {
                return;
            }

            if (_pixel == null)
            {
                // A 1x1 white texture is created once and tinted through GUI.color to fill the
                // screen.
                _pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _pixel.SetPixel(0, 0, Color.white);
                _pixel.Apply();
            }

            var prev = GUI.color;
            GUI.color = new Color(0.12f, 0.08f, 0.05f, 0.92f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _pixel);
            GUI.color = new Color(0.93f, 0.86f, 0.74f, 1f);
            var titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.alignment = TextAnchor.MiddleCenter;
            titleStyle.fontSize = 28;
            titleStyle.fontStyle = FontStyle.Bold;
            GUI.Label(new Rect(0f, Screen.height * 0.5f - 46f, Screen.width, 40f), "Airport Remixed", titleStyle);
            var statusStyle = new GUIStyle(GUI.skin.label);
            statusStyle.alignment = TextAnchor.MiddleCenter;
            statusStyle.fontSize = 18;
            GUI.Label(new Rect(0f, Screen.height * 0.5f + 4f, Screen.width, 32f), _status, statusStyle);
            // GUI.color is restored so later GUI drawing is not tinted.
            GUI.color = prev;
        }

        private static void BeginTemplates()
        {
            ClearTemplates();
            GetHolder();
        }

        /// <summary>
        /// The holder is created inactive on first use, and again after ClearTemplates has
        /// destroyed it.
        /// </summary>
        private static GameObject GetHolder()
        {
            if (_holder != null)
            {
                return _holder;
            }

            _holder = new GameObject("AR_LayoutTemplates");
            _holder.SetActive(false);
            return _holder;
        }

        private static void ClearTemplates()
        {
            Templates.Clear();
            if (_holder != null)
            {
                UnityEngine.Object.Destroy(_holder);
                _holder = null;
            }
        }

        private static void FlushDestroys()
        {
            for (var i = 0; i < DeferredDestroys.Count; i++)
            {
                AirportLayoutLoader.DestroyLayoutPath(DeferredDestroys[i]);
            }

            DeferredDestroys.Clear();
        }
    }
}
