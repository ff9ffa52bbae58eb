/*
 * Marks an item (not a block) whose stacks carry materials: such stacks still match the handbook
 * page of the same product (MaterialsHandbookOutputPatch).
 */
using Vintagestory.API.Common;

namespace UniversalDisplayLib.Materials;

public class CollectibleBehaviorMaterials : CollectibleBehavior
{
    public CollectibleBehaviorMaterials(CollectibleObject collObj) : base(collObj) { }
}
