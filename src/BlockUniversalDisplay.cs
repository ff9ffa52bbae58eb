/*
 * The block class of display blocks (registered as BlockUniversalDisplay and BlockWindowDisplay).
 * It keeps no state: clicks, selection and collision boxes, hover text, stored items' particles and
 * light all come from its BEUniversalDisplay, and the plain block answers stand while there is
 * none. Selection is partial, so only the aimed pad, pane or item is outlined.
 */
using System.Text;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public class BlockUniversalDisplay : Block
{
    static BEUniversalDisplay Display(IBlockAccessor accessor, BlockPos pos)
        => pos == null ? null : accessor?.GetBlockEntity(pos) as BEUniversalDisplay;

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => Display(world.BlockAccessor, blockSel?.Position)?.OnBlockInteractStart(world, byPlayer, blockSel)
           ?? base.OnBlockInteractStart(world, byPlayer, blockSel);

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => Display(blockAccessor, pos)?.GetSelectionBoxes() ?? base.GetSelectionBoxes(blockAccessor, pos);

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => Display(blockAccessor, pos)?.GetCollisionBoxes() ?? base.GetCollisionBoxes(blockAccessor, pos);

    public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => true;

    /// <summary>The block entity's hover lines (state, latch, perish rate, the aimed item).</summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var display = Display(world.BlockAccessor, pos);
        if (display == null) return base.GetPlacedBlockInfo(world, pos, forPlayer);
        var info = new StringBuilder();
        display.GetBlockInfo(forPlayer, info);
        return info.ToString().TrimEnd();
    }

    /// <summary>Ticks come in while a stored item gives off particles.</summary>
    public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
    {
        bool own = base.ShouldReceiveClientParticleTicks(world, player, pos, out isWindAffected);
        if (Display(world.BlockAccessor, pos)?.HasParticleEmittingItem() != true) return own;
        isWindAffected = true;
        return true;
    }

    public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        if (ParticleProperties?.Length > 0) base.OnAsyncClientParticleTick(manager, pos, windAffectednessAtPos, secondsTicking);
        Display(manager.BlockAccess, pos)?.SpawnStoredItemParticles(manager, pos, windAffectednessAtPos);
    }

    /// <summary>The block's own light, or the stored items' light when that is brighter.</summary>
    public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
    {
        var own = base.GetLightHsv(blockAccessor, pos, stack);
        return pos == null ? own : ChiselShelfSystem.StrongerLight(own, Display(blockAccessor, pos)?.CachedLightHsv);
    }
}
