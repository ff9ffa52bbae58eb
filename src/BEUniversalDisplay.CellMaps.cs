/*
 * Keeps per-cell box maps for a display, each keyed by an offset from Pos. Pads and items are cut
 * into the neighbouring cells they cover and stored in _padCells, _itemCells and
 * _itemCollisionCells. When those maps change, the displays at the affected offsets are told
 * through GuestsChanged, and the server gets a debounced filler check that calls AutoBoxes.Sync
 * once the covered cells differ from the last synced set. Guests() caches the nearby displays
 * whose boxes reach this block. The static selection helpers rewrite guest and embedded box ids so
 * that an aimed box resolves to the display that owns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Common.Entities;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        /// <summary>
        /// Rebuilds _padCells from scratch. Each drawer pad is placed in every cell it cuts into
        /// and also in every drawer cell. A regular pad whose bottom is below 1 is kept only in
        /// cells the auto layout already has.
        /// </summary>
        void SetPadCellsWith(List<CuboidfWithId> pads, List<CuboidfWithId> drawerPads)
        {
            var split = new Dictionary<(int, int, int), List<Cuboidf>>();
            var drawerCells = DrawerCells();
            foreach (var pad in drawerPads ?? new List<CuboidfWithId>())
            {
                // The two Distinct calls stop a cell that appears both in the cut and in
                // DrawerCells from receiving the same pad twice.
                foreach (var c in AutoBoxes.Cut(Ordered(pad)).Keys.Distinct()
                    .Concat(drawerCells).Distinct())
                {
                    // Offset (0,0,0) is the display's own block, so it never becomes a pad cell.
                    if (c == default) continue;
                    if (!split.TryGetValue(c, out var l)) split[c] = l = new List<Cuboidf>();
                    l.Add(new CuboidfWithId(AutoBoxes.Whole(Ordered(pad), c)) { Id = pad.Id });
                }
            }
            // The cut uses a top raised by 0.01, while each stored box is still built from the
            // unraised pad through Whole.
            foreach (var pad in pads)
                foreach (var c in AutoBoxes.Cut(new Cuboidf(Ordered(pad).X1, Ordered(pad).Y1, Ordered(pad).Z1,
                    Ordered(pad).X2, Ordered(pad).Y2 + 0.01f, Ordered(pad).Z2)).Keys)
                {
                    if (c == default) continue;
                    // pads starting inside the block only extend into cells the layout already uses
                    if (Ordered(pad).Y1 < 1 && !autoLayout.Selection.ContainsKey(c) && !autoLayout.Collision.ContainsKey(c)) { continue; }
                    if (!split.TryGetValue(c, out var l)) split[c] = l = new List<Cuboidf>();
                    l.Add(new CuboidfWithId(AutoBoxes.Whole(Ordered(pad), c)) { Id = pad.Id });
                }
            // Only the set of keys is compared, so a pad that moves but keeps the same cells does
            // not queue a filler check.
            bool changed = !_padCells.Keys.ToHashSet().SetEquals(split.Keys);
            _padCells = split.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            if (changed && Api?.Side == EnumAppSide.Server) ScheduleItemFillerCheck();
        }

        void SetItemCells(List<(Cuboidf whole, Cuboidf piece)> items) => SetItemCellsWith(items, null);

        /// <summary>
        /// Items whose id is listed in drawerItems get extra selection boxes in every drawer cell
        /// their whole does not already cover. All items get one collision part and one selection
        /// box per cell they cut into.
        /// </summary>
        void SetItemCellsWith(List<(Cuboidf whole, Cuboidf piece)> items, HashSet<string> drawerItems)
        {
            var selection = new Dictionary<(int, int, int), List<Cuboidf>>();
            var collision = new Dictionary<(int, int, int), List<Cuboidf>>();
            var drawerCells = drawerItems != null && drawerItems.Count > 0 ? DrawerCells() : null;
            foreach (var (whole, piece) in items)
            {
                // The piece's id wins over the whole's id, and id stays null when neither is a
                // CuboidfWithId.
                string id = (piece as CuboidfWithId)?.Id ?? (whole as CuboidfWithId)?.Id;
                var ordered = Ordered(piece);
                if (drawerCells != null && id != null && drawerItems.Contains(id))
                {
                    var ownCells = AutoBoxes.Cut(Ordered(whole)).Keys.ToHashSet();
                    foreach (var c in drawerCells)
                    {
                        if (c == default || ownCells.Contains(c)) continue;
                        if (!selection.TryGetValue(c, out var l)) selection[c] = l = new List<Cuboidf>();
                        l.Add(new CuboidfWithId(AutoBoxes.Whole(ordered, c)) { Id = id });
                    }
                }
                foreach (var (c, part) in AutoBoxes.Cut(Ordered(whole)))
                {
                    if (!collision.TryGetValue(c, out var cl)) collision[c] = cl = new List<Cuboidf>();
                    cl.Add(part);
                    // The origin cell gets collision parts but no selection box, which keeps
                    // selection out of the display's own block.
                    if (c == default) continue;
                    if (!selection.TryGetValue(c, out var sl)) selection[c] = sl = new List<Cuboidf>();
                    sl.Add(new CuboidfWithId(AutoBoxes.Whole(ordered, c)) { Id = id });
                }
            }

            var oldCollision = _itemCollisionCells;
            var newCollision = new Dictionary<(int, int, int), Cuboidf[]>();
            foreach (var kv in collision)
            {
                var boxes = kv.Value.ToArray();
                // unchanged cells keep their previous array
                if (oldCollision.TryGetValue(kv.Key, out var previous) && SameItemCellBoxes(previous, boxes)) boxes = previous;
                newCollision[kv.Key] = boxes;
            }
            _itemCollisionCells = newCollision;

            var oldCells = _itemCells;
            var newCells = selection.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            _itemCells = newCells;
            PublishStorageReach(oldCells.Keys, newCells.Keys);
            bool changed = !oldCells.Keys.ToHashSet().SetEquals(newCells.Keys);

            var ba = Api?.World?.BlockAccessor;
            if (ba != null && Pos != null)
            {
                // Every cell present before or after, in either map, is checked. For example, an
                // item moving from (1,0,0) to (0,1,0) changes both cells, so displays at both
                // offsets are told.
                foreach (var key in oldCells.Keys.Union(newCells.Keys).Union(oldCollision.Keys).Union(newCollision.Keys))
                {
                    oldCells.TryGetValue(key, out var cellsBefore);
                    newCells.TryGetValue(key, out var cellsAfter);
                    oldCollision.TryGetValue(key, out var collisionBefore);
                    newCollision.TryGetValue(key, out var collisionAfter);
                    if (SameItemCellBoxes(cellsBefore, cellsAfter) && SameItemCellBoxes(collisionBefore, collisionAfter)) continue;
                    // The display itself is skipped, which prevents invalidating its own boxes
                    // while they are being rebuilt.
                    if (ba.GetBlockEntity(Pos.AddCopy(key.Item1, key.Item2, key.Item3)) is BEUniversalDisplay d && !ReferenceEquals(d, this))
                        d.GuestsChanged();
                }
            }
            if (changed && Api?.Side == EnumAppSide.Server) ScheduleItemFillerCheck();
        }

        /// <summary>
        /// Compares arrays in order, matching ids and exact float corners. [A,B] against [B,A]
        /// counts as different. Two nulls are equal, while null against any array is not, even an
        /// empty one.
        /// </summary>
        static bool SameItemCellBoxes(Cuboidf[] before, Cuboidf[] after)
        {
            if (before == after) return true;
            if (before == null || after == null || before.Length != after.Length) return false;
            for (int i = 0; i < before.Length; i++)
            {
                var a = before[i];
                var b = after[i];
                if ((a as CuboidfWithId)?.Id != (b as CuboidfWithId)?.Id
                    || a.X1 != b.X1 || a.Y1 != b.Y1 || a.Z1 != b.Z1
                    || a.X2 != b.X2 || a.Y2 != b.Y2 || a.Z2 != b.Z2) return false;
            }
            return true;
        }

        /// <summary>
        /// Server only. It collects every cell the display occupies (layout, items, pads and its
        /// own spaces) and hands them to AutoBoxes.Sync, which returns the new autoHeld state.
        /// </summary>
        void SyncFillers()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            // Boxes are refreshed first, so the layout and cell maps read below reflect the
            // current contents.
            GetSelectionBoxes();
            var itemCells = _itemCells.Keys.ToHashSet();
            var cells = autoLayout.Selection.Keys
                .Union(autoLayout.Collision.Keys)
                .Union(itemCells)
                .Union(_padCells.Keys)
                .Union(OwnSpaces())
                .ToList();
            autoHeld = AutoBoxes.Sync(Api.World, Pos, cells, autoHeld);
            // Records which item and pad cells were synced, and the delayed check compares against
            // this set.
            _itemCellsSynced = itemCells.Union(_padCells.Keys).ToHashSet();
            MatchFillerLight();
        }

        /// <summary>
        /// Debounces filler syncing. _fillerCheckQueued lets only one 50 ms callback be pending.
        /// When it fires, the flag is cleared first, so a later change can queue a new check.
        /// </summary>
        void ScheduleItemFillerCheck()
        {
            if (Api?.Side != EnumAppSide.Server || _fillerCheckQueued || _removed) return;
            _fillerCheckQueued = true;
            RegisterDelayedCallback(_ =>
            {
                _fillerCheckQueued = false;
                if (_removed) return;
                GetSelectionBoxes();
                // SyncFillers runs only when the item and pad cells differ from _itemCellsSynced,
                // so repeated MarkDirty calls with unchanged cells cost only a box refresh.
                if (!_itemCells.Keys.Union(_padCells.Keys).ToHashSet().SetEquals(_itemCellsSynced)) SyncFillers();
            }, 50);
        }

        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            // An embedded display has no block of its own, so it marks its host dirty instead. On
            // a redraw it drops its own meshes and boxes first, so they are rebuilt.
            if (IsEmbedded)
            {
                if (redrawOnClient)
                {
                    meshesGenerated = false;
                    InvalidateBoxes();
                }
                EmbeddedHost.MarkDirty(redrawOnClient, skipPlayer);
                // No side test is needed here, because ScheduleItemFillerCheck already returns on
                // the client.
                ScheduleItemFillerCheck();
                QueueEmbeddedMeshes();
            }
            else
            {
                base.MarkDirty(redrawOnClient, skipPlayer);
                if (Api?.Side == EnumAppSide.Server) ScheduleItemFillerCheck();
            }
        }

        // Item sizes changed: after a short delay, every live display with contents rebuilds its boxes.
        public static void ItemSizesChanged()
        {
            // The callback is registered through the first live server instance's Api. With no
            // live instance, nothing is scheduled.
            var api = LiveServerInstances.Keys.FirstOrDefault()?.Api;
            // The exchange makes overlapping calls collapse into one pending sweep. The flag is
            // reset when the sweep starts, so a call made during the sweep queues another one.
            if (api == null || Interlocked.Exchange(ref itemSizesQueued, 1) == 1) return;
            api.Event.RegisterCallback(_ =>
            {
                Interlocked.Exchange(ref itemSizesQueued, 0);
                foreach (var d in LiveServerInstances.Keys)
                {
                    // Removed displays and empty inventories are skipped, since they have no item
                    // boxes to resize.
                    if (d._removed || d.inv.Empty) continue;
                    d.InvalidateBoxes();
                    d.ScheduleItemFillerCheck();
                }
            }, ItemSizesSweepMs);
        }

        public Cuboidf[] ItemCollisionAt(BlockPos cell)
        {
            if (!ItemCollision || cell == null || Pos == null)
                return Array.Empty<Cuboidf>();
            // The regenDepth check keeps this from starting a rebuild while one is already
            // running. Boxes are otherwise refreshed before they are read.
            if (regenDepth == 0 && CanRebuildBoxesHere()) GetSelectionBoxes();
            // The cell becomes an offset from the display. For example, Pos (10,5,10) and cell
            // (10,6,10) give key (0,1,0).
            var key = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);
            return _itemCollisionCells.TryGetValue(key, out var c) ? c : Array.Empty<Cuboidf>();
        }

        public Cuboidf[] AutoCollisionAt(BlockPos cell)
        {
            var key = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);
            var embedded = ItemCollisionAt(cell);
            var direct = autoLayout.Collision.TryGetValue(key, out var d) ? d : Array.Empty<Cuboidf>();
            // In its own block with no item collision, the layout's collision array is returned
            // directly, with no caching or shifting.
            if (embedded.Length == 0 && key == default) return direct;
            // Only neighbouring cells get the SidingShift X/Z frame, and without an Api it stays
            // zero.
            Vec3f frame = key != default && Api != null ? SidingShift.At(Pos, Block) : null;
            return fillerCollisionCache.GetOrAdd(key, _ => new DisplayBoxCache()).Get(
                direct, Array.Empty<Cuboidf>(), embedded, frame?.X ?? 0, frame?.Z ?? 0);
        }

        /// <summary>
        /// Lists the displays whose boxes reach this block, cached in guests until GuestsChanged
        /// clears it. An embedded display never hosts guests.
        /// </summary>
        BEUniversalDisplay[] Guests()
        {
            if (IsEmbedded) return Array.Empty<BEUniversalDisplay>();
            var g = guests;
            if (g != null) return g;
            var ba = Api?.World?.BlockAccessor;
            if (ba == null || Pos == null) return Array.Empty<BEUniversalDisplay>();
            var list = new List<BEUniversalDisplay>();
            foreach (var d in StorageGuestsAt(ba, Pos))
                if (d != this && !d._removed) list.Add(d);
            // Scans a 3×7×3 block of neighbours: up to three cells above or below, and one cell
            // sideways.
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dy == 0 && dz == 0) continue;
                        var d = At(ba, Pos.AddCopy(dx, dy, dz));
                        if (d == null || d._removed) continue;
                        // regenDepth < 2 bounds how deeply rebuilding a neighbour can lead back
                        // into further rebuilds.
                        if (regenDepth < 2 && d.CanRebuildBoxesHere()) d.GetSelectionBoxes();
                        // A neighbour counts as a guest if it has selection or collision boxes at
                        // this position. The Contains check avoids adding it twice when
                        // StorageGuestsAt already supplied it.
                        if (!list.Contains(d) && (d.AutoBoxesAt(Pos).Length > 0 || d.AutoCollisionAt(Pos).Length > 0)) list.Add(d);
                    }
            g = list.ToArray();
            guests = g;
            return g;
        }

        /// <summary>
        /// Clearing the cache makes the next Guests call rescan the neighbourhood.
        /// </summary>
        public void GuestsChanged()
        {
            guests = null;
            InvalidateBoxes();
        }

        /// <summary>
        /// Null layouts are skipped, so a caller can pass an old and a new layout together. Every
        /// other display at any offset used by either layout is then told to recompute its guests.
        /// </summary>
        void TellHosts(params AutoLayout[] layouts)
        {
            var ba = Api?.World?.BlockAccessor;
            if (ba == null || Pos == null) return;
            var positions = new HashSet<(int dx, int dy, int dz)>();
            foreach (var layout in layouts)
            {
                if (layout == null) continue;
                positions.UnionWith(layout.Selection.Keys);
                positions.UnionWith(layout.Collision.Keys);
            }
            foreach (var key in positions)
            {
                var dx = key.Item1; var dy = key.Item2; var dz = key.Item3;
                if (dx == 0 && dy == 0 && dz == 0) continue;
                if (ba.GetBlockEntity(Pos.AddCopy(dx, dy, dz)) is BEUniversalDisplay d && !ReferenceEquals(d, this))
                    d.GuestsChanged();
            }
        }

        // A guest box id has the form guest:dx,dy,dz:id; the selection is forwarded to the
        // display at that offset with the inner id.
        public static bool GuestSelection(BlockSelection sel, string boxId, out BlockSelection forwarded)
        {
            forwarded = null;
            string id = boxId ?? sel?.SelectionBoxId;
            if (sel?.Position == null || id == null || !id.StartsWith(GuestBoxPrefix, StringComparison.Ordinal)) return false;
            int separator = id.IndexOf(':', GuestBoxPrefix.Length);
            if (separator < 0) return false;
            var parts = id.Substring(GuestBoxPrefix.Length, separator - GuestBoxPrefix.Length).Split(',');
            if (parts.Length != 3
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dx)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dy)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dz))
                return false;
            // Example: id guest:1,-2,0:lid aimed at (10,5,10) forwards to (11,3,10) with box id
            // lid, and the hit position is shifted by (-1,2,0) to stay correct relative to the new
            // block.
            forwarded = sel.Clone();
            forwarded.Position = sel.Position.AddCopy(dx, dy, dz);
            if (sel.HitPosition != null) forwarded.HitPosition = sel.HitPosition.AddCopy((float)-dx, (float)-dy, (float)-dz);
            forwarded.SelectionBoxId = id.Substring(separator + 1);
            // The index is reset to 0 because the original index refers to the first display's box
            // list, not the target's.
            forwarded.SelectionBoxIndex = 0;
            return true;
        }

        public static BlockSelection WindowSelection(
            IBlockAccessor ba, BlockSelection sel)
        {
            // The selection is first passed through ToOwner, and boxes are then looked up on the
            // resulting position.
            sel = BlockAutoBoxesFiller.ToOwner(ba, sel);
            // without an id, resolve it from the owner's box at the selection index
            string boxId = sel?.SelectionBoxId;
            if (boxId == null && sel?.Position != null && sel.SelectionBoxIndex >= 0)
            {
                var own = ba.GetBlock(sel.Position)?.GetSelectionBoxes(ba, sel.Position);
                if (own != null && sel.SelectionBoxIndex < own.Length)
                    boxId = (own[sel.SelectionBoxIndex] as CuboidfWithId)?.Id;
            }
            // The first guest id is resolved before the embedded check, so an embedded id inside a
            // guest's box is also found.
            if (GuestSelection(sel, boxId, out var guest))
            {
                sel = guest; boxId = guest.SelectionBoxId;
            }
            // embedded:id keeps the owner position
            if (boxId?.StartsWith(EmbeddedBoxPrefix, StringComparison.Ordinal) == true)
            {
                var emb = sel.Clone();
                emb.SelectionBoxId = boxId.Substring(EmbeddedBoxPrefix.Length);
                emb.SelectionBoxIndex = 0;
                return emb;
            }
            // A second GuestSelection handles a forwarded id that is itself a guest id. When no
            // guest id is present, the selection is returned as is.
            return GuestSelection(sel, boxId, out var forwarded) ? forwarded : sel;
        }

        /// <summary>The id of the selection box the selection points at: its own id when set,
        /// otherwise the id of this display's box at the selection index, or null.</summary>
        public string AimedBoxId(BlockSelection sel)
        {
            if (sel == null) return null;
            if (sel.SelectionBoxId != null) return sel.SelectionBoxId;
            var boxes = GetSelectionBoxes();
            return sel.SelectionBoxIndex >= 0 && sel.SelectionBoxIndex < boxes.Length
                ? (boxes[sel.SelectionBoxIndex] as CuboidfWithId)?.Id : null;
        }

        /// <summary>
        /// Server only. Each guest has AutoBoxesAngleChanged called 50 ms later through its own
        /// callback, and a guest removed in the meantime is skipped.
        /// </summary>
        void FreeGuests()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            foreach (var g in Guests())
            {
                // The local copy gives each callback its own reference to its guest.
                var target = g;
                if (!target._removed) target.RegisterDelayedCallback(
                    _ => { if (!target._removed) target.AutoBoxesAngleChanged(); }, 50);
            }
        }

        /// <summary>
        /// True only when the pane is within paneFallback, its flag is set, and the block's
        /// auto-boxes behavior actually has a fallback for that pane.
        /// </summary>
        bool UsesFallback(int pane) => pane < paneFallback.Length && paneFallback[pane]
            && Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane) != null;
    }
}
