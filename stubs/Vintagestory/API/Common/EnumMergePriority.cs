// Stand-in for the game's Vintagestory.API.Common.EnumMergePriority: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumMergePriority
    {
        AutoMerge
    }
}
