// Stand-in for the game's Vintagestory.API.MathTools.BlockPos: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

        public int InternalY => Y + dimension * 32768;

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Add(BlockFacing face) { X += face.Normali.X; Y += face.Normali.Y; Z += face.Normali.Z; return this; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing face) => AddCopy(face.Normali.X, face.Normali.Y, face.Normali.Z);
        public BlockPos UpCopy(int length = 1) => AddCopy(0, length, 0);
        public BlockPos DownCopy(int length = 1) => AddCopy(0, -length, 0);
        public Vec3d ToVec3d() => new Vec3d(X, InternalY, Z);

        public float DistanceTo(BlockPos pos)
        {
            double dx = pos.X - X, dy = pos.Y - Y, dz = pos.Z - Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public float DistanceTo(Vec3d pos)
        {
            double dx = pos.X - X, dy = pos.Y - Y, dz = pos.Z - Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public bool Equals(BlockPos other) => other != null && other.X == X && other.Y == Y && other.Z == Z && other.dimension == dimension;
        public override bool Equals(object obj) => obj is BlockPos other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " : " + dimension : "");
    }
}
