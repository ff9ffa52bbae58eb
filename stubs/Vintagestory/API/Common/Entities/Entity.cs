// Stand-in for the game's Vintagestory.API.Common.Entities.Entity: only what the mod calls.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    public partial class Entity
    {
        public IWorldAccessor World;
        public EntityPos Pos = new EntityPos();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
    }
}
