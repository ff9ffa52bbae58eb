// Stand-in for the game's Vintagestory.API.Common.EnumMouseButton: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumMouseButton
    {
        Left = 0,
        Right = 2,
    }
}
