// Stand-in for the game's Vintagestory.API.Common.ModelTransform: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class ModelTransform
    {
        public Vec3f Translation;
        public Vec3f Rotation;
        public Vec3f Origin = new Vec3f(0.5f, 0.5f, 0.5f);
        public Vec3f ScaleXYZ = new Vec3f(1f, 1f, 1f);

        public float Scale
        {
            get => ScaleXYZ?.X ?? 1f;
            set => ScaleXYZ = new Vec3f(value, value, value);
        }

        public ModelTransform EnsureDefaultValues()
        {
            Translation ??= new Vec3f();
            Rotation ??= new Vec3f();
            Origin ??= new Vec3f(0.5f, 0.5f, 0.5f);
            ScaleXYZ ??= new Vec3f(1f, 1f, 1f);
            return this;
        }
    }
}
