// Stand-in for the game's Vintagestory.API.Common.EntityPlayer: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public Vec3d CameraPos = new Vec3d();
        public override ItemSlot RightHandItemSlot => World?.PlayerByUid(PlayerUID)?.InventoryManager?.ActiveHotbarSlot;
        public override ItemSlot LeftHandItemSlot => World?.PlayerByUid(PlayerUID)?.InventoryManager?.OffhandHotbarSlot;
    }
}
