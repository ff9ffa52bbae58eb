// Stand-in for the game's Vintagestory.GameContent.BrowseHistoryElement: only what the mod calls.
namespace Vintagestory.GameContent
{
    public partial class BrowseHistoryElement
    {
        public GuiHandbookPage Page;
    }
}
