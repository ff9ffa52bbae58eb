/*
 * Grid recipes with materials. A recipe names which of its cells take which material type in its
 * attributes, e.g. "attributes": { "udHandbookMaterials": { "P": "wood", "G": "glass" } } (the
 * same letters the handbook patches read): every cell of
 * one type must then hold the same material (MaterialsSystem.SameMaterialsInGrid), and the crafted
 * stack gets those materials as its types (WriteOutput).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace UniversalDisplayLib.Materials;

public static class MaterialRecipes
{
    /// <summary>Set by MaterialsSystem, for the patches that have no api at hand.</summary>
    public static ILogger Logger;

    /// <summary>Read once per recipe; handbook copies are given theirs through Remember.</summary>
    static readonly ConditionalWeakTable<GridRecipe, Dictionary<string, string>> Letters = new();

    /// <summary>Cell id -> material type; empty for a recipe without materials.</summary>
    public static Dictionary<string, string> LettersOf(GridRecipe recipe)
    {
        if (recipe == null) return new();
        return Letters.GetValue(recipe, r =>
        {
            try { return r.Attributes?["udHandbookMaterials"].AsObject<Dictionary<string, string>>(null) ?? new(); }
            catch (Exception) { return new(); }
        });
    }

    public static void Remember(GridRecipe recipe, Dictionary<string, string> letters) => Letters.AddOrUpdate(recipe, letters);

    /// <summary>Whether the product keeps materials: a block or item with the materials behaviour.</summary>
    public static bool OutputUsesMaterials(GridRecipe recipe)
    {
        var product = recipe?.Output?.ResolvedItemStack?.Collectible;
        return product != null && (product.GetCollectibleBehavior<BlockBehaviorMaterials>(true) != null
            || product.CollectibleBehaviors?.Any(b => b is CollectibleBehaviorMaterials) == true);
    }

    /// <summary>
    /// Writes the materials of the lettered cells onto the crafted stack, over any types it
    /// already got (e.g. copied from an ingredient).
    /// </summary>
    public static void WriteOutput(GridRecipe recipe, ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        var system = MaterialsSystem.Instance;
        var letters = LettersOf(recipe);
        if (system == null || outputSlot?.Itemstack == null || letters.Count == 0 || !OutputUsesMaterials(recipe)) return;
        var domain = recipe.Output.ResolvedItemStack.Collectible.Code?.Domain;
        var types = BlockBehaviorMaterials.TypesOf(outputSlot.Itemstack.Attributes);
        // The crafting grid is square.
        int gridWidth = (int)Math.Round(Math.Sqrt(inputSlots?.Length ?? 0));
        foreach (var (stack, cell) in Placed(recipe, inputSlots, gridWidth))
        {
            if (cell.Id != null && letters.TryGetValue(cell.Id, out var type) && system.CodeIn(stack, type, domain) is string code) types[type] = code;
        }
        BlockBehaviorMaterials.WriteTypes(outputSlot.Itemstack.Attributes, types);
    }

    /// <summary>
    /// Which recipe cell each filled grid slot stands in: the first offset (then mirrored, when
    /// the recipe allows it) where every cell is satisfied and the rest of the grid is empty;
    /// shapeless recipes take the first free cell each stack satisfies. Empty when nothing fits.
    /// </summary>
    internal static List<(ItemStack, CraftingRecipeIngredient)> Placed(GridRecipe recipe, ItemSlot[] grid, int gridWidth)
    {
        var placed = new List<(ItemStack, CraftingRecipeIngredient)>();
        var cells = recipe?.ResolvedIngredients;
        if (cells == null || grid == null || gridWidth <= 0) return placed;
        if (recipe.Shapeless)
        {
            var free = cells.Where(c => c != null).ToList();
            foreach (var stack in grid.Select(s => s?.Itemstack).Where(s => s != null))
            {
                var cell = free.FirstOrDefault(c => c.SatisfiesAsIngredient(stack, false));
                if (cell == null) continue;
                free.Remove(cell);
                placed.Add((stack, cell));
            }
            return placed;
        }
        int gridHeight = grid.Length / gridWidth;
        for (int mirror = 0; mirror < (recipe.Mirrored ? 2 : 1); mirror++)
        for (int dy = 0; dy <= gridHeight - recipe.Height; dy++)
        for (int dx = 0; dx <= gridWidth - recipe.Width; dx++)
        {
            placed.Clear();
            bool fits = true;
            for (int i = 0; i < grid.Length && fits; i++)
            {
                int x = i % gridWidth - dx, y = i / gridWidth - dy;
                var stack = grid[i]?.Itemstack;
                var cell = x >= 0 && y >= 0 && x < recipe.Width && y < recipe.Height
                    ? cells[y * recipe.Width + (mirror == 1 ? recipe.Width - 1 - x : x)] : null;
                if (cell == null) fits = stack == null;
                else if (stack == null || !cell.SatisfiesAsIngredient(stack, false)) fits = false;
                else placed.Add((stack, cell));
            }
            if (fits) return placed;
        }
        placed.Clear();
        return placed;
    }
}
