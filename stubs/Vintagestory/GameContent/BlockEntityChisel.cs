// Stand-in for the game's Vintagestory.GameContent.BlockEntityChisel: only what the mod calls.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VSSurvivalMod.Systems.ChiselModes;

namespace Vintagestory.GameContent
{
    // A carving the player chisels: the held chisel's "toolMode" picks the mode, which adds or removes voxels.
    public partial class BlockEntityChisel : BlockEntityMicroBlock
    {
        public static readonly ChiselMode[] ChiselModes =
        {
            new OneByChiselMode(), new TwoByChiselMode(), new FourByChiselMode(), new EightByChiselMode(),
            new RotateChiselMode(), new FlipChiselMode(), new RenameChiselMode()
        };

        public int MaterialIndex;

        public ChiselMode GetChiselModeData(IPlayer byPlayer)
        {
            int mode = byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Attributes?.GetInt("toolMode") ?? 0;
            return ChiselModes[Math.Clamp(mode, 0, ChiselModes.Length - 1)];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVoxel(IPlayer byPlayer, ItemSlot itemslot, Vec3i voxelPos, BlockFacing facing, bool isBreak)
        {
            if (GetChiselModeData(byPlayer).Apply(this, byPlayer, voxelPos, facing, isBreak, (byte)MaterialIndex)) MarkDirty(true);
        }
    }
}
