/*
 * Memoises one combined collision-box array for a display: pads, then layout, then items, each
 * shifted by x and z. A call with the same three array references and the same offsets returns the
 * previous array, so callers must not mutate it. The lock keeps the rebuild and the swap of the
 * remembered inputs together.
 */
#nullable enable
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;

namespace UniversalDisplayLib;

internal sealed class DisplayBoxCache
{
    private readonly object gate = new();
    private Cuboidf[]? layout, pads, items;
    private Cuboidf[]? result;
    private float x, z;

    public Cuboidf[] Get(
        Cuboidf[] layout, Cuboidf[] pads, Cuboidf[] items, float x, float z)
    {
        lock (gate)
        {
            // Arrays are compared by reference, so new arrays with equal contents still cause a
            // rebuild.
            if (result != null && this.layout == layout && this.pads == pads
                && this.items == items && this.x == x && this.z == z)
                return result;

            var boxes = new Cuboidf[pads.Length + layout.Length + items.Length];
            var index = 0;
            foreach (var set in new[] { pads, layout, items })
            foreach (var box in set)
                boxes[index++] = x == 0 && z == 0
                    ? box
                    : box is CuboidfWithId id
                        ? new CuboidfWithId(
                            id.X1 + x, id.Y1, id.Z1 + z,
                            id.X2 + x, id.Y2, id.Z2 + z)
                        { Id = id.Id }
                        : box.OffsetCopy(x, 0, z);

            this.layout = layout;
            this.pads = pads;
            this.items = items;
            this.x = x;
            this.z = z;
            return result = boxes;
        }
    }
}
