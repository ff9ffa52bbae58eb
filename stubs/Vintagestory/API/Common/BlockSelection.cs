// Stand-in for the game's Vintagestory.API.Common.BlockSelection: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;
        public string SelectionBoxId;

        public BlockSelection Clone() => new BlockSelection
        {
            Position = Position?.Copy(),
            Face = Face,
            HitPosition = HitPosition?.Clone(),
            SelectionBoxIndex = SelectionBoxIndex,
            SelectionBoxId = SelectionBoxId
        };
    }
}
