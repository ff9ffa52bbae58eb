/*
 * Harmony patches that change how the handbook shows recipes for blocks with swappable materials.
 * CreatedByPagePatch stores the stack whose page is being built in a thread-static field, and it
 * holds that stack only for the length of that call. The grid recipe Prefix reads that stack to
 * drop recipes whose product has clashing material types, to swap lettered recipes for concrete
 * copies, and to narrow wildcard cells to the chosen items. The slideshow Postfix then moves those
 * copies to the front. The output Postfix lets a recipe's stack count as the page's stack when the
 * material types agree and the other attributes are a subset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Newtonsoft.Json.Linq;

namespace UniversalDisplayLib.Materials;

public static class MaterialsHandbookPatch
{
    /// <summary>
    /// Position of each generated copy among its recipe's copies, counted from zero. The table is
    /// weak, so entries vanish with the copies. Copies of different recipes can share a position,
    /// and the sort then falls back to the original index.
    /// </summary>
    static readonly ConditionalWeakTable<GridRecipe, StrongBox<int>> Order = [];
    /// <summary>
    /// Private field holding an ingredient's resolved stack. If it is not found, SetOwnStack fails
    /// and so does every narrowing of a wildcard cell.
    /// </summary>
    public static readonly FieldInfo OwnStackField = AccessTools.Field(typeof(CraftingRecipeIngredient), "resolvedItemStack");
    const int MaxCopies = 1;

    /// <summary>
    /// A recipe failing MatchesPage is dropped. A lettered recipe is replaced by its copies when
    /// any are made. One copying attributes from a material block is replaced by a narrowed clone
    /// that may still be hidden. Any other recipe is narrowed in place and kept only if
    /// OnlyTheBlocksMaterials agrees.
    /// </summary>
    public static void Prefix(ICoreClientAPI api, ref GridRecipe[] gridRecipes)
    {
        if (gridRecipes == null) return;

        var filtered = new List<GridRecipe>();
        var changed = false;
        foreach (var recipe in gridRecipes)
        {
            var keep = true;
            try
            {
                if (!MatchesPage(recipe, CreatedByPagePatch.Page))
                {
                    changed = true;
                    continue;
                }
                var letters = MaterialRecipes.LettersOf(recipe);
                if (letters.Count > 0 && MaterialRecipes.OutputUsesMaterials(recipe))
                {
                    var copies = MaterialCopies(api, recipe, letters);
                    if (copies.Count > 0)
                    {
                        filtered.AddRange(copies);
                        changed = true;
                        continue;
                    }
                }
                if (recipe.CopyAttributesFrom != null && UsesMaterials(recipe))
                {
                    // The clone shares the recipe's attribute tree, so HandbookHints reads the
                    // same hints from it; only the clone is added, never the original.
                    var copy = recipe.Clone();
                    copy.Attributes = recipe.Attributes;
                    SpreadCopiedMaterials(copy);
                    if (OnlyTheBlocksMaterials(api, copy)) filtered.Add(copy);
                    changed = true;
                    continue;
                }
                // Here the original recipe's own cells are changed, not a clone's.
                SpreadCopiedMaterials(recipe);
                keep = OnlyTheBlocksMaterials(api, recipe);
            }
            catch { /* on the safe side: show it unchanged */ }

            // An exception leaves keep true, so the recipe is still shown.
            if (keep) filtered.Add(recipe); else changed = true;
        }

        // The ref array is replaced only when something was dropped or swapped.
        if (changed) gridRecipes = [.. filtered];
    }

    /// <summary>
    /// A recipe is left out only when its product is the page's own collectible with materials and
    /// some type set on both disagrees; types the page lacks do not count. For page {wood: oak},
    /// output {wood: pine} is dropped, {metal: iron} kept.
    /// </summary>
    public static bool MatchesPage(GridRecipe recipe, ItemStack page)
    {
        if (page == null || !MaterialRecipes.OutputUsesMaterials(recipe) || recipe.CopyAttributesFrom != null || recipe.Output?.ResolvedItemStack?.Collectible != page.Collectible) return true;
        var wanted = BlockBehaviorMaterials.TypesOf(page.Attributes);
        var types = BlockBehaviorMaterials.TypesOf(recipe.Output?.ResolvedItemStack?.Attributes);
        return types.All(t => !wanted.TryGetValue(t.Key, out var want) || want == t.Value);
    }

    // the copies made for a page come first, in the order they were made
    public static void Postfix(SlideshowGridRecipeTextComponent __instance)
    {
        try
        {
            var recipes = __instance?.GridRecipesAndUnnamedIngredients;
            // Nothing is sorted with fewer than two recipes, no generated copy among them, or any
            // recipe requiring a trait.
            if (recipes == null || recipes.Length < 2) return;
            if (!recipes.Any(r => r?.Recipe != null && Order.TryGetValue(r.Recipe, out _))) return;
            if (recipes.Any(r => r?.Recipe?.RequiresTrait != null)) return;
            // Copies sort by position, everything else by int.MaxValue, and ties keep their first
            // order: positions [none, 0, none] become [copy, first, third].
            var sorted = recipes
                .Select((r, i) => (recipe: r, index: i))
                .OrderBy(x => x.recipe?.Recipe != null && Order.TryGetValue(x.recipe.Recipe, out var position) ? position.Value : int.MaxValue)
                .ThenBy(x => x.index)
                .Select(x => x.recipe)
                .ToArray();
            // Copies into the same array instead of assigning a new one, so whatever holds that
            // array sees the new order.
            Array.Copy(sorted, recipes, recipes.Length);
        }
        catch { }
    }

    // the cells the attributes are copied from all take the materials of the first of them that has any
    static void SpreadCopiedMaterials(GridRecipe recipe)
    {
        var copiedFrom = recipe?.CopyAttributesFrom;
        var cells = recipe?.ResolvedIngredients;
        if (copiedFrom == null || cells == null) return;
        // Only when the product has the materials behaviour, inherited behaviours included.
        if (recipe.Output?.ResolvedItemStack?.Collectible?.GetCollectibleBehavior<BlockBehaviorMaterials>(true) == null) return;

        // Only cells filling the CopyAttributesFrom id with a resolved stack take part; if none
        // has material types, the recipe is left alone.
        var copied = cells.Where(c => c?.Id == copiedFrom && c.ResolvedItemStack != null).ToList();
        var shared = copied.FirstOrDefault(c => BlockBehaviorMaterials.TypesOf(c.ResolvedItemStack.Attributes).Count > 0);
        if (shared == null) return;

        var types = BlockBehaviorMaterials.TypesOf(shared.ResolvedItemStack.Attributes);
        foreach (var cell in copied)
        {
            if (cell == shared) continue;
            var stack = cell.ResolvedItemStack;
            // Cloning, or starting a fresh tree, keeps the stack's previous tree unmodified when
            // the types are written.
            var attributes = stack.Attributes?.Clone() ?? new TreeAttribute();
            BlockBehaviorMaterials.WriteTypes(attributes, types);
            stack.Attributes = attributes;
        }
    }

    /// <summary>
    /// Makes one copy per material combination from CycleCombos, narrowing every lettered cell to
    /// that combination's item. letters maps a cell id to its material type, so the distinct types
    /// are what is asked for. A copy is discarded once any cell's pattern refuses the item or its
    /// narrowing fails.
    /// </summary>
    static List<GridRecipe> MaterialCopies(ICoreClientAPI api, GridRecipe recipe, Dictionary<string, string> letters)
    {
        var copies = new List<GridRecipe>();
        if (MaterialsSystem.Instance == null || recipe.ResolvedIngredients == null) return copies;

        var domain = recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain;
        var distinct = letters.Values.Distinct().ToList();
        // The page's own types go to CycleCombos, or null when no page is being built.
        var first = CreatedByPagePatch.Page == null ? null : BlockBehaviorMaterials.TypesOf(CreatedByPagePatch.Page.Attributes);
        foreach (var types in MaterialsSystem.Instance.CycleCombos(api.World, distinct, domain, first, MaxCopies))
        {
            var copy = recipe.Clone();
            copy.Attributes = recipe.Attributes;
            MaterialRecipes.Remember(copy, letters);
            bool ok = true;
            foreach (var cell in copy.ResolvedIngredients)
            {
                if (cell == null || cell.Id == null || !letters.TryGetValue(cell.Id, out var letter)) continue;
                var material = MaterialsSystem.Instance.Get(letter, types[letter], domain);
                var item = new AssetLocation(material.Item);
                if (!WildcardUtil.Match(cell.Code, item, cell.AllowedVariants) || !Narrow(api, cell, item)) { ok = false; break; }
            }
            if (ok)
            {
                // The position is the number of copies kept before it, so kept copies are numbered
                // 0, 1, 2 without gaps even when some were discarded.
                Order.AddOrUpdate(copy, new(copies.Count));
                copies.Add(copy);
            }
        }
        return copies;
    }

    /// <summary>
    /// Decides whether a recipe that copies attributes stays visible, narrowing its wildcard cells
    /// along the way. The chosen materials come from the first copied-from cell with types. Recipes
    /// without such a cell, without the behaviour, or with no materials system are kept.
    /// </summary>
    static bool OnlyTheBlocksMaterials(ICoreClientAPI api, GridRecipe recipe)
    {
        var copiedFrom = recipe?.CopyAttributesFrom;
        var cells = recipe?.ResolvedIngredients;
        var system = MaterialsSystem.Instance;
        if (copiedFrom == null || cells == null || system == null || !UsesMaterials(recipe)) return true;
        var shared = cells.FirstOrDefault(cell => cell?.Id == copiedFrom && cell.ResolvedItemStack != null && BlockBehaviorMaterials.TypesOf(cell.ResolvedItemStack.Attributes).Count > 0);
        if (shared == null) return true;
        var chosen = BlockBehaviorMaterials.TypesOf(shared.ResolvedItemStack.Attributes);
        var domain = recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain;
        var hints = HandbookHints(recipe);

        foreach (var cell in cells)
        {
            if (cell?.Code == null) continue;

            // Hints apply only to non-exact cells whose hinted type is among the chosen materials.
            // Narrow's result is not checked, so a failed narrowing leaves the cell as it was.
            if (hints != null && cell.Id != null && cell.MatchingType != EnumRecipeMatchType.Exact
                && hints.TryGetValue(cell.Id, out var hintedType) && chosen.TryGetValue(hintedType, out var material))
            {
                // the recipe's hint names the type this cell takes
                var narrowed = FillWildcard(cell.Code, material);
                if (narrowed != null && WildcardUtil.Match(cell.Code, narrowed, cell.AllowedVariants)) Narrow(api, cell, narrowed);
                continue;
            }
            if (cell.Code.Path == "*") continue; // accepts anything

            if (cell.MatchingType == EnumRecipeMatchType.Exact)
            {
                // An exact cell naming another code of a chosen type hides the recipe: with chosen
                // {wood: oak}, a cell mapping to (wood, pine) returns false.
                if (system.TryMaterialOfItem(cell.Code, out var type, out var code, domain)
                    && chosen.TryGetValue(type, out var chosenCode) && chosenCode != code)
                    return false; //doesn't show it
                continue;
            }

            // Only the first chosen type whose item pattern covers the cell is tried, and an item
            // the cell's pattern refuses hides the recipe.
            foreach (var (type, code) in chosen)
            {
                if (!system.IsItemPatternOf(type, cell.Code, domain)) continue; // not one of its items
                var item = system.Get(type, code, domain)?.Item;
                if (string.IsNullOrEmpty(item)) break; // not a kind we know
                var replaced = new AssetLocation(item);
                if (!WildcardUtil.Match(cell.Code, replaced, cell.AllowedVariants)) return false;
                Narrow(api, cell, replaced);
                break;
            }
        }

        return true;
    }

    // the one item this cell accepts, so the handbook shows that item plain
    // fails when the item is unknown, fails the cell's tags, or its stack cannot be set
    static bool Narrow(ICoreClientAPI api, CraftingRecipeIngredient cell, AssetLocation item)
    {
        // Every check runs before the cell is changed, so a false return leaves it untouched. An
        // exact cell simply takes the new code and keeps its stack.
        if (cell.MatchingType == EnumRecipeMatchType.Exact) { cell.Code = item; return true; }
        // The cell's Type decides whether a block or an item is looked up first; the other kind is
        // tried if that lookup fails.
        var replaced = (cell.Type == EnumItemClass.Block ? (CollectibleObject)api?.World?.GetBlock(item) ?? api?.World?.GetItem(item) : (CollectibleObject)api?.World?.GetItem(item) ?? api?.World?.GetBlock(item));
        if (replaced == null) return false;
        try { if (!cell.CheckTags(new ItemStack(replaced, 1), replaced)) return false; }
        catch { return false; }
        // the resolved stack is what the handbook displays
        if (!SetOwnStack(cell, new ItemStack(replaced, Math.Max(1, cell.Quantity)))) return false;

        cell.Code = item;
        cell.Type = replaced.ItemClass;
        // Made exact with no variant lists, the cell now names only this item.
        cell.MatchingType = EnumRecipeMatchType.Exact;
        cell.AllowedVariants = null;
        cell.SkipVariants = null;
        return true;
    }

    public static bool SetOwnStack(CraftingRecipeIngredient cell, ItemStack stack)
    {
        // Returns false when the field is missing, has another type, or refuses the value.
        if (OwnStackField == null || OwnStackField.FieldType != typeof(ItemStack)) return false;
        try { OwnStackField.SetValue(cell, stack); return true; }
        catch { return false; }
    }

    // what each takes, as the recipe's attributes put it, or null if they did not
    static Dictionary<string, string> HandbookHints(GridRecipe recipe)
    {
        // Keys are cell ids and values are material types, which are looked up in the chosen
        // materials.
        var attribute = recipe?.Attributes?["udHandbookMaterials"];
        if (attribute == null || !attribute.Exists) return null;
        try { return attribute.AsObject<Dictionary<string, string>>(null); }
        catch { return null; }
    }

    // the asset a pattern stands for with its one wildcard filled in
    static AssetLocation FillWildcard(AssetLocation pattern, string code)
    {
        if (pattern == null || string.IsNullOrEmpty(code)) return null;
        var path = pattern.Path;
        var star = path.IndexOf('*');
        // A path with no star or more than one gives null. For pattern game:plank-* and code oak
        // the result is game:plank-oak; a * domain becomes the default domain.
        if (star < 0 || path.IndexOf('*', star + 1) >= 0) return null;
        var domain = pattern.Domain == "*" ? GlobalConstants.DefaultDomain : pattern.Domain;
        return new AssetLocation(domain, path[..star] + code + path[(star + 1)..]);
    }

    // a pattern carries swappable materials exactly when its output behaviour chose one
    static bool UsesMaterials(GridRecipe recipe) => ((recipe.Output?.ResolvedItemStack?.Collectible) as Block)?.GetBehavior<BlockBehaviorMaterials>() != null;
}

