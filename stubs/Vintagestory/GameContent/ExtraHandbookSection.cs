// Stand-in for the game's Vintagestory.GameContent.ExtraHandbookSection: only what the mod calls.
namespace Vintagestory.GameContent
{
    public partial class ExtraHandbookSection
    {
        public string Title;
        public string Text;
    }
}
