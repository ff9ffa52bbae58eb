/*
 * Rebuilds the handbook page list after the game creates it. It first adds pages for extra stacks
 * named by a grouping rule, then buckets every item-stack page by its collectible and
 * representation key, builds one shared group page per bucket, and puts that page in place of the
 * bucket's pages. The codes of the replaced pages are stored per client API in an index that
 * Redirect later reads, so a redirect only works after Group has run. Each new run replaces the
 * previous index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Handbook;

// Group handbook entries under their display item. Item pages that share a group rule are
// replaced by a single HandbookGroupPage, and their page codes are remembered so that a link to
// one of them can be redirected to that group page.
// Runs as a postfix on the handbook's page list, so extra stacks named by a rule get pages too.
public static class HandbookGroupsCreatePatch
{
    private sealed class GroupIndex
    {
        /// <summary>
        /// Maps the page code of each folded page to its shared group page and to the stack that
        /// page should preselect.
        /// </summary>
        public Dictionary<string, (HandbookGroupPage page, ItemStack item)> Aliases = new();
    }

    /// <summary>
    /// Keyed weakly by client API, so an index lives only as long as that API object.
    /// </summary>
    private static readonly ConditionalWeakTable<ICoreClientAPI, GroupIndex> indexes = new();

    /// <summary>
    /// Exceptions are logged and swallowed. The list is only replaced when Group reaches its end,
    /// but extra pages already appended stay in it.
    /// </summary>
    public static void Postfix(ICoreClientAPI ___capi, ref List<GuiHandbookPage> __result)
    {
        try { Group(___capi, ref __result); }
        catch (Exception ex) { ___capi?.Logger?.Warning("[HandbookGroups] Handbook pages not grouped: {0}", ex.Message); }
    }

    static void Group(ICoreClientAPI ___capi, ref List<GuiHandbookPage> __result)
    {
        if (__result == null) return;
        // Page codes already registered.
        var taken = new HashSet<string>(__result.Select(p => p.PageCode));
        // A collectible's rule is read only once, so extra stacks are added only for its first
        // page.
        var registered = new HashSet<CollectibleObject>();
        var extras = new List<GuiHandbookPage>();
        foreach (GuiHandbookItemStackPage page in __result.OfType<GuiHandbookItemStackPage>())
        {
            if (page.Stack?.Collectible == null || !registered.Add(page.Stack.Collectible)) continue;
            var rule = HandbookGroups.RuleFor(page.Stack);
            var extra = rule?.ExtraStacks;
            if (extra == null) continue;
            foreach (ItemStack stack in extra)
            {
                if (stack?.Collectible == null) continue;
                GuiHandbookItemStackPage card;
                try { card = new GuiHandbookItemStackPage(___capi, stack); }
                catch { continue; }    // skip stacks that cannot build a page
                // If the page code is already present, that stack already has a page, so the new
                // card is disposed rather than added twice.
                if (taken.Add(card.PageCode)) extras.Add(card);
                else card.Dispose();
            }
        }
        __result.AddRange(extras);

        // One group per (display item, representation).
        var groups = new Dictionary<(CollectibleObject, string key), (HandbookGroups.Rule rule, List<GuiHandbookItemStackPage> pages)>();
        foreach (GuiHandbookItemStackPage page in __result.OfType<GuiHandbookItemStackPage>())
        {
            HandbookGroups.Rule rule;
            try { rule = HandbookGroups.RuleFor(page.Stack); } catch { continue; }
            if (rule == null) continue;
            // Pages of one collectible with different keys form separate groups and so separate
            // group pages.
            var key = (page.Stack.Collectible, HandbookGroups.KeyOf(page.Stack, rule));
            if (!groups.TryGetValue(key, out var group)) groups[key] = group = (rule, new List<GuiHandbookItemStackPage>());
            group.pages.Add(page);
        }
        // With no groups the previous index is left in place.
        if (groups.Count == 0) return;

        var index = new GroupIndex();
        var replaced = new Dictionary<GuiHandbookItemStackPage, HandbookGroupPage>();
        foreach (var entry in groups)
        {
            string key = entry.Key.key;
            HandbookGroups.Rule rule = entry.Value.rule;
            List<GuiHandbookItemStackPage> pages = entry.Value.pages;
            List<ItemStack> stacks = pages.Select(p => p.Stack).ToList();
            HandbookGroupPage groupPage;
            // The title comes from the group's first stack. If building the page fails, those
            // pages stay ungrouped and get no aliases.
            try { groupPage = new HandbookGroupPage(___capi, stacks, key, HandbookGroups.TitleOf(stacks[0], rule)); }
            catch (Exception ex) { ___capi?.Logger?.Warning("[HandbookGroups] {0}: pages left ungrouped: {1}", stacks[0]?.Collectible?.Code, ex.Message); continue; }
            foreach (GuiHandbookItemStackPage page in pages)
            {
                replaced[page] = groupPage;
                index.Aliases[page.PageCode] = (groupPage, page.Stack);
            }
        }

        var grouped = new List<GuiHandbookPage>();
        var attached = new HashSet<HandbookGroupPage>();
        // Keeps the original order: the group page takes the slot of the first page it replaces,
        // and its later members are only disposed.
        foreach (GuiHandbookPage page in __result)
        {
            if (page is GuiHandbookItemStackPage stackPage && replaced.TryGetValue(stackPage, out var targetPage))
            {
                if (attached.Add(targetPage)) grouped.Add(targetPage);
                page.Dispose();
            }
            else
            {
                grouped.Add(page);
            }
        }

        // ConditionalWeakTable.Add throws on an existing key, so the old index is removed first.
        indexes.Remove(___capi);
        indexes.Add(___capi, index);
        __result = grouped;
    }

    // Rewrite the code of a grouped page to the group page that lists it, preselected on that
    // representation.
    public static bool Redirect(ICoreClientAPI api, ref string pageCode)
    {
        if (api == null || pageCode == null || !indexes.TryGetValue(api, out GroupIndex group)) return false;
        if (!group.Aliases.TryGetValue(pageCode, out var target)) return false;
        // Select runs before the code is rewritten, so the group page opens on the linked stack.
        target.page.Select(target.item);
        pageCode = target.page.PageCode;
        return true;
    }
}
