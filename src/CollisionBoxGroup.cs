/*
 * Plain data with no logic: closed, open and static collision cuboids for one openable.
 */
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>An openable boundary's closed and open collision forms.</summary>
public class CollisionBoxGroup
{
    public Cuboidf ClosedCollisionBox { get; set; }
    public Cuboidf OpenCollisionBox { get; set; }
    public Cuboidf[] StaticCollisionBoxes { get; set; }
}
