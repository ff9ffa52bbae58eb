/*
 * Declares per-cell box lookups for owners of automatic boxes, and pane kinds.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public interface IAutoBoxesOwner
{
    Cuboidf[] AutoBoxesAt(BlockPos cell);
    Cuboidf[] AutoCollisionAt(BlockPos cell);
}

enum PaneKind { Frost, Grime, Snow }
