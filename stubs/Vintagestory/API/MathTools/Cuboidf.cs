// Stand-in for the game's Vintagestory.API.MathTools.Cuboidf: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidf(Size3f size) : this(0, 0, 0, size.Width, size.Height, size.Length) { }

        public virtual Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);

        public Cuboidf Translate(float dx, float dy, float dz) { X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz; return this; }
        public Cuboidf OffsetCopy(float dx, float dy, float dz) => Clone().Translate(dx, dy, dz);

        public bool Contains(float x, float y, float z) => x >= X1 && x <= X2 && y >= Y1 && y <= Y2 && z >= Z1 && z <= Z2;

        // True when the two boxes overlap by more than touching, the other one shifted by (dx, dy, dz).
        public bool Intersects(Cuboidf other, float dx, float dy, float dz)
            => X2 > other.X1 + dx && X1 < other.X2 + dx && Y2 > other.Y1 + dy && Y1 < other.Y2 + dy && Z2 > other.Z1 + dz && Z1 < other.Z2 + dz;

        public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
            => RotatedCopyRad(degX * GameMath.DEG2RAD, degY * GameMath.DEG2RAD, degZ * GameMath.DEG2RAD, origin);

        // The axis-aligned box around the eight turned corners, turned about origin by X, then Y, then Z.
        public Cuboidf RotatedCopyRad(float radX, float radY, float radZ, Vec3d origin)
        {
            float ox = (float)origin.X, oy = (float)origin.Y, oz = (float)origin.Z;
            var m = Mat4f.Create();
            Mat4f.Translate(m, m, ox, oy, oz);
            Mat4f.RotateX(m, m, radX);
            Mat4f.RotateY(m, m, radY);
            Mat4f.RotateZ(m, m, radZ);
            Mat4f.Translate(m, m, -ox, -oy, -oz);
            var c = Clone();
            c.X1 = c.Y1 = c.Z1 = float.MaxValue;
            c.X2 = c.Y2 = c.Z2 = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var p = Mat4f.MulWithVec4(m, new[] { (i & 1) == 0 ? X1 : X2, (i & 2) == 0 ? Y1 : Y2, (i & 4) == 0 ? Z1 : Z2, 1 });
                for (int k = 0; k < 3; k++) p[k] = MathF.Round(p[k] * 1e5f) / 1e5f;
                c.X1 = Math.Min(c.X1, p[0]); c.Y1 = Math.Min(c.Y1, p[1]); c.Z1 = Math.Min(c.Z1, p[2]);
                c.X2 = Math.Max(c.X2, p[0]); c.Y2 = Math.Max(c.Y2, p[1]); c.Z2 = Math.Max(c.Z2, p[2]);
            }
            return c;
        }

        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
    }
}
