/*
 * Holds an item's size in two places. One is a float attribute on the stack itself. The other is a
 * tree of sizes the player last chose, keyed by collectible code, in the player entity's
 * WatchedAttributes. When a stack is to be placed, the size comes first from a pending request in
 * PlacementScale, then the stack's own attribute, then the remembered size, then 1. Only stackable
 * collectibles have remembered sizes. A size of 1 is always stored by removing the entry rather
 * than writing 1.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// An item's size as carried on its stack, and the size a player last chose for a stackable code.
/// </summary>
public static class ItemScale
{
    /// <summary>The attribute key.</summary>
    public const string AttributeKey = "udScale";

    /// <summary>The player's last chosen scale per stackable code, restored on the next placement.</summary>
    public const string RememberedKey = "udItemSizes";

    /// <summary>The scale a stack carries, 1 when not set.</summary>
    public static float Of(ItemStack? stack) =>
        stack?.Attributes?.GetFloat(AttributeKey, 1) is > 0 and var s ? s : 1;

    /// <summary>
    /// The scale of the stack in <paramref name="slot"/>: the placing size in a player's inventory,
    /// otherwise the stack's own scale.
    /// </summary>
    public static float For(ItemSlot? slot)
    {
        // An empty or null slot always reads as size 1.
        var stack = slot?.Itemstack;
        if (stack == null) return 1;
        // In a player's own inventory the stack shows the size it would be placed at.
        if (slot!.Inventory is InventoryBasePlayer playerInventory && playerInventory.Api != null)
            return ForPlacing(playerInventory.Api, playerInventory.Player, stack);
        // In any other inventory only the stack's own attribute counts, and a missing attribute
        // means 1.
        return (stack.Attributes?.HasAttribute(AttributeKey) ?? false) ? Of(stack) : 1;
    }

    /// <summary>Whether a stack of this code can stack, which is what <see cref="RememberedKey"/>'s sizes are kept for.</summary>
    public static bool Stacks(ItemStack? stack) => stack?.Collectible?.MaxStackSize > 1;

    /// <summary>
    /// The size a stack would place at now: what the player is asking for, otherwise
    /// <see cref="BaseSize"/>.
    /// </summary>
    public static float ForPlacing(ICoreAPI api, IPlayer? player, ItemStack? stack) =>
        PlacementScale.Pending(api, player) ?? BaseSize(player, stack);

    /// <summary>The placement size before what the player is asking for.</summary>
    public static float BaseSize(IPlayer? player, ItemStack? stack)
    {
        // A size carried on the stack wins over the remembered one.
        if (stack?.Attributes?.HasAttribute(AttributeKey) == true) return Of(stack);
        return Remembered(player, stack) ?? 1;
    }

    /// <summary>The player's last chosen size for a stackable code, null for a tool or nothing chosen yet.</summary>
    public static float? Remembered(IPlayer? player, ItemStack? stack)
    {
        // Collectibles with a maximum stack size of 1 never have a remembered size.
        if (!Stacks(stack)) return null;
        var code = stack!.Collectible?.Code?.ToString();
        var saved = (code != null && player?.Entity is Vintagestory.API.Common.Entities.Entity e)
            ? e.WatchedAttributes?.GetTreeAttribute(RememberedKey)
            : null;
        // A missing code, tree or entry all mean nothing was chosen.
        if (code == null || saved is not { } tree || !tree.HasAttribute(code)) return null;
        var kept = tree.GetFloat(code, 1);
        // The stored value is clamped again to the current limits, so a stored 3 reads as 2 when
        // Max is 2. A value of 0 or less is ignored.
        return kept > 0 ? PlacementScale.Clamp(kept) : null;
    }

    /// <summary>Notes a placement's size, server side so it follows the player between sessions, 1 forgetting it.</summary>
    public static void Remember(ICoreAPI api, IPlayer? player, ItemStack? stack, float scale)
    {
        // Writes happen only on the server and only for stackable collectibles.
        if (api?.Side != EnumAppSide.Server || !Stacks(stack) ||
            player?.Entity?.WatchedAttributes == null) return;
        var code = stack!.Collectible?.Code?.ToString();
        if (code == null) return;
        var watched = player.Entity.WatchedAttributes;
        var saved = watched.GetOrAddTreeAttribute(RememberedKey);
        // Removing the entry makes Remembered return null, and BaseSize then falls back to 1.
        if (Math.Abs(scale - 1) < .0001f) saved.RemoveAttribute(code);
        else saved.SetFloat(code, PlacementScale.Clamp(scale));
        // Flags the tree as changed so the watched attribute is synced.
        watched.MarkPathDirty(RememberedKey);
    }

    /// <summary>Drops the size of a stackable stack.</summary>
    public static void StripIfStacks(ItemStack? stack)
    {
        if (Stacks(stack)) Strip(stack);
    }

    /// <summary>Sets a stack's own size, 1 removing it.</summary>
    public static void Set(ItemStack? stack, float scale)
    {
        if (stack?.Attributes == null) return;
        // Within 0.0001 of 1 counts as 1, so near-default sizes leave no attribute on the stack.
        if (Math.Abs(scale - 1) < .0001f) stack.Attributes.RemoveAttribute(AttributeKey);
        else stack.Attributes.SetFloat(AttributeKey, scale);
    }

    /// <summary>Drops a stack's size.</summary>
    public static void Strip(ItemStack? stack) => stack?.Attributes?.RemoveAttribute(AttributeKey);

    /// <summary>A size with <paramref name="scale"/> applied, left alone for 1 or a null one.</summary>
    public static Size3f? Scaled(Size3f? size, float scale) =>
        size == null || Math.Abs(scale - 1) < .0001f
            ? size
            : new Size3f(size.Width * scale, size.Height * scale, size.Length * scale);
}
