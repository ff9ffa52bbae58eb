// Stand-in for the game's Vintagestory.API.Common.IModLoader, Mod and ModInfo: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface IModLoader
    {
        bool IsModEnabled(string modID);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        Mod GetMod(string modID);
    }

    public partial class Mod
    {
        public ModInfo Info { get; set; }
    }

    public partial class ModInfo
    {
        public string Name { get; set; }
    }
}
