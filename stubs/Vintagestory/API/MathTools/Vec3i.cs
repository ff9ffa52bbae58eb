// Stand-in for the game's Vintagestory.API.MathTools.Vec3i: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class Vec3i : IEquatable<Vec3i>
    {
        public int X, Y, Z;

        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        public Vec3i Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public Vec3i Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3i Clone() => new Vec3i(X, Y, Z);

        public bool Equals(Vec3i other) => other != null && other.X == X && other.Y == Y && other.Z == Z;
        public override bool Equals(object obj) => obj is Vec3i other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
    }
}
