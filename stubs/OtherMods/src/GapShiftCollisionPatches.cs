// Stand-in for the VSSiding mod's GapShiftCollisionPatches: the host-plus-panel box merge the mod replaces with a cached one.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace VSSiding
{
    public static partial class GapShiftCollisionPatches
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Cuboidf[] Combined(Cuboidf[] host, Cuboidf[] panel)
        {
            host ??= Array.Empty<Cuboidf>();
            var combined = new Cuboidf[host.Length + panel.Length];
            Array.Copy(host, combined, host.Length);
            Array.Copy(panel, 0, combined, host.Length, panel.Length);
            return combined;
        }
    }
}
