// Stand-in for the game's Vintagestory.API.Client.HudElement: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;
    }
}
