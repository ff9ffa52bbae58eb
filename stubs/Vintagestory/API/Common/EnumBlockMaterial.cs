// Stand-in for the game's Vintagestory.API.Common.EnumBlockMaterial: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumBlockMaterial
    {
        Air,
        Soil,
        Gravel,
        Sand,
        Wood,
        Leaves,
        Stone,
        Ore,
        Liquid,
        Snow,
        Ice,
        Metal,
        Mantle,
        Plant,
        Glass,
        Ceramic,
        Cloth,
        Lava,
        Brick,
        Fire,
        Meta,
        Other
    }
}
