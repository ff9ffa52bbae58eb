// Stand-in for the game's Vintagestory.API.MathTools.Vec3f: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class Vec3f
    {
        public float X, Y, Z;

        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Cross(Vec3f b) => new Vec3f(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

        public static Vec3f operator -(Vec3f a, Vec3f b) => new Vec3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
