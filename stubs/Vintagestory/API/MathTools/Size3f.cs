// Stand-in for the game's Vintagestory.API.MathTools.Size3f: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class Size3f
    {
        public float Width, Height, Length;

        public Size3f() { }
        public Size3f(float width, float height, float length) { Width = width; Height = height; Length = length; }
    }
}
