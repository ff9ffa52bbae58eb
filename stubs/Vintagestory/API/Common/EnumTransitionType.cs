// Stand-in for the game's Vintagestory.API.Common.EnumTransitionType: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumTransitionType
    {
        Perish,
        Ripen
    }
}
