// Stand-in for the game's Vintagestory.API.MathTools.Vec3d: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d Clone() => new Vec3d(X, Y, Z);

        public float DistanceTo(Vec3d pos)
        {
            double dx = pos.X - X, dy = pos.Y - Y, dz = pos.Z - Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
