// Stand-in for the game's Vintagestory.GameContent.GuiHandbookPage: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent
{
    public abstract partial class GuiHandbookPage
    {
        public abstract string PageCode { get; }
        public virtual bool IsDuplicate => false;
        public abstract void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight);
        /// <summary>
        /// Returns the page content as a list in this stub; the game's page composes it into a
        /// GuiComposer instead.
        /// </summary>
        public virtual List<object> ComposePage(ICoreClientAPI capi) => new List<object>();
        public virtual void Dispose() { }
    }
}
