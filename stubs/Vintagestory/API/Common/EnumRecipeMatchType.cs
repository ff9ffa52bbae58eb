// Stand-in for the game's Vintagestory.API.Common.EnumRecipeMatchType: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumRecipeMatchType
    {
        Exact,
        Wildcard
    }
}
