/*
 * Keeps a two-axis display tilt, in degrees, on an item stack's attributes and supplies the
 * geometry that follows from it. Of reads the stored pair, Set normalises it through
 * PlacementTilt.Normalise and writes it, and Strip removes it. For chooses between the stack's own
 * value and the pending placement tilt, depending on the slot's inventory. MarkTilted and IsTilted
 * tag DisplayableAttributes entries that were built from tilted items, and AboveFloor uses that
 * tag to keep a box off the floor. Tilted grows an upright size to the bounding box of the rotated
 * pose.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Display tilt, measured in degrees, stored on an item stack. Two axes: forward/back and sideways. It rides the stack attributes every container
/// already saves and clones, so it survives copying, world save and the wire; its value lives there as plain degrees rather than radians.
/// </summary>
public static class ItemTilt
{
    /// <summary>
    /// Weakly keyed, so marking an entry does not keep it alive, and the mark disappears once the
    /// entry is collected. Only presence matters; Marker is the one shared value.
    /// </summary>
    private static readonly ConditionalWeakTable<DisplayableAttributes, object> tiltedEntries = new ();
    private static readonly object Marker = new ();
    /// <summary>The stack attribute holding the forward/back tilt, in degrees.</summary>
    public const string ForwardKey = "udTiltX";
    /// <summary>The stack attribute holding the sideways tilt, in degrees.</summary>
    public const string SidewaysKey = "udTiltZ";

    /// <summary>The tilt an item carries on its own stack, in degrees. <c>(0, 0)</c> when it carries none.</summary>
    public static (float Forward, float Sideways) Of(ItemStack stack)
    {
        // A null stack or attribute tree reads as level on both axes, the same as a stack without
        // the keys.
        return (stack?.Attributes?.GetFloat(ForwardKey, 0f) ?? 0f, stack?.Attributes?.GetFloat(SidewaysKey, 0f) ?? 0f);
    }

    /// <summary>
    /// The tilt a slot carries. An item in a player's inventory follows that player's pending placement tilt, which is what their preview and what
    /// they place carry; anything else shows the tilt stored on its stack.
    /// </summary>
    public static (float Forward, float Sideways) For(ItemSlot slot)
    {
        var stack = slot?.Itemstack;
        if (stack == null) return (0f, 0f);
        // Any player inventory takes the pending placement tilt even when the stack stores its
        // own; with no Api the stack's stored value is used.
        if (slot.Inventory is InventoryBasePlayer inventory && inventory.Api != null) return PlacementTilt.For(inventory.Api, inventory.Player);
        return Of(stack);
    }

    /// <summary>Writes a tilt onto a stack, removing an axis that has come back to level so an untilted item carries no attribute at all and matches one that
    /// never had any.</summary>
    /// <param name="tilt">Degrees forward/back and sideways.</param>
    public static void Set(ItemStack stack, (float Forward, float Sideways) tilt)
    {
        if (stack?.Attributes == null) return;
        var forward = PlacementTilt.Normalise(tilt.Forward);
        var sideways = PlacementTilt.Normalise(tilt.Sideways);
        // Example: a tilt of 360 normalises to 0, so the key is removed rather than stored as
        // zero, keeping tilted-then-levelled stacks attribute-equal to plain ones.
        if (forward == 0f) stack.Attributes.RemoveAttribute(ForwardKey);
        else stack.Attributes.SetFloat(ForwardKey, forward);
        if (sideways == 0f) stack.Attributes.RemoveAttribute(SidewaysKey);
        else stack.Attributes.SetFloat(SidewaysKey, sideways);
    }

    /// <summary>Clears both components.</summary>
    public static void Strip(ItemStack stack)
    {
        stack?.Attributes?.RemoveAttribute(ForwardKey);
        stack?.Attributes?.RemoveAttribute(SidewaysKey);
    }

    /// <summary>Whether nothing carries a tilt, so a consumer can skip the work entirely.</summary>
    public static bool None((float Forward, float Sideways) tilt) => tilt.Forward == 0f && tilt.Sideways == 0f;

    /// <summary>Records that <paramref name="entry"/> was built from a tilted item.</summary>
    internal static void MarkTilted(DisplayableAttributes entry) { if (entry != null) tiltedEntries.AddOrUpdate(entry, Marker); }

    /// <summary>Whether this entry was built from an item that was standing tilted.</summary>
    public static bool IsTilted(DisplayableAttributes entry) => entry != null && tiltedEntries.TryGetValue(entry, out _);

    /// <summary>
    /// Lifts a tilted item's box so its bottom rests no lower than <paramref name="floor"/>. The new bottom is capped at the box's top.
    /// </summary>
    public static Cuboidf AboveFloor(Cuboidf box, DisplayableAttributes entry, float floor)
    {
        // Untilted entries, and boxes already at or above the floor, come back as the same
        // instance.
        if (box == null || !IsTilted(entry) || box.Y1 >= floor) return box;
        // Only the bottom moves; X, Z and the top stay. Example: Y1 -0.1, Y2 0.5, floor 0 gives Y1
        // 0; with Y2 -0.2 the box would collapse to zero height at -0.2.
        return new (box.X1, Math.Min(floor, box.Y2), box.Z1, box.X2, box.Y2, box.Z2);
    }

    /// <summary>
    /// Widens a size so the tilted pose fits inside it: rotating about X by a and Z by b gives extents of at most <c>|cos b|*w + |sin b|*h</c>,
    /// <c>|cos a*sin b|*w + |cos a*cos b|*h + |sin a|*l</c> and <c>|sin a*sin b|*w + |sin a*cos b|*h + |cos a|*l</c>.
    /// </summary>
    public static Size3f Tilted(Size3f size, (float Forward, float Sideways) tilt)
    {
        // A level tilt returns the same instance untouched.
        if (size == null || None(tilt)) return size;
        var sx = tilt.Forward * GameMath.DEG2RAD;
        var sz = tilt.Sideways * GameMath.DEG2RAD;
        var c1 = Math.Cos(sx); var s1 = Math.Sin(sx);
        var c2 = Math.Cos(sz); var s2 = Math.Sin(sz);
        // Halved because the formulas yield half-extents from the centre; the results are doubled
        // back at the end.
        var halfWidth = size.Width / 2.0;
        var halfHeight = size.Height / 2.0;
        var halfLength = size.Length / 2.0;
        // Example: 16 wide, 8 high, 4 long at 90° forward and 0° sideways gives cos a 0, sin a 1,
        // cos b 1, sin b 0, so halves 8, 2 and 4 and a result of 16 × 4 × 8: height and length
        // trade places.
        var halfX = Math.Abs(c2) * halfWidth + Math.Abs(s2) * halfHeight;
        var halfY = Math.Abs(c1 * s2) * halfWidth + Math.Abs(c1 * c2) * halfHeight + Math.Abs(s1) * halfLength;
        var halfZ = Math.Abs(s1 * s2) * halfWidth + Math.Abs(s1 * c2) * halfHeight + Math.Abs(c1) * halfLength;
        return new ((float) (halfX * 2), (float) (halfY * 2), (float) (halfZ * 2));
    }
}
