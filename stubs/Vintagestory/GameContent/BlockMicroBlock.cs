// Stand-in for the game's Vintagestory.GameContent.BlockMicroBlock and BlockChisel: only what the mod calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    // A chiselled block: its shape, boxes, name and light come from its BlockEntityMicroBlock's voxels.
    public partial class BlockMicroBlock : Block
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
            => blockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock be ? be.GetSelectionBoxes(blockAccessor, pos) : base.GetSelectionBoxes(blockAccessor, pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
            => blockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock be ? be.GetCollisionBoxes(blockAccessor, pos) : base.GetCollisionBoxes(blockAccessor, pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (TryToRemoveSoilFirst(world, pos, byPlayer)) return;
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        // Soil materials are dug out before the rest of the carving: true when some soil voxels were removed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryToRemoveSoilFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityMicroBlock be || be.BlockIds.Count < 2) return false;
            bool removed = false;
            for (int i = 0; i < be.BlockIds.Count; i++)
                if (world.GetBlock(be.BlockIds[i])?.BlockMaterial == EnumBlockMaterial.Soil) removed |= be.RemoveMaterial(i);
            if (removed) be.MarkDirty(true);
            return removed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
            => world.BlockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock { BlockName: { Length: > 0 } name } ? name : base.GetPlacedBlockName(world, pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            var stack = new ItemStack(this);
            world.BlockAccessor.GetBlockEntity(pos)?.ToTreeAttributes(stack.Attributes);
            return stack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
            => pos != null && blockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock be ? be.GetLightHsv(blockAccessor) : base.GetLightHsv(blockAccessor, pos, stack);
    }

    public partial class BlockChisel : BlockMicroBlock
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => base.OnBlockInteractStart(world, byPlayer, blockSel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
            => base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
    }
}
