// Stand-in for the game's Vintagestory.API.Common.ItemSlot: only what the mod calls.
using System;

namespace Vintagestory.API.Common
{
    public partial class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;

        public EnumItemStorageFlags StorageType = EnumItemStorageFlags.General | EnumItemStorageFlags.Agriculture | EnumItemStorageFlags.Alchemy
            | EnumItemStorageFlags.Jewellery | EnumItemStorageFlags.Metallurgy | EnumItemStorageFlags.Outfit;

        public ItemSlot(InventoryBase inventory)
        {
            this.inventory = inventory;
        }

        public virtual InventoryBase Inventory => inventory;

        public ItemStack Itemstack
        {
            get => itemstack;
            set => itemstack = value;
        }

        public bool Empty => itemstack == null;

        public int StackSize => itemstack?.StackSize ?? 0;

        public virtual int MaxSlotStackSize => 999999;

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) => Math.Max(0, MaxSlotStackSize - StackSize);

        public virtual bool CanTake() => inventory?.TakeLocked != true;

        public virtual bool CanHold(ItemSlot sourceSlot)
        {
            if (inventory?.PutLocked == true) return false;
            var stack = sourceSlot?.Itemstack;
            return stack?.Collectible != null && (stack.Collectible.GetStorageFlags(stack) & StorageType) != 0
                && (inventory == null || inventory.CanContain(this, sourceSlot));
        }

        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            if (inventory?.PutLocked == true) return false;
            var stack = sourceSlot?.Itemstack;
            if (stack?.Collectible == null || (stack.Collectible.GetStorageFlags(stack) & StorageType) == 0) return false;
            return (itemstack == null || itemstack.Collectible.GetMergableQuantity(itemstack, stack, priority) > 0) && GetRemainingSlotSpace(stack) > 0;
        }

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize)
            {
                var all = itemstack;
                itemstack = null;
                return all;
            }
            var split = itemstack.Clone();
            split.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return split;
        }

        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (itemstack == null || sinkSlot == null || !CanTake() || !sinkSlot.CanTakeFrom(this)) return 0;
            int moved;
            if (sinkSlot.Itemstack == null)
            {
                moved = Math.Min(Math.Min(quantity, itemstack.StackSize), sinkSlot.GetRemainingSlotSpace(itemstack));
                if (moved <= 0) return 0;
                sinkSlot.Itemstack = TakeOut(moved);
            }
            else
            {
                moved = Math.Min(Math.Min(quantity, sinkSlot.GetRemainingSlotSpace(itemstack)),
                    sinkSlot.Itemstack.Collectible.GetMergableQuantity(sinkSlot.Itemstack, itemstack, EnumMergePriority.AutoMerge));
                if (moved <= 0) return 0;
                // Here a merge only adds the moved count to the sink's stack size. The game merges
                // through the collectible's TryMergeStacks, which can also combine stack
                // attributes such as transition state.
                sinkSlot.Itemstack.StackSize += moved;
                itemstack.StackSize -= moved;
                if (itemstack.StackSize <= 0) itemstack = null;
            }
            MarkDirty();
            sinkSlot.MarkDirty();
            return moved;
        }

        public virtual void MarkDirty()
        {
            inventory?.DidModifyItemSlot(this);
        }

        public override string ToString() => (inventory?.InventoryID ?? "") + " " + itemstack;
    }
}
