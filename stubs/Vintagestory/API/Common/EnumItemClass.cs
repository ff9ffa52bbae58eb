// Stand-in for the game's Vintagestory.API.Common.EnumItemClass: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumItemClass
    {
        Block,
        Item
    }
}
