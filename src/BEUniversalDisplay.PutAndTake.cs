/*
 * Places, takes and edits items on a display block's surfaces, and answers which surface pad a hit
 * point lands on. TryPut runs a chain of gates (surface, pane, held item, float and free stacking,
 * size, bounds, collision) and then hands off to TryStack or PlaceItem. Per-slot turn and height
 * live in the customRotationDegBySlot and customHeightBySlot dictionaries, while scale and tilt
 * ride on the item stack itself. Taking an item shifts the column above it down one step, carrying
 * each item's turn and lock with it. The edit methods write the new value, test the fit, restore
 * the old value when it does not fit, and on success refresh boxes and meshes before
 * MarkDirty(true).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProtoBuf;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        /// <summary>
        /// Returns false when the click is not this unit's to handle. Returns true when the click
        /// is consumed, including the refusals that only show an in-game error.
        /// </summary>
        protected bool TryPut(IPlayer byPlayer, BlockSelection blockSel)
        {
            BlockBehaviorDisplaySurfaces bh = SurfaceBehavior;
            if (bh == null) return false;

            // Decode yields null for selection boxes that are not display slots, such as a missed
            // click or a frame box.
            DisplaySlotId chosen = DisplaySlotId.Decode(blockSel?.SelectionBoxId);
            if (chosen == null) return false;

            DisplaySurface surface = bh.GetSurface(chosen.SurfaceIndex);
            if (surface == null) return false;
            // A shadow pad belongs to the front stack above it; placement there hits the stack owner.
            if (IsSurfaceStacked(chosen.SurfaceIndex)) return false;
            // A surface behind a closed pane rejects new items.
            if (SurfaceShut(surface)) return false;

            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (SuppressPlacement(slot, byPlayer)) return false;
            // A surface without its own category is treated as "shelf" when looking up the item's
            // display attributes.
            string category = surface.DisplayCategory ?? "shelf";
            DisplayableAttributes dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, category);
            // Items with no displayable attributes for this category fall through as unhandled, so
            // other interactions still run.
            if (dattr == null) return false;

            // The float block has its own placement rule.
            if (IsFloatBlock) return TryPutOnFloatBlock(byPlayer, slot, surface, dattr, chosen);

            // Aiming at a placed item may put the new item on top of that item's stack.
            if (chosen.IsPlacedItem && TryResolveFloatStack(chosen, dattr, byPlayer,
                    out DisplaySlotId floatTop, out float floatX, out bool floatOnItem))
            {
                return TryPutFloatStack(byPlayer, slot, floatTop, floatX, floatOnItem);
            }

            // Aiming at a placed item with free stacking on.
            if (FreeStackingEnabled && chosen.IsPlacedItem) return TryPutFreeStack(byPlayer, blockSel, chosen, dattr);

            Size3i surfaceSize = surface.Size;

            // This is the default turn for the new item. The branch below can override it when the
            // player aims at an existing item.
            int itemRotationDeg = PlacementRotation.ForSurface(Api, byPlayer, this, surface);
            // The slot the new item lands in — recomputed below to climb a stack.
            string slotId = chosen.Encoded;

            // Aiming at a placed item with no pending turn reuses that item's chosen turn.
            if (chosen.IsPlacedItem && inv.SlotsByslotId.TryGetValue(chosen.Encoded, out ItemSlot onto) && !onto.Empty)
            {
                DisplayableAttributes ontoAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(onto, category);
                if (ontoAttr != null && !PlacementRotation.HasPending(Api, byPlayer))
                {
                    // The stored turn is a float and is rounded to the nearest even integer at
                    // midpoints, so a stored 22.5 becomes 22 and a stored 67.5 becomes 68.
                    itemRotationDeg = (int)Math.Round(ChosenRotationDeg(chosen.Encoded));
                }
            }

            // The footprint turns with the item's own rotation plus the surface's facing, so the
            // same item can need different width and length on differently facing surfaces.
            Size3f itemFootprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, itemRotationDeg + SurfaceFacingDeg(surface));
            // The room, bounds and collision checks below all use this fitted size rather than the
            // raw rotated footprint.
            Size3f usedFootprint = FitSize(itemFootprint);

            // Item must be small enough
            if (surfaceSize.Width < usedFootprint.Width || (!UnboundedStacking && surfaceSize.Height < usedFootprint.Height) || surfaceSize.Length < usedFootprint.Length)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "toolarge", Lang.Get("shelfhelp-toolarge-error"));
                // Returning true consumes the click, so no other handler acts on a refused
                // placement.
                return true;
            }

            // The aimed pad coordinate plus the centre offset gives the footprint's lower corner,
            // and that corner must lie between 0 and the surface size minus the footprint. For
            // example, on a 16-wide surface a 4-wide footprint may start anywhere from 0 to 12.
            Vec3f centeroffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(usedFootprint);

            // Out of bounds check
            if (chosen.X + centeroffset.X < 0
                || chosen.Z + centeroffset.Z < 0
                || chosen.X + centeroffset.X > surfaceSize.Width - usedFootprint.Width
                || chosen.Z + centeroffset.Z > surfaceSize.Length - usedFootprint.Length
            )
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "outofbounds", Lang.Get("shelfhelp-outofbounds-error"));
                return true;
            }

            // Returns the first occupied slot whose item overlaps the new footprint at the aimed
            // pad, or null when the area is free.
            string collidingSlotId = GetCollidingSlotId(chosen, new Cuboidf(usedFootprint).Translate(centeroffset.X, 0f, centeroffset.Z));

            if (collidingSlotId != null)
            {
                // Stackable items hitting an occupied pad go on top of that pad's column instead
                // of being refused. This applies only when free stacking is off.
                if (!FreeStackingEnabled && dattr.Behavior == EnumDisplayableBehavior.NoFallingStackable) return TryStack(byPlayer, collidingSlotId, dattr, itemRotationDeg);

                // Overlap is refused unless the server allows it and the click is not on the colliding slot itself.
                if (!ServerRules.ItemOverlapAllowed || collidingSlotId == chosen.Encoded)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "shelffull", Lang.Get("shelfhelp-shelffull-error"));
                    return true;
                }
            }

            // A refused embedded fit still returns true, so the click is consumed without placing
            // anything.
            if (!EmbeddedPlacementFits(chosen, dattr, itemRotationDeg, byPlayer)) return true;

            return PlaceItem(byPlayer, slot, chosen.Encoded, itemRotationDeg);
        }

        /// <summary>
        /// Places onto the column rooted at the colliding slot. Returns false only when there is no
        /// surface or the column is full, and true when the click is consumed.
        /// </summary>
        private bool TryStack(IPlayer byPlayer, string collidingSlotId, DisplayableAttributes dattr, int rotDeg)
        {
            // Walk up the column until we find an empty space
            DisplaySlotId parent = DisplaySlotId.Decode(collidingSlotId);
            DisplaySurface surface = SurfaceBehavior?.GetSurface(parent != null ? parent.SurfaceIndex : -1);
            if (surface == null) return false;

            DisplaySlotId slotId = parent;

            while (true)
            {
                // UpCopy steps one level up the column. The walk stops at the first level whose
                // slot is missing or empty, so with levels 0 and 1 full the item lands on level 2.
                ItemSlot upSlot = inv[slotId.Encoded];
                if (upSlot == null || upSlot.Empty) break;
                slotId = slotId.UpCopy();
            }

            float itemBaseY = StackBaseY(slotId, surface, dattr, null);

            // When bounded, a base height at or above the surface's height means the column is
            // full and the click goes unhandled.
            if (!UnboundedStacking && itemBaseY >= surface.Size.Height) return false;

            if (!StackTargetFits(slotId, surface, dattr, rotDeg, byPlayer)) return true;

            return PlaceItem(byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot, slotId.Encoded, rotDeg);
        }

        /// <summary>
        /// Moves one item from the held slot into the target slot. It then stores the turn, height,
        /// scale and tilt in force at placement, and clears the player's pending placement
        /// settings.
        /// </summary>
        private bool PlaceItem(IPlayer byPlayer, ItemSlot heldSlot, string targetSlotId, int rotDeg = 0)
        {
            // Exactly one item is taken from the held stack.
            inv.Allocate(targetSlotId);
            // The slot is allocated first because the indexer only returns slots that already
            // exist.
            ItemSlot targetSlot = inv[targetSlotId];
            int tookOut = heldSlot.TryPutInto(Api.World, targetSlot, 1);
            // When nothing moved, none of the per-slot settings below are written.
            if (tookOut <= 0) return false;

            // Manual turn carried from rotate mode onto the stored item.
            if (rotDeg != 0)
            {
                // The dictionary is created lazily. An unturned item leaves no entry, so
                // ChosenRotationDeg reads it as 0.
                customRotationDegBySlot = customRotationDegBySlot ?? new Dictionary<string, float>();
                customRotationDegBySlot[targetSlotId] = rotDeg;
            }

            // Carry the vertical stand-off the same way.
            float chosenHeight = PlacementHeight.For(Api, byPlayer);
            if (chosenHeight != 0f)
            {
                customHeightBySlot = customHeightBySlot ?? new Dictionary<string, float>();
                customHeightBySlot[targetSlotId] = chosenHeight;
            }

            // Chosen size, worn on the item
            float? pendingScale = PlacementScale.Pending(Api, byPlayer);
            // The scale is written onto the stored stack itself, so it leaves with the item.
            // TryTake strips it again when the item can stack.
            ItemScale.Set(targetSlot.Itemstack, ItemScale.ForPlacing(Api, byPlayer, targetSlot.Itemstack));
            if (pendingScale.HasValue) ItemScale.Remember(Api, byPlayer, targetSlot.Itemstack, pendingScale.Value);

            // Carried lean, with the item.
            ItemTilt.Set(targetSlot.Itemstack, PlacementTilt.For(Api, byPlayer));

            // Runs only after the item is in the slot, so the lock bookkeeping sees the stored
            // stack.
            ClaimLockIfFirst(targetSlotId, targetSlot);

            // Clear settings and preview once the item is in
            PlacementRotation.ResetAfterPlacing(Api, byPlayer, Pos, targetSlotId);
            PlacementHeight.ResetAfterPlacing(Api, byPlayer);
            PlacementScale.ResetAfterPlacing(Api, byPlayer);
            PlacementTilt.ResetAfterPlacing(Api, byPlayer);

            OnContentsChanged();
            // The false argument selects the placing sound. TryTake passes true for the taking
            // sound.
            DisplayItemSounds.Play(Api.World, DisplayItemSounds.Resolve(targetSlot.Itemstack, false), byPlayer.Entity);
            Api.World.Logger.Audit("{0} put 1x{1} into window storage at {2}, slot {3}.", byPlayer.PlayerName, targetSlot.Itemstack?.Collectible.Code, Pos, targetSlotId);
            return true;
        }

        /// <summary>
        /// Takes the top-level item the player aims at, gives it to the player or drops it at the
        /// block, clears that slot's per-slot data, and closes the gap in ordinary columns.
        /// </summary>
        protected bool TryTake(IPlayer byPlayer, BlockSelection blockSel)
        {
            string targetSlotId = GetSelectedNonEmptySlotId(blockSel);
            if (targetSlotId == null) return false;

            // A refused support edit consumes the click without taking anything.
            if (FreeStackingEnabled && RefuseFreeSupportEdit(targetSlotId)) return true;

            // Whether the slot is a free stack is read before the take, because ForgetFreeStack
            // later removes that record.
            bool tookFree = freeStacks.ContainsKey(targetSlotId);

            // Shadow pads (above a big item, or a surface hidden behind a closed pane)
            // take nothing.
            if (IsSlotSurfaceStacked(targetSlotId)) return false;
            if (SlotSurfaceShut(targetSlotId)) return false;

            // Locked items stay put.
            if (IsSlotLocked(targetSlotId))
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "displaylocked",
                    Lang.Get("universaldisplaylib:item-locked"));
                return true;
            }

            ItemSlot targetSlot = inv[targetSlotId];
            if (targetSlot == null || targetSlot.Empty) return false;

            // Only one item leaves per click, even when the slot holds more.
            ItemStack taken = targetSlot.TakeOut(1);

            ItemScale.StripIfStacks(taken);

            // The lean rode out on the item; the next placing sets its own.
            ItemTilt.Strip(taken);

            // The sound is resolved before the stack is handed to the player's inventory, which
            // may change the stack.
            SoundAttributes takenSound = DisplayItemSounds.Resolve(taken, true);

            // Whatever the player's inventory does not accept is spawned as an item entity at the
            // block.
            if (!byPlayer.InventoryManager.TryGiveItemstack(taken, false) && taken != null && taken.StackSize > 0)
            {
                Api.World.SpawnItemEntity(taken, Pos);
            }

            if (taken != null) DisplayItemSounds.Play(Api.World, takenSound, byPlayer.Entity);

            // The turn and height belong to the slot that was emptied. They are dropped so the
            // next item placed there starts clean, before the shift below moves any other entries.
            customRotationDegBySlot?.Remove(targetSlotId);
            customHeightBySlot?.Remove(targetSlotId);

            // Free stacks have slots of their own: no shifting column above them.
            if (tookFree) ForgetFreeStack(targetSlotId);

            if (!tookFree)
            {
            // Shifts every item above the emptied slot down one level. If levels 0, 1 and 2 are
            // full and level 0 is taken, level 1 moves to 0 and level 2 moves to 1, and the loop
            // stops at the empty level 3.
            DisplaySlotId firstEmptyOrOutOfBounds = DisplaySlotId.Decode(targetSlotId);
            DisplaySlotId rightAfter = firstEmptyOrOutOfBounds.UpCopy();

            while (true)
            {
                ItemSlot rightAfterSlot = inv[rightAfter.Encoded];
                if (rightAfterSlot == null || rightAfterSlot.Empty) break;

                // The stack object itself moves down, so scale and tilt stored on it travel with
                // it.
                inv[firstEmptyOrOutOfBounds.Encoded].Itemstack = rightAfterSlot.Itemstack;
                rightAfterSlot.Itemstack = null;

                // Slide this item's stored turn with it; drop any stale one left on
                // the just-vacated top so a later placement there starts unturned.
                if (customRotationDegBySlot != null)
                {
                    // The lower slot's old entry is removed first, so a missing entry above cannot
                    // leave a stale turn below.
                    customRotationDegBySlot.Remove(firstEmptyOrOutOfBounds.Encoded);
                    if (customRotationDegBySlot.TryGetValue(rightAfter.Encoded, out float movedDeg))
                    {
                        customRotationDegBySlot[firstEmptyOrOutOfBounds.Encoded] = movedDeg;
                        customRotationDegBySlot.Remove(rightAfter.Encoded);
                    }
                }

                // Chosen heights on both slots are cleared by the slide.
                customHeightBySlot?.Remove(firstEmptyOrOutOfBounds.Encoded);
                customHeightBySlot?.Remove(rightAfter.Encoded);

                // The lock moves down with the item it holds, within the same surface.
                if (lockedSlotBySurface != null
                    && firstEmptyOrOutOfBounds.SurfaceIndex == rightAfter.SurfaceIndex
                    && lockedSlotBySurface.TryGetValue(rightAfter.SurfaceIndex, out var lockedAt)
                    && lockedAt == rightAfter.Encoded)
                {
                    lockedSlotBySurface[rightAfter.SurfaceIndex] = firstEmptyOrOutOfBounds.Encoded;
                }

                firstEmptyOrOutOfBounds = firstEmptyOrOutOfBounds.UpCopy();
                rightAfter = rightAfter.UpCopy();
            }
            }

            OnContentsChanged();

            // Runs after OnContentsChanged, so the inventory's empty state is already current.
            RemoveIfEmpty();

            return true;
        }

        /// <summary>
        /// Replaces the block with air (block id 0) once the inventory is empty. This happens only
        /// on the server, and only when the block's attributes set removeWhenEmpty.
        /// </summary>
        private void RemoveIfEmpty()
        {
            // Embedded units always remain; the parent block owns lifecycle.
            if (IsEmbedded) return;
            if (Api?.Side != EnumAppSide.Server || !inv.Empty) return;
            bool remove = Block?.Attributes?["removeWhenEmpty"].AsBool(false) ?? false;
            if (!remove) return;
            Api.World.BlockAccessor.SetBlock(0, Pos);
        }

        /// <summary>
        /// Put the active hotbar item on the surface under one hit point inside this
        /// block's bounds; from here the unit's own placement rules apply unchanged.
        /// <paramref name="hitInBlock"/> is block-local, 0..1 per axis.
        /// </summary>
        public bool TryPutAt(IPlayer byPlayer, Vec3d hitInBlock)
        {
            // The hit point becomes a pad selection and then goes through OnBlockInteractStart,
            // the same path as a direct click, so every gate in TryPut still applies.
            if (byPlayer == null) return false;
            BlockSelection bsel = PadSelectionAt(hitInBlock);
            return bsel != null && OnBlockInteractStart(Api.World, byPlayer, bsel);
        }

        /// <summary>TryPutAt limited to one surface.</summary>
        public bool TryPutAt(IPlayer byPlayer, Vec3d hitInBlock, int surfaceIndex)
        {
            if (byPlayer == null) return false;
            BlockSelection bsel = PadSelectionAt(hitInBlock, surfaceIndex);
            return bsel != null && OnBlockInteractStart(Api.World, byPlayer, bsel);
        }

        /// <summary>
        /// The pad selection a hit point in this block would produce, or null when the
        /// point is beyond the surface boxes.
        /// </summary>
        public BlockSelection PadSelectionAt(Vec3d hitInBlock) => PadSelectionAt(hitInBlock, null);

        /// <summary>PadSelectionAt limited to one surface.</summary>
        public BlockSelection PadSelectionAt(Vec3d hitInBlock, int? surfaceIndex)
        {
            // A null surface index becomes -1, which means all surfaces. The flat test checks only
            // X and Z, so the hit's height does not matter there.
            BlockBehaviorDisplaySurfaces bh = SurfaceBehavior;
            if (bh == null || hitInBlock == null) return null;

            // Posed kits are tested first; a hit the posed boxes miss falls through to the flat test.
            BlockSelection posed = null;
            if (bh.HasPosedSurfaces)
            {
                posed = PosedPadSelectionAt(bh, hitInBlock, surfaceIndex ?? -1);
                if (posed != null) return posed;
            }

            foreach (CuboidfWithId pad in RotatedPads(bh, surfaceIndex ?? -1))
            {
                // Lower edges are inclusive and upper edges exclusive, so a point on a shared edge
                // belongs to only one pad. The first pad in RotatedPads order wins.
                if (hitInBlock.X < pad.X1 || hitInBlock.X >= pad.X2 || hitInBlock.Z < pad.Z1 || hitInBlock.Z >= pad.Z2) continue;
                return new BlockSelection { Position = Pos.Copy(), HitPosition = hitInBlock.Clone(), Face = BlockFacing.UP, SelectionBoxId = pad.Id };
            }
            return null;
        }

        /// <summary>Posed-kit hit test: unpose the point into the item's own frame, then test against the boxes that frame describes.</summary>
        private BlockSelection PosedPadSelectionAt(BlockBehaviorDisplaySurfaces bh, Vec3d hit, int surfaceIndex)
        {
            // The hit point is turned back by the mesh angle around the block's horizontal centre
            // (0.5, 0, 0.5), so it lines up with the unrotated surface frame.
            Cuboidf pick = new Cuboidf(
                (float)hit.X, (float)hit.Y, (float)hit.Z,
                (float)hit.X, (float)hit.Y, (float)hit.Z)
                .RotatedCopyRad(0f, -MeshAngleRad, 0f, new Vec3d(0.5, 0, 0.5));

            foreach (DisplaySurface s in bh.Surfaces)
            {
                // Surfaces that are not posed, are filtered out by index, or sit behind a shut
                // pane are skipped.
                if (!s.IsPosed || (surfaceIndex >= 0 && s.Index != surfaceIndex) || SurfaceShut(s)) continue;
                (double ux, double uy, double uz) = Unposed(s, pick.X1, pick.Y1, pick.Z1);
                // VoxelPosition is in voxels and is divided by 16 into block units. A plane at
                // voxel 8 sits at 0.5 and accepts hits whose unposed height falls between 0.40625
                // and 0.59375.
                if (Math.Abs(uy - s.VoxelPosition.Y / 16.0) > 1.5 / 16.0) continue;   // not this plane's height
                foreach (CuboidfWithId pad in bh.GridBoxesForSurface(s.Index))
                {
                    if (ux < pad.X1 || ux >= pad.X2 || uz < pad.Z1 || uz >= pad.Z2) continue;
                    return new BlockSelection { Position = Pos.Copy(), HitPosition = hit.Clone(), Face = BlockFacing.UP, SelectionBoxId = pad.Id };
                }
            }
            return null;
        }

        /// <summary>
        /// Returns each surface's grid pads turned by the block's mesh angle. Key -1 holds the pads
        /// of all surfaces together.
        /// </summary>
        private CuboidfWithId[] RotatedPads(BlockBehaviorDisplaySurfaces bh, int surfaceIndex)
        {
            RotatedPadCache cache = _rotatedPads;
            // The whole cache is replaced when the mesh angle, the grid generation or the
            // behaviour instance changes. This drops every per-surface array built for the old
            // inputs.
            if (cache == null || cache.Angle != MeshAngleRad || cache.Generation != BlockBehaviorDisplaySurfaces.GridGeneration || cache.Behavior != bh)
            {
                // Atomic publish: cache→volatile _rotatedPads. Readers load it once and use
                // that snapshot; the worst a racing thread sees is two identical derivations
                // computed from the same immutable inputs (Angle/Generation/Behavior).
                cache = _rotatedPads = new RotatedPadCache(MeshAngleRad, BlockBehaviorDisplaySurfaces.GridGeneration, bh);
            }

            // Each surface's array is built on first request and reused while the cache stands.
            return cache.BySurface.GetOrAdd(surfaceIndex, index =>
                (index >= 0 ? bh.GridBoxesForSurface(index) : bh.GridBoxes)
                    .Select(pad => Rotated(pad, pad.Id)).ToArray());
        }

        /// <summary>
        /// The per-pad jitter the item will actually receive, in degrees: nonzero only
        /// for items that are not free stacks and only while jitter is not suppressed.
        /// </summary>
        private float PlacementJitterDeg(string slotId, DisplayableAttributes dattr)
        {
            // A free item carries no jitter.
            if (FreeData(slotId) != null) return 0f;

            // Jitter is also off while JitterSuppressed is set, whatever the item's attributes
            // say.
            if (JitterSuppressed) return 0f;

            // A missing attribute set, or a RandYRotAngle of zero or less, means the item gets no
            // jitter.
            if (dattr == null || dattr.RandYRotAngle <= 0) return 0f;
            // The slot hash is mixed into Y, so pads in one block get different but repeatable
            // turns. For RandYRotAngle 10, the hash mod 11 gives 0..10, and subtracting 5 gives an
            // offset from -5 to 5 degrees.
            return GameMath.MurmurHash3Mod(Pos.X, Pos.Y + StableHash(slotId), Pos.Z, dattr.RandYRotAngle + 1) - (dattr.RandYRotAngle / 2);
        }

        /// <summary>Deterministic FNV-1a hash (string.GetHashCode isn't stable across processes).</summary>
        private static int StableHash(string s)
        {
            // These are the standard 32-bit FNV-1a offset basis and prime. The uint arithmetic
            // wraps on overflow, and a null string hashes like an empty one.
            uint h = 2166136261u;
            foreach (char c in s ?? "") { h ^= c; h *= 16777619u; }
            // The cast can give a negative value, which is then added to Pos.Y in the jitter hash.
            return (int)h;
        }

        /// <summary>Just the manual-rotate turn chosen with the gizmo (0 when unturned).</summary>
        private float ChosenRotationDeg(string slotId)
        {
            // Returns 0 when the dictionary has not been created yet or the slot has no entry.
            return (customRotationDegBySlot != null && customRotationDegBySlot.TryGetValue(slotId, out float rot)) ? rot : 0f;
        }

        /// <summary>
        /// Total Y rotation baked into the item: the manual turn chosen with the
        /// rotate gizmo plus the per-pad jitter.
        /// </summary>
        private float StoredRotationDeg(string slotId, DisplayableAttributes dattr)
        {
            return ChosenRotationDeg(slotId) + PlacementJitterDeg(slotId, dattr);
        }

        /// <summary>Stored turn in unit space, plus the host's intrinsic facing on a tilted plinth.</summary>
        private float ItemRotationDeg(string slotId, DisplayableAttributes dattr, DisplaySurface surface)
            => StoredRotationDeg(slotId, dattr) + SurfaceFacingDeg(surface);

        /// <summary>True if turning this slot's item to rotDeg would fit into free bounds.</summary>
        private bool RotationFits(string slotId, float rotDeg)
        {
            // Free stacks are tested through FreePlacementFits with their current height. Embedded
            // units defer to EmbeddedEditFits. Only ordinary slots use the footprint test below.
            if (freeStacks.ContainsKey(slotId))
            {
                DisplaySlotId parent = DisplaySlotId.Decode(slotId);
                DisplaySurface freeSurface = SurfaceBehavior?.GetSurface(parent.SurfaceIndex);
                if (freeSurface == null || !inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot freeSlot)) return false;
                DisplayableAttributes freeAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(freeSlot, freeSurface.DisplayCategory);
                return FreePlacementFits(parent, freeAttr, rotDeg, ChosenHeightVoxels(slotId), null);
            }
            if (IsEmbedded) return EmbeddedEditFits(slotId, rotDeg, null, null);

            // A missing or empty slot, or an item without a size, has nothing to block, so the
            // turn is allowed.
            if (!inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) || slot.Empty) return true;

            DisplaySlotId chosen = DisplaySlotId.Decode(slotId);
            DisplaySurface surface = SurfaceBehavior?.GetSurface(chosen != null ? chosen.SurfaceIndex : -1);
            if (chosen == null || surface == null) return true;

            DisplayableAttributes dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
            if (dattr?.Size == null) return true;

            Size3f footprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, rotDeg + SurfaceFacingDeg(surface));
            // The room test checks only width and length. Height does not change with a Y turn.
            if (surface.Size.Width < footprint.Width || surface.Size.Length < footprint.Length) return false;

            Vec3f centeroffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(footprint);

            bool outOfBounds = chosen.X + centeroffset.X < 0
                || chosen.Z + centeroffset.Z < 0
                || chosen.X + centeroffset.X > surface.Size.Width - footprint.Width
                || chosen.Z + centeroffset.Z > surface.Size.Length - footprint.Length;
            if (outOfBounds) return false;

            // The test cuboid covers just the footprint with a unit height. A collision with the
            // item's own slot does not count, and none counts when the server allows overlap.
            string colliding = GetCollidingSlotId(chosen, new Cuboidf(0f, 0f, 0f, footprint.Width, 1f, footprint.Length).Translate(centeroffset.X, 0f, centeroffset.Z), slotId);
            return colliding == null || ServerRules.ItemOverlapAllowed;
        }

        /// <summary>Rotates a placed item one step; reverse turns counter-clockwise.</summary>
        public bool RotateStoredItem(string slotId, IPlayer byPlayer, bool reverse, float stepDeg = 0f)
        {
            // Embedded units additionally require the player to have use access to the claim at
            // this position.
            if (IsEmbedded && byPlayer != null && !Api.World.Claims.TryAccess(byPlayer, Pos, EnumBlockAccessFlags.Use))
                return false;
            if (slotId == null || !inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) || slot == null || slot.Empty)
                return false;
            if (IsSlotLocked(slotId)) return false;
            return TryRotateItem(slotId, byPlayer, reverse, stepDeg);
        }

        /// <summary>Raises or lowers a placed item one step.</summary>
        public bool AdjustStoredItemHeight(string slotId, bool down, float stepVoxels = 0f) => AdjustStoredItemHeight(slotId, down, stepVoxels, null);

        /// <summary>
        /// Returns false when the edit is not possible here, and true when the click is consumed,
        /// including a height that was refused because it would not fit.
        /// </summary>
        public bool AdjustStoredItemHeight(string slotId, bool down, float stepVoxels, IPlayer player)
        {
            if (RefuseFreeSupportEdit(slotId)) return false;
            if (slotId == null) return false;
            if (!(inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) && slot != null) || slot.Empty)
            {
                return false;
            }

            if (IsSlotLocked(slotId)) return false;
            if (IsEmbedded && player != null
                && !Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use))
            {
                return false;
            }

            customHeightBySlot = customHeightBySlot ?? new Dictionary<string, float>();
            customHeightBySlot.TryGetValue(slotId, out float currentHeight);
            // A caller's step is clamped to 0.05 to 4 voxels, and 0 selects the default step. For
            // example, a current height of 1 raised by 0.5 gives 1.5, before PlacementHeight.Clamp
            // is applied.
            float step = stepVoxels > 0f ? GameMath.Clamp(stepVoxels, 0.05f, 4f) : PlacementHeight.Step;
            float height = PlacementHeight.Clamp(currentHeight + (down ? -step : step));

            if (freeStacks.ContainsKey(slotId))
            {
                DisplaySlotId parent = DisplaySlotId.Decode(slotId);
                DisplaySurface surface = SurfaceBehavior?.GetSurface(parent != null ? parent.SurfaceIndex : -1);
                if (surface == null) return false;
                DisplayableAttributes dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory);
                // A height that does not fit leaves the stored value unchanged but still consumes
                // the click.
                if (!FreePlacementFits(parent, dattr, ChosenRotationDeg(slotId), height, player)) return true;
            }
            else if (IsEmbedded && !EmbeddedEditFits(slotId, null, height, player)) return true;

            // Height zero removes the entry, so a reset slot is stored the same way as one never
            // raised.
            if (height == 0f) customHeightBySlot.Remove(slotId);
            else customHeightBySlot[slotId] = height;
            if (IsEmbedded) RefreshEmbeddedEffects();

            InvalidateBoxes();
            MarkMeshesDirty();
            // MarkDirty(true) comes last, after boxes and meshes are marked, so the synced state
            // carries the new height.
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Lean for a placed item, one step a motion: "sideways" changes the second
        /// tilt component, anything else the first. A lean that would not fit is
        /// refused, the same stance the rotate tool takes.
        /// </summary>
        public bool AdjustStoredItemTilt(string slotId, bool sideways, bool down, int stepDeg, IPlayer player)
        {
            if (RefuseFreeSupportEdit(slotId)) return false;
            if (!(slotId != null && inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) && slot != null) || slot.Empty) return false;
            if (IsSlotLocked(slotId)) return false;
            if (IsEmbedded && player != null
                && !Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use))
            {
                return false;
            }

            // A caller's step is clamped to 5 to 90 degrees and 0 selects the default step. The
            // sign follows the direction, so stepDeg 120 downward gives -90.
            int delta = GameMath.Clamp(stepDeg > 0 ? stepDeg : PlacementTilt.Step, 5, 90) * (down ? -1 : 1);
            var cur = ItemTilt.Of(slot.Itemstack);
            var next = sideways ? (cur.Item1, cur.Item2 + delta) : (cur.Item1 + delta, cur.Item2);
            var previous = cur;
            // The new tilt is written onto the stack before the fit test, because the fit checks
            // read it from there. The previous tilt is kept for the snapback.
            ItemTilt.Set(slot.Itemstack, next);

            bool fits;
            if (freeStacks.ContainsKey(slotId))
            {
                DisplaySlotId parent = DisplaySlotId.Decode(slotId);
                DisplaySurface surface = SurfaceBehavior?.GetSurface(parent != null ? parent.SurfaceIndex : -1);
                DisplayableAttributes dattr = surface == null ? null : BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory);
                fits = dattr != null && FreePlacementFits(parent, dattr, ChosenRotationDeg(slotId), ChosenHeightVoxels(slotId), player);
            }
            else fits = IsEmbedded
                ? EmbeddedEditFits(slotId, null, null, player)
                : RotationFits(slotId, ChosenRotationDeg(slotId));
            if (!fits)
            {
                ItemTilt.Set(slot.Itemstack, previous);
                return true;  // consumed; the blocked feedback is the snapback itself
            }

            if (IsEmbedded) RefreshEmbeddedEffects();
            InvalidateBoxes();
            MarkMeshesDirty();
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Chosen size, one notch up or down. A size that would not fit is refused
        /// and the old size restored.
        /// </summary>
        public bool AdjustStoredItemScale(string slotId, bool down, IPlayer player)
        {
            if (RefuseFreeSupportEdit(slotId)) return false;
            if (!(slotId != null && inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) && slot != null) || slot.Empty) return false;
            if (IsSlotLocked(slotId)) return false;

            if (IsEmbedded && player != null
                && !Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use))
            {
                return false;
            }

            // The same write, test and restore pattern as the tilt edit, applied to the scale
            // stored on the item.
            float current = ItemScale.Of(slot.Itemstack);
            float next = PlacementScale.Clamp(current + (down ? -PlacementScale.Step : PlacementScale.Step));
            // When the clamp pins the scale at an end of its range, nothing changes and no repaint
            // is queued.
            if (next == current) return true; // at the end of the range; consumed, no repaints

            ItemScale.Set(slot.Itemstack, next);
            bool fits;
            if (freeStacks.ContainsKey(slotId))
            {
                DisplaySlotId parent = DisplaySlotId.Decode(slotId);
                DisplaySurface surface = SurfaceBehavior?.GetSurface(parent != null ? parent.SurfaceIndex : -1);
                DisplayableAttributes dattr = surface == null ? null : BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory);
                fits = dattr != null && FreePlacementFits(parent, dattr, ChosenRotationDeg(slotId), ChosenHeightVoxels(slotId), player);
            }
            else fits = IsEmbedded
                ? EmbeddedEditFits(slotId, null, null, player)
                : RotationFits(slotId, ChosenRotationDeg(slotId));
            if (!fits)
            {
                ItemScale.Set(slot.Itemstack, current); // the gap is full at the new size
                return true;
            }

            // The player's chosen scale is remembered only after the new size is known to fit.
            ItemScale.Remember(Api, player, slot.Itemstack, next);

            if (IsEmbedded) RefreshEmbeddedEffects();
            InvalidateBoxes();
            MarkMeshesDirty();
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Core rotation + collision logic. Returns true when the click was consumed, even if
        /// the turn was blocked.
        /// </summary>
        private bool TryRotateItem(string slotId, IPlayer byPlayer, bool reverse, float stepDeg = 0f)
        {
            // Returns true even when the turn is blocked, so the click never falls through to
            // another handler.
            customRotationDegBySlot = customRotationDegBySlot ?? new Dictionary<string, float>();

            // A caller's step is clamped to 5 to 90 degrees. Otherwise the configured step is
            // used, or 22.5 when no config is loaded.
            float step = stepDeg > 0f ? GameMath.Clamp(stepDeg, 5f, 90f) : UniversalDisplayLibConfig.Current?.RotationStepDegrees ?? 22.5f;
            customRotationDegBySlot.TryGetValue(slotId, out float currentRot);
            // Adding 360 before the modulo keeps the angle in 0 to 360. For example, 0 turned back
            // by 22.5 becomes 337.5.
            float newRot = ((currentRot + (reverse ? -step : step)) + 360f) % 360f;

            // Free stacks and ordinary slots both go through RotationFits, which routes free
            // stacks on its own. Embedded units test the new turn with EmbeddedEditFits.
            if (freeStacks.ContainsKey(slotId) ? !RotationFits(slotId, newRot)
                : IsEmbedded ? !EmbeddedEditFits(slotId, newRot, null, byPlayer)
                : !RotationFits(slotId, newRot))
            {
                (byPlayer as IServerPlayer)?.SendIngameError("norotateroom", Lang.Get("universaldisplaylib:rotate-noroom"));
                return true;
            }

            // The turn is stored only after the fit test passes, so a blocked turn leaves the old
            // value in place.
            customRotationDegBySlot[slotId] = newRot;
            if (IsEmbedded) RefreshEmbeddedEffects();

            InvalidateBoxes();
            MarkMeshesDirty();

            // Persist the chosen turn.
            MarkDirty(true);

            return true;
        }

        /// <summary>
        /// Out-of-range indexes and requests that match the current state are ignored, so no event
        /// fires for a no-op.
        /// </summary>
        public void SetPaneState(int index, bool open)
        {
            if (paneStates == null || index < 0 || index >= paneStates.Length) return;
            if (paneStates[index] == open) return;
            paneStates[index] = open;
            // Opening or closing a pane changes the block's boxes, so they are rebuilt along with
            // the meshes.
            AutoBoxesAngleChanged();
            MarkMeshesDirty();
            MarkDirty(true);

            RaisePaneChanged(this, index, open);
            // Only an opened pane schedules an automatic close.
            if (open) ScheduleAutoClose(index);

            // Unless room-safe opening is on, a pane that seals its room updates the state variant.
            if (!ServerRules.RoomSafeOpening
                && SurfaceBehavior?.FrameBoxGroups is FrameBoxGroup[] groups
                && index < groups.Length && groups[index].SealsRoom)
            {
                // The state variant is synced only for frame groups marked SealsRoom, and only
                // when room-safe opening is off.
                SyncStateVariant();
            }
        }
    }
}
