/*
 * Keeps the item tuner's edits in universaldisplaylib-tuning.json in the mod config folder: box
 * sizes (voxels) and Universal Display transforms per item key (BlockBehaviorDisplaySurfaces.
 * OverrideKeyOf). EnsureFile reads the file into the override tables at client start, or writes an
 * empty one when there is none. Transform edits are written at once (RecordTransformEdit); size
 * edits only mark SizesDirty and are written by Save, from the tuner's Save button or when the
 * client shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public static class TuningFiles
{
    public const string File = "universaldisplaylib-tuning.json";

    /// <summary>True while size edits exist that the file does not hold yet.</summary>
    public static bool SizesDirty;

    /// <summary>What the file holds; keys are item override keys, sizes are [width, height, length].</summary>
    public sealed class Tuning
    {
        public Dictionary<string, float[]> Sizes = new();
        public Dictionary<string, ModelTransform> Transforms = new();
    }

    public static void ResetSession() => SizesDirty = false;

    /// <summary>
    /// Reads the file into SizeOverrides and TransformOverrides, or writes an empty file when there is
    /// none. An unreadable file is left alone (and not overwritten until the next Save).
    /// </summary>
    public static void EnsureFile(ICoreAPI api)
    {
        if (api == null) return;
        Tuning tuning;
        try { tuning = api.LoadModConfig<Tuning>(File); }
        catch (Exception e)
        {
            api.Logger.Warning("[UniversalDisplayLib] {0} could not be read, tuning starts empty: {1}", File, e.Message);
            return;
        }
        if (tuning == null)
        {
            Write(api, new Tuning());
            return;
        }

        int read = 0;
        foreach (var entry in tuning.Sizes ?? new())
        {
            var s = entry.Value;
            // Only three finite, positive numbers make a size.
            if (entry.Key == null || s is not { Length: 3 } || s.Any(v => !float.IsFinite(v) || v <= 0f)) continue;
            BlockBehaviorDisplaySurfaces.SizeOverrides[entry.Key] = new Size3f(s[0], s[1], s[2]);
            read++;
        }
        foreach (var entry in tuning.Transforms ?? new())
        {
            if (entry.Key == null || entry.Value == null) continue;
            BlockBehaviorDisplaySurfaces.TransformOverrides[entry.Key] = entry.Value.EnsureDefaultValues();
            read++;
        }
        if (read == 0) return;
        BlockBehaviorDisplaySurfaces.BumpGeneration();
        api.Logger.Notification("[UniversalDisplayLib] {0} tuned item(s) read from {1}.", read, File);
    }

    /// <summary>A transform edit (tuner or transform editor) is written to the file at once.</summary>
    public static void RecordTransformEdit(ICoreAPI api) => Save(api, false);

    /// <summary>
    /// Writes every size and transform override to the file; with announce, the player is told
    /// where. False when the file could not be written, and SizesDirty then stays set.
    /// </summary>
    public static bool Save(ICoreAPI api, bool announce)
    {
        if (api == null) return false;
        var tuning = new Tuning();
        // Sorted, so the file keeps a stable order from save to save.
        foreach (var entry in BlockBehaviorDisplaySurfaces.SizeOverrides.OrderBy(e => e.Key, StringComparer.Ordinal))
            tuning.Sizes[entry.Key] = new[] { entry.Value.Width, entry.Value.Height, entry.Value.Length };
        foreach (var entry in BlockBehaviorDisplaySurfaces.TransformOverrides.OrderBy(e => e.Key, StringComparer.Ordinal))
            tuning.Transforms[entry.Key] = entry.Value;
        if (!Write(api, tuning)) return false;
        SizesDirty = false;
        if (announce && api is ICoreClientAPI capi)
            capi.TriggerIngameError(typeof(TuningFiles), "udtuning-saved",
                Lang.Get("universaldisplaylib:tuner-saved", File, tuning.Sizes.Count, tuning.Transforms.Count));
        return true;
    }

    static bool Write(ICoreAPI api, Tuning tuning)
    {
        try
        {
            api.StoreModConfig(tuning, File);
            return true;
        }
        catch (Exception e)
        {
            api.Logger.Warning("[UniversalDisplayLib] {0} could not be written: {1}", File, e.Message);
            return false;
        }
    }
}
