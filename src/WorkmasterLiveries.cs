/*
 * Swaps the Workmaster truck's material textures for textures named after a livery id, which come
 * from asset bundles loaded on first need, and can also override the glossiness of paint
 * materials. A Harmony postfix on Vehicle.SetColors only raises the Pending flag for Workmaster
 * entities. Apply does the per-vehicle work and keeps a State per entity id that remembers each
 * renderer's first-seen materials, so clearing the livery puts them back. Cloned materials and
 * looked-up textures are cached in static tables shared by all trucks. Prune drops states whose
 * entity reference compares equal to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace SELREFEN.Workmaster
{
    // Livery kits replace the truck's material textures with textures from asset bundles,
    // chosen by the BwLivery property; BwLiveryGloss optionally sets the paint glossiness.
    // Lamp materials are left untouched. Any error disables the feature with one log line.
    [HarmonyPatch(typeof(Vehicle), "SetColors")]
    internal static class WorkmasterSetColorsLiveryPatch
    {
        /// <summary>
        /// Only sets Pending for Workmaster trucks; it does no material work itself and never
        /// clears the flag.
        /// </summary>
        private static void Postfix(Vehicle __instance)
        {
            if (__instance == null || !(__instance.entity is EntitySELREFENWorkmaster)) return;
            WorkmasterLiveries.Pending = true;
        }
    }

    internal static class WorkmasterLiveries
    {
        internal const string BundleFile = "SELREFENWorkmasterLiveries.unity3d";
        /// <summary>
        /// The base BundleFile name also matches this pattern, which is why LoadBundles skips this
        /// mod's own folder when scanning for add-ons.
        /// </summary>
        internal const string AddOnBundlePattern = "SELREFENWorkmasterLiveries*.unity3d";
        internal const string LiveryProperty = "BwLivery";
        internal const string GlossProperty = "BwLiveryGloss";
        internal static string ModPath;
        internal static bool Pending;

        /// <summary>
        /// Only these two texture slots are looked up in a kit; any other map on a material stays
        /// as it is.
        /// </summary>
        private static readonly string[] TextureProperties = { "_MainTex", "_BumpMap" };

        private static readonly string[] LampPrefixes = { "BW_WM_Lamp", "BW_WM_Amber" };
        private static readonly string[] PaintPrefixes = { "BW_WM_Paint", "BW_WM_Mixer_Paint" };

        /// <summary>
        /// Found textures, keyed by full asset name of the form livery_&lt;id&gt;__&lt;original
        /// texture name&gt;.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Names already searched for and not found, so a texture missing from every kit costs one
        /// bundle search only.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Key is source instance id|livery id|gloss; the value is the clone, or the source itself
        /// when the kit changes nothing on it.
        /// </summary>
        private static readonly Dictionary<string, Material> clones = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by entityId; an entry is replaced when that id now belongs to a different entity
        /// object.
        /// </summary>
        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        private static readonly List<AssetBundle> bundles = new List<AssetBundle>();
        /// <summary>
        /// Set on the first bundle load attempt and never reset, so bundles are not retried even if
        /// none loaded.
        /// </summary>
        private static bool bundleTried;
        /// <summary>
        /// Once set by any exception in Apply, Apply returns at once for the rest of the session.
        /// </summary>
        private static bool disabled;

        internal static void Apply(EntityVehicle vehicle)
        {
            if (disabled || vehicle == null || vehicle.vehicle == null) return;
            try
            {
                ItemValue iv = vehicle.vehicle.itemValue;
                // An empty livery id means no livery, and the recorded original materials are put
                // back.
                string id = iv != null ? (iv.GetPropertyOverride(LiveryProperty, "") ?? "") : "";
                string gloss = iv != null ? (iv.GetPropertyOverride(GlossProperty, "") ?? "") : "";
                State state;
                if (!states.TryGetValue(vehicle.entityId, out state) || state.Entity != vehicle)
                {
                    state = new State { Entity = vehicle };
                    states[vehicle.entityId] = state;
                }
                float now = Time.realtimeSinceStartup;
                // Fast path: while livery and gloss stay the same, the renderer scan runs at most
                // once every 5 real-time seconds per truck.
                if (state.Livery == id && state.Gloss == gloss && now < state.NextFullCheck) return;

                state.NextFullCheck = now + 5f;
                // Inactive children are included so parts hidden right now still get the livery.
                Renderer[] renderers = vehicle.GetComponentsInChildren<Renderer>(true);
                // Same livery and gloss with a changed renderer count, such as parts added after
                // the last pass, still forces a full pass.
                if (state.Livery == id && state.Gloss == gloss && state.Renderers == renderers.Length)
                    return;
                int replaced = 0;
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer renderer = renderers[r];
                    if (renderer == null) continue;
                    Material[] originals;
                    // Materials are recorded the first time a renderer is seen, before any
                    // replacement, and every later livery is built from them, so switching
                    // liveries never clones a clone.
                    if (!state.Originals.TryGetValue(renderer, out originals))
                    {
                        originals = renderer.sharedMaterials;
                        state.Originals[renderer] = originals;
                    }
                    Material[] current = renderer.sharedMaterials;
                    Material[] replacement = null;
                    // Only slots present in both arrays are touched, in case the renderer's
                    // material count differs from the recorded one.
                    for (int m = 0; m < current.Length && m < originals.Length; m++)
                    {
                        Material source = originals[m];
                        if (source == null || IsLamp(source)) continue;
                        // A slot currently holding a lamp material is left alone even when its
                        // original was not a lamp.
                        if (current[m] != null && IsLamp(current[m])) continue;
                        Material next = id.Length == 0 ? source : LiveryMaterial(source, id, gloss);
                        // Counts slots whose target differs from the original, not slots written
                        // this pass, so the log reports the livery's full coverage.
                        if (next != source) replaced++;
                        if (next == current[m]) continue;
                        // The array is copied on the first change and assigned once per renderer;
                        // renderers with no change are not written.
                        if (replacement == null) replacement = (Material[])current.Clone();
                        replacement[m] = next;
                    }
                    if (replacement != null) renderer.sharedMaterials = replacement;
                }
                // Only a change of livery or gloss is logged; a pass caused by a renderer count
                // change alone is silent.
                bool changed = state.Livery != id || state.Gloss != gloss;
                state.Livery = id;
                state.Gloss = gloss;
                state.Renderers = renderers.Length;
                if (changed)
                    Debug.Log("[SELREFEN Workmaster] Livery " + (id.Length == 0 ? "removed, the Commandery look restored" : "'" + id + "' applied") +
                        " on entity " + vehicle.entityId + ": " + replaced + " material slots, " + renderers.Length + " renderers.");
            }
            catch (Exception e)
            {
                // Any failure turns the feature off for good, so a bad kit logs one error instead
                // of one per call.
                disabled = true;
                Debug.LogError("[SELREFEN Workmaster] Liveries disabled: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void Prune()
        {
            if (states.Count == 0) return;
            // Keys are gathered first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated.
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, State> pair in states)
                if (pair.Value.Entity == null) dead.Add(pair.Key);
            for (int i = 0; i < dead.Count; i++) states.Remove(dead[i]);
        }

        private sealed class State
        {
            public EntityVehicle Entity;
            public float NextFullCheck;
            public string Livery = "";
            public string Gloss = "";
            /// <summary>
            /// Starts at -1 so the count check in Apply cannot match before the first real pass.
            /// </summary>
            public int Renderers = -1;
            public readonly Dictionary<Renderer, Material[]> Originals = new Dictionary<Renderer, Material[]>();
        }

        private static bool StartsWithAny(string name, string[] prefixes)
        {
            for (int i = 0; i < prefixes.Length; i++)
                if (name.StartsWith(prefixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool IsLamp(Material material)
        {
            return StartsWithAny(material.name, LampPrefixes);
        }

        private static bool IsPaint(Material material)
        {
            return StartsWithAny(material.name, PaintPrefixes);
        }

        /// <summary>
        /// Returns a copy of source carrying kit textures and/or gloss, or source itself when the
        /// kit has nothing for it; both results are cached.
        /// </summary>
        private static Material LiveryMaterial(Material source, string id, string gloss)
        {
            // Cached per source material instance, livery id and gloss value.
            string key = source.GetInstanceID() + "|" + id + "|" + gloss;
            Material clone;
            if (clones.TryGetValue(key, out clone)) return clone;

            Material material = null;
            for (int i = 0; i < TextureProperties.Length; i++)
            {
                string property = TextureProperties[i];
                if (!source.HasProperty(property)) continue;
                Texture original = source.GetTexture(property);
                // For example, with livery id red and a _MainTex named paint_d, the asset looked
                // up is livery_red__paint_d.
                Texture2D livery = original == null ? null : LiveryTexture(id, original.name);
                if (livery == null) continue; // no texture in the kit: keep the original map
                if (material == null)
                {
                    material = new Material(source);
                    material.name = source.name + " (livery " + id + ")";
                }
                material.SetTexture(property, livery);
            }
            float parsed;
            // Gloss applies only to paint materials that have _Glossiness and only when the value
            // parses in invariant culture; 0.8 sets 0.8, 1.5 is clamped to 1, and text that does
            // not parse is ignored.
            if (gloss.Length > 0 && IsPaint(source) && source.HasProperty("_Glossiness") &&
                float.TryParse(gloss, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                if (material == null)
                {
                    material = new Material(source);
                    material.name = source.name + " (livery " + id + ")";
                }
                material.SetFloat("_Glossiness", Mathf.Clamp01(parsed));
            }

            // Caching source itself means a material the kit cannot change is not inspected again.
            clone = material ?? source;
            clones[key] = clone;
            return clone;
        }

        private static Texture2D LiveryTexture(string id, string original)
        {
            string name = "livery_" + id + "__" + original;
            Texture2D texture;
            if (textures.TryGetValue(name, out texture)) return texture;
            if (missing.Contains(name)) return null;
            // Bundles are loaded on the first lookup that misses both caches, not at startup.
            if (!bundleTried)
            {
                bundleTried = true;
                LoadBundles();
            }
            texture = null;
            // The first bundle holding the name wins; the base bundle is added first, so it takes
            // precedence over add-ons, which follow loaded mod order and file listing order.
            for (int i = 0; i < bundles.Count && texture == null; i++)
                texture = bundles[i].LoadAsset<Texture2D>(name);
            if (texture == null) missing.Add(name);
            else textures[name] = texture;
            return texture;
        }

        private static void LoadBundles()
        {
            // The base bundle is expected at ModPath/Resources/BundleFile.
            string baseBundle = string.IsNullOrEmpty(ModPath) ? null : Path.Combine(Path.Combine(ModPath, "Resources"), BundleFile);
            if (baseBundle == null || !File.Exists(baseBundle))
            {
                // A missing base bundle is only a warning; add-on bundles from other mods are
                // still searched.
                Debug.LogWarning("[SELREFEN Workmaster] Liveries bundle missing at " + (baseBundle == null ? "(no mod path)" : baseBundle) + "; livery kits will show the Commandery look.");
            }
            else
            {
                AddBundle(baseBundle);
            }
            List<Mod> loaded = ModManager.GetLoadedMods();
            for (int i = 0; loaded != null && i < loaded.Count; i++)
            {
                Mod mod = loaded[i];
                if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                // Full paths are compared case-insensitively so this mod's own folder is skipped
                // however its path is written.
                if (string.Equals(Path.GetFullPath(mod.Path), string.IsNullOrEmpty(ModPath) ? "" : Path.GetFullPath(ModPath), StringComparison.OrdinalIgnoreCase)) continue;
                string resources = Path.Combine(mod.Path, "Resources");
                if (!Directory.Exists(resources)) continue;
                string[] files = Directory.GetFiles(resources, AddOnBundlePattern);
                for (int f = 0; f < files.Length; f++) AddBundle(files[f]);
            }
        }

        private static void AddBundle(string path)
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Debug.LogWarning("[SELREFEN Workmaster] Liveries bundle could not be read: " + path);
                return;
            }
            bundles.Add(bundle);
            // The log names the folder above Resources, so Mods/Foo/Resources/x.unity3d shows as
            // Foo/x.unity3d; the count covers all assets in the bundle.
            Debug.Log("[SELREFEN Workmaster] Liveries bundle loaded: " + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) + "/" + Path.GetFileName(path) + ", " + bundle.GetAllAssetNames().Length + " textures.");
        }
    }
}
