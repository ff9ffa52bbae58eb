// Stand-in for the game's Vintagestory.GameContent.ExtraHandbookSection: only what the mod calls.
using System;
using System.Collections.Generic;

namespace Vintagestory.GameContent
{
    public partial class ExtraHandbookSection
    {
        public string Title;
        public string Text;
    }
}
