/*
 * Reports whether the ground display mod or the chiseled block display mod is enabled, giving
 * false when the API or mod loader is null.
 */
using Vintagestory.API.Common;

namespace UniversalDisplayLib.OptionalDisplays;

public static class DisplayFeatures
{
    public static bool Ground(ICoreAPI api) => api?.ModLoader?.IsModEnabled("grounddisplay") == true;
    public static bool Chiseled(ICoreAPI api) => api?.ModLoader?.IsModEnabled("chiseledblockdisplay") == true;
    public static bool Any(ICoreAPI api) => Ground(api) || Chiseled(api);
}
