// Stand-in for the VSSiding mod's SidingWallBlock: a thin wall in a cell, moved by the gap shift at its position.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSSiding
{
    public partial class SidingWallBlock : Block
    {
        Cuboidf[] Shifted(Cuboidf[] boxes, BlockPos pos)
        {
            var (x, z) = SidingModSystem.GapShiftAt(pos, this);
            return x == 0 && z == 0 ? Array.Empty<Cuboidf>() : boxes.Select(b => b.OffsetCopy((float)x, 0, (float)z)).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            var own = base.GetSelectionBoxes(blockAccessor, pos);
            var moved = Shifted(own, pos);
            return moved.Length == 0 ? own : moved;
        }

        // The wall keeps its own boxes and gains the shifted panel that bridges the gap.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            var own = base.GetCollisionBoxes(blockAccessor, pos);
            return GapShiftCollisionPatches.Combined(own, Shifted(own, pos));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => base.DoPartialSelection(world, pos);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            base.OnBlockInteractStart(world, byPlayer, blockSel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            base.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var (x, z) = SidingModSystem.GapShiftAt(pos, this);
            var info = base.GetPlacedBlockInfo(world, pos, forPlayer);
            return x == 0 && z == 0 ? info : (info + "\nGap shift: " + x + ", " + z).TrimStart('\n');
        }

        // A broken wall leaves no gap to shift for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            SidingModSystem.SetGapShift(pos, 0, 0);
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }
    }
}
