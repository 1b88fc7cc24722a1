/*
 * Looks up materials and textures by name among loaded assets and scene renderers, then applies
 * them, along with colours, UV tiling and transparency settings, to a GameObject's renderers.
 * Lookups go through FindByName or FindTextureByName, which check a case-insensitive cache before
 * scanning and fall back to the first substring match when no exact name exists. The public Apply
 * methods gather renderers through GetRenderers, either the object's own or all of its
 * descendants, and write values only into the shader properties each material declares, so shaders
 * with differing property names are handled. RestoreSavedPieceColors replays each piece's saved
 * texture, colour and UV in that order.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// Finds a loaded material by name, copies it and assigns the copy to renderers,
    /// so each piece gets its own material instance.
    /// </summary>
    public static class LayoutMaterials
    {
        /// <summary>
        /// Keyed by the requested name with " (Instance)" removed and whitespace trimmed, and
        /// compared ignoring case, so "Brick (Instance)" and "brick" share one entry. A stored
        /// material that has since been destroyed compares equal to null under Unity's overloaded
        /// equality, so its entry triggers a fresh scan.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> NameCache =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Material>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Texture lookups use the same key form as NameCache, but FindTextureByName also stores
        /// partial matches, so the first substring hit for a name keeps being returned while that
        /// texture lives.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture> TextureCache =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Texture>(System.StringComparer.OrdinalIgnoreCase);

        public static void Apply(UnityEngine.GameObject target, string materialName)
        {
            Apply(target, materialName, false);
        }

        /// <summary>
        /// Each renderer gets its own fresh copy of the found material, so later colour or texture
        /// edits on one piece do not reach the source asset or other pieces. Nothing happens for a
        /// null target, an empty name, no renderers or no match, and exceptions are logged as
        /// warnings rather than thrown.
        /// </summary>
        public static void Apply(UnityEngine.GameObject target, string materialName, bool ownOnly)
        {
            if (target == null || string.IsNullOrEmpty(materialName))
                return;

            try
            {
                var renderers = GetRenderers(target, ownOnly);
                if (renderers == null || renderers.Length == 0)
                    return;

                UnityEngine.Material source = FindByName(materialName);
                if (source == null)
                {
                    AirportRemixedPlugin.Logger?.LogWarning($"Material not found by name (scene/loaded): {materialName}");
                    return;
                }

                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    // A new copy per renderer, rather than one copy shared by all of them, keeps
                    // the renderers independent of each other.
                    r.sharedMaterial = CopyMaterial(source);
                }
            }
            catch (System.Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning($"Failed to apply material '{materialName}' to '{target.name}': {ex.Message}");
            }
        }

        /// <summary>
        /// With ownOnly, only the object's own renderers are returned; otherwise its own plus every
        /// descendant's, with inactive children included because of the true argument.
        /// </summary>
        private static UnityEngine.Renderer[] GetRenderers(UnityEngine.GameObject target, bool ownOnly)
        {
            if (target == null) return null;
            return ownOnly
                ? target.GetComponents<UnityEngine.Renderer>()
                : target.GetComponentsInChildren<UnityEngine.Renderer>(true);
        }

        /// <summary>
        /// The copy takes the source's shader and property values, and its name drops any "
        /// (Instance)" suffix, e.g. "Floor (Instance)" becomes "Floor".
        /// </summary>
        private static UnityEngine.Material CopyMaterial(UnityEngine.Material source)
        {
            UnityEngine.Material copy = new UnityEngine.Material(source);
            copy.name = CleanMaterialName(source);
            return copy;
        }

        private static string CleanMaterialName(UnityEngine.Material mat)
        {
            if (mat == null || string.IsNullOrEmpty(mat.name))
                return string.Empty;

            return mat.name.Replace(" (Instance)", string.Empty).Trim();
        }

        /// <summary>
        /// True when the cleaned name equals the trimmed request ignoring case, or when the raw
        /// name equals the untouched request exactly and case-sensitively. Example: the request "
        /// Glass (Instance) " trims to "Glass", which matches materials named "glass" or "Glass
        /// (Instance)".
        /// </summary>
        private static bool MaterialNameEquals(UnityEngine.Material mat, string materialName, string trimmed)
        {
            if (mat == null || string.IsNullOrEmpty(mat.name))
                return false;

            return string.Equals(CleanMaterialName(mat), trimmed, System.StringComparison.OrdinalIgnoreCase)
                || mat.name == materialName;
        }

        private static UnityEngine.Material FindByName(string materialName)
        {
            // The request is cleaned the same way CleanMaterialName cleans material names, so
            // cache keys and comparisons all use one form.
            string trimmed = materialName.Replace(" (Instance)", string.Empty).Trim();
            if (NameCache.TryGetValue(trimmed, out UnityEngine.Material cached) && cached != null)
                return cached;

            UnityEngine.Material found = FindByNameUncached(materialName, trimmed);
            // Misses and partial matches are not cached, so a name that is never found exactly
            // repeats the full scene scan on every call, and a later exact material still wins.
            if (found != null && MaterialNameEquals(found, materialName, trimmed))
                NameCache[trimmed] = found;
            return found;
        }

        /// <summary>
        /// Scans in two passes: first every loaded Material object, assets included, then the
        /// shared materials of active scene renderers. An exact match returns at once from either
        /// pass; otherwise the first material whose raw name contains the trimmed request, ignoring
        /// case, is returned. An exception ends the scan and yields whatever partial was found so
        /// far, possibly null.
        /// </summary>
        private static UnityEngine.Material FindByNameUncached(string materialName, string trimmed)
        {
            UnityEngine.Material partial = null;

            try
            {
                foreach (var mat in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>())
                {
                    if (MaterialNameEquals(mat, materialName, trimmed))
                        return mat;

                    // Only the first partial hit is remembered, so scan order decides between
                    // several candidates. For example, "Metal" may partially match "Metal_Dark",
                    // but an exact "metal" found later, even in the renderer pass, still wins.
                    if (partial == null && mat != null && mat.name != null
                        && mat.name.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        partial = mat;
                }

                // This overload of FindObjectsByType returns active objects only.
                foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(UnityEngine.FindObjectsSortMode.None))
                {
                    if (r == null) continue;
                    var mats = r.sharedMaterials;
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var mat = mats[i];
                        if (MaterialNameEquals(mat, materialName, trimmed))
                            return mat;

                        if (partial == null && mat != null && mat.name != null
                            && mat.name.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            partial = mat;
                    }
                }
            }
            catch
            {
            }

            return partial;
        }

        /// <summary>
        /// Reapply captured color/texture/UV to every piece.
        /// </summary>
        public static void RestoreSavedPieceColors()
        {
            // FindObjectsInactive.Include lets hidden pieces get their saved look back too. A
            // piece is skipped entirely when LayoutSkip flags its name or its source.
            var pieces = UnityEngine.Object.FindObjectsByType<AirportRemixedPiece>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                var p = pieces[i];
                if (p == null) continue;
                if (LayoutSkip.IsAuthoredSplit(p.gameObject.name)) continue;
                if (LayoutSkip.IsVanillaAirportSeat(p.gameObject.name)) continue;
                if (LayoutSkip.ShouldSkipModifyLook(p.source)) continue;

                // The texture is written first, and the colour and UV below are then written onto
                // the same material instances.
                if (p.hasTexture && !string.IsNullOrEmpty(p.texture))
                    ApplyTexture(p.gameObject, p.texture);

                // A dummy captured colour is skipped alone; the saved UV below still applies.
                if (p.hasColor && !LayoutSkip.IsDummyCapturedColor(p.color))
                {
                    ApplyColorForced(p.gameObject, p.color);
                    // An alpha at or above 0.999 counts as opaque. A colour with alpha 0.5, for
                    // example, keeps the transparent setup that ApplyColorForced just applied and
                    // skips this step.
                    if (p.color.a >= 0.999f)
                        RestoreOpaque(p.gameObject);
                }

                if (p.hasUv)
                    ApplyUv(p.gameObject, p.tile, p.offset);
            }
        }

        /// <summary>
        /// Recognises the clear keywords "null", "none" and "(none)", ignoring case and surrounding
        /// whitespace. An empty or null name is not a clear request and returns false.
        /// </summary>
        public static bool IsNullTexture(string textureName)
        {
            if (string.IsNullOrEmpty(textureName)) return false;
            string trimmed = textureName.Trim();
            return string.Equals(trimmed, "null", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "none", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "(none)", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Apply a texture by asset name. Use "null" / "none" to clear.
        /// Preserves each material's color — does not apply material colors here.
        /// </summary>
        public static void ApplyTexture(UnityEngine.GameObject target, string textureName)
        {
            ApplyTexture(target, textureName, false);
        }

        /// <summary>
        /// The texture is resolved before renderers are gathered, so an unknown name logs a warning
        /// and changes nothing, while a clear keyword writes null into each material's primary
        /// slot. Renderers are edited through Renderer.materials, which gives each renderer its own
        /// material instances.
        /// </summary>
        public static void ApplyTexture(UnityEngine.GameObject target, string textureName, bool ownOnly)
        {
            if (target == null || string.IsNullOrEmpty(textureName))
                return;

            try
            {
                bool clear = IsNullTexture(textureName);
                UnityEngine.Texture texture = clear ? null : FindTextureByName(textureName);
                if (!clear && texture == null)
                {
                    AirportRemixedPlugin.Logger?.LogWarning($"Texture not found by name (scene/loaded): {textureName}");
                    return;
                }

                var renderers = GetRenderers(target, ownOnly);
                // Without ownOnly, the object's own renderers take precedence, and children are
                // textured only when the object itself has none. For example, a root with one
                // renderer and three child renderers gets the texture on the root alone.
                if (!ownOnly)
                {
                    var own = target.GetComponents<UnityEngine.Renderer>();
                    if (own != null && own.Length > 0)
                        renderers = own;
                }

                if (renderers == null) return;
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    var mats = r.materials;
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        ApplyTextureToMaterial(mats[i], texture);
                    }
                }
            }
            catch (System.Exception ex)
            {
                AirportRemixedPlugin.Logger?.LogWarning($"Failed to apply texture '{textureName}' to '{target.name}': {ex.Message}");
            }
        }

        /// <summary>Tint main color + emission on all renderer materials (own + children).</summary>
        public static void ApplyColorForced(UnityEngine.GameObject target, UnityEngine.Color color)
        {
            if (target == null) return;
            var renderers = GetRenderers(target, false);
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mats = r.materials;
                if (mats == null) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material's blend mode also follows the colour's alpha: transparent
                    // below 0.999, opaque otherwise.
                    ApplyColorToMaterialForced(mats[i], color);
                }
            }
        }

        public static void ApplyColor(UnityEngine.GameObject target, UnityEngine.Color color)
        {
            ApplyColor(target, color, false);
        }

        /// <summary>
        /// A lighter path than ApplyColorForced. Only _BaseColor, _Color and Material.color are
        /// set, emission is untouched, and alpha below 0.9 switches the material to transparent
        /// while higher alpha leaves its current blend setup alone. At alpha 0.95 a transparent
        /// material therefore stays transparent here, whereas the forced path would make it opaque.
        /// </summary>
        public static void ApplyColor(UnityEngine.GameObject target, UnityEngine.Color color, bool ownOnly)
        {
            if (target == null) return;

            var renderers = GetRenderers(target, ownOnly);
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mats = r.materials;
                if (mats == null) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    ApplyColorToMaterial(mats[i], color);
                    if (color.a < 0.9f)
                        ForceTransparent(mats[i]);
                }
            }
        }

        /// <summary>Apply uniform UV tiling on all renderer materials (own + children).</summary>
        public static void ApplyUv(UnityEngine.GameObject target, UnityEngine.Vector2 tile, UnityEngine.Vector2 offset)
        {
            ApplyUv(target, tile, offset, false);
        }

        public static void ApplyUv(UnityEngine.GameObject target, UnityEngine.Vector2 tile, UnityEngine.Vector2 offset, bool ownOnly)
        {
            if (target == null) return;
            // A tile shorter than about 0.01 (squared magnitude below 0.0001) is treated as unset
            // and becomes (1,1); a zero scale would stretch a single texel over the whole surface.
            if (tile.sqrMagnitude < 0.0001f) tile = UnityEngine.Vector2.one;

            var renderers = GetRenderers(target, ownOnly);
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    ApplyUvToMaterial(mats[i], tile, offset);
                }
            }
        }

        public static void RestoreOpaque(UnityEngine.GameObject target)
        {
            RestoreOpaque(target, false);
        }

        /// <summary>
        /// Works on Renderer.materials instances, so the shared material assets keep their own
        /// blend settings.
        /// </summary>
        public static void RestoreOpaque(UnityEngine.GameObject target, bool ownOnly)
        {
            if (target == null) return;

            var renderers = GetRenderers(target, ownOnly);
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null)
                        RestoreOpaque(mats[i]);
                }
            }
        }

        /// <summary>
        /// Sets both property conventions that may be present, _Surface to 1 and _Mode to 3, each
        /// only if the shader declares it. Blending becomes source alpha over one minus source
        /// alpha, depth writes are turned off, and the render queue moves to 3000, the Transparent
        /// queue, so the object draws after opaque geometry.
        /// </summary>
        private static void ForceTransparent(UnityEngine.Material mat)
        {
            if (mat == null) return;
            if (mat.HasProperty("_Surface"))
                mat.SetFloat("_Surface", 1f);
            if (mat.HasProperty("_Mode"))
                mat.SetFloat("_Mode", 3f);
            mat.SetOverrideTag("RenderType", "Transparent");
            if (mat.HasProperty("_SrcBlend"))
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend"))
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_ZWrite"))
                mat.SetInt("_ZWrite", 0);
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = 3000;
        }

        /// <summary>
        /// Reverses ForceTransparent: one/zero blending, depth writes back on, and the transparency
        /// keywords removed. It expects a non-null material, and its callers check for null first.
        /// </summary>
        private static void RestoreOpaque(UnityEngine.Material mat)
        {
            if (mat.HasProperty("_Surface"))
                mat.SetFloat("_Surface", 0f);
            if (mat.HasProperty("_Mode"))
                mat.SetFloat("_Mode", 0f);
            mat.SetOverrideTag("RenderType", "Opaque");
            if (mat.HasProperty("_SrcBlend"))
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty("_DstBlend"))
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            if (mat.HasProperty("_ZWrite"))
                mat.SetInt("_ZWrite", 1);
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Only queues in the transparent range are moved back to 2000, the Geometry queue; an
            // alpha-tested material at 2450, for example, keeps its queue.
            if (mat.renderQueue >= 3000)
                mat.renderQueue = 2000;
        }

        private static void ApplyColorToMaterial(UnityEngine.Material mat, UnityEngine.Color color)
        {
            SetColorIfPresent(mat, "_BaseColor", color);
            SetColorIfPresent(mat, "_Color", color);
            // The Material.color assignment is wrapped, so a failure there does not undo the
            // property writes above.
            try { mat.color = color; } catch { }
        }

        /// <summary>
        /// Covers more colour property names than ApplyColorToMaterial, so shaders that use tint
        /// properties follow the colour too. It then sets the blend mode from the colour's alpha.
        /// </summary>
        private static void ApplyColorToMaterialForced(UnityEngine.Material mat, UnityEngine.Color color)
        {
            if (mat == null) return;
            SetColorIfPresent(mat, "_BaseColor", color);
            SetColorIfPresent(mat, "_Color", color);
            SetColorIfPresent(mat, "_Tint", color);
            SetColorIfPresent(mat, "_TintColor", color);
            SetColorIfPresent(mat, "_ColorTint", color);
            SetColorIfPresent(mat, "_MainColor", color);
            if (mat.HasProperty("_EmissionColor"))
            {
                var emi = color;
                var prevEmi = mat.GetColor("_EmissionColor");
                // Existing HDR intensity is kept: if the old emission's brightest channel exceeds
                // 1, the new colour is scaled by it. For example, old emission (0, 2, 4) and
                // colour (1, 0.5, 0, 1) give (4, 2, 0, 4), while an old maximum of 1 or less
                // leaves the colour unscaled.
                float max = prevEmi.maxColorComponent;
                if (max > 1f) emi *= max;
                mat.SetColor("_EmissionColor", emi);
            }
            try { mat.color = color; } catch { }
            if (color.a < 0.999f) ForceTransparent(mat);
            else RestoreOpaque(mat);
        }

        private static void SetColorIfPresent(UnityEngine.Material mat, string name, UnityEngine.Color color)
        {
            if (mat != null && mat.HasProperty(name))
                mat.SetColor(name, color);
        }

        /// <summary>
        /// The main-texture scale and offset are set first, then those of each named map the shader
        /// declares, so normal and emission maps stay aligned with the albedo.
        /// </summary>
        private static void ApplyUvToMaterial(UnityEngine.Material mat, UnityEngine.Vector2 tile, UnityEngine.Vector2 offset)
        {
            try
            {
                mat.mainTextureScale = tile;
                mat.mainTextureOffset = offset;
            }
            catch { }

            SetTextureSt(mat, "_MainTex", tile, offset);
            SetTextureSt(mat, "_BaseMap", tile, offset);
            SetTextureSt(mat, "_BumpMap", tile, offset);
            SetTextureSt(mat, "_EmissionMap", tile, offset);
        }

        private static void SetTextureSt(UnityEngine.Material mat, string name, UnityEngine.Vector2 tile, UnityEngine.Vector2 offset)
        {
            if (!mat.HasProperty(name)) return;
            try
            {
                mat.SetTextureScale(name, tile);
                mat.SetTextureOffset(name, offset);
            }
            catch { }
        }

        /// <summary>
        /// Cleaned and cached like FindByName, but every non-null result is stored, partial matches
        /// included.
        /// </summary>
        private static UnityEngine.Texture FindTextureByName(string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
                return null;

            string trimmed = textureName.Replace(" (Instance)", string.Empty).Trim();
            if (TextureCache.TryGetValue(trimmed, out var cached) && cached != null)
                return cached;

            var found = FindTextureUncached(trimmed);
            if (found != null)
                TextureCache[trimmed] = found;
            return found;
        }

        /// <summary>
        /// The first pass looks only at loaded Texture2D objects. The second reads the albedo
        /// texture of each active renderer's shared materials, which can be any Texture type. An
        /// exact cleaned-name match returns immediately; otherwise the first containing match is
        /// returned, and an exception ends the search with that partial.
        /// </summary>
        private static UnityEngine.Texture FindTextureUncached(string trimmed)
        {
            UnityEngine.Texture partial = null;

            try
            {
                foreach (var tex in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Texture2D>())
                {
                    if (tex == null || string.IsNullOrEmpty(tex.name))
                        continue;
                    string cleanName = tex.name.Replace(" (Instance)", string.Empty).Trim();
                    if (string.Equals(cleanName, trimmed, System.StringComparison.OrdinalIgnoreCase))
                        return tex;
                    if (partial == null && cleanName.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        partial = tex;
                }

                var renderers = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(UnityEngine.FindObjectsSortMode.None);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    var mats = renderers[i].sharedMaterials;
                    if (mats == null) continue;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        var tex = ReadAlbedo(mats[m]);
                        if (tex == null || string.IsNullOrEmpty(tex.name)) continue;
                        string cleanName = tex.name.Replace(" (Instance)", string.Empty).Trim();
                        if (string.Equals(cleanName, trimmed, System.StringComparison.OrdinalIgnoreCase))
                            return tex;
                        if (partial == null && cleanName.IndexOf(trimmed, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            partial = tex;
                    }
                }
            }
            catch { }

            return partial;
        }

        /// <summary>
        /// Returns the first non-null texture among _TextureSample0, _BaseMap and _MainTex, then
        /// falls back to Material.mainTexture. Any exception gives null.
        /// </summary>
        private static UnityEngine.Texture ReadAlbedo(UnityEngine.Material mat)
        {
            if (mat == null) return null;
            try
            {
                if (mat.HasProperty("_TextureSample0"))
                {
                    var t = mat.GetTexture("_TextureSample0");
                    if (t != null) return t;
                }
                if (mat.HasProperty("_BaseMap"))
                {
                    var t = mat.GetTexture("_BaseMap");
                    if (t != null) return t;
                }
                if (mat.HasProperty("_MainTex"))
                {
                    var t = mat.GetTexture("_MainTex");
                    if (t != null) return t;
                }
                return mat.mainTexture;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes into exactly one slot, the one chosen by PrimaryTextureSlot. Only a material that
        /// declares none of those slots falls back to Material.mainTexture, and a null texture
        /// clears the slot.
        /// </summary>
        private static void ApplyTextureToMaterial(UnityEngine.Material mat, UnityEngine.Texture tex)
        {
            if (mat == null) return;

            string slot = PrimaryTextureSlot(mat);
            if (!string.IsNullOrEmpty(slot))
            {
                SetTextureSlot(mat, slot, tex);
                return;
            }

            try { mat.mainTexture = tex; } catch { }
        }

        /// <summary>
        /// The priority order decides which slot a texture lands in when a shader declares several.
        /// _BaseColorMap is checked here even though ReadAlbedo does not read it.
        /// </summary>
        private static string PrimaryTextureSlot(UnityEngine.Material mat)
        {
            if (mat == null) return string.Empty;
            if (mat.HasProperty("_TextureSample0")) return "_TextureSample0";
            if (mat.HasProperty("_BaseMap")) return "_BaseMap";
            if (mat.HasProperty("_BaseColorMap")) return "_BaseColorMap";
            if (mat.HasProperty("_MainTex")) return "_MainTex";
            return string.Empty;
        }

        private static void SetTextureSlot(UnityEngine.Material mat, string name, UnityEngine.Texture tex)
        {
            if (mat == null || string.IsNullOrEmpty(name) || !mat.HasProperty(name)) return;
            try { mat.SetTexture(name, tex); } catch { }
        }
    }
}
