// Stand-in for the game's Vintagestory.API.Common.EnumHandling: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumHandling
    {
        PassThrough,
        PreventDefault,
        PreventSubsequent
    }
}
