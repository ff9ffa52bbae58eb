// Stand-in for the game's light and climate lookups (ClimateCondition, EnumGetClimateMode, EnumLightLevelType, BlockLayersAccess): only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class ClimateCondition
    {
        public float Temperature;
    }

    public enum EnumGetClimateMode
    {
        WorldGenValues,
        NowValues
    }

    public enum EnumLightLevelType
    {
        OnlyBlockLight,
        OnlySunLight
    }

    public static partial class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Fluid = 2;
    }
}
