/*
 * How an item stands on a display: its DisplayableAttributes for a category, read from the item's
 * "displayable" attributes (the category's entry, else its "windowdisplay" entry) and then sized:
 * a tuner size override wins, then a size measured from the item's mesh, then the declared size;
 * the stack's scale and tilt are applied last. Transform edits from the game's transform editor
 * are kept per item and replace the declared transform. Declared entries and potted-plant props are
 * cached per collectible until ForgetDisplayData.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BlockBehaviorDisplaySurfaces
{
    /// <summary>While set (hotkey B), previews and outlines show the item's size box instead of its mesh bounds.</summary>
    public static bool ForceFootprintBox;

    /// <summary>Box sizes (voxels) set with the item tuner, keyed by <see cref="OverrideKeyOf"/>.</summary>
    public static readonly ConcurrentDictionary<string, Size3f> SizeOverrides = new();

    /// <summary>Transforms set with the transform editor's Universal Display tab, keyed by <see cref="OverrideKeyOf"/>.</summary>
    public static readonly ConcurrentDictionary<string, ModelTransform> TransformOverrides = new();

    sealed class Declared
    {
        public JsonObject Raw;
        public DisplayableAttributes Parsed;
    }

    static readonly ConcurrentDictionary<string, Declared> declared = new();
    static readonly ConcurrentDictionary<CollectibleObject, PlantContainerProps> potted = new();

    /// <summary>Drops cached item data and transform edits and re-grids, for a new world or session.</summary>
    public static void ForgetDisplayData()
    {
        declared.Clear();
        potted.Clear();
        TransformOverrides.Clear();
        gridPrecise = null;
        BumpGeneration();
    }

    /// <summary>
    /// The item's attributes for the category as it stands in this slot (size scaled and tilted),
    /// or null when the item is not displayable. A null category counts as "shelf".
    /// </summary>
    public static DisplayableAttributes GetDisplayableAttributes(ItemSlot slot, string category) => Resolve(slot, category, true);

    /// <summary>As GetDisplayableAttributes, without the stack's tilt.</summary>
    public static DisplayableAttributes GetUntiltedDisplayableAttributes(ItemSlot slot, string category) => Resolve(slot, category, false);

    /// <summary>The item's size in voxels for the category, or null when it is not displayable.</summary>
    public static Size3f GetItemSize(ItemSlot slot, string category) => GetDisplayableAttributes(slot, category)?.Size;

    static DisplayableAttributes Resolve(ItemSlot slot, string category, bool tilted)
    {
        var stack = slot?.Itemstack;
        category ??= "shelf";
        var entry = DeclaredFor(stack?.Collectible, category);
        if (entry?.Parsed == null) return null;
        var baseAttr = entry.Parsed;
        var size = SizeOverrideFor(slot)
            ?? (MeasuredItemSizes.TryGet(slot, category, out var measured) ? measured : null)
            ?? baseAttr.Size
            ?? (stack.Class == EnumItemClass.Block ? new Size3f(16, 16, 16) : new Size3f(8, 8, 8));
        size = ItemScale.Scaled(size, ItemScale.For(slot));
        var tilt = tilted ? ItemTilt.For(slot) : (0f, 0f);
        var result = new DisplayableAttributes
        {
            Size = ItemTilt.Tilted(size, tilt),
            Transform = OverrideFor(TransformOverrides, slot) ?? baseAttr.Transform,
            Shape = baseAttr.Shape,
            Behavior = baseAttr.Behavior,
            RandYRotAngle = baseAttr.RandYRotAngle,
        };
        if (!ItemTilt.None(tilt)) ItemTilt.MarkTilted(result);
        return result;
    }

    /// <summary>The declared entry, cached per item code and category; null entries are cached too.</summary>
    static Declared DeclaredFor(CollectibleObject collectible, string category)
    {
        if (collectible?.Code == null) return null;
        return declared.GetOrAdd(collectible.Code + "|" + category, _ =>
        {
            var all = collectible.Attributes?["displayable"];
            if (all?.Exists != true) return null;
            var raw = all[category];
            if (!raw.Exists && category != "windowdisplay") raw = all["windowdisplay"];
            if (!raw.Exists) return null;
            var parsed = raw.AsObject<DisplayableAttributes>(null) ?? new DisplayableAttributes();
            parsed.Transform ??= collectible.Attributes["onUniversalDisplayTransform"].AsObject<ModelTransform>(null);
            return new Declared { Raw = raw, Parsed = parsed };
        });
    }

    /// <summary>
    /// Whether the item's outline is its size box rather than its drawn mesh: a tuned size, or
    /// "outlineFromSize": true in its displayable entry. Such items are never measured.
    /// </summary>
    public static bool OutlineFromSize(ItemSlot slot, string category)
    {
        if (slot?.Itemstack?.Collectible == null) return false;
        if (SizeOverrideFor(slot) != null) return true;
        return DeclaredFor(slot.Itemstack.Collectible, category ?? "shelf")?.Raw["outlineFromSize"].AsBool(false) == true;
    }

    /// <summary>The variant part of an item's identity beyond its code: the stack's "type" attribute, or "".</summary>
    public static string TypedKeyOf(ItemSlot slot) => slot?.Itemstack?.Attributes?.GetString("type") ?? "";

    /// <summary>The override key of a slot's item: its code, plus "|type" for typed stacks.</summary>
    public static string OverrideKeyOf(ItemSlot slot)
    {
        var code = slot?.Itemstack?.Collectible?.Code?.ToString();
        if (code == null) return null;
        var typed = TypedKeyOf(slot);
        return typed.Length > 0 ? code + "|" + typed : code;
    }

    internal static Size3f SizeOverrideFor(ItemSlot slot) => OverrideFor(SizeOverrides, slot);

    /// <summary>The typed key's entry first, then the plain code's.</summary>
    static T OverrideFor<T>(ConcurrentDictionary<string, T> overrides, ItemSlot slot) where T : class
    {
        if (overrides.IsEmpty) return null;
        var key = OverrideKeyOf(slot);
        if (key == null) return null;
        if (overrides.TryGetValue(key, out var found)) return found;
        var code = slot.Itemstack.Collectible.Code.ToString();
        return key != code && overrides.TryGetValue(code, out found) ? found : null;
    }

    /// <summary>
    /// The footprint of a size turned about Y by the given degrees: the box around the turned
    /// rectangle, rounded to thousandths so quarter turns swap width and length exactly.
    /// </summary>
    public static Size3f RotatedFootprint(Size3f size, float degrees)
    {
        if (size == null) return null;
        double rad = degrees * GameMath.DEG2RAD;
        double c = Math.Abs(Math.Cos(rad)), s = Math.Abs(Math.Sin(rad));
        return new Size3f(
            (float)Math.Round(c * size.Width + s * size.Length, 3),
            size.Height,
            (float)Math.Round(s * size.Width + c * size.Length, 3));
    }

    /// <summary>From a slot's point to its footprint's lower corner: half the width and length back.</summary>
    public static Vec3f GetCentreOffset(Size3f size) => new Vec3f(-size.Width / 2f, 0f, -size.Length / 2f);

    /// <summary>
    /// The pot props of a plant displayed as potted: its plantContainable small container entry,
    /// else the large one; null for anything else.
    /// </summary>
    public static PlantContainerProps PottedProps(CollectibleObject collectible)
    {
        if (collectible == null) return null;
        return potted.GetOrAdd(collectible, c =>
        {
            var containable = c.Attributes?["plantContainable"];
            if (containable?.Exists != true) return null;
            var props = containable["smallContainer"];
            if (!props.Exists) props = containable["largeContainer"];
            return props.Exists ? props.AsObject<PlantContainerProps>(null) : null;
        });
    }

    /// <summary>
    /// Answers the transform editor's request for the held item's Universal Display transform:
    /// the edited one, else the declared one, written as JSON under "json".
    /// </summary>
    public static void HandleGetTransform(ICoreClientAPI api, TreeAttribute tree, ref EnumHandling handling)
    {
        var slot = api?.World?.Player?.InventoryManager?.ActiveHotbarSlot;
        if (slot?.Itemstack?.Collectible == null || tree == null) return;
        var transform = OverrideFor(TransformOverrides, slot)
            ?? DeclaredFor(slot.Itemstack.Collectible, "windowdisplay")?.Parsed.Transform
            ?? slot.Itemstack.Collectible.Attributes?["onUniversalDisplayTransform"].AsObject<ModelTransform>(null);
        if (transform == null)
        {
            transform = new ModelTransform();
            transform.EnsureDefaultValues();
        }
        tree.SetString("json", JsonConvert.SerializeObject(transform));
        handling = EnumHandling.PreventSubsequent;
    }

    /// <summary>Keeps the editor's new transform (JSON under "json") for the held item.</summary>
    public static void HandleSetTransform(ICoreClientAPI api, TreeAttribute tree)
    {
        var key = OverrideKeyOf(api?.World?.Player?.InventoryManager?.ActiveHotbarSlot);
        var json = tree?.GetString("json");
        if (key == null || json == null) return;
        var transform = JsonConvert.DeserializeObject<ModelTransform>(json);
        if (transform == null) return;
        TransformOverrides[key] = transform;
        BumpGeneration();
    }
}
