// Stand-in for the game's Vintagestory.API.Client.GuiDialog: only what the mod calls. Open state is kept, and an
// opened dialog is listed in capi.Gui.OpenedGuis so a run can find it and read its composer's texts.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public abstract partial class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public readonly Dictionary<string, GuiComposer> Composers = new Dictionary<string, GuiComposer>();

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual bool Focusable => true;
        public virtual bool ShouldReceiveKeyboardEvents() => opened;

        public GuiComposer SingleComposer
        {
            get => Composers.TryGetValue("single", out var c) ? c : null;
            set { if (value == null) Composers.Remove("single"); else Composers["single"] = value; }
        }

        public void ClearComposers() => Composers.Clear();

        public virtual bool TryOpen()
        {
            bool was = opened;
            opened = true;
            var list = capi?.Gui?.OpenedGuis;
            if (list != null && !list.Contains(this)) list.Add(this);
            if (!was) OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            bool was = opened;
            opened = false;
            capi?.Gui?.OpenedGuis?.Remove(this);
            if (was) OnGuiClosed();
            return true;
        }

        public virtual bool IsOpened() => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual void Dispose()
        {
            if (opened) TryClose();
            ClearComposers();
        }
    }
}
