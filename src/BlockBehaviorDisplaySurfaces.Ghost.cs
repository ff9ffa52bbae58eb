/*
 * The placement preview and the selection outline of display blocks (client side). TryGetGhostOn
 * works out where the held item would land for an aimed pad or item, at which turn and whether it
 * may go there, by the same rules TryPut uses. RenderSelectionBoxesOn draws an aimed stored item's
 * own outline, the would-be box of the held item on an aimed pad, or else the aimed box.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BlockBehaviorDisplaySurfaces : ICustomSelectionBoxRender
{
    /// <summary>
    /// Where the held item would land when placed with this selection on the display: the target
    /// slot, its attributes there, its forward angle (turn plus the surface's facing, in degrees)
    /// and whether the placement is allowed. False when the selection names no usable surface or
    /// the item is not displayable there.
    /// </summary>
    public bool TryGetGhostOn(BEUniversalDisplay host, BlockSelection selection, ItemSlot held,
        out DisplaySlotId target, out DisplayableAttributes dattr, out float forwardDeg, out bool allowed)
    {
        target = null;
        dattr = null;
        forwardDeg = 0f;
        allowed = false;
        var aimed = DisplaySlotId.Decode(selection?.SelectionBoxId);
        var surface = GetSurface(aimed?.SurfaceIndex ?? -1);
        if (host == null || held?.Empty != false || surface == null) return false;
        if (host.SurfaceShut(surface) || host.IsSurfaceStacked(aimed.SurfaceIndex) || host.SuppressPlacement(held)) return false;
        dattr = GetDisplayableAttributes(held, surface.DisplayCategory ?? "shelf");
        if (dattr?.Size == null) return false;
        var player = (host.Api as ICoreClientAPI)?.World.Player;
        float facing = host.SurfaceFacingDeg(surface);

        if (aimed.IsPlacedItem)
        {
            if (!host.TryResolveStackTargetOn(aimed, dattr, out target, out var rot, out allowed, selection, player)) return false;
            forwardDeg = rot + facing;
            return true;
        }

        float turn = PlacementRotation.ForSurface(host.Api, player, host, surface);
        target = aimed;
        var footprint = RotatedFootprint(dattr.Size, turn + facing);
        // The same test box as TryPut: the fitted footprint centred on the aimed point.
        var fitted = BEUniversalDisplay.FitSize(footprint);
        var centre = GetCentreOffset(fitted);
        var colliding = host.GetCollidingSlotId(aimed, new Cuboidf(fitted).Translate(centre.X, 0f, centre.Z));
        if (colliding != null && dattr.Behavior == EnumDisplayableBehavior.NoFallingStackable && DisplaySlotId.Decode(colliding) is { } column)
        {
            // A stackable item on an occupied pad goes on top of that column.
            target = column;
            while (host.SlotById(target.Encoded) != null) target = target.UpCopy();
            colliding = null;
        }
        forwardDeg = turn + facing;
        allowed = (colliding == null || ServerRules.ItemOverlapAllowed)
                  && (host.UnboundedStacking || footprint.Height <= surface.Size.Height)
                  && host.StackTargetFits(target, surface, dattr, turn, player);
        return true;
    }

    /// <summary>The display at the selection draws through its own behaviour.</summary>
    public void RenderSelectionBoxes(BlockSelection selection, RenderBoxDelegate draw)
    {
        if (clientApi == null || selection?.Position == null) return;
        var host = BEUniversalDisplay.At(clientApi.World.BlockAccessor, selection.Position);
        if (host != null) RenderSelectionBoxesOn(host, selection, draw);
    }

    /// <summary>
    /// Draws the outline for a selection on this display: a stored item's own box(es), the box the
    /// held item would take on an aimed pad (its size box while ForceFootprintBox is on or when it
    /// has no mesh yet), or else the aimed box itself. Boxes are in the display's block frame.
    /// </summary>
    public void RenderSelectionBoxesOn(BEUniversalDisplay host, BlockSelection selection, RenderBoxDelegate draw)
    {
        if (host?.Api is not ICoreClientAPI capi || selection == null || draw == null) return;
        float width = 1.6f * capi.Settings.Float["wireframethickness"];
        var colour = block.GetSelectionColor(capi, host.Pos);
        var boxes = host.GetSelectionBoxes() ?? Array.Empty<Cuboidf>();
        var id = selection.SelectionBoxId;
        var aimed = DisplaySlotId.Decode(id);

        if (aimed != null && !aimed.IsPlacedItem)
        {
            var held = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            if (held?.Empty == false && TryGetGhostOn(host, selection, held, out var target, out var dattr, out var forward, out _)
                && GhostOutline(host, target, held, dattr, forward) is { } ghost)
            {
                draw(ghost, width, colour);
                return;
            }
        }

        var matching = id == null ? Array.Empty<Cuboidf>() : boxes.Where(b => (b as CuboidfWithId)?.Id == id).ToArray();
        if (matching.Length > 0)
        {
            foreach (var box in matching) draw(box, width, colour);
            return;
        }
        if (selection.SelectionBoxIndex >= 0 && selection.SelectionBoxIndex < boxes.Length) draw(boxes[selection.SelectionBoxIndex], width, colour);
    }

    /// <summary>The held item's box at the target: its mesh bounds, else its size box posed and turned with the block.</summary>
    Cuboidf GhostOutline(BEUniversalDisplay host, DisplaySlotId target, ItemSlot held, DisplayableAttributes dattr, float forwardDeg)
    {
        if (!ForceFootprintBox && host.GhostBox(target.Encoded, held, dattr, forwardDeg) is { } meshBox) return meshBox;
        var surface = GetSurface(target.SurfaceIndex);
        if (surface == null) return null;
        var footprint = RotatedFootprint(dattr.Size, forwardDeg);
        var offset = GetCentreOffset(footprint);
        float restY = host.SlotRestY(target, surface, dattr) + PlacementHeight.For(host.Api, (host.Api as ICoreClientAPI)?.World.Player);
        Cuboidf box = new Cuboidf(0f, 0f, 0f, footprint.Width / 16f, footprint.Height / 16f, footprint.Length / 16f).OffsetCopy(
            (surface.VoxelPosition.X + target.X + offset.X) / 16f,
            (surface.VoxelPosition.Y + restY) / 16f,
            (surface.VoxelPosition.Z + target.Z + offset.Z) / 16f);
        if (surface.IsPosed) box = host.PosedBox(box, surface);
        return box.RotatedCopyRad(0f, host.MeshAngleRad, 0f, new Vec3d(0.5, 0, 0.5));
    }
}
