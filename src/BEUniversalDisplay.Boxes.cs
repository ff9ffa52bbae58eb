/*
 * Works out the selection and collision boxes of a display block entity and handles clicks on it.
 * GetSelectionBoxes first refreshes guests whose boxes are stale, then regenerates its own boxes
 * if needed. That regeneration builds two cached sets: a pad-only set (grid pads, this block's own
 * auto boxes and the guests' footprints here) and a full set that adds pick boxes for placed
 * items. The same pass feeds the pad and item cell tables and clears the collision caches, which
 * GetCollisionBoxes and OwnCollisionBoxes rebuild on demand. OnBlockInteractStart resolves the
 * aimed box and hands the click to a guest, the float menu, a block swap, a window, pane or latch
 * toggle, a contained item, or take and put.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        // Rotates a box about the block's centre by this block's angle,
        // leaving Y alone. The copy takes the given id, or else the box's own.
        private CuboidfWithId Rotated(Cuboidf box, string id)
        {
            // The pivot (0.5, 0, 0.5) is the block's centre in block units. If no id is given and
            // the box is a plain Cuboidf, the copy's Id is null.
            return new CuboidfWithId(box.RotatedCopyRad(0, MeshAngleRad, 0, new Vec3d(0.5, 0, 0.5))) { Id = id ?? (box as CuboidfWithId)?.Id };
        }

        /// <summary>
        /// Returns an empty array, an array cached from the last regeneration, or a freshly
        /// regenerated one. Guests are refreshed first because regeneration reads their AutoBoxesAt
        /// boxes for this position.
        /// </summary>
        public Cuboidf[] GetSelectionBoxes()
        {
            // A block that follows its support offers no boxes at all while the client player
            // holds chiselling tools.
            if (FollowSupport && Api is ICoreClientAPI clientApi && ChisellingToolsHeld(clientApi.World.Player?.InventoryManager?.ActiveHotbarSlot, clientApi.World.Player))
            {
                return Array.Empty<Cuboidf>();
            }
            // InvalidateBoxes runs whenever the shared grid generation differs from the generation
            // stamped at this block's last regeneration.
            if (_boxesGeneration != BlockBehaviorDisplaySurfaces.GridGeneration)
            {
                InvalidateBoxes();
            }
            RefreshDirtyGuestBoxes();

            // Both cached arrays are read into locals once. If either is missing, a regeneration
            // refills both before they are used.
            Cuboidf[] pad = _padOnlyBoxes;
            Cuboidf[] all = _allBoxes;
            if (pad == null || all == null)
            {
                RegenSelectionBoxes();
                pad = _padOnlyBoxes;
                all = _allBoxes;
            }

            // The pad-only set is returned while a placement preview applies. Otherwise the full
            // set is returned, which also holds the item pick boxes.
            return (IsPlacingPreview() ? pad : all) ?? Array.Empty<Cuboidf>();
        }

        /// <summary>
        /// An item counts as over a pad when it overlaps the pad in X and Z by more than 0.001.
        /// Vertically, its top must reach within 0.02 of the pad's bottom and its bottom must not
        /// lie above the pad's top. For example, a pad spanning X 0.25 to 0.5 and an item spanning
        /// X 0.5 to 0.75 only touch, so they do not count: 0.5 is not below 0.499.
        /// </summary>
        private static bool OverGuestItem(Cuboidf pad, List<Cuboidf> items)
        {
            foreach (Cuboidf item in items)
            {
                if (item.X2 > pad.X1 + 0.001f && item.X1 < pad.X2 - 0.001f && item.Z2 > pad.Z1 + 0.001f && item.Z1 < pad.Z2 - 0.001f && item.Y2 >= pad.Y1 - 0.02f && item.Y1 <= pad.Y2)
                {
                    return true;
                }
            }
            return false;
        }

        // Rebuilds the boxes of guests whose boxes are missing or stale, so
        // what is read off them afterwards is current. Skipped while a regen
        // is already running.
        private void RefreshDirtyGuestBoxes()
        {
            // The guests array is read into a local once and iterated from that copy.
            BEUniversalDisplay[] inner = guests;
            // The depth is raised around the loop and restored in finally, even if a guest throws.
            // A refresh re-entered on this instance while the loop runs does nothing.
            if (inner != null && regenDepth == 0 && CanRebuildBoxesHere())
            {
                regenDepth++;
                try
                {
                    foreach (BEUniversalDisplay g in inner)
                    {
                        if (g == this || g._removed || !g.CanRebuildBoxesHere())
                        {
                            continue;
                        }
                        // Only guests missing a box set, or stamped with an older generation, are
                        // regenerated. The result of GetSelectionBoxes is discarded; only its
                        // regeneration side effect is wanted.
                        if (g._padOnlyBoxes == null || g._allBoxes == null || g._boxesGeneration != BlockBehaviorDisplaySurfaces.GridGeneration)
                        {
                            g.GetSelectionBoxes();
                        }
                    }
                }
                finally
                {
                    regenDepth--;
                }
            }
        }

        // Depth counts active regens, so no guest refresh starts while one
        // is in progress.
        private void RegenSelectionBoxes()
        {
            regenDepth++;
            try
            {
                RegenSelectionBoxesNow();
            }
            finally
            {
                regenDepth--;
            }
        }
        /// <summary>
        /// Runs in two passes. The first collects pads, own auto boxes and guest footprints, and
        /// stamps them as the pad-only set. The second adds item pick boxes to build the full set.
        /// Along the way it gathers the pad and item bases and the item pairs for the cell tables.
        /// </summary>
        private void RegenSelectionBoxesNow()
        {
            DisplaySurface surface = null;
            BlockBehaviorDisplaySurfaces behavior = SurfaceBehavior;
            List<Cuboidf> all = new List<Cuboidf>();
            // Slot contents are resolved before any slot is read below.
            inv.ResolveBlocksOrItems();

            bool stacked = IsStacked;
            // The surfaces shown while stacked are computed once and reused for both pads and
            // items.
            int[] stackedShown = stacked ? ShownSurfacesWhenStacked() : null;
            List<CuboidfWithId> padBase = new List<CuboidfWithId>();
            List<CuboidfWithId> itemBase = new List<CuboidfWithId>();
            List<Cuboidf> turnedBits = null;
            HashSet<string> turnedPads = null;
            // Placed-item boxes of the guests on this base; pads under them
            // get a hidden box.
            List<Cuboidf> guestItems = null;

            // The if has no braces, so the foreach is its body. Guest placed-item boxes are
            // gathered only for a non-embedded block that follows its support.
            if (behavior != null && FollowSupport && !IsEmbedded)
            foreach (BEUniversalDisplay guest in Guests())
            {
                if (guest._removed)
                {
                    continue;
                }
                foreach (Cuboidf box in guest.AutoBoxesAt(Pos))
                {
                    if (DisplaySlotId.Decode((box as CuboidfWithId)?.Id)?.IsPlacedItem == true)
                    {
                        (guestItems ?? (guestItems = new List<Cuboidf>())).Add(box);
                    }
                }
            }

            if (behavior != null)
            {
                // Embedded blocks and blocks placed by block faces iterate an empty array, so they
                // get no grid pads. The steps after this loop still run for them.
                foreach (CuboidfWithId gridBox in IsEmbedded || PlacedByBlockFaces ? Array.Empty<CuboidfWithId>() : behavior.GridBoxes)
                {
                    if (stacked && DisplaySlotId.Decode(gridBox.Id) is DisplaySlotId concealed && IsSurfaceHiddenWhenStacked(concealed.SurfaceIndex, stackedShown))
                    {
                        continue;
                    }
                    Cuboidf shape = gridBox;
                    bool moving = false;
                    bool turned = false;
                    bool turnedSideways = false;
                    bool posed = false;
                    // The surface is looked up only when the behavior has posed surfaces and the
                    // pad id decodes.
                    if (behavior.HasPosedSurfaces && DisplaySlotId.Decode(gridBox.Id) is DisplaySlotId padId)
                    {
                        surface = behavior.GetSurface(padId.SurfaceIndex);
                        posed = surface != null && surface.IsPosed;
                    }
                    if (posed)
                    {
                        // A shut posed surface keeps its pad id, but only as a hidden box.
                        if (SurfaceShut(surface))
                        {
                            all.Add(HiddenBox(gridBox.Id));
                            continue;
                        }
                        turned = SurfaceTurnedNow(surface);
                        // A turned pad is first extended one voxel (0.0625) downward, the same
                        // lowering an unturned pad gets later. The box is then posed.
                        shape = PosedBox(turned ? new Cuboidf(gridBox.X1, gridBox.Y1 - 0.0625f, gridBox.Z1, gridBox.X2, gridBox.Y2, gridBox.Z2) : gridBox, surface);
                        moving = surface.IsMoving;
                        // Sideways means the first item of OutwardOf(surface) is anything but 1.
                        // Sideways turned pads are left out of the cut list below.
                        turnedSideways = turned && OutwardOf(surface).Item1 != 1;
                    }
                    CuboidfWithId renderBox = Rotated(shape, gridBox.Id);
                    // A turned pad keeps its posed shape, with no support lift and no one-voxel
                    // height. Non-sideways turned pads are recorded so that CutUnderTurnedPads
                    // trims this block's own auto boxes beneath them.
                    if (turned)
                    {
                        if (!turnedSideways)
                        {
                            (turnedBits ?? (turnedBits = new List<Cuboidf>())).Add(renderBox);
                            (turnedPads ?? (turnedPads = new HashSet<string>())).Add(gridBox.Id);
                        }
                        if (moving)
                        {
                            itemBase.Add(renderBox);
                        }
                        else if (renderBox.Y2 >= 0.999f || renderBox.X1 >= 1f || renderBox.Z1 >= 1f || renderBox.X2 <= 0f || renderBox.Z2 <= 0f)
                        {
                            padBase.Add(renderBox);
                        }
                        all.Add(renderBox);
                        continue;
                    }
                    // The top-or-outside test below uses the shape before the lift and the height
                    // reset. The same object goes into the base list, though, so the list ends up
                    // holding the final values.
                    renderBox.Y1 -= 0.0625f;
                    if (moving)
                    {
                        itemBase.Add(renderBox);
                    }
                    else if (renderBox.Y2 >= 0.999f || renderBox.X1 >= 1f || renderBox.Z1 >= 1f || renderBox.X2 <= 0f || renderBox.Z2 <= 0f)
                    {
                        padBase.Add(renderBox);
                    }
                    if (FollowSupport)
                    {
                        // The pad's centre in voxels is (X1 + X2) / 2 × 16, written as (X1 + X2) ×
                        // 8, and its half extent (X2 - X1) × 8. For X 0.25 to 0.5 that gives 6 and
                        // 2. The support height comes back in voxels and is divided by 16 to get
                        // blocks.
                        renderBox.Y1 += SupportVoxels(
                            (renderBox.X1 + renderBox.X2) * 8f,
                            (renderBox.Z1 + renderBox.Z2) * 8f,
                            (renderBox.X2 - renderBox.X1) * 8f,
                            (renderBox.Z2 - renderBox.Z1) * 8f) / 16f;
                    }
                    // Each pad is made exactly one voxel thick from its lifted bottom. For
                    // example, Y1 = 0.5 is lowered to 0.4375; a lift of 2 voxels raises it to
                    // 0.5625, so Y2 = 0.625.
                    renderBox.Y2 = renderBox.Y1 + 0.0625f;
                    // A pad lying under a guest's placed item becomes a hidden box, so the item's
                    // box is the one that gets picked.
                    if (guestItems != null && OverGuestItem(renderBox, guestItems))
                    {
                        all.Add(HiddenBox(gridBox.Id));
                    }
                    else
                    all.Add(renderBox);
                }

                // The ids of the non-sideways turned pads are kept for later lookups. The shared
                // empty set is used when there are none.
                _turnedPadIds = turnedPads ?? NoTurnedPads;
                // This block's own auto boxes are added only after the parts beneath turned pads
                // have been cut away.
                foreach (Cuboidf bit in CutUnderTurnedPads(AutoBoxesAt(Pos), turnedBits))
                {
                    all.Add(bit);
                }

                // This block's footprint of each guest, with the guest's id
                // carrying its offset from here.
                foreach (BEUniversalDisplay guest in Guests())
                {
                    if (guest._removed)
                    {
                        continue;
                    }
                    // For example, a guest one block above gets GuestBoxPrefix + "0,1,0:" ahead of
                    // its box id.
                    string prefix = GuestBoxPrefix + (guest.Pos.X - Pos.X) + "," + (guest.Pos.Y - Pos.Y) + "," + (guest.Pos.Z - Pos.Z) + ":";
                    foreach (Cuboidf box in guest.AutoBoxesAt(Pos))
                    {
                        all.Add(new CuboidfWithId(box) { Id = prefix + (box as CuboidfWithId)?.Id });
                    }
                }
            }

            // The pad-only set is fixed here. The full set starts as a copy of it and then gains
            // the item boxes.
            _boxesGeneration = BlockBehaviorDisplaySurfaces.GridGeneration;
            _padOnlyBoxes = all.ToArray();

            List<Cuboidf> allWithItems = new List<Cuboidf>(all);
            List<(Cuboidf during, Cuboidf outline)> itemPairs = new List<(Cuboidf, Cuboidf)>();
            HashSet<string> itemMovingIds = new HashSet<string>();

            if (behavior != null)
            {
                // Slots are read from a snapshot, and the same snapshot is passed to SlotRestY and
                // DrawnItemBox.
                KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
                foreach (KeyValuePair<string, ItemSlot> pair in slots)
                {
                    ItemSlot slot = pair.Value;
                    if (slot.Empty)
                    {
                        continue;
                    }
                    DisplaySlotId parsed = DisplaySlotId.Decode(pair.Key);
                    // A key that does not decode asks for surface -1, and slots whose surface
                    // comes back null are skipped.
                    surface = behavior.GetSurface(parsed?.SurfaceIndex ?? -1);
                    if (surface == null)
                    {
                        continue;
                    }
                    if (stacked && IsSurfaceHiddenWhenStacked(parsed.SurfaceIndex, stackedShown))
                    {
                        continue;
                    }
                    // Surfaces without a display category are treated as "shelf". Items with no
                    // displayable attributes for the category get no box.
                    DisplayableAttributes attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
                    if (attributes == null)
                    {
                        continue;
                    }
                    Size3f rotated = BlockBehaviorDisplaySurfaces.RotatedFootprint(attributes.Size, ItemRotationDeg(pair.Key, attributes, surface));
                    Vec3f centreOffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(rotated);
                    float restY = SlotRestY(parsed, surface, attributes, slots);
                    // The box is the rotated footprint in voxels divided by 16. It is placed at
                    // the surface's voxel origin plus the slot's X or Z and the centre offset, at
                    // the rest height. For example, with width 4, VoxelPosition.X 2, slot X 3 and
                    // offset −2, X runs from 3/16 to 7/16.
                    Cuboidf box = new CuboidfWithId(0f, 0f, 0f, rotated.Width / 16f, rotated.Height / 16f, rotated.Length / 16f).Translate((surface.VoxelPosition.X + parsed.X + centreOffset.X) / 16f, (surface.VoxelPosition.Y + restY) / 16f, (surface.VoxelPosition.Z + parsed.Z + centreOffset.Z) / 16f);
                    bool openOutline = BlockBehaviorDisplaySurfaces.OutlineFromSize(slot, surface.DisplayCategory);
                    bool hiddenItem = SurfaceShut(surface);
                    // A drawn outline is computed only on the client, and only for items that use
                    // neither a size-based open outline nor a shut surface.
                    Cuboidf glassOutline = capi == null || openOutline || hiddenItem ? null : DrawnItemBox(pair.Key, slot, slots);
                    // Every pick box id is "p-" plus the slot id. An item on a shut surface gets a
                    // hidden box; an item on a posed surface is posed before rotation.
                    CuboidfWithId pickBox = hiddenItem
                        ? HiddenBox("p-" + pair.Key)
                        : Rotated(surface.IsPosed ? PosedBox(box, surface) : box, "p-" + pair.Key);

                    // A hidden item still gets a pick box, paired with itself, so it stays in the
                    // item cells.
                    if (hiddenItem)
                    {
                        allWithItems.Add(pickBox);
                        itemPairs.Add((pickBox, pickBox));
                        continue;
                    }

                    if (surface.IsMoving)
                    {
                        // Items on moving surfaces are listed by pick id for SetItemCellsWith.
                        itemMovingIds.Add("p-" + pair.Key);
                    }

                    // When an outline is drawn, selection offers the outline box and the pick box
                    // becomes the pair's during half.
                    if (glassOutline != null)
                    {
                        CuboidfWithId outlineBox = new CuboidfWithId(glassOutline) { Id = "p-" + pair.Key };
                        allWithItems.Add(outlineBox);
                        itemPairs.Add((pickBox, outlineBox));
                    }
                    else
                    {
                        allWithItems.Add(pickBox);
                        itemPairs.Add((pickBox, pickBox));
                        // Marks on the client that an item box without a drawn outline still needs
                        // a mesh.
                        if (capi != null && !openOutline)
                        {
                            _itemBoxNeedsMesh = true;
                        }
                    }
                }
            }

            _allBoxes = allWithItems.ToArray();

            // The collision caches are cleared only when items collide, since items are then part
            // of collision.
            SetPadCellsWith(padBase, itemBase);
            if (ItemCollision)
            {
                _collisionBoxes = null;
                _collisionWithGuests = null;
            }
            SetItemCellsWith(itemPairs, itemMovingIds);
        }

        // Whether to offer the pad boxes alone: while the held item is one
        // this block would place at the selected pad.
        private bool IsPlacingPreview()
        {
            // Blocks without grid pads never preview.
            if (IsEmbedded || PlacedByBlockFaces)
            {
                return false;
            }
            if (capi == null)
            {
                return false;
            }
            if (BlockBehaviorDisplaySurfaces.ForceFootprintBox)
            {
                return false;
            }
            ItemSlot held = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
            BlockSelection nativeSel = capi.World.Player?.CurrentBlockSelection;
            // A preview needs a held, non-empty stack and a native selection that names a box.
            if (held == null || held.Empty || nativeSel?.SelectionBoxId == null)
            {
                return false;
            }
            // Held liquid containers never get the pad-only set.
            if (held.Itemstack?.Collectible is ILiquidInterface)
            {
                return false;
            }
            // WindowSelection may ask this block's boxes again; the guard
            // keeps that from recursing.
            if (inPlacingPreviewCheck)
            {
                return false;
            }
            inPlacingPreviewCheck = true;
            try
            {
                // WindowSelection may move the selection, including to another position. A
                // selection that ends up off this block returns false below.
                nativeSel = WindowSelection(capi.World.BlockAccessor, nativeSel);
            }
            finally
            {
                inPlacingPreviewCheck = false;
            }
            if (nativeSel?.Position == null || !nativeSel.Position.Equals(Pos))
            {
                return false;
            }
            DisplaySlotId at = DisplaySlotId.Decode(nativeSel.SelectionBoxId);
            if (at == null)
            {
                return false;
            }
            string category = SurfaceBehavior?.GetDisplayCategory(at.SurfaceIndex) ?? "shelf";
            DisplayableAttributes wouldPlace = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(held, category);
            if (wouldPlace == null)
            {
                return false;
            }
            // With free stacking or a stacking item, a placement that would
            // collide with something already there keeps the regular boxes.
            bool multiStack = FreeStackingEnabled || wouldPlace.Behavior == EnumDisplayableBehavior.Stacked;
            // For example, a stacking item aimed where an existing item's rect overlaps its
            // footprint finds a colliding slot, so the full boxes stay in use.
            Vec3f centreOffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(wouldPlace.Size);
            if (multiStack && GetCollidingSlotId(at, new Cuboidf(wouldPlace.Size).Translate(centreOffset.X, 0f, centreOffset.Z)) != null)
            {
                return false;
            }
            return true;
        }

        public Cuboidf[] GetCollisionBoxes()
        {
            // Cached with the guests' boxes until a regeneration clears it.
            Cuboidf[] withGuests = _collisionWithGuests;
            if (withGuests != null)
            {
                return withGuests;
            }
            Cuboidf[] own = OwnCollisionBoxes();
            List<Cuboidf> fromGuests = new List<Cuboidf>();
            foreach (BEUniversalDisplay guest in Guests())
            {
                if (!guest._removed)
                {
                    fromGuests.AddRange(guest.AutoCollisionAt(Pos));
                }
            }
            // With no guest boxes, the own array itself is returned and cached.
            withGuests = fromGuests.Count == 0 ? own : own.Concat(fromGuests).ToArray();
            _collisionWithGuests = withGuests;
            return withGuests;
        }

        // This block's collision boxes plus those of every guest but the
        // one at the asking position.
        public Cuboidf[] CollisionExcept(BlockPos asker)
        {
            // Built fresh on every call; nothing here is cached.
            IEnumerable<Cuboidf> all = OwnCollisionBoxes();
            foreach (BEUniversalDisplay guest in Guests())
            {
                if (!guest._removed && !guest.Pos.Equals(asker))
                {
                    all = all.Concat(guest.AutoCollisionAt(Pos));
                }
            }
            return all.ToArray();
        }

        // What this block contributes to collision apart from its guests'
        // own boxes (the active group per kind, rotated to our angle, plus
        // our items).
        private Cuboidf[] OwnCollisionBoxes()
        {
            // When the auto layout has non-empty collision in the centre cell (0, 0, 0), the auto
            // boxes alone are returned. Groups and items are then skipped, and nothing is cached.
            Cuboidf[] own = AutoCollisionAt(Pos);
            if (autoLayout.Collision.TryGetValue((0, 0, 0), out Cuboidf[] centreCell) && centreCell.Length > 0)
            {
                return own;
            }
            // Reused until a regeneration with item collision clears it.
            Cuboidf[] cachedOwn = _collisionBoxes;
            if (cachedOwn != null)
            {
                return cachedOwn;
            }
            List<Cuboidf> blockBoxes = new List<Cuboidf>();
            CollisionBoxGroup[] groups = SurfaceBehavior?.CollisionBoxGroups;
            if (groups != null && groups.Length > 0)
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    CollisionBoxGroup cbg = groups[i];
                    if (cbg.StaticCollisionBoxes != null)
                    {
                        foreach (Cuboidf staticBox in cbg.StaticCollisionBoxes)
                        {
                            blockBoxes.Add(Rotated(staticBox, null));
                        }
                    }
                    // Group i uses its open box while pane i is open, and its closed box
                    // otherwise. Groups beyond the length of paneStates count as closed.
                    Cuboidf sizeBox = i < paneStates.Length && paneStates[i] ? cbg.OpenCollisionBox : cbg.ClosedCollisionBox;
                    if (sizeBox != null)
                    {
                        blockBoxes.Add(Rotated(sizeBox, null));
                    }
                }
            }
            else if (Block?.CollisionBoxes != null)
            {
                // Without collision box groups the block's own collision
                // boxes stand in.
                foreach (Cuboidf blockBox in Block.CollisionBoxes)
                {
                    blockBoxes.Add(Rotated(blockBox, null));
                }
            }
            // Item collision boxes are appended after the block boxes.
            blockBoxes.AddRange(ItemCollisionAt(Pos));
            cachedOwn = blockBoxes.ToArray();
            _collisionBoxes = cachedOwn;
            return cachedOwn;
        }

        // Every non-empty slot on a surface with the rect its item covers
        // there, in the surface's voxel grid.
        private List<KeyValuePair<Cuboidf, string>> ContentCuboids(int surfaceIndex)
        {
            List<KeyValuePair<Cuboidf, string>> contents = new List<KeyValuePair<Cuboidf, string>>();
            BlockBehaviorDisplaySurfaces behavior = SurfaceBehavior;
            if (behavior == null)
            {
                return contents;
            }
            inv.ResolveBlocksOrItems();
            foreach (KeyValuePair<string, ItemSlot> pair in inv.SlotsByslotId)
            {
                if (pair.Value.Empty)
                {
                    continue;
                }
                DisplaySlotId parsed = DisplaySlotId.Decode(pair.Key);
                if (parsed == null || parsed.SurfaceIndex != surfaceIndex)
                {
                    continue;
                }
                // Items with no size for the surface's category take up no space.
                Size3f footprint = BlockBehaviorDisplaySurfaces.GetItemSize(pair.Value, behavior.GetDisplayCategory(surfaceIndex));
                if (footprint == null)
                {
                    continue;
                }
                // The footprint as it stands, turned by the item's rotation.
                footprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(footprint, ItemRotationDeg(pair.Key, BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(pair.Value, behavior.GetDisplayCategory(surfaceIndex)), behavior.GetSurface(surfaceIndex)));
                // Each rect is centred on the slot's X and Z and is one unit tall from the slot's
                // Y. For example, slot X 8 with width 4 covers 6 to 10.
                contents.Add(new KeyValuePair<Cuboidf, string>(new Cuboidf(
                    parsed.X - footprint.Width / 2, parsed.Y, parsed.Z - footprint.Length / 2,
                    parsed.X + footprint.Width / 2, parsed.Y + 1, parsed.Z + footprint.Length / 2), pair.Key));
            }
            return contents;
        }

        // The slot id already standing where a placement at `at` occupying
        // `placeBox` would go, or null for free space. `ignoredSlotId` never counts.
        public string GetCollidingSlotId(DisplaySlotId at, Cuboidf placeBox, string ignoredSlotId = null)
        {
            if (at == null)
            {
                return null;
            }
            // A placed-item target whose own slot is filled collides with itself.
            if (at.IsPlacedItem && inv.SlotsByslotId.TryGetValue(at.Encoded, out ItemSlot existing) && existing != null && !existing.Empty)
            {
                return at.Encoded;
            }
            foreach (KeyValuePair<Cuboidf, string> cube in ContentCuboids(at.SurfaceIndex))
            {
                // placeBox is tested at the aimed point's X, Y and Z. The first overlapping slot
                // in dictionary order is returned.
                if (cube.Value != ignoredSlotId && cube.Key.Intersects(placeBox, at.X, at.Y, at.Z))
                {
                    return cube.Value;
                }
            }
            return null;
        }

        // The slot a selection aims at: a placed item's own slot if it is
        // filled, otherwise the top-most content rect over the selected point.
        public string GetSelectedNonEmptySlotId(BlockSelection blockSel)
        {
            DisplaySlotId selected = DisplaySlotId.Decode(blockSel?.SelectionBoxId);
            if (selected == null)
            {
                return null;
            }
            if (selected.IsPlacedItem)
            {
                // The "p-" prefix is stripped to get the slot id.
                string declaredId = blockSel.SelectionBoxId.Substring("p-".Length);
                if (inv.SlotsByslotId.TryGetValue(declaredId, out ItemSlot declared) && declared != null && !declared.Empty)
                {
                    return declaredId;
                }
            }
            string best = null;
            float bestTop = float.NegativeInfinity;
            foreach (KeyValuePair<Cuboidf, string> pair in ContentCuboids(selected.SurfaceIndex))
            {
                // The test point sits 0.1 above each rect's bottom, so only X and Z decide whether
                // the point is inside.
                if (!pair.Key.Contains(selected.X, pair.Key.Y1 + 0.1f, selected.Z))
                {
                    continue;
                }
                // Only a strictly higher bottom replaces the current best, so a tie keeps the slot
                // found first.
                if (pair.Key.Y1 <= bestTop)
                {
                    continue;
                }
                bestTop = pair.Key.Y1;
                best = pair.Value;
            }
            return best;
        }

        /// <summary>
        /// Returns true when the click is consumed, including clicks refused by claims or aimed at
        /// hidden parts. Returns false only when a window box is clicked on a block that cannot
        /// open. State changes run on the server side only.
        /// </summary>
        public bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (blockSel != null && blockSel.SelectionBoxId == null)
            {
                // The selection is cloned before its box id is filled in, so the caller's
                // selection is left unchanged.
                blockSel = blockSel.Clone();
                blockSel.SelectionBoxId = AimedBoxId(blockSel);
            }
            // Clicks on hidden part boxes are consumed and do nothing.
            if (IsHiddenPartBox(AimedBoxId(blockSel)))
            {
                return true;
            }
            // Without use access under the land claims, the click is consumed and nothing happens.
            if (blockSel != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
            {
                return true;
            }
            // A box belonging to a guest is handled by the guest's block.
            if (GuestSelection(blockSel, AimedBoxId(blockSel), out BlockSelection guestSel))
            {
                return world.BlockAccessor.GetBlock(guestSel.Position).OnBlockInteractStart(world, byPlayer, guestSel);
            }
            string id = blockSel?.SelectionBoxId;
            ItemSlot heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;

            // Sneaking bare-handed opens the float menu where there is one.
            if (byPlayer.WorldData.EntityControls.Sneak && (heldSlot == null || heldSlot.Empty) && FloatMenuSpot(blockSel) is string floatSpot)
            {
                // The menu is opened from the server; the client only reports the click as
                // handled.
                if (world.Side == EnumAppSide.Server)
                {
                    UniversalDisplayLibMod.OpenFloatMenu(byPlayer as IServerPlayer, Pos, floatSpot);
                }
                return true;
            }

            bool grabbingWithWrench = heldSlot?.Itemstack?.Collectible?.GetTool(heldSlot) == EnumTool.Wrench;
            bool toggleSelection = byPlayer.WorldData.EntityControls.CtrlKey;
            // Window-type ids are the whole-window box, grid parts, panes and frames.
            bool windowSelection = id != null && (id == WindowBoxId || id.StartsWith(PartBoxPrefix, StringComparison.Ordinal) || id.StartsWith("pane", StringComparison.Ordinal) || id.StartsWith("frame", StringComparison.Ordinal));
            if (!windowSelection && (heldSlot == null || heldSlot.Empty) && !byPlayer.WorldData.EntityControls.Sneak)
            {
                // A bare-handed, non-sneaking click on a pad of a moving surface whose pane is
                // usable while shut, with no item under the aim, is redirected to pane box 0 of
                // the moving pane.
                if (DisplaySlotId.Decode(id) is DisplaySlotId target && !target.IsPlacedItem)
                {
                    DisplaySurface targetSurface = SurfaceBehavior?.GetSurface(target.SurfaceIndex);
                    if (targetSurface != null && targetSurface.IsMoving && SurfacesUsableShut(targetSurface.MovingPane))
                    {
                        if (GetSelectedNonEmptySlotId(blockSel) == null)
                        {
                            id = PaneBoxId(targetSurface.MovingPane, 0);
                            windowSelection = true;
                        }
                    }
                }
            }
            bool pointAtSwapBevel = BlockBehaviorDisplaySurfaces.IsSwapAimPoint(SurfaceBehavior, id);
            // A swap needs the aim on a swap point, Ctrl held and a wrench in hand.
            if (pointAtSwapBevel && toggleSelection && grabbingWithWrench)
            {
                return BlockSwapHelper.TrySwap(world, Pos, byPlayer, this);
            }
            if (windowSelection)
            {
                if (!CanOpen)
                {
                    // A block that cannot open leaves window clicks unhandled.
                    return false;
                }
                // Ctrl without a wrench toggles the latch where the block has one.
                if (toggleSelection && !grabbingWithWrench && CanLatch)
                {
                    if (world.Side == EnumAppSide.Server)
                    {
                        ToggleLatch(byPlayer);
                    }
                    return true;
                }
                if (LatchLocks(id))
                {
                    (byPlayer as IServerPlayer)?.SendIngameError("latched", Lang.Get("universaldisplaylib:latched-locked"));
                    return true;
                }
                // A grid part has nothing to open.
                if (id != null && id.StartsWith(PartBoxPrefix, StringComparison.Ordinal))
                {
                    return true;
                }
                int selectedPane = 0;
                if (id != null && id.StartsWith("pane", StringComparison.Ordinal))
                {
                    // PaneOfBoxId sets the pane index from a pane box id.
                    PaneOfBoxId(id, out selectedPane);
                }
                else if (id != null && id.StartsWith("frame", StringComparison.Ordinal))
                {
                    // For a frame id, the digits after "frame" run up to the first '-'. For
                    // example, "frame2-x" gives 2 and "frame3" gives 3. A failed parse leaves the
                    // index at 0.
                    int end = id.IndexOf('-');
                    int.TryParse(end > 5 ? id.Substring(5, end - 5) : id.Substring(5), out selectedPane);
                }
                // Only single panes check their own latch; the whole-window box skips this check.
                if (id != WindowBoxId && PaneLatched(selectedPane))
                {
                    (byPlayer as IServerPlayer)?.SendIngameError("latched", Lang.Get("universaldisplaylib:latched-locked"));
                    return true;
                }
                if (world.Side == EnumAppSide.Server)
                {
                    if (id == WindowBoxId)
                    {
                        ToggleWindow(byPlayer);
                    }
                    else
                    {
                        TogglePane(selectedPane, byPlayer);
                    }
                }
                return true;
            }

            // An item that handles interaction while contained gets the
            // click first; otherwise take or put.
            if (GetSelectedNonEmptySlotId(blockSel) is string selected && inv[selected]?.Itemstack?.Collectible?.GetCollectibleInterface<IContainedInteractable>() is IContainedInteractable interactable && interactable.OnContainedInteractStart(this, inv[selected], byPlayer, blockSel))
            {
                // After a contained item handles the click, OnContentsChanged is called.
                OnContentsChanged();
                return true;
            }
            // An empty hand takes an item; a held stack is put down.
            return heldSlot == null || heldSlot.Empty ? TryTake(byPlayer, blockSel) : TryPut(byPlayer, blockSel);
        }
    }
}
