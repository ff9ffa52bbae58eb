// Stand-in for the game's Vintagestory.API.MathTools.Matrixf: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    // A column-major 4x4 matrix; each call multiplies on the right, so the last call acts first on a vertex.
    public partial class Matrixf
    {
        public float[] Values = Mat4f.Create();

        public Matrixf Identity() { Mat4f.Identity(Values); return this; }
        public Matrixf Translate(float x, float y, float z) { Mat4f.Translate(Values, Values, x, y, z); return this; }
        public Matrixf Scale(float x, float y, float z) { Mat4f.Scale(Values, Values, x, y, z); return this; }
        public Matrixf RotateX(float rad) { Mat4f.RotateX(Values, Values, rad); return this; }
        public Matrixf RotateY(float rad) { Mat4f.RotateY(Values, Values, rad); return this; }
        public Matrixf RotateZ(float rad) { Mat4f.RotateZ(Values, Values, rad); return this; }
        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);
        public Matrixf Mul(float[] matrix) { Mat4f.Multiply(Values, Values, matrix); return this; }

        public Vec4f TransformVector(Vec4f v)
        {
            var r = Mat4f.MulWithVec4(Values, new[] { v.X, v.Y, v.Z, v.W });
            return new Vec4f(r[0], r[1], r[2], r[3]);
        }
    }
}