public static class CreatedByPagePatch
{
    /// <summary>
    /// Thread-static, so a page built on one thread is not seen from another.
    /// </summary>
    [ThreadStatic]
    public static ItemStack Page;

    public static void Prefix(CollectibleBehaviorHandbookTextAndExtraInfo __instance, ICoreClientAPI capi, ItemStack stack)
    {
        // Set before the page is built; errors from adding the mods section are ignored so they
        // cannot stop it.
        Page = stack;
        try { MaterialsSystem.Instance?.AddModsSection(capi, __instance, stack?.Collectible); } catch { }
    }
    /// <summary>
    /// Runs whether or not the patched method threw, clearing Page and passing any exception on
    /// unchanged.
    /// </summary>
    public static Exception Finalizer(Exception __exception) { Page = null; return __exception; }
}

public static class MaterialsHandbookOutputPatch
{
    // a derived stack's types left in its attributes would refuse to match the same product shown on a handbook page
    // remove them and compare the rest
    public static void Postfix(CollectibleObject __instance, ItemStack thisStack, ItemStack otherStack, ref bool __result)
    {
        // Acts only on a failed comparison whose other stack is the very page stack, by reference,
        // and whose collectible is the one compared.
        if (__result || CreatedByPagePatch.Page != otherStack || __instance != otherStack?.Collectible) return;
        try
        {
            if (thisStack?.Class != otherStack.Class || thisStack.Id != otherStack.Id) return;
            if (__instance is Block block
                ? block.GetBehavior<BlockBehaviorMaterials>() == null
                : __instance.CollectibleBehaviors?.Any(b => b is CollectibleBehaviorMaterials) != true) return;

            var types = BlockBehaviorMaterials.TypesOf(thisStack.Attributes);
            var actual = BlockBehaviorMaterials.TypesOf(otherStack.Attributes);
            // Every type on thisStack must be on the page with the same code, and a stack with no
            // types stays unmatched.
            if (types.Count == 0 || !types.All(t => actual.TryGetValue(t.Key, out var m) && m == t.Value)) return;

            // The clone keeps thisStack unchanged. For thisStack {types: {wood: oak}, x: 1}
            // against page {types: {wood: oak, metal: iron}, x: 1}, removing types leaves {x: 1},
            // a subset, so the result becomes true.
            var attributes = thisStack.Attributes.Clone();
            attributes.RemoveAttribute("types");
            __result = attributes.IsSubSetOf(null, otherStack.Attributes);
        }
        catch { }
    }
}
