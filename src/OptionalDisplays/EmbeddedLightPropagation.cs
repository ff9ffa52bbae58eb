/*
 * Patches the game's block-light routines so that the absorption sample taken at a registered
 * embedded source's own position reads as zero, while samples everywhere else keep their value.
 * Apply finds the illuminator type and checks its sampled-position field before patching each
 * target. Each target gets a prefix that opens a per-thread source scope from the call's position
 * arguments. A transpiler routes every absorption read through SourceAbsorption, and a finalizer
 * restores the previous scope. Register fills the shared source set only after Apply succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.OptionalDisplays;

/// <summary>
/// Makes an embedded block light the cube around it.  <c>ChunkIlluminator</c>
/// takes the emitter's absorption from the block at the emitter's own
/// coordinates, so a lamp inside a chiselled block is dimmed by the block's
/// material.  Embedded sources are registered while the shelf sets the
/// block, and the game's absorption sample at exactly a registered source's
/// position is replaced with zero.
/// </summary>
internal static class EmbeddedLightPropagation
{
    /// <summary>
    /// This is used as a set, where only the keys matter. The concurrent dictionary lets
    /// registration and lighting lookups proceed without a lock.
    /// </summary>
    static readonly ConcurrentDictionary<(int, int, int), byte> sources = new();
    static readonly string[] TargetNames =
    {
        "CollectLightValuesForLightSource",
        "RemoveBlockLight"
    };
    /// <summary>
    /// The scope is kept per thread, so lighting work on different threads each sees its own scope.
    /// The default value means inactive.
    /// </summary>
    [ThreadStatic] static SourceScope current;

    internal static bool Applied { get; private set; }

    /// <summary>
    /// Before Apply succeeds, or after Clear, nothing is recorded, so the filter never matches.
    /// </summary>
    internal static void Register(BlockPos position)
    {
        // Keyed by the same (X, InternalY, Z) the lighting calls receive.
        if (Applied) sources[(position.X, position.InternalY, position.Z)] = 0;
    }

    /// <summary>
    /// This does not unpatch, and patched methods stay in place. With the set empty and the scope
    /// reset, every absorption value passes through unchanged.
    /// </summary>
    internal static void Clear()
    {
        sources.Clear();
        current = default;
        Applied = false;
    }

    internal static bool Apply(Harmony harmony, ILogger logger) =>
        Apply(harmony,
              logger,
              AccessTools.TypeByName("Vintagestory.Common.ChunkIlluminator")
              ?? Type.GetType("Vintagestory.Common.ChunkIlluminator, VintagestoryLib",
                              false));

    internal static bool Apply(Harmony harmony, ILogger logger, Type engine)
    {
        var patched = new List<MethodBase>();
        MethodInfo[] methods = null;
        try
        {
            if (engine == null)
                throw new TypeLoadException("Vintagestory.Common.ChunkIlluminator not found");
            // This is checked before any method is patched because the transpiler reads this
            // field, so a missing field fails with nothing to undo.
            if (AccessTools.Field(engine, "tmpPos") is null)
                throw new MissingFieldException(engine.FullName, "tmpPos");
            methods = TargetNames
                .Select(name => AccessTools.Method(engine, name) ??
                                throw new MissingMethodException(engine.FullName, name))
                .ToArray();
            foreach (MethodInfo method in methods)
            {
                // The method is added before patching so that a patch which throws, such as a
                // transpiler finding no absorption read, is still unpatched by the catch.
                patched.Add(method);
                harmony.Patch(method,
                              prefix: new HarmonyMethod(typeof(EmbeddedLightPropagation),
                                                        nameof(Enter)),
                              transpiler: new HarmonyMethod(typeof(EmbeddedLightPropagation),
                                                            nameof(FilterSourceSample)),
                              finalizer: new HarmonyMethod(typeof(EmbeddedLightPropagation),
                                                           nameof(Leave)));
            }
        }
        catch (Exception exception)
        {
            // Unpatch errors are swallowed so that every method gets its attempt and the warning
            // is still logged.
            foreach (MethodBase method in patched)
            {
                try { harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id); }
                catch { }
            }
            Applied = false;
            sources.Clear();
            logger?.Warning(
                "[Chiseled Block Display light] Could not hook the game's lighting, so " +
                "lamps inside chiselled blocks are dimmed by the block's material as in " +
                "vanilla. Everything else works. ({0}: {1})",
                exception.GetType().Name, exception.Message);
            return false;
        }
        Applied = true;
        return true;
    }

    /// <summary>
    /// Harmony fills posX, posY and posZ from the patched method's parameters of those names. The
    /// outer scope is saved in __state before being replaced, so a nested lighting call restores it
    /// on the way out. For a source registered at (10, 5, 20), a call for (10, 5, 20) opens an
    /// active scope, while a call for (11, 5, 20) opens an inactive one.
    /// </summary>
    static void Enter(int posX, int posY, int posZ, out SourceScope __state)
    {
        __state = current;
        current = new SourceScope(sources.ContainsKey((posX, posY, posZ)),
                                  posX,
                                  posY,
                                  posZ);
    }

    /// <summary>
    /// This runs as a finalizer, so the scope is restored even when the method throws. Returning
    /// the exception unchanged lets it propagate.
    /// </summary>
    static Exception Leave(Exception __exception, SourceScope __state)
    {
        current = __state;
        return __exception;
    }

    /// <summary>
    /// The result is zero only for the sample at exactly the active source. With the scope at (10,
    /// 5, 20) and an absorption of 3, the sample at (10, 5, 20) gives 0, while the one at (10, 6,
    /// 20) still gives 3.
    /// </summary>
    internal static int SourceAbsorption(int original, BlockPos sample)
    {
        if (current.Active && sample != null &&
            sample.X == current.X && sample.InternalY == current.Y &&
            sample.Z == current.Z)
            return 0;
        return original;
    }

    /// <summary>
    /// Every call to GetLightAbsorptionAt in the method is followed by the filter, not only the
    /// first one.
    /// </summary>
    static IEnumerable<CodeInstruction> FilterSourceSample(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original)
    {
        FieldInfo sampledPosition = AccessTools.Field(original.DeclaringType, "tmpPos") ??
                                    throw new MissingFieldException(original.DeclaringType.FullName,
                                                                    "tmpPos");
        MethodInfo filter = AccessTools.Method(typeof(EmbeddedLightPropagation),
                                               nameof(SourceAbsorption));
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (instruction.operand is not MethodInfo method ||
                method.Name != "GetLightAbsorptionAt") continue;
            // The absorption just read is on the stack; pass it with the
            // sampled position through the filter.
            count++;
            // This pushes this.tmpPos as the second argument. The filter consumes it together with
            // the absorption value and leaves its int result where the original value was.
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldfld, sampledPosition);
            yield return new CodeInstruction(OpCodes.Call, filter);
        }
        // Throwing here makes the Harmony.Patch call fail, which sends Apply into its undo path.
        if (count == 0)
            throw new InvalidOperationException("Block-light source absorption sample not found: " +
                                                original.Name);
    }

    internal readonly record struct SourceScope(
        bool Active,
        int X,
        int Y,
        int Z);
}
