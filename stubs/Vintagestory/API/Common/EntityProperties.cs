// Stand-in for the game's Vintagestory.API.Common.EntityProperties: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class EntityProperties
    {
        public EntityClientProperties Client;
    }

    public partial class EntityClientProperties
    {
        public Shape LoadedShape;
    }
}
