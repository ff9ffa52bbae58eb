/*
 * The item tuner opened by /udedit: box size and Universal Display transform of the held item. On
 * opening it takes the held item's override key and its current size and transform (the tuned ones,
 * else the declared ones) and composes one number input per value. A size edit goes to
 * BlockBehaviorDisplaySurfaces.SizeOverrides and marks TuningFiles.SizesDirty; a transform edit
 * goes to TransformOverrides and is recorded by TuningFiles at once. After either, every live
 * display on this client applies the edit. The reset buttons drop the item's override again.
 */
using System;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public sealed class GuiDialogItemTuner : GuiDialog
{
    /// <summary>The held item's override key while open; null when nothing tunable is held.</summary>
    public string Key { get; private set; }
    string itemName;
    ItemSlot tunedSlot;

    // Working copies of the size (voxels) and the transform.
    float width, height, length;
    ModelTransform transform;

    // Suppresses change events while the inputs are being filled.
    bool filling;

    /// <summary>Row order, input keys and steps. Size rows first, then the transform rows.</summary>
    static readonly (string key, string label, float step)[] Fields =
    {
        ("width", "universaldisplaylib:tuner-width", 0.5f),
        ("height", "universaldisplaylib:tuner-height", 0.5f),
        ("length", "universaldisplaylib:tuner-length", 0.5f),
        ("tx", "universaldisplaylib:tuner-translatex", 0.0625f),
        ("ty", "universaldisplaylib:tuner-translatey", 0.0625f),
        ("tz", "universaldisplaylib:tuner-translatez", 0.0625f),
        ("rx", "universaldisplaylib:tuner-rotatex", 5f),
        ("ry", "universaldisplaylib:tuner-rotatey", 5f),
        ("rz", "universaldisplaylib:tuner-rotatez", 5f),
        ("scale", "universaldisplaylib:tuner-scale", 0.05f),
    };

    const int LabelW = 130, FieldW = 150, RowH = 30, LabelH = 22;

    public override string ToggleKeyCombinationCode => null;
    public override bool PrefersUngrabbedMouse => true;

    public GuiDialogItemTuner(ICoreClientAPI capi) : base(capi) { }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        Load(capi.World.Player?.InventoryManager?.ActiveHotbarSlot);
        Compose();
    }

    /// <summary>Takes the held item's key, size and transform; Key stays null for an item no display takes.</summary>
    void Load(ItemSlot slot)
    {
        Key = null;
        tunedSlot = null;
        if (slot?.Itemstack == null) return;
        // A copy of the stack outside the player's inventory: its size is read without the pending
        // placement scale, and later resets read the same item whatever the hand holds then.
        var copy = new ItemSlot(null) { Itemstack = slot.Itemstack.Clone() };
        // The item as a shelf sees it (a "windowdisplay" entry stands in for a missing "shelf" one), unscaled and untilted.
        var attributes = BlockBehaviorDisplaySurfaces.GetUntiltedDisplayableAttributes(copy, "shelf");
        if (attributes?.Size == null) return;
        Key = BlockBehaviorDisplaySurfaces.OverrideKeyOf(copy);
        itemName = copy.Itemstack.GetName();
        tunedSlot = copy;
        width = attributes.Size.Width; height = attributes.Size.Height; length = attributes.Size.Length;
        var t = attributes.Transform;
        transform = new ModelTransform
        {
            Translation = t?.Translation?.Clone(), Rotation = t?.Rotation?.Clone(),
            Origin = t?.Origin?.Clone(), ScaleXYZ = t?.ScaleXYZ?.Clone(),
        }.EnsureDefaultValues();
    }

    static ElementBounds Row(int x, int y, int w, int h) => ElementBounds.Fixed(x, y, w, h);

    void Compose()
    {
        ClearComposers();
        ElementBounds bg = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bg.BothSizing = ElementSizing.FitToChildren;
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle)
            .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);

        GuiComposer c = capi.Gui.CreateCompo("universaldisplaylib-itemtuner", dialog)
            .AddShadedDialogBG(bg, true, 5, 0.75f)
            .AddDialogTitleBar(Lang.Get("universaldisplaylib:tuner-title"), () => TryClose())
            .BeginChildElements(bg);

        int y = 32;
        if (Key == null)
        {
            // Nothing tunable in hand: one line and a close button.
            c.AddStaticText(Lang.Get("universaldisplaylib:tuner-nothing"), CairoFont.WhiteDetailText(), Row(0, y, LabelW + FieldW, LabelH));
            c.AddSmallButton(Lang.Get("universaldisplaylib:tuner-close"), () => TryClose(), Row(0, y + 30, 120, 26), EnumButtonStyle.Normal);
            SingleComposer = c.EndChildElements().Compose();
            return;
        }

        c.AddStaticText(itemName + " (" + Key + ")", CairoFont.WhiteDetailText(), Row(0, y, LabelW + FieldW, LabelH));
        y += LabelH + 8;
        foreach (var (key, label, _) in Fields)
        {
            string k = key;
            c.AddStaticText(Lang.Get(label), CairoFont.WhiteDetailText(), Row(0, y + 4, LabelW, LabelH))
             .AddNumberInput(Row(LabelW, y, FieldW, RowH), v => OnNumber(k, v), CairoFont.WhiteDetailText(), key);
            y += RowH + 6;
        }

        y += 4;
        c.AddSmallButton(Lang.Get("universaldisplaylib:tuner-resetsize"), OnResetSize, Row(0, y, 135, 26), EnumButtonStyle.Normal);
        c.AddSmallButton(Lang.Get("universaldisplaylib:tuner-resettransform"), OnResetTransform, Row(145, y, 135, 26), EnumButtonStyle.Normal);
        y += 32;
        c.AddSmallButton(Lang.Get("universaldisplaylib:tuner-save"), () => TuningFiles.Save(capi, true), Row(0, y, 135, 26), EnumButtonStyle.Normal);
        c.AddSmallButton(Lang.Get("universaldisplaylib:tuner-close"), () => TryClose(), Row(145, y, 135, 26), EnumButtonStyle.Normal);

        SingleComposer = c.EndChildElements().Compose();
        Fill();
    }

    void Fill()
    {
        filling = true;
        foreach (var (key, _, step) in Fields)
        {
            var input = SingleComposer?.GetNumberInput(key);
            if (input == null) continue;
            input.IntMode = false;
            input.Interval = step;
            input.SetValue((float)Math.Round(Value(key), 4));
        }
        filling = false;
    }

    float Value(string key) => key switch
    {
        "width" => width, "height" => height, "length" => length,
        "tx" => transform.Translation.X, "ty" => transform.Translation.Y, "tz" => transform.Translation.Z,
        "rx" => transform.Rotation.X, "ry" => transform.Rotation.Y, "rz" => transform.Rotation.Z,
        _ => transform.ScaleXYZ.X,
    };

    void OnNumber(string key, string text)
    {
        if (filling || Key == null) return;
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || !float.IsFinite(v)) return;

        switch (key)
        {
            case "width" or "height" or "length":
                // A box needs a positive size in every direction.
                if (v <= 0f) return;
                if (key == "width") width = v; else if (key == "height") height = v; else length = v;
                BlockBehaviorDisplaySurfaces.SizeOverrides[Key] = new Size3f(width, height, length);
                TuningFiles.SizesDirty = true;
                ApplyToDisplays();
                return;
            case "tx": transform.Translation.X = v; break;
            case "ty": transform.Translation.Y = v; break;
            case "tz": transform.Translation.Z = v; break;
            case "rx": transform.Rotation.X = v; break;
            case "ry": transform.Rotation.Y = v; break;
            case "rz": transform.Rotation.Z = v; break;
            case "scale":
                if (v <= 0f) return;
                transform.Scale = v;
                break;
        }
        BlockBehaviorDisplaySurfaces.TransformOverrides[Key] = transform;
        ApplyToDisplays();
        TuningFiles.RecordTransformEdit(capi);
    }

    bool OnResetSize()
    {
        if (Key == null) return true;
        BlockBehaviorDisplaySurfaces.SizeOverrides.TryRemove(Key, out _);
        TuningFiles.SizesDirty = true;
        ApplyToDisplays();
        Reload();
        return true;
    }

    bool OnResetTransform()
    {
        if (Key == null) return true;
        BlockBehaviorDisplaySurfaces.TransformOverrides.TryRemove(Key, out _);
        ApplyToDisplays();
        TuningFiles.RecordTransformEdit(capi);
        Reload();
        return true;
    }

    /// <summary>Reads the item's values again (now without the dropped override) into the inputs.</summary>
    void Reload()
    {
        var key = Key;
        Load(tunedSlot);
        Key ??= key;
        Fill();
    }

    /// <summary>Boxes are rebuilt for the new generation, and every live display redraws with the edit.</summary>
    void ApplyToDisplays()
    {
        BlockBehaviorDisplaySurfaces.BumpGeneration();
        foreach (var display in BEUniversalDisplay.LiveClientInstances.ToArray()) display.ApplyTransformEdit();
    }
}
