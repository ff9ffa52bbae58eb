// Stand-in for the game's Vintagestory.API.Common.EnumBlockMaterial: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumBlockMaterial
    {
        Air,
        Soil,
        Wood,
        Leaves,
        Stone
    }
}
