// Stand-in for the game's Vintagestory.GameContent.DisplayableAttributes: only what the mod calls.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public partial class DisplayableAttributes
    {
        public CompositeShape Shape;
        public Size3f Size;
        public ModelTransform Transform;
        public EnumDisplayableBehavior Behavior;
        public int RandYRotAngle;
    }

    public enum EnumDisplayableBehavior
    {
        Normal,
        Stacked,
        NoFallingStackable,
        Ground
    }
}
