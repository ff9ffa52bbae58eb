// Stand-in for the game's Vintagestory.API.Common.EnumHandHandling: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumHandHandling
    {
        NotHandled,
        PreventDefault
    }
}
