/*
 * On the client, replaces VSSiding's Combined method, when present, with a cached version that
 * returns the same array while the host and panel boxes stay the same. SidingCombinedBoxes keys
 * its entries on the host array's identity through a weak table, so entries disappear along with
 * their host arrays. It checks the panel part by value before reusing a stored result. Returning a
 * shared array means callers must treat it as read-only.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Optional VSSiding bridge. Its combined Siding boxes are recomputed on each collision query
/// while a decorated display is cached. Reuse one immutable combined array per host/panel pair.
/// </summary>
public sealed class SidingBoxCompatibility : ModSystem
{
    private const string PatchId = "universaldisplaylib.siding-combined-boxes";
    private Harmony? harmony;
    /// <summary>
    /// Static because the Harmony prefix is static; a new instance is made when patching and on
    /// dispose to drop old entries.
    /// </summary>
    private static SidingCombinedBoxes cache = new();

    public override void StartClientSide(ICoreClientAPI api)
    {
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("VSSiding.GapShiftCollisionPatches", false))
            .FirstOrDefault(t => t != null);
        if (type == null) return;
        var target = type.GetMethod("Combined",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
            null, [typeof(Cuboidf[]), typeof(Cuboidf[])], null);
        if (target?.ReturnType != typeof(Cuboidf[]))
        {
            api.Logger.Warning("[UniversalDisplayLib] Siding combined-box optimisation unavailable: method signature changed.");
            return;
        }
        try
        {
            cache = new();
            harmony = new(PatchId);
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(SidingBoxCompatibility), nameof(Combine)));
            api.Logger.Notification("[UniversalDisplayLib] Siding combined-box cache enabled.");
        }
        catch (Exception ex)
        {
            harmony?.UnpatchAll(PatchId);
            api.Logger.Warning("[UniversalDisplayLib] Siding combined-box optimisation unavailable: {0}", ex.Message);
        }
    }

    private static bool Combine(Cuboidf[] __0, Cuboidf[] __1, ref Cuboidf[] __result)
    {
        __result = cache.Get(__0, __1);
        // Returning false skips the original method, so __result is the only output.
        return false;
    }

    public override void Dispose()
    {
        if (harmony != null) { harmony.UnpatchAll(PatchId); cache = new(); }
        base.Dispose();
    }
}

internal sealed class SidingCombinedBoxes
{
    private readonly ConditionalWeakTable<Cuboidf[], Entry> entries = new();

    public Cuboidf[] Get(Cuboidf[] host, Cuboidf[] panel)
    {
        // An empty panel returns the host array itself, and a null or empty host returns the panel
        // array, with no caching.
        if (panel.Length == 0) return host;
        if (host == null || host.Length == 0) return panel;
        var entry = entries.GetValue(host, _ => new());
        lock (entry.Gate)
        {
            var result = entry.Result;
            // Only the panel boxes are compared, because the entry is keyed by the host array.
            // E.g. 2 host boxes and 1 panel box give length 3, and result[2] is checked against
            // panel[0].
            if (result != null && result.Length == host.Length + panel.Length)
            {
                var same = true;
                for (var i = 0; same && i < panel.Length; i++)
                    same = Equal(result[host.Length + i], panel[i]);
                if (same) return result;
            }
            var combined = new Cuboidf[host.Length + panel.Length];
            Array.Copy(host, combined, host.Length);
            Array.Copy(panel, 0, combined, host.Length, panel.Length);
            return entry.Result = combined;
        }
    }

    /// <summary>
    /// Value equality that also requires the same runtime type and, for boxes with an Id, the same
    /// Id.
    /// </summary>
    private static bool Equal(Cuboidf a, Cuboidf b) =>
        a.GetType() == b.GetType() && a.X1 == b.X1 && a.Y1 == b.Y1 && a.Z1 == b.Z1 &&
            a.X2 == b.X2 && a.Y2 == b.Y2 && a.Z2 == b.Z2 &&
            (a as CuboidfWithId)?.Id == (b as CuboidfWithId)?.Id;

    private sealed class Entry { public Cuboidf[]? Result; public readonly object Gate = new(); }
}
