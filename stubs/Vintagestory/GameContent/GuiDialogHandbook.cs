// Stand-in for the game's Vintagestory.GameContent.GuiDialogHandbook: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent
{
    // Keeps the handbook's pages and a browse history; the page on top of the history is the one shown.
    public partial class GuiDialogHandbook : GuiDialog
    {
        protected Stack<BrowseHistoryElement> browseHistory = new Stack<BrowseHistoryElement>();
        protected List<GuiHandbookPage> allHandbookPages;
        protected Dictionary<string, int> pageNumberByPageCode = new Dictionary<string, int>();
        readonly Func<List<GuiHandbookPage>> createPages;
        public int PageLoads;
        public List<object> PageText;

        public GuiDialogHandbook(ICoreClientAPI capi, Func<List<GuiHandbookPage>> createPages) : base(capi)
        {
            this.createPages = createPages;
        }

        public override string ToggleKeyCombinationCode => "handbook";

        // Opening the handbook builds its pages (the game has them ready by then).
        public override void OnGuiOpened() => _ = Pages;

        public GuiHandbookPage CurrentPage => browseHistory.Count > 0 ? browseHistory.Peek().Page : null;

        public List<GuiHandbookPage> Pages
        {
            get
            {
                // Here the pages are built synchronously on the first read, whereas the game
                // builds them ahead of time on a worker thread.
                if (allHandbookPages == null)
                {
                    allHandbookPages = createPages();
                    pageNumberByPageCode.Clear();
                    for (int i = 0; i < allHandbookPages.Count; i++) pageNumberByPageCode.TryAdd(allHandbookPages[i].PageCode, i);
                }
                return allHandbookPages;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenDetailPageFor(string pageCode)
        {
            if (pageCode == null || !pageNumberByPageCode.TryGetValue(pageCode, out int num) && (Pages == null || !pageNumberByPageCode.TryGetValue(pageCode, out num))) return false;
            var page = Pages[num];
            if (CurrentPage == page) return true;
            browseHistory.Push(new BrowseHistoryElement { Page = page });
            ReloadPage();
            return true;
        }

        public void ReloadPage()
        {
            PageLoads++;
            // The stub keeps the composed page as a plain list for runs to read, whereas the game
            // composes it into the dialog's GUI.
            PageText = CurrentPage?.ComposePage(capi);
        }
    }
}
