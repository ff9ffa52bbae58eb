// Stand-in for the game's Vintagestory.API.MathTools.ColorUtil: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public static partial class ColorUtil
    {
        // One int with alpha in the top byte, then red, green and blue.
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }
}
