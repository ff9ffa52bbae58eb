/*
 * Guards the unload of BlockShapeFromAttributes blocks. Apply hooks a Harmony prefix onto
 * OnUnloaded through SafePatch. On each unload the prefix passes both cached mesh fields, read by
 * reflection, to Clean. Clean swaps in a filtered copy without null values, or clears the field if
 * it cannot be read through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Removes empty entries from a shape block's mesh caches before its OnUnloaded handler runs,
    /// so leaving a world does not crash on a null cached mesh.
    /// </summary>
    public static class ShapeCacheExitGuard
    {
        private const string HarmonyId = "universaldisplaylib.shapecacheexitguard";

        // The two mesh caches cleaned before the block unloads.
        public static readonly FieldInfo[] CacheFields = new[]
        {
            AccessTools.Field(typeof(BlockShapeFromAttributes), "meshDictionary"),
            AccessTools.Field(typeof(BlockShapeFromAttributes), "meshDictionaryLOD2"),
        };

        private static bool applied;

        /// <summary>Registers the patch once; later calls do nothing.</summary>
        public static void Apply(ICoreClientAPI capi)
        {
            // applied takes the result of SafePatch.Group, so if patching did not succeed, a later
            // call tries again.
            if (applied) return;
            applied = SafePatch.Group(new Harmony(HarmonyId), capi.Logger, "the exit guard for clutter meshes",
                "leaving a world can still crash on an empty clutter mesh (a game fault)",
                SafePatch.Before(SafePatch.On(typeof(BlockShapeFromAttributes), "OnUnloaded"),
                    typeof(ShapeCacheExitGuard), nameof(Prefix)));
        }

        /// <summary>
        /// Returns void, so the original OnUnloaded always runs after this, and it sees the cleaned
        /// caches.
        /// </summary>
        private static void Prefix(BlockShapeFromAttributes __instance)
        {
            if (__instance == null) return;
            foreach (var field in CacheFields) Clean(__instance, field);
        }

        /// <summary>
        /// If the cache holds an entry whose value is null, replaces it with a copy that only holds real meshes.
        /// If the cache cannot be walked, the field is cleared instead.
        /// </summary>
        public static void Clean(BlockShapeFromAttributes block, FieldInfo field)
        {
            if (field == null) return;
            // Errors from reading or writing the field are caught at the end, so the prefix never
            // stops the unload.
            try
            {
                // The as cast yields null when the field is empty or holds another type, and then
                // nothing is changed.
                var cache = field.GetValue(block) as Dictionary<string, MeshData>;
                if (cache == null) return;
                Dictionary<string, MeshData> cleaned = null;
                try
                {
                    // Example: {a: m1, b: null, c: m2} becomes {a: m1, c: m2}; break stops after
                    // the first null so the copy is built once.
                    foreach (var entry in cache)
                    {
                        if (entry.Value != null) continue;
                        // A new dictionary is filled rather than removing keys, since changing a
                        // Dictionary while enumerating it throws.
                        cleaned = new Dictionary<string, MeshData>();
                        foreach (var e in cache)
                            if (e.Value != null) cleaned[e.Key] = e.Value;
                        break;
                    }
                }
                catch (Exception)
                {
                    field.SetValue(block, null);
                    return;
                }
                // When no null value was found, cleaned stays null and the original dictionary is
                // left as is.
                if (cleaned != null) field.SetValue(block, cleaned);
            }
            catch (Exception) { }
        }
    }
}
