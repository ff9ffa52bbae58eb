/*
 * Lets the game's own displays use the box sizes set with the item tuner, so a tuned item takes the
 * same room on a shelf or display case of the game as on ours. Apply finds, in the game assembly
 * that defines DisplayableAttributes, every method that hands out an item's DisplayableAttributes
 * for an ItemStack or ItemSlot, and hooks a postfix on all of them (all or none, through SafePatch).
 * The postfix gives back a copy carrying the tuned size, leaving the game's cached entry untouched.
 * Client only, as the tuner and its overrides are; Remove takes the hooks off and does nothing when
 * Apply never ran or found nothing to hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public static class VanillaDisplayBoundsPatch
{
    const string HarmonyId = "universaldisplaylib.vanilladisplaybounds";
    static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
    static Harmony harmony;

    public static void Apply(ICoreClientAPI capi)
    {
        if (harmony != null) return;
        var targets = Targets().ToArray();
        if (targets.Length == 0)
        {
            capi.Logger.Notification("[UniversalDisplayLib] The game hands out no displayable attributes to hook; its own displays keep declared item sizes.");
            return;
        }
        var patcher = new Harmony(HarmonyId);
        var hooks = targets.Select(m => SafePatch.On(m, m.DeclaringType?.Name + "." + m.Name)
            .After(typeof(VanillaDisplayBoundsPatch), nameof(Postfix))).ToArray();
        if (!SafePatch.Group(patcher, capi.Logger, "tuned item sizes on the game's own displays",
                "those displays keep the declared item sizes", hooks)) return;
        harmony = patcher;
    }

    public static void Remove()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }

    /// <summary>
    /// Non-generic methods with a body, returning DisplayableAttributes and taking the item as an
    /// ItemStack or ItemSlot. Types that fail to load are skipped.
    /// </summary>
    static IEnumerable<MethodInfo> Targets()
    {
        Type[] types;
        try { types = typeof(DisplayableAttributes).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        return types.Where(t => !t.IsInterface && !t.ContainsGenericParameters)
            .SelectMany(t => t.GetMethods(All))
            .Where(m => m.ReturnType == typeof(DisplayableAttributes) && !m.IsAbstract && !m.ContainsGenericParameters
                        && m.GetParameters().Any(p => IsItem(p.ParameterType)));
    }

    static bool IsItem(Type type) => typeof(ItemStack).IsAssignableFrom(type) || typeof(ItemSlot).IsAssignableFrom(type);

    static void Postfix(object[] __args, ref DisplayableAttributes __result)
    {
        if (__result == null || BlockBehaviorDisplaySurfaces.SizeOverrides.IsEmpty) return;
        var stack = __args?.Select(a => a as ItemStack ?? (a as ItemSlot)?.Itemstack).FirstOrDefault(s => s != null);
        var size = stack == null ? null : BlockBehaviorDisplaySurfaces.SizeOverrideFor(new ItemSlot(null) { Itemstack = stack });
        if (size == null) return;
        var copy = (DisplayableAttributes)Copy.Invoke(__result, null);
        copy.Size = new Size3f(size.Width, size.Height, size.Length);
        __result = copy;
    }
}
