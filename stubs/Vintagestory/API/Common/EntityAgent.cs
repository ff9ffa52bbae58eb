// Stand-in for the game's Vintagestory.API.Common.EntityAgent: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class EntityAgent : Vintagestory.API.Common.Entities.Entity
    {
        public EntityControls Controls = new EntityControls();
        public virtual ItemSlot RightHandItemSlot => null;
        public virtual ItemSlot LeftHandItemSlot => null;
    }
}
