/*
 * Decides whether items on an embedded display fit and builds their client meshes.
 * EmbeddedEditFits tests a proposed rotation or height in stages: the box must stay inside the
 * block on every side but the outward one, the room check must pass, claims must allow it, and it
 * must not overlap other items. Item boxes come from EmbeddedBounds, which gives block-local voxel
 * geometry divided by 16. BlockFrameBox then maps that geometry into the display's rotated frame.
 * Neighbour checks walk the cells a box covers and ask each display found there, or reaching there
 * through the shared embeddedReach table, for its cached footprints. Mesh and effect refreshes are
 * merged into single main-thread tasks guarded by queued flags.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>
    /// Whether one item would fit embedded at a proposed rotation/height.
    /// </summary>
    private bool EmbeddedEditFits(string slotId, float? rotation, float? height, IPlayer player)
    {
        var slots = SlotsSnapshot();
        // A missing key yields a default pair whose Value is null, so an unknown slot id fails the
        // check below.
        var slot = slots.FirstOrDefault(kv => kv.Key == slotId).Value;
        var loc = DisplaySlotId.Decode(slotId);
        var surface = SurfaceBehavior?.GetSurface(loc != null ? loc.SurfaceIndex : -1);
        if (surface == null || slot == null || slot.Empty) return false;

        var attr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory);
        if (attr?.Size == null) return false;

        float rotationDeg = ItemRotationDeg(slotId, attr, surface);
        // The rotation argument is a new chosen rotation, so only its change is applied. For
        // example, an item at 90° whose chosen part is 45° becomes 105° when 60° is proposed.
        if (rotation.HasValue) rotationDeg += rotation.Value - ChosenRotationDeg(slotId);

        var bounds = EmbeddedBounds(loc, surface, attr, rotationDeg, slots, height ?? ChosenHeightVoxels(slotId));
        // The floor raise EmbeddedFloorVoxels applies only to surface 0. Other surfaces rest
        // directly on their voxel Y.
        float floor = (surface.VoxelPosition.Y + (loc.SurfaceIndex == 0 ? EmbeddedFloorVoxels : 0f)) / 16f;
        var lifted = ItemTilt.AboveFloor(bounds, attr, floor);
        var frame = BlockFrameBox(bounds, surface);

        // The unrotated box must not start below the floor. The frame box may extend past the
        // block only on its outward side, and with zero slack here.
        if (lifted.Y1 < floor || !InBlockBesidesOutward(frame, surface, 0f)) return false;
        var roomCheck = EmbeddedRoomCheck;
        // A missing room-check delegate counts as no room, so an edit never passes without one.
        if (roomCheck == null || !roomCheck(BlockFrameBox(lifted, surface))) return false;

        // Claim checks run only when a player is given. They cover the display block itself and
        // every cell the frame box reaches on or in front of the outward side.
        if (player != null &&
            (!Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use) || !ClaimsAllow(player, frame, surface)))
            return false;

        if (!ServerRules.ItemOverlapAllowed)
        {
            foreach (var other in slots)
            {
                if (other.Key == slotId || other.Value == null || other.Value.Empty) continue;
                var otherLoc = DisplaySlotId.Decode(other.Key);
                // Items in the same column of the same surface are stacked by design, so they are
                // never tested against each other.
                if (otherLoc != null && SameEmbeddedColumn(loc, otherLoc)) continue;
                var otherSurface = SurfaceBehavior.GetSurface(otherLoc != null ? otherLoc.SurfaceIndex : -1);
                if (otherSurface == null) continue;
                var otherAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(other.Value, otherSurface.DisplayCategory);
                if (otherAttr?.Size == null) continue;
                // Other items are measured at their current rotation and height (null nudge), not
                // at any proposed value.
                var otherBox = BlockFrameBox(
                    EmbeddedBounds(otherLoc, otherSurface, otherAttr, ItemRotationDeg(other.Key, otherAttr, otherSurface), slots, null),
                    otherSurface);
                if (EmbeddedItemsOverlap(frame, otherBox)) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Posed surfaces are first mapped by PosedBox, then every box is turned by the display
    /// rotation. A null box stays null.
    /// </summary>
    internal Cuboidf BlockFrameBox(Cuboidf box, DisplaySurface surface) =>
        box == null ? null : Rotated(surface?.IsPosed == true ? PosedBox(box, surface) : box, null);

    /// <summary>
    /// Returns the axis (0 = X, 1 = Y, 2 = Z) and sign of the largest component of the still pose's
    /// normal (pose[4..6]). Ties favour X, then Y. Unposed surfaces face +Y. For example, the
    /// normal (0.2, -0.9, 0.1) gives (1, -1).
    /// </summary>
    internal (int, int) OutwardOf(DisplaySurface surface)
    {
        var pose = surface?.IsPosed == true ? StillPose(surface) : null;
        if (pose == null) return (1, 1);
        float nx = pose[4], ny = pose[5], nz = pose[6];
        if (Math.Abs(nx) >= Math.Abs(ny) && Math.Abs(nx) >= Math.Abs(nz)) return (0, nx > 0 ? 1 : -1);
        return Math.Abs(ny) >= Math.Abs(nz)
            ? (1, ny > 0 ? 1 : -1)
            : (2, nz > 0 ? 1 : -1);
    }

    /// <summary>
    /// On the outward axis only the inner side is bounded, so an upward-facing surface accepts Y
    /// 0.5..1.4. Every other axis must stay within 0..1 plus or minus slack, so X2 = 1.2 fails.
    /// </summary>
    private bool InBlockBesidesOutward(Cuboidf box, DisplaySurface surface, float slack = FitSlack)
    {
        var d = OutwardOf(surface);
        var axis = d.Item1;
        var outward = d.Item2;
        for (int a = 0; a < 3; a++)
        {
            float lo = a == 0 ? box.X1 : a == 1 ? box.Y1 : box.Z1;
            float hi = a == 0 ? box.X2 : a == 1 ? box.Y2 : box.Z2;
            bool inside = lo >= -slack && hi <= 1f + slack;
            bool sideOk = outward > 0 ? lo >= -slack : hi <= 1f + slack;
            if (a == axis ? !sideOk : !inside) return false;
        }

        return true;
    }

    private bool ClaimsAllow(IPlayer player, Cuboidf box, DisplaySurface surface)
    {
        var dir = OutwardOf(surface);
        var axis = dir.Item1;
        var sign = dir.Item2;
        // The 0.0001 nudges keep a box edge lying exactly on a cell boundary from pulling in the
        // next cell. For example, X 0..1.0 gives cells 0..0 only.
        int lx = (int)Math.Floor(box.X1 + 0.0001f), hx = (int)Math.Ceiling(box.X2 - 0.0001f);
        int ly = (int)Math.Floor(box.Y1 + 0.0001f), hy = (int)Math.Ceiling(box.Y2 - 0.0001f);
        int lz = (int)Math.Floor(box.Z1 + 0.0001f), hz = (int)Math.Ceiling(box.Z2 - 0.0001f);
        for (int px = lx; px < hx; px++)
        for (int py = ly; py < hy; py++)
        for (int pz = lz; pz < hz; pz++)
        {
            if (px == 0 && py == 0 && pz == 0) continue; // the display's own cell, no claim asked
            // Cells behind the surface, where the outward coordinate times its sign is negative,
            // are skipped. Coordinate 0 on that axis is still checked.
            if ((axis == 0 ? px : axis == 1 ? py : pz) * sign < 0) continue;
            var wp = Pos.AddCopy(px, py, pz);
            if (!Api.World.Claims.TryAccess(player, wp, EnumBlockAccessFlags.Use)) return false;
        }

        return true;
    }

    internal bool Removed => _removed;

    /// <summary>
    /// The cell is turned into an offset from this display and looked up in the auto-box collision
    /// layout. It counts only if at least one part is stored there.
    /// </summary>
    internal bool FramePartsIn(BlockPos cell)
    {
        var offset = (
            cell.X - this.Pos.X, cell.Y - this.Pos.Y, cell.Z - this.Pos.Z);
        return autoLayout.Collision.TryGetValue(offset, out Cuboidf[] parts) && parts.Length > 0;
    }

    private bool NeighbourItemsInTheWay(
        DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes attr, float rotationDeg,
        KeyValuePair<string, ItemSlot>[] slots, float? nudge)
    {
        var accessor = this.Api?.World?.BlockAccessor;
        // Returns false, meaning nothing is in the way, whenever overlap is allowed by server
        // rules or the world accessor is not available.
        if (ServerRules.ItemOverlapAllowed || accessor == null || this.Pos == null || loc == null) return false;
        var bounds = EmbeddedBounds(loc, surface, attr, rotationDeg, slots, nudge);
        var mineAt = Rotated(surface.IsPosed ? PosedBox(bounds, surface) : bounds, null);
        // Shrinking by FitSlack before flooring keeps a face that only touches a boundary out of
        // the scan. For example, X 0..1.0 gives x1 = x2 = 0.
        int x1 = (int)Math.Floor(mineAt.X1 + FitSlack), x2 = (int)Math.Floor(mineAt.X2 - FitSlack);
        int y1 = (int)Math.Floor(mineAt.Y1 + FitSlack), y2 = (int)Math.Floor(mineAt.Y2 - FitSlack);
        int z1 = (int)Math.Floor(mineAt.Z1 + FitSlack), z2 = (int)Math.Floor(mineAt.Z2 - FitSlack);
        // One BlockPos copy is reset for every scanned cell instead of a new one being made each
        // time.
        var at = this.Pos.Copy();
        for (int cx = x1; cx <= x2; cx++)
        for (int cy = y1; cy <= y2; cy++)
        for (int cz = z1; cz <= z2; cz++)
        {
            at.Set(this.Pos.X + cx, this.Pos.Y + cy, this.Pos.Z + cz);
            if (OtherItemsIn(accessor, at, mineAt)) return true;
        }

        return false;
    }

    private bool OtherItemsNearby()
    {
        var accessor = this.Api?.World?.BlockAccessor;
        if (ServerRules.ItemOverlapAllowed || accessor == null || this.Pos == null) return false;
        var at = this.Pos.Copy();
        // Scans a 3×3 column from one block below to three above. With a null box, any display
        // holding footprints counts.
        for (int dy = -1; dy <= 3; dy++)
        for (int dx = -1; dx <= 1; dx++)
        for (int dz = -1; dz <= 1; dz++)
        {
            at.Set(this.Pos.X + dx, this.Pos.Y + dy, this.Pos.Z + dz);
            if (OtherItemsIn(accessor, at, null)) return true;
        }

        return false;
    }

    /// <summary>
    /// Checks one cell's coinhabitant(s) against the mine boxes; null with items present = counts as a hit.
    /// </summary>
    private bool OtherItemsIn(IBlockAccessor accessor, BlockPos at, Cuboidf mine)
    {
        var be = accessor.GetBlockEntity(at);
        if (be is BEUniversalDisplay other)
        {
            if (OtherItemsHit(other, mine)) return true;
            foreach (var guest in other.Guests())
                if (OtherItemsHit(guest, mine)) return true;
        }
        else if (be is BEAutoBoxesFiller filler)
        {
            // A filler cell stands for its owner and any sharers. Each of them is resolved through
            // At and tested in turn.
            if (filler.Owner != null && OtherItemsHit(At(accessor, filler.Owner), mine)) return true;
            foreach (var sharer in filler.Sharers)
                if (OtherItemsHit(At(accessor, sharer), mine)) return true;
        }

        // Displays whose storage reach covers this cell are tested even when no block entity of
        // theirs sits there.
        foreach (var guest in StorageGuestsAt(accessor, at))
            if (OtherItemsHit(guest, mine)) return true;
        return false;
    }

    private bool OtherItemsHit(BEUniversalDisplay other, Cuboidf mine)
    {
        if (other == null || other == this || other._removed || other.Pos == null) return false;
        // A display at this same position with the same embedded state counts as part of this one,
        // not as a neighbour.
        if (other.Pos.Equals(Pos) && other.IsEmbedded == IsEmbedded) return false;
        var boxes = other.ItemFootprints();
        if (mine == null) return boxes.Length != 0;
        // The other display's boxes are local to its own block. The position difference moves them
        // into this display's frame.
        float dx = other.Pos.X - Pos.X;
        float dy = other.Pos.Y - Pos.Y;
        float dz = other.Pos.Z - Pos.Z;
        foreach (var box in boxes)
        {
            // The boxes must overlap by more than FitSlack on all three axes. Faces that touch or
            // barely intrude do not count.
            if (mine.X2 > box.X1 + dx + FitSlack && mine.X1 < box.X2 + dx - FitSlack &&
                mine.Y2 > box.Y1 + dy + FitSlack && mine.Y1 < box.Y2 + dy - FitSlack &&
                mine.Z2 > box.Z1 + dz + FitSlack && mine.Z1 < box.Z2 + dz - FitSlack)
                return true;
        }

        return false;
    }

    // This display's own item boxes, rotated by the display rotation; memoised by rotation + pane state.
    internal Cuboidf[] ItemFootprints()
    {
        int panes = PaneMask();
        var cached = _footprints;
        // The cached array is reused while mesh angle and pane mask are unchanged. Surfaces that
        // are shut contribute no boxes.
        if (cached != null && cached.Angle == MeshAngleRad && cached.Panes == panes) return cached.Boxes;

        var slots = SlotsSnapshot();
        var boxes = new List<Cuboidf>();
        foreach (var kv in slots)
        {
            if (kv.Value == null || kv.Value.Empty) continue;
            var loc = DisplaySlotId.Decode(kv.Key);
            var surface = SurfaceBehavior?.GetSurface(loc != null ? loc.SurfaceIndex : -1);
            if (surface == null || SurfaceShut(surface)) continue;
            var attr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(kv.Value, surface.DisplayCategory);
            if (attr?.Size == null) continue;
            var bounds = EmbeddedBounds(loc, surface, attr, ItemRotationDeg(kv.Key, attr, surface), slots, null);
            boxes.Add(Rotated(surface.IsPosed ? PosedBox(bounds, surface) : bounds, null));
        }

        var result = boxes.Count == 0 ? Array.Empty<Cuboidf>() : boxes.ToArray();
        _footprints = new FootprintCache(result, MeshAngleRad, panes);
        return result;
    }

    private int PaneMask()
    {
        var states = paneStates;
        int mask = 0;
        if (states != null)
        {
            // Bit i is set when pane i's state is true, and only the first 31 panes are used so
            // the mask stays non-negative. For example, [true, false, true] gives 5.
            for (int i = 0; i < states.Length && i < 31; i++)
                if (states[i]) mask |= 1 << i;
        }

        return mask;
    }

    /// <summary>
    /// Reach records are kept per block accessor. An unknown accessor or cell gives an empty array.
    /// </summary>
    public static BEUniversalDisplay[] StorageGuestsAt(IBlockAccessor accessor, BlockPos cell) =>
        embeddedReach.TryGetValue(accessor, out var table) && table.TryGetValue(cell, out var owners)
            ? owners.Read()
            : Array.Empty<BEUniversalDisplay>();

    private void PublishStorageReach(IEnumerable<(int, int, int)> before, IEnumerable<(int, int, int)> after)
    {
        // Only embedded or unbounded-stacking displays publish storage reach.
        if (!(IsEmbedded || UnboundedStacking)) return;
        var accessor = Api?.World?.BlockAccessor;
        if (accessor == null || Pos == null) return;

        var table = embeddedReach.GetOrCreateValue(accessor);
        var now = after.ToHashSet();
        foreach (var cell in before)
        {
            // Cells present in both sets are left alone. Only cells that dropped out are cleared.
            if (now.Contains(cell)) continue;
            var at = Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3);
            if (!table.TryGetValue(at, out var reached)) continue;
            if (reached.Remove(this))
                table.TryRemove(new KeyValuePair<BlockPos, ReachedStorageCell>(Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3), reached));
            // A display standing in a cell this one no longer reaches is told its set of guests
            // changed.
            if (accessor.GetBlockEntity(Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3)) is BEUniversalDisplay host && host != this)
                host.GuestsChanged();
        }

        foreach (var cell in now)
        {
            var at = Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3);
            // If adding to the fetched record fails, that record is removed if still current and a
            // fresh one is tried. After four failures the cell is left without this display.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                var reached = table.GetOrAdd(at, _ => new ReachedStorageCell());
                if (reached.Add(this)) break;
                table.TryRemove(new KeyValuePair<BlockPos, ReachedStorageCell>(at, reached));
            }
        }
    }

    private Cuboidf EmbeddedBounds(
        DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes attr, float rotation,
        KeyValuePair<string, ItemSlot>[] slots, float? nudge)
    {
        var sz = BlockBehaviorDisplaySurfaces.RotatedFootprint(attr.Size, rotation);
        // Slot X and Z mark the item's centre in voxels, so half the rotated footprint is
        // subtracted. For example, surface X 0, slot X 8 and width 4 give 0.375..0.625.
        float x0 = (surface.VoxelPosition.X + loc.X - sz.Width / 2f) / 16f;
        float z0 = (surface.VoxelPosition.Z + loc.Z - sz.Length / 2f) / 16f;
        // Height comes from SlotRestY, which takes the other slots and the optional nudge into
        // account.
        float y0 = (surface.VoxelPosition.Y + SlotRestY(loc, surface, attr, slots, nudge)) / 16f;
        return new Cuboidf(x0, y0, z0, x0 + sz.Width / 16f, y0 + sz.Height / 16f, z0 + sz.Length / 16f);
    }

    /// <summary>Same column: same surface, same packed x and z.</summary>
    internal static bool SameEmbeddedColumn(DisplaySlotId a, DisplaySlotId b) =>
        a.SurfaceIndex == b.SurfaceIndex && a.X == b.X && a.Z == b.Z;

    /// <summary>
    /// Shrinks each side by one voxel, with 0.1 as the minimum. For example, 4 becomes 3 and 0.5
    /// becomes 0.1.
    /// </summary>
    internal static Size3f FitSize(Size3f size) =>
        size == null
            ? null
            : new Size3f(Math.Max(0.1f, size.Width - 1f), Math.Max(0.1f, size.Height - 1f), Math.Max(0.1f, size.Length - 1f));

    /// <summary>
    /// The overlap on each axis must be deeper than FitSlack. This is the same test as
    /// OtherItemsHit without the position offset.
    /// </summary>
    internal static bool EmbeddedItemsOverlap(Cuboidf a, Cuboidf b) =>
        a.X2 > b.X1 + FitSlack && a.X1 < b.X2 - FitSlack &&
        a.Y2 > b.Y1 + FitSlack && a.Y1 < b.Y2 - FitSlack &&
        a.Z2 > b.Z1 + FitSlack && a.Z1 < b.Z2 - FitSlack;

    internal List<(Cuboidf, Cuboidf)> EmbeddedItemFootprints()
    {
        var result = new List<(Cuboidf, Cuboidf)>();
        var slots = SlotsSnapshot();
        foreach (var kv in slots)
        {
            if (kv.Value == null || kv.Value.Empty) continue;
            var loc = DisplaySlotId.Decode(kv.Key);
            var surface = SurfaceBehavior?.GetSurface(loc != null ? loc.SurfaceIndex : -1);
            if (surface == null) continue;
            var attr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(kv.Value, surface.DisplayCategory);
            if (attr?.Size == null) continue;
            var bounds = EmbeddedBounds(loc, surface, attr, ItemRotationDeg(kv.Key, attr, surface), slots, null);
            // Only floor-level slots without free placement data get a support strip. It is one
            // voxel (0.0625) tall, directly under the item, and inset by FitSlack on X and Z.
            var support = loc.Y == 0f && FreeData(kv.Key) == null
                ? BlockFrameBox(new Cuboidf(bounds.X1 + FitSlack, bounds.Y1 - 0.0625f, bounds.Z1 + FitSlack,
                    bounds.X2 - FitSlack, bounds.Y1, bounds.Z2 - FitSlack), surface)
                : null;
            result.Add((BlockFrameBox(bounds, surface), support));
        }

        return result;
    }

    public bool EmbeddedItemsIntersect(Cuboidf box)
    {
        var slots = SlotsSnapshot();
        foreach (var kv in slots)
        {
            if (kv.Value == null || kv.Value.Empty) continue;
            var loc = DisplaySlotId.Decode(kv.Key);
            var surface = SurfaceBehavior?.GetSurface(loc != null ? loc.SurfaceIndex : -1);
            if (surface == null) continue;
            var attr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(kv.Value, surface.DisplayCategory);
            // Returns at the first item whose frame box overlaps the given box. Items whose
            // attributes have no size are skipped.
            if (attr?.Size != null &&
                EmbeddedItemsOverlap(box, BlockFrameBox(EmbeddedBounds(loc, surface, attr, ItemRotationDeg(kv.Key, attr, surface), slots, null), surface)))
                return true;
        }

        return false;
    }

    private void QueueEmbeddedMeshes()
    {
        // The dirty flag is set even when a task is already pending, so that task rebuilds with
        // the latest state. Without a client API only the flag changes.
        embeddedDirty = true;
        if (capi == null || embeddedQueued || _removed) return;
        embeddedQueued = true;
        capi.Event.EnqueueMainThreadTask(() =>
        {
            embeddedQueued = false;
            RefreshEmbeddedMeshes();
        }, "udl-embedded-mesh");
    }

    private void RefreshEmbeddedMeshes()
    {
        if (!IsEmbedded || capi == null || _removed) return;
        // Hovers update on every run, even when the meshes are already current.
        UpdateHovers();
        if (!embeddedDirty && meshesGenerated) return;
        try
        {
            var sink = new EmbeddedMeshSink();
            // Tesselation writes into a sink that collects the meshes instead of drawing them. The
            // host is then marked dirty so it redraws them.
            OnTesselation(sink, capi.Tesselator);
            GetSelectionBoxes();
            embeddedMeshes = sink.Meshes.ToArray();
            embeddedDirty = false;
            EmbeddedHost.MarkDirty(true, null);
        }
        catch (Exception e)
        {
            // After a failure the old meshes and the dirty flag are kept. The warning is logged
            // once per display.
            if (!embeddedFailureLogged) capi.Logger.Warning("[UniversalDisplayLib] Embedded display mesh failed: {0}", e);
            embeddedFailureLogged = true;
        }
    }

    public void AddEmbeddedMeshes(ITerrainMeshPool pool)
    {
        foreach (var mesh in embeddedMeshes)
        {
            // Each mesh is cloned before it is handed over, so the pool never holds the cached
            // instance. Meshes with a colour map pass it along.
            if (mesh.ColorMap.HasValue) pool.AddMeshData(mesh.Mesh.Clone(), mesh.ColorMap.Value, mesh.Lod);
            else pool.AddMeshData(mesh.Mesh.Clone(), mesh.Lod);
        }
    }

    public Action EmbeddedEffectsChanged { get; set; }

    internal void MarkEmbeddedEffectsStale() => embeddedEffectsStale = true;

    private void StartEmbeddedEffects()
    {
        // Checks once a second. It refreshes when the effects are marked stale, or when the idle
        // counter reaches EmbeddedEffectsSafetyTicks.
        embeddedEffectsListener = RegisterGameTickListener(_ =>
        {
            if (embeddedEffectsStale || ++embeddedEffectsIdleTicks >= EmbeddedEffectsSafetyTicks) RefreshEmbeddedEffects();
        }, 1000);
        // Also queues one refresh right away, so the first update does not wait for the first
        // tick.
        QueueEmbeddedEffects();
    }

    private void QueueEmbeddedEffects()
    {
        // Calls made while a refresh is pending are merged into that one. This uses Api rather
        // than capi, so it is not limited to the client.
        if (!IsEmbedded || Api == null || _removed || embeddedEffectsQueued) return;
        embeddedEffectsQueued = true;
        Api.Event.EnqueueMainThreadTask(() =>
        {
            embeddedEffectsQueued = false;
            RefreshEmbeddedEffects();
        }, "udl-embedded-effects");
    }
}
