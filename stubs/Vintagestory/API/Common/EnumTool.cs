// Stand-in for the game's Vintagestory.API.Common.EnumTool: only what the mod calls.
namespace Vintagestory.API.Common
{
    public enum EnumTool
    {
        Knife,
        Pickaxe,
        Axe,
        Sword,
        Shovel,
        Hammer,
        Spear,
        Bow,
        Shears,
        Sickle,
        Hoe,
        Saw,
        Chisel,
        Scythe,
        Sling,
        Wrench,
        Probe,
        Meter,
        Drill,
        Mallet
    }
}
