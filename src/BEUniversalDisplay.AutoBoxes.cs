/*
 * Builds the selection and collision boxes of a display block for each grid cell, counted from the
 * block's own cell. It starts from the pane boxes or the model box, turns them by the mesh angle,
 * and serves them to the neighbouring filler cells. AutoBoxesMeasureTurned fills autoLayout, which
 * CoveredCells, AutoBoxesAt and the angle-change path then read. ShutCells works out the occupied
 * cells from the block and angle alone, and it backs the cached ownCells and lightCells lookups.
 * For a filler cell, AutoBoxesAt adds item and pad boxes, lowers container boxes under turned pads
 * through a per-cell cache, and applies the side shift. A static set tracks the instances holding
 * server blocks until a world's instances are forgotten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    #region inventory
        // the selection and collision boxes per cell, from the pane boxes where the shape has
        // them, otherwise from the model's own box
        private void AutoBoxesMeasureTurned()
        {
            if (IsEmbedded) return;

            if (Api == null || Block == null) return;

            // The measured copy leaves out the surface elements, so they play no part in what is
            // measured below.
            var measured = MeasuredBlock();
            var surfaceGroups = SurfaceBehavior?.FrameBoxGroups ?? [];
            var paneStatesArray = paneStates ?? [];

            // Builds one open-animation name per surface group, by index, so group i lines up with
            // paneStatesArray[i] and with the i-th pane entries.
            var animNames = Enumerable.Range(0, surfaceGroups.Length).Select(OpenAnimFor).ToArray();
            // A null result means the shape gives no pane boxes, and the model's own box is used
            // instead further down.
            var panes = PaneBoxes.For(Api, measured?.Shape, animNames, paneStatesArray);

            var fixedBoxes = new List<(Cuboidf Box, string Id)>();
            var hiddenBoxes = new List<Cuboidf>();

            if (panes != null)
            {
                // Fixed boxes take ids made of PartBoxPrefix plus their index, so the third
                // becomes PartBoxPrefix + "2".
                for (var i = 0; i < panes.Fixed.Length; i++) fixedBoxes.Add((panes.Fixed[i], PartBoxPrefix + i));

                for (var i = 0; i < surfaceGroups.Length; i++)
                {
                    // shut is true only where the stored state for group i is true and the group's
                    // box does not stay shut; groups past the end of paneStatesArray count as
                    // false. When shut, the Open entries are picked, otherwise the Shut ones.
                    var shut = i < paneStatesArray.Length && paneStatesArray[i] && !surfaceGroups[i].BoxStaysShut;
                    // A pane that is not usable still gets boxes, but only as hidden ones. These
                    // are its named pieces when it has any, otherwise the single fallback box,
                    // which is skipped when null.
                    if (!PaneUsable(i))
                    {
                        var named = shut ? panes.OpenNamed : panes.ShutNamed;
                        if (i < named.Length && named[i].Length > 0)
                        {
                            foreach (var element in named[i]) hiddenBoxes.Add(element.Box);
                        }
                        else
                        {
                            var fallback = shut ? panes.Open[i] : panes.Shut[i];
                            if (fallback != null) hiddenBoxes.Add(fallback);
                        }
                        continue;
                    }

                    // Outlined pieces, when given, take priority over every later choice. Their
                    // visible pieces take PaneBoxId ids and the rest go to the hidden list.
                    if (OutlinedPieces(i, shut, panes, surfaceGroups[i], out var outlined, out var outlinedHidden))
                    {
                        for (var p = 0; p < outlined.Count; p++) fixedBoxes.Add((outlined[p], PaneBoxId(i, p)));
                        foreach (var piece in outlinedHidden) hiddenBoxes.Add(piece);
                        continue;
                    }

                    // A surface-carrying pane in the shut state uses its separate open parts
                    // rather than one box, each part with its own PaneBoxId.
                    if (shut && PaneCarriesSurface(i) && i < panes.OpenParts.Length && panes.OpenParts[i].Length > 0)
                    {
                        for (var j = 0; j < panes.OpenParts[i].Length; j++) fixedBoxes.Add((panes.OpenParts[i][j], PaneBoxId(i, j)));
                        continue;
                    }

                    if (!shut && surfaceGroups[i].SurfacesUsableShut && PaneCarriesSurface(i) && i < panes.ShutNamed.Length && panes.ShutNamed[i].Length > 0)
                    {
                        for (var j = 0; j < panes.ShutNamed[i].Length; j++) fixedBoxes.Add((panes.ShutNamed[i][j].Box, PaneBoxId(i, j)));
                        continue;
                    }

                    // As the last resort each pane gets one box, the Shut box when Open is null.
                    // Its id, "pane" + i, starts with "pane", which keeps CutUnderTurnedPads from
                    // lowering it.
                    var box = shut ? panes.Open[i] ?? panes.Shut[i] : panes.Shut[i];
                    if (box != null) fixedBoxes.Add((box, "pane" + i));
                }
            }
            else
            {
                // Without pane boxes the whole measured model gives one box; a null model box
                // leaves the fixed list empty.
                var own = AutoBoxesMeasure.FromModel(Api, measured, false);
                if (own != null) fixedBoxes.Add((own, PartBoxPrefix + "0"));
            }

            var layout = new AutoLayout();
            var selection = new Dictionary<(int, int, int), List<Cuboidf>>();
            var collision = new Dictionary<(int, int, int), List<Cuboidf>>();

            // Each box is turned and then cut into the cells it reaches. Per cell, the selection
            // list gets AutoBoxes.Whole of the turned box tagged with the id, and the collision
            // list gets the piece that Cut returns.
            foreach (var (unturned, id) in fixedBoxes)
            {
                var box = Turned(unturned);
                foreach (var (cell, piece) in AutoBoxes.Cut(box))
                {
                    if (!selection.TryGetValue(cell, out var selected))
                        selection[cell] = selected = [];
                    if (!collision.TryGetValue(cell, out var physical))
                        collision[cell] = physical = [];
                    selected.Add(new CuboidfWithId(AutoBoxes.Whole(box, cell)) { Id = id });
                    physical.Add(piece);
                }
            }

            var hiddenIndex = 0;
            // Solid boxes come first and hidden ones after, sharing one counter, so the ids run
            // HiddenPartBoxPrefix + 0, + 1 and so on across both lists.
            foreach (var unturned in (panes?.Solid ?? []).Concat(hiddenBoxes))
            {
                var box = Turned(unturned);
                var id = HiddenPartBoxPrefix + hiddenIndex++;
                foreach (var (cell, piece) in AutoBoxes.Cut(box))
                {
                    if (!selection.TryGetValue(cell, out var selected))
                        selection[cell] = selected = [];
                    if (!collision.TryGetValue(cell, out var physical))
                        collision[cell] = physical = [];
                    selected.Add(new CuboidfWithId(AutoBoxes.Whole(box, cell)) { Id = id });
                    physical.Add(piece);
                }
            }

            foreach (var pair in selection) layout.Selection[pair.Key] = [.. pair.Value];
            foreach (var pair in collision) layout.Collision[pair.Key] = [.. pair.Value];

            // The old layout is kept so that TellHosts gets both the old and the new one. A new
            // layout is built and swapped in whole rather than edited in place.
            var previous = autoLayout;
            autoLayout = layout;
            InvalidateBoxes();
            TellHosts(previous, layout);
        }

        /// <summary>
        /// Turns by the current mesh angle.
        /// </summary>
        private Cuboidf Turned(Cuboidf box) => TurnedBy(box, MeshAngleRad);

        private static Cuboidf TurnedBy(Cuboidf box, float angle)
        {
            // Rotates in radians about the vertical axis through (0.5, 0, 0.5). Corners can swap,
            // so min and max are taken per axis. For example, X 0 to 0.25 turned by pi lands at X
            // 0.75 to 1. An angle of 0 still returns a fresh ordered copy.
            var turned = angle == 0
                ? box
                : box.RotatedCopyRad(0, angle, 0, new Vec3d(0.5, 0, 0.5));
            return new Cuboidf(
                Math.Min(turned.X1, turned.X2), Math.Min(turned.Y1, turned.Y2), Math.Min(turned.Z1, turned.Z2),
                Math.Max(turned.X1, turned.X2), Math.Max(turned.Y1, turned.Y2), Math.Max(turned.Z1, turned.Z2));
        }

        /// The shape the block's own box is measured from, minus the parts the surfaces give. This
        /// is a copy, not the loaded block's shape, because ignoring a part on the live shape
        /// changes what that block draws and everything placed from it
        private Block? MeasuredBlock() => MeasuredBlockOf(Block);

        private static Block? MeasuredBlockOf(Block? block)
        {
            // With no shape, or no surface element names, the live block itself is returned rather
            // than a copy.
            var hidden = block?.GetBehavior<BlockBehaviorDisplaySurfaces>()?.SurfaceElementNames ?? [];
            if (block?.Shape == null || hidden.Length == 0) return block;

            // The clone's ignore list keeps its existing entries plus the surface names, without
            // duplicates; the new Block carries only Code and Shape.
            var shape = block.Shape.Clone();
            shape.IgnoreElements = (shape.IgnoreElements ?? []).Concat(hidden).Distinct().ToArray();

            return new Block { Code = block.Code, Shape = shape };
        }

        /// The cells the block fills when shut, from the block and the angle alone, usable before
        /// the block entity exists
        public static HashSet<(int, int, int)> ShutCells(ICoreAPI api, Block block, float angle)
            => ShutCells(api, block, angle, true);

        private static HashSet<(int, int, int)> ShutCells(ICoreAPI api, Block block, float angle, bool withSolidOnly)
        {
            // The block's own cell is always in the set, even when no box reaches it.
            var cells = new HashSet<(int, int, int)> { (0, 0, 0) };

            var measured = MeasuredBlockOf(block);
            var surfaceGroups = block?.GetBehavior<BlockBehaviorDisplaySurfaces>()?.FrameBoxGroups ?? [];
            // No pane states are passed, and the animation names come straight from AnimOpen, so
            // no block entity is needed. The boxes used are Fixed, Solid when asked for, and Shut,
            // never Open.
            var panes = PaneBoxes.For(api, measured?.Shape, surfaceGroups.Select(g => g.AnimOpen ?? "").ToArray(), null);
            var shapes = panes != null
                ? panes.Fixed.Concat(withSolidOnly ? panes.Solid : []).Concat(panes.Shut)
                : [AutoBoxesMeasure.FromModel(api, measured, false)];

            foreach (var shape in shapes)
            {
                // A null model box adds no cells, leaving just (0, 0, 0).
                if (shape == null) continue;
                foreach (var cell in AutoBoxes.Cut(TurnedBy(shape, angle)).Keys) cells.Add(cell);
            }

            return cells;
        }

        public bool IsPartOfOwner(BlockPos cell)
        {
            if (Api == null || Block == null) return false;

            var owner = ownCells;
            // The cached cells are reused until the block id or the angle differs; the angle is
            // compared exactly, as a float. For example, a display at (10, 5, 10) asked about (11,
            // 5, 10) looks up (1, 0, 0).
            if (owner.Id != Block.Id || owner.Angle != MeshAngleRad || owner.Cells == null)
                ownCells = owner = (Block.Id, MeshAngleRad, ShutCells(Api, Block, MeshAngleRad));

            return owner.Cells.Contains((cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z));
        }

        private IEnumerable<(int, int, int)> OwnSpaces()
        {
            if (Api == null || Block == null) return [];

            // Called for its side effect: it makes sure ownCells is filled for the current block
            // and angle before Cells is read.
            IsPartOfOwner(Pos);

            // Drops the origin cell, leaving only the spaces outside the block's own cell.
            return ownCells.Cells!
                .Where(c => c is { Item1: not 0 } or { Item2: not 0 } or { Item3: not 0 })
                .Select(c => (c.Item1, c.Item2, c.Item3));
        }

        /// <summary>
        /// Whether a part of this display ends up in a space, measured without the solid-only boxes
        /// </summary>
        public bool TakesLightAt(BlockPos cell)
        {
            if (Api == null || Block == null) return false;

            // Uses a separate cache from ownCells, built without Solid boxes. A cell reached only
            // by solid boxes therefore counts for IsPartOfOwner but not here.
            var owner = lightCells;
            if (owner.Id != Block.Id || owner.Angle != MeshAngleRad || owner.Cells == null)
                lightCells = owner = (Block.Id, MeshAngleRad, ShutCells(Api, Block, MeshAngleRad, false));

            return owner.Cells.Contains((cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z));
        }

        /// <summary>
        /// Matches the light of the fillers to the display they belong to. Runs on the server only,
        /// a moment after it is asked for.
        /// </summary>
        public void MatchFillerLight()
        {
            if (Api?.Side != EnumAppSide.Server) return;

            // Api and Pos are captured now. When the callback runs 50 ms later, the block entity
            // at pos is fetched again, and nothing happens if no display with an Api stands there.
            var api = Api;
            var pos = Pos;

            api.Event.RegisterCallback(_ =>
            {
                if (api.World.BlockAccessor.GetBlockEntity(pos) is BEUniversalDisplay be && be.Api != null)
                    PartOfOwnerLight.Match(api.World, pos, be, be.autoHeld);
            }, 50);
        }
    #endregion

    #region spaces
        /// Every cell used besides the block's own cell
        public IEnumerable<BlockPos> CoveredCells()
        {
            // Reads one snapshot of autoLayout, so a swap during enumeration cannot mix the keys
            // of two layouts.
            AutoLayout layout = autoLayout;

            // A cell with only selection boxes or only collision boxes counts too, and each cell
            // is yielded once.
            foreach (var cell in layout.Selection.Keys.Union(layout.Collision.Keys))
                if (cell is not (0, 0, 0)) yield return Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3);
        }

        public void AutoBoxesAngleChanged()
        {
            // Remeasuring comes first; only the server then syncs the fillers.
            AutoBoxesMeasureTurned();
            if (Api?.Side == EnumAppSide.Server) SyncFillers();
        }
    #endregion

    #region items
        /// The boxes for one cell of the holder: the layout's boxes alone for the block's own
        /// cell, and for any other cell those boxes, cut under turned pads, together with the
        /// items and pads in that cell.
        public Cuboidf[] AutoBoxesAt(BlockPos cell)
        {
            // The key is the offset from the block; a cell at (9, 6, 10) for a block at (10, 5,
            // 10) gives (-1, 1, 0).
            var key = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);

            var boxes = autoLayout.Selection.TryGetValue(key, out var own) ? own : [];
            // The block's own cell gets the layout's boxes alone, with no items, pad cuts or
            // shift.
            if (key is (0, 0, 0)) return boxes;

            var items = ItemBoxesIn(key);

            // the pad boxes lying in this cell
            var pads = _padCells.TryGetValue(key, out var cellPads) ? cellPads : [];

            boxes = CutUnderTurnedPadsCached(key, boxes, pads);

            // the side shift of the block moves the boxes
            var shift = Api == null ? null : SidingShift.At(Pos, Block);

            // With no Api the shift counts as zero on X and Z. A cell's DisplayBoxCache is created
            // the first time that cell is asked for.
            return fillerSelectionCache
                .GetOrAdd(key, _ => new DisplayBoxCache())
                .Get(boxes, pads, items, shift?.X ?? 0f, shift?.Z ?? 0f);
        }

        /// The container boxes cut under the turned pads of a cell, cached per cell until the
        /// boxes or the pads change
        private Cuboidf[] CutUnderTurnedPadsCached((int, int, int) key, Cuboidf[] own, Cuboidf[] pads)
        {
            // With no turned pad ids, no boxes or no pads there is nothing to cut, so own comes
            // back unchanged.
            if (_turnedPadIds.Count == 0 || own.Length == 0 || pads.Length == 0) return own;

            var cache = _cutCells ??= new System.Collections.Concurrent.ConcurrentDictionary<(int, int, int), (Cuboidf[], Cuboidf[], Cuboidf[])>();
            // A hit needs the very same array instances, since == on arrays compares references; a
            // new array holding equal boxes misses and is recomputed.
            if (cache.TryGetValue(key, out var entry) && entry.Raw == own && entry.Pads == pads)
                return entry.Result;

            // only the turned pads, named by id
            var turned = pads.Where(p => p is CuboidfWithId cp && cp.Id != null && _turnedPadIds.Contains(cp.Id)).ToList();
            // Only pads with an id listed in _turnedPadIds are kept. When none remain, own is
            // stored as the result and returned as it is.
            var result = turned.Count == 0 ? own : CutUnderTurnedPads(own, turned);
            cache[key] = (own, pads, result);
            return result;
        }

        /// Every box lowered to the underside of the lowest turned pad that overlaps it from above;
        /// pane boxes are left as they are
        private static Cuboidf[] CutUnderTurnedPads(Cuboidf[] parts, List<Cuboidf> turnedPads)
        {
            if (turnedPads == null || turnedPads.Count == 0 || parts == null || parts.Length == 0) return parts;

            var result = new Cuboidf[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                result[i] = part;
                // Boxes whose id starts with "pane", such as the "pane" + i boxes from
                // AutoBoxesMeasureTurned, keep their height.
                if (part is CuboidfWithId { Id: { } id } && id.StartsWith("pane", StringComparison.Ordinal)) continue;
                var partMinX = Math.Min(part.X1, part.X2);
                var partMaxX = Math.Max(part.X1, part.X2);
                var partMinY = Math.Min(part.Y1, part.Y2);
                var partMaxY = Math.Max(part.Y1, part.Y2);
                var partMinZ = Math.Min(part.Z1, part.Z2);
                var partMaxZ = Math.Max(part.Z1, part.Z2);
                // the lowest underside of every overlapping pad
                var cutAt = float.MaxValue;
                foreach (var pad in turnedPads)
                {
                    var padMinX = Math.Min(pad.X1, pad.X2);
                    var padMaxX = Math.Max(pad.X1, pad.X2);
                    var padMinY = Math.Min(pad.Y1, pad.Y2);
                    var padMinZ = Math.Min(pad.Z1, pad.Z2);
                    var padMaxZ = Math.Max(pad.Z1, pad.Z2);
                    // A pad counts only where it overlaps the box strictly on X and Z, with
                    // touching edges not counting, and where its underside lies below the box's
                    // top.
                    if (padMinX >= partMaxX || padMaxX <= partMinX || padMinZ >= partMaxZ || padMaxZ <= partMinZ) continue;
                    if (padMinY >= partMaxY) continue;
                    cutAt = Math.Min(cutAt, padMinY);
                }
                if (cutAt == float.MaxValue) continue;
                // never cut to zero height
                var at = Math.Max(partMinY + 0.001f, cutAt);
                // The result is ordered min to max and keeps its id when it had one.
                result[i] = part is CuboidfWithId withId ? new CuboidfWithId(partMinX, partMinY, partMinZ, partMaxX, at, partMaxZ) { Id = withId.Id } : new Cuboidf(partMinX, partMinY, partMinZ, partMaxX, at, partMaxZ);
            }

            return result;
        }

        /// <summary>Every instance currently holding a server block</summary>
        public static IEnumerable<BEUniversalDisplay> LoadedOnServer => LiveServerInstances.Keys;

        /// <summary>A server world's instances are gone</summary>
        public static void ForgetServerInstances()
        {
            LiveServerInstances.Clear();
            // Also resets itemSizesQueued to 0 atomically.
            Interlocked.Exchange(ref itemSizesQueued, 0);
        }

        /// <summary>
        /// Rebuilds only when regenDepth is zero and CanRebuildBoxesHere holds; otherwise the
        /// current _itemCells are read as they are. A cell with no entry gives an empty array.
        /// </summary>
        private Cuboidf[] ItemBoxesIn((int, int, int) key)
        {
            // rebuild the boxes first where that is allowed
            if (regenDepth == 0 && CanRebuildBoxesHere())
                _ = GetSelectionBoxes();

            return _itemCells.TryGetValue(key, out var boxes) ? boxes : [];
        }

        /// <summary>
        /// Orders min and max per axis the same way TurnedBy does, without turning.
        /// </summary>
        private static Cuboidf Ordered(Cuboidf b) => new(
            Math.Min(b.X1, b.X2), Math.Min(b.Y1, b.Y2), Math.Min(b.Z1, b.Z2),
            Math.Max(b.X1, b.X2), Math.Max(b.Y1, b.Y2), Math.Max(b.Z1, b.Z2));
        /// <summary>
        /// Needs both the entity's Api and the inventory's Api. Where capi is set, it also needs to
        /// run on the main thread.
        /// </summary>
        private bool CanRebuildBoxesHere() => Api != null
            && inv?.Api != null
            && (capi == null || Environment.CurrentManagedThreadId == RuntimeEnv.MainThreadId);

        /// <summary>
        /// Sets the pad cells, passing null as SetPadCellsWith's second argument.
        /// </summary>
        private void SetPadCells(List<CuboidfWithId> pads) => SetPadCellsWith(pads, null);
    #endregion
}
