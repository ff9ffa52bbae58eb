// Stand-in for the game's Vintagestory.API.MathTools.Size2i: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class Size2i
    {
        public int Width, Height;

        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}
