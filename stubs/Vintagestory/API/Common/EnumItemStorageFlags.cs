// Stand-in for the game's Vintagestory.API.Common.EnumItemStorageFlags: only what the mod calls.
using System;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumItemStorageFlags
    {
        General = 1,
        Backpack = 2,
        Metallurgy = 4,
        Jewellery = 8,
        Alchemy = 16,
        Agriculture = 32,
        Outfit = 128
    }
}
