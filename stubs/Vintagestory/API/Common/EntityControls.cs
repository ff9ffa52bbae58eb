// Stand-in for the game's Vintagestory.API.Common.EntityControls: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class EntityControls
    {
        public bool Sneak;
        public bool CtrlKey;
        public bool ShiftKey;
    }
}
