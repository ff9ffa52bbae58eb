// Stand-in for the game's Vintagestory.GameContent.BrowseHistoryElement: only what the mod calls.
using System;
using System.Collections.Generic;

namespace Vintagestory.GameContent
{
    public partial class BrowseHistoryElement
    {
        public GuiHandbookPage Page;
        public string SearchText;
        public float PosY;
    }
}
