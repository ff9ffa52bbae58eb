/*
 * Harmony prefixes for the handbook. One adds the grouping sections for a stack before the patched
 * method runs. The other rewrites a requested page code to its group page before the dialog opens
 * it.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Handbook;

// Adds the groups' handbook sections for a stack; failures are ignored.
public static class HandbookSectionsPatch
{
    public static void Prefix(CollectibleBehaviorHandbookTextAndExtraInfo __instance, ICoreClientAPI capi, ItemStack stack)
    {
        try { HandbookGroups.AddSections(capi, __instance, stack); }
        catch { }
    }
}

public static class HandbookGroupsOpenPatch
{
    // When the requested page belongs to a group, open the group page instead, and reload it
    // if it is already the page on top of the browse history.
    public static void Prefix(GuiDialogHandbook __instance, ICoreClientAPI ___capi, System.Collections.Generic.Stack<BrowseHistoryElement> ___browseHistory, ref string pageCode)
    {
        try
        {
            // Redirect changes pageCode by reference, so the patched method then opens the group
            // page's code rather than the folded page's.
            if (HandbookGroupsCreatePatch.Redirect(___capi, ref pageCode) && ___browseHistory != null && ___browseHistory.Count > 0 && ___browseHistory.Peek().Page?.PageCode == pageCode) __instance.ReloadPage();
        } catch { }
    }
}
