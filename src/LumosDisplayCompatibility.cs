/*
 * Hooks the Lumos illuminator's ray processing when that mod is loaded, so a display light
 * embedded in a micro block is not absorbed by its own cell. AssetsFinalize locates the type by
 * name and patches ProcessRay with a transpiler that passes each absorption result through
 * SourceAbsorption. Any failure unpatches and logs a warning instead. A static user count ties the
 * single patch to the number of live instances, and Dispose releases it when the last one goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Optional Lumos bridge. Display lights remain ordinary Lumos sources; only the first source-entry
/// absorption evaluation is widened for lights whose arrangement is opaque on every face.
/// </summary>
public sealed class LumosDisplayCompatibility : ModSystem
{
    private const string PatchId = "universaldisplaylib.lumos-display-light";
    private static Harmony? harmony;
    /// <summary>
    /// Static because client and server systems in one process share the one patch.
    /// </summary>
    private static int users;
    private bool registered;

    public override void AssetsFinalize(ICoreAPI api)
    {
        if (registered) return; // Singleplayer client+server lifecycles must balance.
        registered = true;
        // Only the first user patches; later ones just add to the count.
        if (users++ != 0) return;
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("Lumos.Core.LumosChunkIlluminator"))
            .FirstOrDefault(t => t != null);
        if (type == null) return;
        try
        {
            var target = AccessTools.Method(type, "ProcessRay");
            if (target == null) throw new MissingMethodException(type.FullName, "ProcessRay");
            harmony = new Harmony(PatchId);
            harmony.Patch(target, transpiler: new(typeof(LumosDisplayCompatibility), nameof(FilterSource)));
            api.Logger.Notification("[UniversalDisplayLib] Lumos display-light compatibility enabled.");
        }
        catch (Exception ex)
        {
            harmony?.UnpatchAll(PatchId);
            harmony = null;
            api.Logger.Warning("[UniversalDisplayLib] Lumos display-light compatibility unavailable: {0}", ex.Message);
        }
    }

    /// <summary>Only the illuminator's entry-cell call identifies the source. Later cells and bounces remain Lumos's own.</summary>
    internal static float SourceAbsorption(
        float original, float originX, float originY, float originZ,
        int bounceCount, IBlockAccessor? accessor, BlockPos? sample)
    {
        // Keeps the original value unless this is the unbounced ray and the sampled cell holds the
        // ray origin, e.g. origin (10.5, 64.2, -3.7) matches only cell (10, 64, -4).
        if (original <= 0 || bounceCount != 0 || sample == null || accessor == null ||
            sample.X != (int)MathF.Floor(originX) ||
            sample.Y != (int)MathF.Floor(originY) ||
            sample.Z != (int)MathF.Floor(originZ)) return original;
        try
        {
            // Zero absorption is returned only for an embedded display in a micro block whose
            // cached light value component is positive; any exception keeps Lumos's value.
            var host = BEUniversalDisplay.At(accessor, sample);
            return host is { IsEmbedded: true, EmbeddedHost: BlockEntityMicroBlock } &&
                host.CachedLightHsv is { Length: >= 3 } hsv && hsv[2] > 0 ? 0f : original;
        }
        catch (Exception) { return original; }
    }

    /// <summary>Wrap only Lumos's source-cell floating-point absorption; do not replace rays, flood cells, or bounces.</summary>
    private static IEnumerable<CodeInstruction> FilterSource(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // ProcessRay must take exactly one parameter, the ray; Single throws otherwise, and
        // AssetsFinalize catches that.
        var rayType = original.GetParameters().Single().ParameterType;
        var rayFields = new[] { "OriginX", "OriginY", "OriginZ", "BounceCount" }
            .Select(n => AccessTools.Field(rayType, n) ?? throw new MissingFieldException(rayType.FullName, n)).ToArray();
        var accessor = AccessTools.Field(original.DeclaringType!, "readBlockAccess")
            ?? throw new MissingFieldException(original.DeclaringType!.FullName, "readBlockAccess");
        var position = AccessTools.Field(original.DeclaringType!, "tmpPos")
            ?? throw new MissingFieldException(original.DeclaringType!.FullName, "tmpPos");
        var filter = AccessTools.Method(typeof(LumosDisplayCompatibility), nameof(SourceAbsorption))!;
        var count = 0;
        foreach (var instruction in instructions)
        {
            // The original call stays, and its float result is left on the stack as the first
            // argument to SourceAbsorption.
            yield return instruction;
            if (instruction.operand is not MethodInfo { Name: "GetEffectiveAbsorption" } method) continue;
            if (method.ReturnType != typeof(float)) throw new InvalidOperationException("Unexpected Lumos absorption result");
            count++;
            // Ldarg_1 is the ray in the instance method and Ldarg_0 the illuminator; the pushes
            // follow SourceAbsorption's parameter order.
            foreach (var field in rayFields) { yield return new(System.Reflection.Emit.OpCodes.Ldarg_1); yield return new(System.Reflection.Emit.OpCodes.Ldfld, field); }
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new(System.Reflection.Emit.OpCodes.Ldfld, accessor);
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new(System.Reflection.Emit.OpCodes.Ldfld, position);
            yield return new(System.Reflection.Emit.OpCodes.Call, filter);
        }
        // Throwing when no call was found makes the Patch call fail, so AssetsFinalize's catch
        // removes the patch.
        if (count == 0) throw new InvalidOperationException("Lumos ray absorption calls not found");
    }

    public override void Dispose()
    {
        // Balance calls even if setup failed.
        if (registered && --users == 0) { harmony?.UnpatchAll(PatchId); harmony = null; }
        registered = false;
        base.Dispose();
    }
}
