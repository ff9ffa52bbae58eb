// Stand-in for the game's Vintagestory.API.MathTools.Mat4f: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    // 4x4 float matrices stored column-major in float[16]; every operation multiplies on the right.
    public static partial class Mat4f
    {
        public static float[] Create() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static float[] Identity(float[] output)
        {
            Array.Clear(output);
            output[0] = output[5] = output[10] = output[15] = 1;
            return output;
        }

        public static float[] Multiply(float[] output, float[] a, float[] b)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    r[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
            Array.Copy(r, output, 16);
            return output;
        }

        public static float[] Translate(float[] output, float[] a, float x, float y, float z)
            => Multiply(output, a, new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });

        public static float[] Scale(float[] output, float[] a, float x, float y, float z)
            => Multiply(output, a, new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        public static float[] RotateX(float[] output, float[] a, float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Multiply(output, a, new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 });
        }

        public static float[] RotateY(float[] output, float[] a, float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Multiply(output, a, new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 });
        }

        public static float[] RotateZ(float[] output, float[] a, float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Multiply(output, a, new float[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        }

        public static float[] MulWithVec4(float[] m, float[] v)
        {
            var r = new float[4];
            for (int row = 0; row < 4; row++)
                r[row] = m[row] * v[0] + m[4 + row] * v[1] + m[8 + row] * v[2] + m[12 + row] * v[3];
            return r;
        }
    }
}
