// Stand-in for the game's Vintagestory.API.Client.IGuiAPI: only what the mod calls.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public partial interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
    }
}
