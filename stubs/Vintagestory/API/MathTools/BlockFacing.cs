// Stand-in for the game's Vintagestory.API.MathTools.BlockFacing: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, new Vec3i(0, 0, -1), EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, new Vec3i(1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, new Vec3i(0, 0, 1), EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, new Vec3i(-1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing("up", 4, new Vec3i(0, 1, 0), EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, new Vec3i(0, -1, 0), EnumAxis.Y);
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public readonly string Code;
        public readonly int Index;
        public readonly Vec3i Normali;
        public readonly EnumAxis Axis;

        BlockFacing(string code, int index, Vec3i normal, EnumAxis axis) { Code = code; Index = index; Normali = normal; Axis = axis; }

        public bool IsHorizontal => Index < 4;
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];

        public override string ToString() => Code;
    }
}
