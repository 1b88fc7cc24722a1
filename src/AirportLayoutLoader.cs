/*
 * Finds the JSON text that drives the plugin's layout behaviours, and finds or removes scene
 * objects named by slash-separated paths. For behaviour JSON, sources are tried in this order: an
 * external functions file, the external override file, the embedded functions resource, and
 * finally the embedded default layout. Reading the embedded default layout also writes a copy of
 * it beside the assembly. A path segment may carry a "#n" sibling-index suffix, and names match
 * exactly or with spaces and underscores treated alike. Removal first lifts kept descendants out
 * of the target, then either deactivates and tags the target (when the editor plugin is loaded) or
 * destroys it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace telvedex.Airport_Remixed
{
    public static class AirportLayoutLoader
    {
        public const string OverrideFileName = "airport-layout.json";
        public const string DefaultFileName = "default-airport-layout.json";
        public const string FunctionsFileName = "default-airport-functions.json";
        /// <summary>
        /// If this exact resource name is absent, ReadEmbeddedLayout falls back to the first
        /// resource whose name ends with DefaultFileName.
        /// </summary>
        private const string EmbeddedResourceName = "telvedex.Airport_Remixed.Layout.default-airport-layout.json";
        private const string EmbeddedFunctionsName = "telvedex.Airport_Remixed.Layout.default-airport-functions.json";

        /// <summary>
        /// Returns the first source whose text contains a "functions" key, so the override file is
        /// used here only when it has one. If no source has one, the result is the embedded default
        /// layout, which may itself be null.
        /// </summary>
        internal static string LoadLayoutJsonForBehaviors()
        {
            // When the assembly location yields no directory, both external files are skipped and
            // only embedded resources are consulted.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            if (!string.IsNullOrEmpty(folder))
            {
                string externalFns = TryReadFile(Path.Combine(folder, FunctionsFileName));
                if (HasFunctionsKey(externalFns))
                {
                    return externalFns;
                }

                string externalMain = TryReadFile(Path.Combine(folder, OverrideFileName));
                if (HasFunctionsKey(externalMain))
                {
                    return externalMain;
                }
            }

            string fromEmbeddedFns = ReadEmbeddedFunctions();
            if (HasFunctionsKey(fromEmbeddedFns))
            {
                return fromEmbeddedFns;
            }

            return LoadLayoutJson(out _);
        }

        /// <summary>
        /// Gives null for an empty path, a missing file, or a read failure; only the read failure
        /// is logged.
        /// </summary>
        private static string TryReadFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning($"Could not read {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// This is a plain substring test rather than a JSON parse, so "functions" appearing as a
        /// quoted string value anywhere in the text also passes.
        /// </summary>
        private static bool HasFunctionsKey(string json)
        {
            return !string.IsNullOrEmpty(json) && json.IndexOf("\"functions\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns null when the resource is absent; unlike ReadEmbeddedLayout, it does not search
        /// for a resource with a similar name.
        /// </summary>
        private static string ReadEmbeddedFunctions()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedFunctionsName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns true whether or not any object matched, and also when the path is skipped
        /// through LayoutSkip.
        /// </summary>
        public static bool DestroyLayoutPath(string path)
        {
            if (LayoutSkip.ShouldSkipEdit(path))
            {
                return true;
            }

            // Targets are gathered before any change is made. Rescuing kept pieces reparents them
            // under the same parent whose children are being matched, so changing the hierarchy
            // while scanning would shift the child list.
            List<GameObject> targets = new List<GameObject>();
            CollectDestroyTargets(path, targets);
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                HideOrDestroy(targets[i], path);
            }

            return true;
        }

        private static void HideOrDestroy(GameObject target, string path)
        {
            if (target == null)
            {
                return;
            }

            // This must run first: Destroy removes all descendants and SetActive(false)
            // deactivates them, so kept pieces would be lost or hidden along with the target.
            RescueKeptChildren(target);

            // With the editor plugin present, the object stays in the scene but inactive and
            // without working colliders. Passing true also reaches colliders on already inactive
            // children. The AirportRemixedPiece stub records the path and a "destroy" op on the
            // object.
            if (IsAirportEditorLoaded())
            {
                Collider[] cols = target.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < cols.Length; c++)
                {
                    if (cols[c] != null)
                    {
                        cols[c].enabled = false;
                    }
                }

                target.SetActive(false);
                AirportRemixedPiece stub = target.GetComponent<AirportRemixedPiece>();
                if (stub == null)
                {
                    stub = target.AddComponent<AirportRemixedPiece>();
                }

                stub.source = path;
                stub.op = "destroy";
                AirportRemixedPlugin.Logger?.LogInfo($"Airport editor is loaded — hid '{path}' / '{target.name}' instead of destroying it.");
                return;
            }

            // Unity's Object.Destroy is deferred until the end of the current frame, so the object
            // still exists for the rest of this frame.
            UnityEngine.Object.Destroy(target);
        }

        /// <summary>
        /// Move kept pieces out of <paramref name="doomed"/> before it is hidden or destroyed.
        /// </summary>
        private static void RescueKeptChildren(GameObject doomed)
        {
            if (doomed == null)
            {
                return;
            }

            // Collects descendants whose stub has keepVanilla set and whose op is not "destroy".
            // The doomed object's own stub is excluded because it is the object being removed.
            List<Transform> roots = new List<Transform>();
            foreach (AirportRemixedPiece stub in doomed.GetComponentsInChildren<AirportRemixedPiece>(true))
            {
                if (stub == null || stub.gameObject == doomed)
                {
                    continue;
                }

                if (!stub.keepVanilla || string.Equals(stub.op, "destroy", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                roots.Add(stub.transform);
            }

            // A null parent means the doomed object is a scene root, so rescued pieces become
            // roots. Passing true to SetParent keeps their world position, rotation and scale.
            Transform parent = doomed.transform.parent;
            for (int i = 0; i < roots.Count; i++)
            {
                Transform t = roots[i];
                if (t == null)
                {
                    continue;
                }

                // Only the topmost kept pieces are moved, so nested kept pieces travel with their
                // kept ancestor and keep their hierarchy. For example, with kept A holding kept B,
                // B.IsChildOf(A) is true, so only A is reparented.
                bool nested = false;
                for (int j = 0; j < roots.Count; j++)
                {
                    if (i == j || roots[j] == null)
                    {
                        continue;
                    }

                    if (t.IsChildOf(roots[j]))
                    {
                        nested = true;
                        break;
                    }
                }

                if (!nested)
                {
                    t.SetParent(parent, true);
                }
            }
        }

        /// <summary>
        /// Remove runtime rope helpers and small stray "Cube" objects left at scene root.
        /// </summary>
        public static void CleanupRuntimeRopes()
        {
            // Only root objects of the active scene are examined, and roots that AirportRopeSpawn
            // reports as authored are left alone.
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid())
            {
                return;
            }

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root == null || AirportRopeSpawn.IsAuthored(root))
                {
                    continue;
                }

                if (LayoutSkip.IsRuntimeRope(root.name) || IsStrayOutsideCube(root))
                {
                    // The root's own name serves as the path recorded on the stub when the editor
                    // plugin is loaded.
                    HideOrDestroy(root, root.name);
                }
            }
        }

        /// <summary>
        /// Matches a root-level object named "Cube" or "Cube (…)" whose every lossyScale axis is
        /// under 2. For example, a scale of (1, 1, 1) qualifies, while (3, 1, 1) does not.
        /// </summary>
        private static bool IsStrayOutsideCube(GameObject go)
        {
            if (go == null || go.transform.parent != null)
            {
                return false;
            }

            string n = go.name;
            if (n != "Cube" && !n.StartsWith("Cube (", StringComparison.Ordinal))
            {
                return false;
            }

            Vector3 s = go.transform.lossyScale;
            return s.x < 2f && s.y < 2f && s.z < 2f;
        }

        /// <summary>
        /// Resolves a path into destroy targets in one of three ways. A leaf with a "#n" index
        /// gives at most one object, found through FindSceneObject. A path without a slash gives
        /// every scene root whose name matches exactly. Any other path gives every direct child of
        /// the resolved parent whose name loosely matches, so "Terminal/Big Bench" would remove
        /// both "Big Bench" and "Big_Bench" children.
        /// </summary>
        private static void CollectDestroyTargets(string path, List<GameObject> dest)
        {
            if (string.IsNullOrEmpty(path) || dest == null)
            {
                return;
            }

            int lastSlash = path.LastIndexOf('/');
            string parentPath = lastSlash < 0 ? string.Empty : path.Substring(0, lastSlash);
            ParseSegment(lastSlash < 0 ? path : path.Substring(lastSlash + 1), out string leafName, out int leafSibling);

            if (leafSibling >= 0)
            {
                GameObject exact = FindSceneObject(path);
                if (exact != null)
                {
                    dest.Add(exact);
                }
                return;
            }

            if (lastSlash < 0)
            {
                Scene scene = SceneManager.GetActiveScene();
                if (!scene.IsValid())
                {
                    return;
                }

                GameObject[] roots = scene.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++)
                {
                    if (roots[r] != null && roots[r].name == leafName)
                    {
                        dest.Add(roots[r]);
                    }
                }
                return;
            }

            // The parent is resolved through FindSceneObject, which yields only its first match,
            // so same-named parents beyond the first are not searched.
            GameObject parent = FindSceneObject(parentPath);
            if (parent == null)
            {
                return;
            }

            Transform p = parent.transform;
            for (int i = 0; i < p.childCount; i++)
            {
                Transform ch = p.GetChild(i);
                if (ch != null && NamesMatchLoose(ch.name, leafName))
                {
                    dest.Add(ch.gameObject);
                }
            }
        }

        /// <summary>
        /// Checks BepInEx's Chainloader plugin table for the editor plugin's key; any exception
        /// while reading it counts as not loaded.
        /// </summary>
        public static bool IsAirportEditorLoaded()
        {
            try
            {
                return BepInEx.Bootstrap.Chainloader.PluginInfos != null
                    && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("telvedex.Airport_Remixed_Editor");
            }
            catch
            {
                return false;
            }
        }

        public static GameObject FindSceneObject(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // GameObject.Find only returns active objects and would treat "#n" as a literal part
            // of the name, so indexed paths go straight to the manual walk.
            if (path.IndexOf('#') < 0)
            {
                GameObject found = GameObject.Find(path);
                if (found != null)
                {
                    return found;
                }
            }

            return FindIncludingInactive(path);
        }

        /// <summary>
        /// The first path segment must match a root by loose name and, if given, by sibling index.
        /// Roots are tried in scene order, and the first one whose full path walks through wins.
        /// </summary>
        private static GameObject FindIncludingInactive(string path)
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || string.IsNullOrEmpty(path))
            {
                return null;
            }

            string[] parts = path.Split('/');

            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null || !SegmentMatches(roots[i].transform, parts[0]))
                {
                    continue;
                }

                GameObject walked = WalkPath(roots[i].transform, parts, 1);
                if (walked != null)
                {
                    return walked;
                }
            }

            return null;
        }

        /// <summary>
        /// The index names the next segment to resolve, and the current object is returned once
        /// every segment is consumed. Each level commits to a single child without backtracking, so
        /// a wrong pick at one level fails the whole walk under that root.
        /// </summary>
        private static GameObject WalkPath(Transform current, string[] parts, int index)
        {
            if (current == null)
            {
                return null;
            }

            if (index >= parts.Length)
            {
                return current.gameObject;
            }

            Transform child = FindChildSegment(current, parts[index]);
            if (child == null)
            {
                return null;
            }

            return WalkPath(child, parts, index + 1);
        }

        /// <summary>
        /// The child at the given sibling index wins if its name loosely matches; otherwise the
        /// first exact name match wins, then the first loose match. For "Gate#2", child 2 is
        /// returned when it is "Gate", and otherwise the first child named "Gate" is returned. For
        /// child segments the index is a preference, whereas SegmentMatches requires it for roots.
        /// </summary>
        private static Transform FindChildSegment(Transform parent, string segment)
        {
            if (parent == null || string.IsNullOrEmpty(segment))
            {
                return null;
            }

            ParseSegment(segment, out string name, out int sibling);
            if (sibling >= 0 && sibling < parent.childCount)
            {
                Transform atIndex = parent.GetChild(sibling);
                if (atIndex != null && NamesMatchLoose(atIndex.name, name))
                {
                    return atIndex;
                }
            }

            Transform loose = null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform ch = parent.GetChild(i);
                if (ch == null)
                {
                    continue;
                }

                if (ch.name == name)
                {
                    return ch;
                }

                if (loose == null && NamesMatchLoose(ch.name, name))
                {
                    loose = ch;
                }
            }

            return loose;
        }

        private static bool SegmentMatches(Transform t, string segment)
        {
            if (t == null)
            {
                return false;
            }

            ParseSegment(segment, out string name, out int sibling);
            if (!NamesMatchLoose(t.name, name))
            {
                return false;
            }

            return sibling < 0 || t.GetSiblingIndex() == sibling;
        }

        /// <summary>
        /// Comparison is case-sensitive; "Gate A" matches "Gate_A", but "gate_a" does not. Two
        /// nulls are equal through the first check.
        /// </summary>
        internal static bool NamesMatchLoose(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                return true;
            }

            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            string a2 = a.Replace(' ', '_');
            string b2 = b.Replace(' ', '_');
            return string.Equals(a2, b2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Splits at the last '#' only when it is neither the first nor the last character and the
        /// tail parses as an int. For example, "Gate#2" gives ("Gate", 2), "A#B#3" gives ("A#B",
        /// 3), and "#2" or "Gate#x" stay unchanged with sibling -1. "Gate#-1" strips the name to
        /// "Gate" but leaves sibling at -1.
        /// </summary>
        private static void ParseSegment(string segment, out string name, out int sibling)
        {
            name = segment;
            sibling = -1;
            int hash = segment.LastIndexOf('#');
            if (hash <= 0 || hash >= segment.Length - 1)
            {
                return;
            }

            if (!int.TryParse(segment.Substring(hash + 1), out int idx))
            {
                return;
            }

            name = segment.Substring(0, hash);
            sibling = idx;
        }

        /// <summary>
        /// Every call rewrites default-airport-layout.json beside the assembly with the embedded
        /// text, and a failed write is only logged. The returned text always comes from the
        /// embedded resource and may be null, while loadedFrom is set to the embedded label in
        /// either case.
        /// </summary>
        private static string LoadLayoutJson(out string loadedFrom)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string fromEmbedded = ReadEmbeddedLayout();
            if (!string.IsNullOrEmpty(fromEmbedded) && !string.IsNullOrEmpty(folder))
            {
                try
                {
                    File.WriteAllText(
                        Path.Combine(folder, DefaultFileName),
                        fromEmbedded,
                        Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    AirportRemixedPlugin.Logger?.LogWarning($"Could not write default airport layout: {ex.Message}");
                }
            }

            loadedFrom = "embedded default-airport-layout.json";
            return fromEmbedded;
        }

        private static string ReadEmbeddedLayout()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string res = EmbeddedResourceName;
            // When the exact name is missing, the first resource name ending with DefaultFileName
            // is used, compared without regard to case.
            if (asm.GetManifestResourceInfo(res) == null)
            {
                string[] names = asm.GetManifestResourceNames();
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] != null && names[i].EndsWith(DefaultFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        res = names[i];
                        break;
                    }
                }
            }

            using (Stream stream = asm.GetManifestResourceStream(res))
            {
                // Reached when neither the exact name nor any suffix match exists; the error is
                // logged and null is returned.
                if (stream == null)
                {
                    AirportRemixedPlugin.Logger?.LogError($"Embedded airport layout resource not found. Looked for '{EmbeddedResourceName}'.");
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
