// Stand-in for the game's Vintagestory.API.Client.MouseWheelEventArgs: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial class MouseWheelEventArgs
    {
        public int delta;
        public bool IsHandled { get; private set; }

        public void SetHandled(bool value = true) => IsHandled = value;
    }
}
