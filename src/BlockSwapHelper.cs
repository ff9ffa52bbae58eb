/*
 * Ctrl + wrench on a swap aim point (BlockBehaviorDisplaySurfaces "swapAimPoints") exchanges the
 * display block for the one its "swapTo" attribute names (a block code; without a domain, the
 * block's own), keeping the block entity and so every stored item, pane state and tuning. Two
 * blocks naming each other swap back and forth. A target with an open/closed "state" variant takes
 * the current one. The swap is refused when the target is no display, has fewer surfaces than the
 * block now (stored items would lose their surface) or the player may not build here.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public static class BlockSwapHelper
{
    public static bool TrySwap(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, BEUniversalDisplay display)
    {
        var block = display.Block;
        var code = block?.Attributes?["swapTo"].AsString(null);
        if (string.IsNullOrEmpty(code)) return false;
        var target = world.GetBlock(new AssetLocation(code.Contains(':') ? code : block.Code.Domain + ":" + code));
        if (target != null && block.Variant["state"] is { } state && target.Variant["state"] != null)
            target = world.GetBlock(target.CodeWithVariant("state", state)) ?? target;
        var surfaces = target?.GetBehavior<BlockBehaviorDisplaySurfaces>()?.Surfaces.Length;
        if (target == null || target.Id == block.Id || surfaces == null || surfaces < (display.SurfaceBehavior?.Surfaces.Length ?? 0)) return false;
        if (byPlayer != null && world.Claims.TestAccess(byPlayer, pos, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) return false;
        // The client only reports the click as handled; the server swaps and sends the result.
        if (world.Side != EnumAppSide.Server) return true;

        // The exchange keeps the block entity, and with it the stored items and pane states.
        world.GetBlockAccessor(false, true, false, false).ExchangeBlock(target.Id, pos);
        display.ClampPaneStatesToBlock();
        display.RefreshAfterSwap();
        display.AutoBoxesAngleChanged();
        display.MarkDirty(true);
        return true;
    }
}
