/*
 * Marks an item (not a block) whose stacks carry materials: such stacks still match the handbook
 * page of the same product (MaterialsHandbookOutputPatch), and the held info names the materials.
 */
using System.Text;
using Vintagestory.API.Common;

namespace UniversalDisplayLib.Materials;

public class CollectibleBehaviorMaterials : CollectibleBehavior
{
    public CollectibleBehaviorMaterials(CollectibleObject collObj) : base(collObj) { }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        BlockBehaviorMaterials.AppendTypes(inSlot?.Itemstack, dsc, world);
    }
}
