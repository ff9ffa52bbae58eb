// Stand-in for the game's Vintagestory.API.Client.ICustomSelectionBoxRender: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface ICustomSelectionBoxRender
    {
        void RenderSelectionBoxes(BlockSelection selection, RenderBoxDelegate draw);
    }
}
