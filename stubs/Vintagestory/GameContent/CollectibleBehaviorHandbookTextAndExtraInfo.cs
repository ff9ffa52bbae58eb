// Stand-in for the game's Vintagestory.GameContent.CollectibleBehaviorHandbookTextAndExtraInfo: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    // Builds a stack's handbook text as a list of parts: name, extra sections (title, text) and the "Created by" recipes.
    public partial class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
    {
        public ExtraHandbookSection[] ExtraHandBookSections;

        public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj)
        {
        }

        public List<object> GetHandbookInfo(ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks)
        {
            var components = new List<object> { inSlot.Itemstack.GetName() };
            addCreatedByInfo(capi, allStacks, inSlot.Itemstack, components);
            foreach (var section in ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
            {
                components.Add(section.Title);
                components.Add(section.Text);
            }
            return components;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool addCreatedByInfo(ICoreClientAPI capi, ItemStack[] allStacks, ItemStack stack, List<object> components)
        {
            // Only grid recipes are searched here; the game's version also lists other ways of
            // making the stack, such as cooking or smithing.
            var recipes = capi.World.GridRecipes
                .Where(r => r.Output?.ResolvedItemStack is ItemStack output && output.Equals(capi.World, stack, GlobalConstants.IgnoredStackAttributes))
                .ToArray();
            if (recipes.Length == 0) return false;
            components.Add(Lang.Get("Created by"));
            components.Add(new SlideshowGridRecipeTextComponent(capi, recipes));
            return true;
        }
    }
}
