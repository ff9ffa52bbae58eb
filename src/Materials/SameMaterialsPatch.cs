/*
 * Makes grid recipes check materials: a Harmony postfix on GridRecipe.Matches turns a match into a
 * failure when the ingredients' materials disagree, and a postfix on GenerateOutputStack writes
 * materials onto the crafted stack. Apply and Remove count users under a lock, so the patches are
 * put in once and taken out only when the last user removes them.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace UniversalDisplayLib.Materials;

public static class SameMaterialsPatch
{
    private static readonly object gate = new();
    private static string harmonyId;
    private static Harmony harmony;
    private static int users;

    public static void Apply(string id)
    {
        lock (gate)
        {
            // Only the first user creates the Harmony instance and patches; later calls just raise
            // the count.
            if (users++ > 0) return;
            harmonyId = id;
            harmony = new Harmony(harmonyId);
            var matches = AccessTools.Method(typeof(GridRecipe), nameof(GridRecipe.Matches), new[] { typeof(IPlayer), typeof(IWorldAccessor), typeof(ItemSlot[]), typeof(int) });
            harmony.Patch(matches, postfix: new HarmonyMethod(typeof(SameMaterialsPatch), nameof(Postfix)));
            var output = AccessTools.Method(typeof(RecipeBase), nameof(RecipeBase.GenerateOutputStack), new[] { typeof(ItemSlot[]), typeof(ItemSlot) });
            harmony.Patch(output, postfix: new HarmonyMethod(typeof(SameMaterialsPatch), nameof(OutputPostfix)));
        }
    }

    public static void Remove()
    {
        lock (gate)
        {
            // Calls with no users are ignored, so the count never goes below zero.
            if (users == 0 || --users > 0) return;
            harmony?.UnpatchAll(harmonyId);
            harmony = null;
        }
    }

    public static void Postfix(GridRecipe __instance, IPlayer forPlayer, IWorldAccessor world, ItemSlot[] ingredients, int gridWidth, ref bool __result)
    {
        // Only successful matches for recipes that copy attributes or have material letters are
        // checked further.
        if (!__result || __instance == null) return;
        if (__instance.CopyAttributesFrom == null && MaterialRecipes.LettersOf(__instance).Count == 0) return;
        var system = world?.Api?.ModLoader.GetModSystem<MaterialsSystem>(true);
        // When the materials system cannot be found, the original match result is kept.
        if (system != null && !system.SameMaterialsInGrid(forPlayer, __instance, ingredients, gridWidth)) __result = false;
    }

    public static void OutputPostfix(RecipeBase __instance, ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        if (__instance is not GridRecipe recipe) return;
        // A failure here is logged and does not stop crafting; the output keeps whatever the
        // original method produced.
        try
        {
            MaterialRecipes.WriteOutput(recipe, inputSlots, outputSlot);
        }
        catch (Exception ex)
        {
            MaterialRecipes.Logger?.Error("[Materials Kit] Could not give recipe {0} its materials: {1}", recipe.Name, ex);
        }
    }
}
