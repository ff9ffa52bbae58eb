// Stand-in for the game's Vintagestory.GameContent.CollectibleBehaviorGroundStorable (with its properties and layouts): only what the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public enum EnumGroundStorageLayout { SingleCenter, Halves, WallHalves, Quadrants, Stacking, Messy12 }

    public partial class GroundStorageProperties
    {
        public EnumGroundStorageLayout Layout = EnumGroundStorageLayout.SingleCenter;
        public int StackingCapacity = 1;
        public int TransferQuantity = 1;
    }

    // Sneak + right-click on a block top with a ground-storable item puts it into a ground storage block above.
    public partial class CollectibleBehaviorGroundStorable : CollectibleBehavior
    {
        public GroundStorageProperties StorageProps;

        public CollectibleBehaviorGroundStorable(CollectibleObject collObj) : base(collObj)
        {
        }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            StorageProps = properties.AsObject<GroundStorageProperties>() ?? new GroundStorageProperties();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Interact(EntityAgent byEntity, ItemSlot itemslot, BlockSelection blockSel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            var world = byEntity.World;
            if (blockSel == null || itemslot?.Itemstack == null || !byEntity.Controls.ShiftKey) return;
            var pos = blockSel.Position;
            if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityGroundStorage storage)
            {
                pos = pos.AddCopy(blockSel.Face);
                if (world.BlockAccessor.GetBlock(pos).Replaceable < 6000) return;
                var block = world.GetBlock(new AssetLocation("groundstorage"));
                if (block == null) return;
                world.BlockAccessor.SetBlock(block.Id, pos);
                storage = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage;
                if (storage == null) return;
            }
            if (!storage.TryPut(itemslot, itemslot.Itemstack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps)) return;
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventSubsequent;
        }
    }

    // The ground pile: up to 1, 2 or 4 stacks by layout (Stacking: one stack up to StackingCapacity).
    public partial class BlockEntityGroundStorage : BlockEntity
    {
        public List<ItemStack> Stacks = new List<ItemStack>();
        public GroundStorageProperties StorageProps;

        public bool TryPut(ItemSlot from, GroundStorageProperties props)
        {
            StorageProps ??= props ?? new GroundStorageProperties();
            int places = StorageProps.Layout switch
            {
                EnumGroundStorageLayout.Halves or EnumGroundStorageLayout.WallHalves => 2,
                EnumGroundStorageLayout.Quadrants => 4,
                EnumGroundStorageLayout.Messy12 => 12,
                _ => 1
            };
            if (StorageProps.Layout == EnumGroundStorageLayout.Stacking && Stacks.Count == 1)
            {
                int room = StorageProps.StackingCapacity - Stacks[0].StackSize;
                if (room <= 0 || !Stacks[0].Equals(Api?.World, from.Itemstack, GlobalConstants.IgnoredStackAttributes)) return false;
                Stacks[0].StackSize += from.TakeOut(Math.Min(room, StorageProps.TransferQuantity)).StackSize;
            }
            else
            {
                if (Stacks.Count >= places) return false;
                Stacks.Add(from.TakeOut(StorageProps.TransferQuantity));
            }
            from.MarkDirty();
            MarkDirty(true);
            return true;
        }
    }
}
