// Stand-in for the game's Vintagestory.API.Common.AdvancedParticleProperties: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class AdvancedParticleProperties
    {
        public Vec3d basePos = new Vec3d();
        public float WindAffectednesAtPos;

        public AdvancedParticleProperties Clone()
        {
            var clone = (AdvancedParticleProperties)MemberwiseClone();
            clone.basePos = basePos?.Clone();
            return clone;
        }
    }
}
