// Stand-in for the game's Vintagestory.API.Common.Entities.EntityPos: only what the mod calls.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public Vec3d XYZ => new Vec3d(X, Y, Z);

        public double SquareDistanceTo(double x, double y, double z)
            => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    }
}
