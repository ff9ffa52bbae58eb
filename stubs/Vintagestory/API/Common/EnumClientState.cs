// Stand-in for the game's Vintagestory.API.Common.EnumClientState: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumClientState
    {
        Offline,
        Playing
    }
}
