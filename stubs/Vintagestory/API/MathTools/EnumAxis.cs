// Stand-in for the game's Vintagestory.API.MathTools.EnumAxis: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public enum EnumAxis
    {
        X,
        Y,
        Z
    }
}
