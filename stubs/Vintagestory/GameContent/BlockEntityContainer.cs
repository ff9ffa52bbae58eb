// Stand-in for the game's Vintagestory.GameContent.BlockEntityContainer: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public abstract partial class BlockEntityContainer : BlockEntity
    {
        protected InWorldContainer container;

        protected BlockEntityContainer()
        {
            container = new InWorldContainer(() => Inventory, "inventory");
        }

        public abstract InventoryBase Inventory { get; }

        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            container.Init(api, () => Pos, () => MarkDirty(true));
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api?.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            base.OnBlockBroken(byPlayer);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inventory = new TreeAttribute();
            Inventory.ToTreeAttributes(inventory);
            tree["inventory"] = inventory;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            foreach (var slot in Inventory)
            {
                if (slot?.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(worldForResolving)) slot.Itemstack = null;
            }
        }

        public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
        {
            base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
            foreach (var slot in Inventory)
            {
                var stack = slot?.Itemstack;
                if (stack?.Collectible == null) continue;
                (stack.Class == EnumItemClass.Block ? blockIdMapping : itemIdMapping)[stack.Id] = stack.Collectible.Code;
            }
        }

        public override void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
        {
            base.OnLoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
            foreach (var slot in Inventory)
            {
                var stack = slot?.Itemstack;
                if (stack == null) continue;
                var mapping = stack.Class == EnumItemClass.Block ? oldBlockIdMapping : oldItemIdMapping;
                CollectibleObject now = !mapping.TryGetValue(stack.Id, out var code) ? null
                    : stack.Class == EnumItemClass.Block ? worldForNewMappings.GetBlock(code) : worldForNewMappings.GetItem(code);
                if (now == null) { slot.Itemstack = null; continue; }
                stack.Id = now.Id;
                stack.ResolveBlockOrItem(worldForNewMappings);
            }
        }
    }
}
