// Stand-in for the game's Vintagestory.API.Common.EnumAppSide: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumAppSide
    {
        Server = 1,
        Client = 2,
        Universal = 3
    }
}
