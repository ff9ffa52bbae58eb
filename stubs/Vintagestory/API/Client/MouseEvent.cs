// Stand-in for the game's Vintagestory.API.Client.MouseEvent: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial class MouseEvent
    {
        public EnumMouseButton Button;
        public bool Handled;

        public MouseEvent(int x, int y, EnumMouseButton button) { Button = button; }
    }
}
