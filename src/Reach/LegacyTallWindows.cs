/*
 * Tall windows (and any display reaching past its own cell) saved before displays held filler cells
 * come back with nothing in the cells above or beside them: no selection, no collision there, and
 * other blocks could be placed into the window. A moment after such a display loads on the server,
 * any cell it reaches that is free and not yet held for it makes it remeasure and sync its fillers.
 * Displays already holding their cells, or whose cells are occupied, are left alone.
 */
using Vintagestory.API.Common;

namespace UniversalDisplayLib.Reach;

public static class LegacyTallWindows
{
    /// <summary>Waits for the neighbourhood to load before looking.</summary>
    const int DelayMs = 1500;

    public static void Schedule(BEUniversalDisplay display)
        => display.RegisterDelayedCallback(_ => Migrate(display), DelayMs);

    static void Migrate(BEUniversalDisplay display)
    {
        if (display.Removed || display.IsEmbedded || display.Api?.Side != EnumAppSide.Server) return;
        var ba = display.Api.World.BlockAccessor;
        foreach (var cell in display.CoveredCells())
        {
            if (ba.GetChunkAtBlockPos(cell) == null) continue;
            if (ba.GetBlockEntity(cell) is BEAutoBoxesFiller filler)
            {
                if (display.Pos.Equals(filler.Owner) || filler.HasSharer(display.Pos)) continue;
            }
            else if (ba.GetBlock(cell) is { } block && block.Id != 0 && block.Replaceable < 6000) continue;
            display.AutoBoxesAngleChanged();
            return;
        }
    }
}
