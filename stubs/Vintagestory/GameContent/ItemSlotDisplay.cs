// Stand-in for the game's Vintagestory.GameContent.ItemSlotDisplay: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public partial class ItemSlotDisplay : ItemSlot
    {
        public string DisplayCategory;

        public ItemSlotDisplay(InventoryBase inventory, string displayCategory) : base(inventory)
        {
            DisplayCategory = displayCategory;
        }

        public override int MaxSlotStackSize => 1;

        public override bool CanHold(ItemSlot sourceSlot) => base.CanHold(sourceSlot) && Displayable(sourceSlot);

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
            => base.CanTakeFrom(sourceSlot, priority) && Displayable(sourceSlot);

        static bool Displayable(ItemSlot sourceSlot) => sourceSlot?.Itemstack?.Collectible?.Attributes?["displayable"].Exists == true;
    }
}
