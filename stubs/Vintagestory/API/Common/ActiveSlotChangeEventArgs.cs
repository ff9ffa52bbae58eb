// Stand-in for the game's Vintagestory.API.Common.ActiveSlotChangeEventArgs: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial class ActiveSlotChangeEventArgs
    {
        public ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { }
    }
}
