/*
 * Adds the backpack storage flag to a display slot so bags can go in. Stacks that are not bags,
 * and empty bags, still follow the base slot's rules. A bag with contents is checked here instead,
 * and both checks refuse it while the inventory is put-locked.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// A display slot that also takes bags. A bag with contents goes in only where the slot is empty
/// and the inventory is not locked.
/// </summary>
public class ItemSlotDisplayBags : ItemSlotDisplay
{
    public ItemSlotDisplayBags(InventoryBase inventory, string category) : base(inventory, category)
    {
        // Without this flag, the storage-flag tests below would refuse every bag.
        StorageType |= EnumItemStorageFlags.Backpack;
    }

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
    {
        // Only a bag holding something takes the stricter path below.
        if (!IsFullBag(sourceSlot)) return base.CanTakeFrom(sourceSlot, priority);
        if (inventory?.PutLocked == true) return false;
        var stack = sourceSlot.Itemstack!;
        // The bag must carry a matching storage flag, the slot must be empty, and there must be
        // room left.
        return (stack.Collectible.GetStorageFlags(stack) & StorageType) != 0 &&
               Itemstack == null && GetRemainingSlotSpace(stack) > 0;
    }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        if (!IsFullBag(sourceSlot)) return base.CanHold(sourceSlot);
        if (inventory?.PutLocked == true) return false;
        var stack = sourceSlot.Itemstack!;
        return (stack.Collectible.GetStorageFlags(stack) & StorageType) != 0 &&
               inventory!.CanContain(this, sourceSlot);
    }

    /// <summary>A bag with something in it.</summary>
    private static bool IsFullBag(ItemSlot? slot)
    {
        // Only collectibles with the IHeldBag interface count as bags, and a bag that reports
        // itself empty is treated like any other item.
        var bag = slot?.Itemstack?.Collectible?.GetCollectibleInterface<IHeldBag>();
        return bag != null && !bag.IsEmpty(slot!.Itemstack!);
    }
}
