/*
 * The cell arithmetic and filler bookkeeping behind multi-cell displays. Cut splits a box given in
 * the owner's block units into the cells it reaches, each piece moved into its own cell; Whole moves
 * the whole box into one cell. On the server, Sync places UDAutoBoxesFiller blocks in the cells a
 * display reaches (air or replaceable cells only), joins fillers other displays already hold as a
 * sharer, and releases the cells it no longer reaches; ReleaseAll frees every held cell when the
 * display goes. Held cells are offsets from the owner, saved as "x,y,z;x,y,z".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public static class AutoBoxes
{
    public const string FillerCode = "universaldisplaylib:autoboxesfiller";

    /// <summary>A piece thinner than this on any axis does not count, so a box ending exactly on
    /// a cell border (or a float hair past it) does not reach the next cell.</summary>
    const float Slack = 1e-4f;

    /// <summary>Raised with the owner, carried cuboid and solid flag of every filler that loads one.</summary>
    public static Action<BlockPos, Cuboidf, bool> CarriedSeen;

    /// <summary>
    /// The pieces of a box per cell it reaches, keyed by the cell's offset from the owner and given
    /// in that cell's own units: X 0.5 to 1.5 gives (0,0,0) with X 0.5 to 1 and (1,0,0) with X 0 to 0.5.
    /// </summary>
    public static Dictionary<(int x, int y, int z), Cuboidf> Cut(Cuboidf box)
    {
        var cells = new Dictionary<(int x, int y, int z), Cuboidf>();
        if (box == null) return cells;
        float x1 = Math.Min(box.X1, box.X2), y1 = Math.Min(box.Y1, box.Y2), z1 = Math.Min(box.Z1, box.Z2);
        float x2 = Math.Max(box.X1, box.X2), y2 = Math.Max(box.Y1, box.Y2), z2 = Math.Max(box.Z1, box.Z2);
        for (int x = (int)Math.Floor(x1); x < x2; x++)
            for (int y = (int)Math.Floor(y1); y < y2; y++)
                for (int z = (int)Math.Floor(z1); z < z2; z++)
                {
                    var piece = new Cuboidf(Math.Max(x1, x) - x, Math.Max(y1, y) - y, Math.Max(z1, z) - z,
                        Math.Min(x2, x + 1) - x, Math.Min(y2, y + 1) - y, Math.Min(z2, z + 1) - z);
                    if (piece.X2 - piece.X1 > Slack && piece.Y2 - piece.Y1 > Slack && piece.Z2 - piece.Z1 > Slack)
                        cells[(x, y, z)] = piece;
                }
        return cells;
    }

    /// <summary>The whole box as seen from the cell at this offset.</summary>
    public static Cuboidf Whole(Cuboidf box, (int, int, int) cell)
        => new(box.X1 - cell.Item1, box.Y1 - cell.Item2, box.Z1 - cell.Item3,
            box.X2 - cell.Item1, box.Y2 - cell.Item2, box.Z2 - cell.Item3);

    /// <summary>The part of a carried cuboid inside the cell at this offset, or nothing.</summary>
    public static Cuboidf[] PieceAt(Cuboidf carried, (int, int, int) offset)
        => carried != null && Cut(carried).TryGetValue(offset, out var piece) ? [piece] : [];

    /// <summary>Reads "x,y,z;x,y,z"; malformed entries are skipped and null gives an empty list.</summary>
    public static List<(int, int, int)> Read(string saved)
    {
        var cells = new List<(int, int, int)>();
        foreach (var entry in (saved ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = entry.Split(',');
            if (p.Length == 3
                && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z))
                cells.Add((x, y, z));
        }
        return cells;
    }

    public static string Write(IEnumerable<(int, int, int)> cells)
        => string.Join(";", (cells ?? []).Select(c => c.Item1 + "," + c.Item2 + "," + c.Item3));

    /// <summary>The display (or other box owner) standing at a position, embedded ones included.</summary>
    public static IAutoBoxesOwner OwnerAt(IBlockAccessor ba, BlockPos pos)
        => pos == null ? null : ba.GetBlockEntity(pos) as IAutoBoxesOwner ?? BEUniversalDisplay.At(ba, pos);

    /// <summary>Whether a block that carries its cuboid in its fillers still stands at the owner position.</summary>
    public static bool Valid(IBlockAccessor ba, BlockPos owner)
        => owner != null && ba.GetBlock(owner) is { Id: not 0 } block && block is not BlockAutoBoxesFiller;

    /// <summary>
    /// Server: makes the fillers match the cells the owner reaches now and returns the cells it
    /// holds. Cells in unloaded chunks keep their previous state; occupied cells get no filler.
    /// </summary>
    public static List<(int, int, int)> Sync(IWorldAccessor world, BlockPos owner, IEnumerable<(int, int, int)> cells, List<(int, int, int)> held)
    {
        var ba = world.BlockAccessor;
        var want = cells.Where(c => c != default).ToHashSet();
        var was = (held ?? []).ToHashSet();
        var now = new List<(int, int, int)>();
        foreach (var c in was)
            if (!want.Contains(c) && !Release(ba, owner, c)) now.Add(c);

        var filler = world.GetBlock(new AssetLocation(FillerCode));
        foreach (var c in want)
        {
            var at = owner.AddCopy(c.Item1, c.Item2, c.Item3);
            if (ba.GetChunkAtBlockPos(at) == null)
            {
                if (was.Contains(c)) now.Add(c);
                continue;
            }
            if (ba.GetBlockEntity(at) is not BEAutoBoxesFiller be)
            {
                var block = ba.GetBlock(at);
                if (filler == null || block is BlockAutoBoxesFiller || block.Id != 0 && block.Replaceable < 6000) continue;
                ba.SetBlock(filler.Id, at);
                be = ba.GetBlockEntity(at) as BEAutoBoxesFiller;
                if (be == null) continue;
                be.SetOwner(owner);
            }
            else if (be.Owner == null) be.SetOwner(owner);
            else if (!be.Owner.Equals(owner)) be.AddSharer(owner);
            now.Add(c);
        }
        return now;
    }

    /// <summary>Server: frees every held cell of an owner that goes.</summary>
    public static void ReleaseAll(IWorldAccessor world, BlockPos owner, IEnumerable<(int, int, int)> held)
    {
        foreach (var c in held ?? []) Release(world.BlockAccessor, owner, c);
    }

    /// <summary>
    /// Lets go of one cell: a sharer leaves the list; the owner hands the filler to its first sharer
    /// or removes it. False only when the cell's chunk is not loaded (the filler's own check cleans
    /// up later).
    /// </summary>
    static bool Release(IBlockAccessor ba, BlockPos owner, (int, int, int) c)
    {
        var at = owner.AddCopy(c.Item1, c.Item2, c.Item3);
        if (ba.GetChunkAtBlockPos(at) == null) return false;
        if (ba.GetBlockEntity(at) is not BEAutoBoxesFiller be) return true;
        if (be.Owner?.Equals(owner) != true) be.RemoveSharer(owner);
        else if (be.TakeFirstSharer() is { } next) be.SetOwner(next);
        else ba.SetBlock(0, at);
        return true;
    }
}
