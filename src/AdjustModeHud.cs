/*
 * Shows a single line of text naming the adjust mode in force: the held item's mode when it has
 * one, otherwise the global mode. A caller-supplied predicate decides visibility each frame. It
 * never takes focus or keyboard input.
 */
using System;
using Vintagestory.API.Client;

namespace UniversalDisplayLib;

/// <summary>On-screen readout of the local adjust mode, so the mode being applied
/// is never only in a chat line. Shown while adjusting is possible at all; the
/// caller decides that.</summary>
public sealed class AdjustModeHud : HudElement
{
    readonly Func<bool> shouldShow;
    /// <summary>
    /// The last text painted; it starts null, so the first visible Update always paints.
    /// </summary>
    string shown;

    public AdjustModeHud(ICoreClientAPI capi, Func<bool> shouldShow)
        : base(capi)
    {
        this.shouldShow = shouldShow;
        ElementBounds textBounds = ElementBounds.Fixed(0, 0, 320, 26);
        // A 320 by 26 strip centred on screen and moved 44 pixels down; the text fills it from its
        // own origin.
        ElementBounds background = ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 44, 320, 26);
        CairoFont font = CairoFont.WhiteSmallText()
            .WithOrientation(EnumTextOrientation.Center)
            .WithStroke(new double[] { 0, 0, 0, 1 }, 2);
        SingleComposer = capi.Gui.CreateCompo("universaldisplaylib-adjustmode", background)
            .AddDynamicText("", font, textBounds, "mode")
            .Compose(true);
    }

    public override bool Focusable => false;
    public override bool ShouldReceiveKeyboardEvents() => false;

    /// <summary>Feed once per frame; repaints only when the text changes.</summary>
    public void Update()
    {
        bool show;
        // A predicate that throws hides the HUD instead of breaking the frame.
        try { show = shouldShow(); } catch { show = false; }
        if (!show)
        {
            if (IsOpened()) TryClose();
            return;
        }

        // The held mode when there is one, otherwise the global one.
        string text = UniversalDisplayLibMod.ModeName(UniversalDisplayLibMod.HeldAdjust(capi) ?? UniversalDisplayLibMod.Mode);
        if (!string.Equals(text, shown, StringComparison.Ordinal))
        {
            shown = text;
            SingleComposer.GetDynamicText("mode").SetNewText(text, false, false, false);
        }

        // Opens after the text is set, so the first frame shown already has the current mode.
        if (!IsOpened()) TryOpen();
    }
}
