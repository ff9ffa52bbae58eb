// Stand-in for the game's Vintagestory.API.Common.RecipeBase: only what the mod calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public abstract partial class RecipeBase
    {
        public AssetLocation Name;
        public JsonObject Attributes;
        public CraftingRecipeIngredient Output;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateOutputStack(ItemSlot[] inputSlots, ItemSlot outputSlot)
        {
            var stack = Output.ResolvedItemStack.Clone();
            var from = CopyAttributesSource(inputSlots);
            if (from != null)
            {
                var attributes = from.Attributes.Clone();
                foreach (var pair in stack.Attributes) attributes[pair.Key] = pair.Value;
                stack.Attributes = attributes;
            }
            outputSlot.Itemstack = stack;
        }

        protected virtual ItemStack CopyAttributesSource(ItemSlot[] inputSlots) => null;
    }
}
