// Stand-in for the game's Vintagestory.API.Common.IBitmap: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface IBitmap
    {
        int Width { get; }
        int Height { get; }
        int[] Pixels { get; }
    }
}
