// Stand-in for the game's Vintagestory.API.MathTools.Size3i: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class Size3i
    {
        public int Width, Height, Length;

        public Size3i() { }
        public Size3i(int width, int height, int length) { Width = width; Height = height; Length = length; }
    }
}
