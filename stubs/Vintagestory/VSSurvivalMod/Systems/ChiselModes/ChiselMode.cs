// Stand-in for the game's VSSurvivalMod.Systems.ChiselModes.ChiselMode (and the game's chisel modes): only what the mod calls.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSSurvivalMod.Systems.ChiselModes
{
    // A mode changes a cube of ChiselSize voxels: removing takes the aimed cube, adding fills the cube one size step out along the face.
    public abstract partial class ChiselMode
    {
        public virtual int ChiselSize => 1;

        public virtual bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            int size = ChiselSize;
            var at = isBreak ? voxelPos : voxelPos.Clone().Add(size * facing.Normali.X, size * facing.Normali.Y, size * facing.Normali.Z);
            bool changed = false;
            for (int x = at.X; x < at.X + size; x++)
                for (int y = at.Y; y < at.Y + size; y++)
                    for (int z = at.Z; z < at.Z + size; z++)
                    {
                        if (x < 0 || y < 0 || z < 0 || x > 15 || y > 15 || z > 15) continue;
                        byte value = isBreak ? (byte)0 : (byte)(currentMaterialIndex + 1);
                        changed |= chiselEntity.Voxels[x, y, z] != value;
                        chiselEntity.Voxels[x, y, z] = value;
                    }
            return changed;
        }
    }

    public class OneByChiselMode : ChiselMode { }
    public class TwoByChiselMode : ChiselMode { public override int ChiselSize => 2; }
    public class FourByChiselMode : ChiselMode { public override int ChiselSize => 4; }
    public class EightByChiselMode : ChiselMode { public override int ChiselSize => 8; }

    // Turns the whole carving a quarter about Y.
    public class RotateChiselMode : ChiselMode
    {
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            var v = chiselEntity.Voxels;
            var turned = new byte[16, 16, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++) turned[15 - z, y, x] = v[x, y, z];
            chiselEntity.Voxels = turned;
            return true;
        }
    }

    // Mirrors the carving along the aimed face's axis.
    public class FlipChiselMode : ChiselMode
    {
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            var v = chiselEntity.Voxels;
            var flipped = new byte[16, 16, 16];
            var n = facing.Normali;
            for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++)
                flipped[n.X != 0 ? 15 - x : x, n.Y != 0 ? 15 - y : y, n.Z != 0 ? 15 - z : z] = v[x, y, z];
            chiselEntity.Voxels = flipped;
            return true;
        }
    }

    // Renaming happens in a dialog; the voxels stay as they are.
    public class RenameChiselMode : ChiselMode
    {
        public override bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex) => false;
    }
}
