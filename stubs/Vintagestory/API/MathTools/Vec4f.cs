// Stand-in for the game's Vintagestory.API.MathTools.Vec4f: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }
        public Vec3f XYZ => new Vec3f(X, Y, Z);
    }
}
