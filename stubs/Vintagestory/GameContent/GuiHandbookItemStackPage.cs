// Stand-in for the game's Vintagestory.GameContent.GuiHandbookItemStackPage: only what the mod calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // One handbook page per item stack: its code is "item-..." or "block-..." (and an attributes hash) and its search text the stack's name.
    public partial class GuiHandbookItemStackPage : GuiHandbookPage
    {
        public ItemStack Stack;
        public LoadedTexture Texture;
        public string TextCacheTitle;
        public string TextCacheAll;
        protected ItemSlot dummySlot;

        public GuiHandbookItemStackPage(ICoreClientAPI capi, ItemStack stack)
        {
            Stack = stack;
            dummySlot = new ItemSlot(null) { Itemstack = stack };
            TextCacheTitle = stack.GetName();
            TextCacheAll = TextCacheTitle;
        }

        // Stacks of one collectible with attributes get codes of their own.
        public static string PageCodeForStack(ItemStack stack) => (stack.Class == EnumItemClass.Block ? "block" : "item") + "-" + stack.Collectible.Code
            + (stack.Attributes?.Count > 0 ? "-" + (uint)stack.Attributes.ToJsonToken().GetHashCode() : "");

        public override string PageCode => PageCodeForStack(Stack);

        public override void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight)
        {
            dummySlot.Itemstack = Stack;
            capi.Render.RenderItemstackToGui(dummySlot, x + cellHeight / 2, y + cellHeight / 2, 100, (float)cellHeight / 2, -1, true, false, false);
        }

        // The page's text as the dialog shows it: name, "Created by" recipes, extra sections.
        public override List<object> ComposePage(ICoreClientAPI capi)
        {
            dummySlot.Itemstack = Stack;
            return Stack.Collectible.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>()?.GetHandbookInfo(dummySlot, capi, Array.Empty<ItemStack>()) ?? new List<object>();
        }

        public override void Dispose()
        {
            Texture?.Dispose();
            Texture = null;
        }
    }
}
