// Stand-in for the game's Vintagestory.API.Common.EnumTool: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumTool
    {
        Knife,
        Hammer,
        Chisel,
        Wrench
    }
}
