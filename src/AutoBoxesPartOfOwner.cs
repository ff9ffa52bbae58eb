// Filler blocks of a block that spans several cells take a dark variant where their owner absorbs
// light and the cell counts as part of it, and the plain variant elsewhere.
namespace UniversalDisplayLib
{
    /// <summary>
    /// Match asks this for each held cell; TakesLightAt has a default body, so implementers need
    /// only IsPartOfOwner.
    /// </summary>
    public interface IAutoBoxesPartOfOwner
    {
        // Is this filler cell currently part of the block's owner?
        bool IsPartOfOwner(Vintagestory.API.MathTools.BlockPos cell);

        // Whether the filler at this cell goes dark along with its owner. By default: when the
        // cell is part of the owner.
        public bool TakesLightAt(Vintagestory.API.MathTools.BlockPos cell) => IsPartOfOwner(cell);
    }

    public static class PartOfOwnerLight
    {
        public const string DarkCode = "universaldisplaylib:autoboxesfillerdark";

        // Sets each filler at the held offsets from the owner to the variant it should have.
        // Server side only.
        public static void Match(Vintagestory.API.Common.IWorldAccessor world, Vintagestory.API.MathTools.BlockPos owner,
            IAutoBoxesPartOfOwner own, System.Collections.Generic.IEnumerable<(int dx, int dy, int dz)> held)
        {
            // On the client, or with any argument missing, nothing changes.
            if (world == null || world.Side != Vintagestory.API.Common.EnumAppSide.Server || owner == null || own == null || held == null) return;
            var lit = world.GetBlock(new Vintagestory.API.Common.AssetLocation("universaldisplaylib:autoboxesfiller"));
            var dark = world.GetBlock(new Vintagestory.API.Common.AssetLocation(DarkCode));
            // If either variant block is not registered, no filler is touched.
            if (lit == null || dark == null) return;
            // The owner counts as dark when it absorbs light.
            bool ownerDark = world.BlockAccessor.GetBlock(owner).LightAbsorption > 0;
            Vintagestory.API.Common.IBlockAccessor writer = null;
            // Each offset is relative to the owner: (0, 1, 0) is the cell directly above it.
            foreach (var (dx, dy, dz) in held)
            {
                var pos = owner.AddCopy(dx, dy, dz);
                var block = world.BlockAccessor.GetBlock(pos);
                if (!(block is BlockAutoBoxesFiller)) continue;   // somebody has replaced it
                // When the owner absorbs no light every filler becomes lit, and TakesLightAt is
                // not asked.
                var want = ownerDark && own.TakesLightAt(pos) ? dark : lit;
                // A filler already in the wanted variant is left without a write.
                if (block.Id == want.Id) continue;
                // The writing accessor is created only at the first cell that needs a change.
                writer ??= world.GetBlockAccessor(false, true, false, false);
                writer.ExchangeBlock(want.Id, pos);
            }
        }
    }
}
