/*
 * Builds a window that edits one spot's float tuning on a display block and sends each change to
 * the server. The constructor copies the spot's stored tuning into nine working fields, then
 * composes one labelled number input for each entry in the Fields table. Each edit is parsed,
 * stored in its field and sent as a packet holding all nine values plus the block position. Reset
 * sends a reset packet, loads the defaults and refills the inputs while the filling flag is up.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace UniversalDisplayLib;

/// <summary>
/// Per-spot tuner for a floating display: every knob the float renderer reads (rise, positional
/// offset, the three pitch-family tilts, spin, bob), in-game and live. Composed on demand — like
/// the editor's own setup dialog — rather than registered once, because it is tied to a specific
/// block entity and spot: the composer bakes the block's position into the packets it sends.
///
/// Deliberately separate from the editor's setup dialog: that one changes what is *on* the block
/// (displays, text, bound items, camera, spin), and mixing presentation into it would expose those
/// knobs on every session. This one is a pure look-and-feel tuning screen.
/// </summary>
public sealed class GuiDialogFloatTuner : GuiDialog
{
    private readonly BEUniversalDisplay be;
    private readonly string spotId;

    // Working copies, folded into the spot's stored tuning as the fields change.
    private float rise, offsetX, offsetZ, tilt, tiltForward, rot, spin, bob, bobSeconds;

    // Suppresses change events while the fields are being filled from a reset.
    private bool filling;

    private const int W = 320;

    /// <summary>
    /// This table sets the row order, the element name that GetNumberInput looks up, and each
    /// input's Interval. Adding a knob also needs matching cases in Value, OnNumber and Send.
    /// </summary>
    private static readonly (string key, string label, float step)[] Fields =
    {
        ("rise", "universaldisplaylib:levitatemenu-height", 0.5f),
        ("offsetx", "universaldisplaylib:levitatemenu-offsetx", 0.25f),
        ("offsetz", "universaldisplaylib:levitatemenu-offsetz", 0.25f),
        ("tilt", "universaldisplaylib:levitatemenu-tilt", 5f),
        ("tiltforward", "universaldisplaylib:levitatemenu-tiltforward", 5f),
        ("rot", "universaldisplaylib:levitatemenu-rotation", 15f),
        ("spin", "universaldisplaylib:levitatemenu-spin", 1f),
        ("bob", "universaldisplaylib:levitatemenu-bob", 0.1f),
        ("bobseconds", "universaldisplaylib:levitatemenu-bobseconds", 0.5f),
    };

    public override string ToggleKeyCombinationCode => null;
    public override bool PrefersUngrabbedMouse => true;

    public GuiDialogFloatTuner(ICoreClientAPI capi, BEUniversalDisplay be, string spotId) : base(capi)
    {
        this.be = be;
        this.spotId = spotId;
        // Load must run before Compose, because Compose ends with Fill, which writes these values
        // into the inputs.
        Load(be.TuningAt(spotId));
        Compose();
    }

    private void Load(FloatTuning t)
    {
        rise = t.Rise; offsetX = t.OffsetX; offsetZ = t.OffsetZ; tilt = t.Tilt; tiltForward = t.TiltForward;
        rot = t.Rot; spin = t.Spin; bob = t.Bob; bobSeconds = t.BobSeconds;
    }

    // LabelW is wide enough for the longest label at the detail font.
    private const int LabelW = 130, FieldW = 190, RowH = 30, LabelH = 22;

    private static ElementBounds Row(int x, int y, int w, int h) => ElementBounds.Fixed(x, y, w, h);

    private void Compose()
    {
        // Drops any existing composer before a new one is built.
        ClearComposers();

        // Content goes in a Fill child INSIDE the background instead of being offset copies of the
        // padding on the background itself.
        ElementBounds bg = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bg.BothSizing = ElementSizing.FitToChildren;
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle)
                .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);

        GuiComposer c = capi.Gui.CreateCompo("universaldisplaylib-floatmenu", dialog)
            .AddShadedDialogBG(bg, true, 5, 0.75f)
            .AddDialogTitleBar(Lang.Get("universaldisplaylib:levitatemenu-title"), () => TryClose())
            .BeginChildElements(bg);

        // Each row advances RowH plus 6, so the nine rows end at 32 + 9 × 36 = 356, and the
        // buttons sit at 360.
        int y = 32;
        foreach (var (key, label, _) in Fields)
        {
            // The lambda captures k, so each input reports its own key to OnNumber.
            string k = key;
            // The 22-high label is placed 4 down inside the 30-high row so it lines up with the
            // input beside it.
            c.AddStaticText(Lang.Get(label), CairoFont.WhiteDetailText(),
                Row(0, y + 4, LabelW, LabelH))
             .AddNumberInput(Row(LabelW, y, FieldW, RowH), v => OnNumber(k, v),
                 CairoFont.WhiteDetailText(), key);
            y += RowH + 6;
        }

        y += 4;
        c.AddSmallButton(Lang.Get("universaldisplaylib:levitatemenu-reset"), OnReset, Row(0, y, 120, 26), EnumButtonStyle.Normal);
        c.AddSmallButton(Lang.Get("universaldisplaylib:levitatemenu-close"), () => TryClose(), Row(200, y, 120, 26), EnumButtonStyle.Normal);

        // SingleComposer must be assigned before Fill, because Set looks inputs up through it and
        // returns without doing anything when it is null.
        SingleComposer = c.EndChildElements().Compose();
        Fill();
    }

    /// <summary>Push the working copies into the fields without firing change events.</summary>
    private void Fill()
    {
        filling = true;
        foreach (var (key, _, step) in Fields)
            Set(key, Value(key), step);
        filling = false;
    }

    /// <summary>
    /// Any key not listed falls through to bobSeconds, so a misspelled key reads that value without
    /// any error.
    /// </summary>
    private float Value(string key) => key switch
    {
        "rise" => rise, "offsetx" => offsetX, "offsetz" => offsetZ, "tilt" => tilt,
        "tiltforward" => tiltForward, "rot" => rot, "spin" => spin, "bob" => bob,
        _ => bobSeconds,
    };

    private void Set(string key, float value, float step)
    {
        GuiElementNumberInput f = SingleComposer?.GetNumberInput(key);
        if (f == null) return;
        // The mode and step are applied on every fill. The shown value is rounded to two places,
        // so 0.333 displays as 0.33 while the field keeps 0.333 until the user edits it.
        f.IntMode = false;
        f.Interval = step;
        f.SetValue((float)Math.Round(value, 2));
    }

    private void OnNumber(string key, string text)
    {
        if (filling) return;
        // Text that fails invariant-culture parsing, such as "0,5" or a lone "-", or that parses
        // to NaN or infinity, is dropped without sending anything.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || !float.IsFinite(v)) return;

        switch (key)
        {
            case "rise": rise = v; break;
            case "offsetx": offsetX = v; break;
            case "offsetz": offsetZ = v; break;
            case "tilt": tilt = v; break;
            case "tiltforward": tiltForward = v; break;
            case "rot": rot = v; break;
            case "spin": spin = v; break;
            case "bob": bob = v; break;
            case "bobseconds": bobSeconds = v; break;
        }
        // Every accepted edit sends all nine values, not just the one that changed.
        Send(reset: false);
    }

    private bool OnReset()
    {
        // Tell the server to drop the override, then show the block-wide defaults so the numbers
        // match what you get. Keep this dialog open — resetting then walking off to another
        // block's menu is a needless round trip.
        Send(reset: true);
        // The defaults are read from the local block entity, not from any server reply.
        Load(be.DefaultTuningAt(spotId));
        Fill();
        return true;
    }

    private void Send(bool reset)
    {
        // If ClientChannel is null, no packet is sent, but the working fields still keep the edit.
        UniversalDisplayLibMod.ClientChannel?.SendPacket(new FloatTunePacket
        {
            X = be.Pos.X, Y = be.Pos.Y, Z = be.Pos.Z, SpotId = spotId, Reset = reset,
            Rise = rise, Tilt = tilt, TiltForward = tiltForward, Rot = rot, Spin = spin,
            Bob = bob, BobSeconds = bobSeconds, OffsetX = offsetX, OffsetZ = offsetZ,
        });
    }
}
