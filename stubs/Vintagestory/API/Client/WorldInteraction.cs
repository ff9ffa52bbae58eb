// Stand-in for the game's Vintagestory.API.Client.WorldInteraction: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public bool RequireFreeHand;
    }
}
