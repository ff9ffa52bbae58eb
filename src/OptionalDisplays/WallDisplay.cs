/*
 * Lets a held item be set as a display against the side or underside of a block, and shows on the
 * client where it would go. Place and Target run the same checks in the same order: a handled
 * face, ground displays on, a pile block whose attributes set supportPerSurface, and then either
 * an existing per-surface pile in front of the wall or a fresh start that CanStart allows. Place
 * only changes blocks on the server; on other sides it reports the click as taken once the checks
 * pass. Target keeps one short-lived phantom pad in static fields, shared across calls, to draw
 * the highlight.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays
{
    public static class WallDisplay
    {
        // an un-placed single-slot pad, for the held piece's preview (below)
        private static BEUniversalDisplay phantom;
        /// <summary>
        /// the face and the elapsed milliseconds the phantom was made for; Target rebuilds it when
        /// either no longer matches
        /// </summary>
        private static BlockFacing phantomFace;
        private static long phantomMade;

        /// <summary>
        /// the four horizontal faces and DOWN; UP and null give false, and Place and Target both
        /// stop on false
        /// </summary>
        public static bool Handles(BlockFacing face)
        {
            return face != null && (face.IsHorizontal || face == BlockFacing.DOWN);
        }

        /// <summary>
        /// without supportPerSurface set true in the pile's json attributes this gives null, and
        /// Place and Target then do nothing
        /// </summary>
        private static Block CombinedPile(IWorldAccessor world)
        {
            Block pile = world.GetBlock(DisplayPlacementSystem.PileCode);
            return pile?.Attributes?["supportPerSurface"].AsBool(false) == true ? pile : null;
        }

        // a combined pile in front of the wall, one that keeps a slot per surface
        private static BEUniversalDisplay CombinedPileOn(IBlockAccessor ba,
                                                         BlockPos wall,
                                                         BlockFacing face)
        {
            // AddCopy moves one block along the face's normal, to the block the clicked face looks
            // into
            BlockPos at = wall.AddCopy(face);
            Block block = ba.GetBlock(at);
            if (!DisplayPlacementSystem.IsPile(block.Code)) return null;

            BEUniversalDisplay entity = ba.GetBlockEntity(at) as BEUniversalDisplay;
            // a pile without SupportPerSurface is not reused; null lets the caller look at
            // starting a new display instead
            return entity != null && entity.SupportPerSurface ? entity : null;
        }

        /// <summary>
        /// HitPosition is relative to the wall block, so subtracting the normal gives the same
        /// point relative to the block in front, e.g. hit (0.5, 0.3, 0) on a face with normal (0,
        /// 0, -1) becomes (0.5, 0.3, 1)
        /// </summary>
        private static Vec3d InFront(
            Vec3d hit,
            BlockFacing face)
        {
            return new Vec3d(
                hit.X - face.Normali.X,
                hit.Y - face.Normali.Y,
                hit.Z - face.Normali.Z);
        }

        /// <summary>
        /// refuses when the wall or the space in front already holds a display or a ground storage,
        /// or the wall block will not let the pile attach on that face; the space in front must
        /// then have a Replaceable of at least 6000 or hold only display helpers
        /// </summary>
        private static bool CanStart(IBlockAccessor ba, Block pile, BlockPos wall, BlockFacing face)
        {
            if (!Handles(face)) return false;

            BlockPos at = wall.AddCopy(face);

            // no display on a display
            if (ba.GetBlockEntity(wall) is BEUniversalDisplay ||
                ba.GetBlockEntity(at) is BEUniversalDisplay)
                return false;

            // not on or in front of a ground storage
            if (ba.GetBlockEntity(wall) is BlockEntityGroundStorage ||
                ba.GetBlockEntity(at) is BlockEntityGroundStorage)
                return false;

            // not on things like vanilla display cases and cabinets and such
            if (!ba.GetBlock(wall).CanAttachBlockAt(ba, pile, wall, face, null)) return false;

            // the space in front: open, or already a display helper
            return ba.GetBlock(at).Replaceable >= 6000 ||
                   DisplayHelpersOnly(ba, at) != null;
        }

        // the displays the bounding-boxes-only pieces at this place belong to, none of
        // them embedded (an embedded display keeps its own space)
        internal static BEUniversalDisplay[] DisplayHelpersOnly(IBlockAccessor ba,
                                                               BlockPos at)
        {
            // it must be a display helper
            var filler = ba.GetBlockEntity(at) as BEAutoBoxesFiller;
            // any block entity other than BEAutoBoxesFiller means this place is not a helper, so
            // there is nothing to share
            if (filler == null) return null;

            // with no liquid there
            if (ba.GetBlock(at, BlockLayersAccess.Fluid).Id != 0)
                return null;

            var owners = new System.Collections.Generic.List<BEUniversalDisplay>();

            // every owner must pass; one failing owner makes the whole answer null rather than
            // being left out
            foreach (var pos in filler.AllOwners())
            {
                BEUniversalDisplay owner = BEUniversalDisplay.At(ba, pos);
                // a missing owner is treated the same as an embedded one
                if (owner == null || owner.IsEmbedded) return null;

                // something that keeps its own space here
                if (owner.FramePartsIn(at)) return null;

                // only boxes of its slots
                foreach (Cuboidf box in owner.AutoBoxesAt(at))
                    if (DisplaySlotId.Decode(
                            (box as CuboidfWithId)?.Id) == null)
                        return null;

                owners.Add(owner);
            }
            // an empty list also gives null, so callers need only one check
            return owners.Count > 0 ? owners.ToArray() : null;
        }

        // box up the pieces again, now that something is embedded at this place
        internal static void Remeasure(BEUniversalDisplay[] owners)
        {
            // null is allowed because DisplayHelpersOnly returns null whenever the place is not
            // helpers-only
            if (owners == null) return;
            // owners already removed are skipped; the rest recompute their boxes around whatever
            // now stands at the place
            foreach (var owner in owners)
                if (!owner.Removed) owner.AutoBoxesAngleChanged();
        }

        /// <summary>
        /// true means the click was used: on clients once the checks pass, and on the server even
        /// when the new pile had to be taken away again; false means the wall path does not apply
        /// </summary>
        public static bool Place(IWorldAccessor world, IPlayer player,
                                 ItemSlot slot,
                                 BlockSelection sel,
                                 bool anyDisplayable)
        {
            if (sel?.Face == null ||
                !Handles(sel.Face) ||
                sel.HitPosition == null) return false;

            // the ground display feature must be on for this api, or walls take nothing
            if (!DisplayFeatures.Ground(world.Api)) return false;

            Block pile = CombinedPile(world);
            if (pile == null) return false;

            IBlockAccessor ba = world.BlockAccessor;

            // a pile that already has this surface: put into its slot there
            BEUniversalDisplay combined = CombinedPileOn(ba, sel.Position, sel.Face);
            // a negative SurfaceLookingOut means the pile has no slot facing this way, and the
            // click is not used
            if (combined != null)
            {
                int slotting = combined.SurfaceLookingOut(sel.Face);
                return slotting >= 0 && GroundStorageHook.TakesOver(slot, anyDisplayable)
                    && combined.TryPutAt(player, InFront(sel.HitPosition, sel.Face), slotting);
            }

            // only an item that supports the auto boxes starts a display
            if (!GroundStorageHook.TakesOver(slot, anyDisplayable)) return false;
            // only checked after the existing-pile case, so an existing per-surface pile is filled
            // without CanStart
            if (!CanStart(ba, pile, sel.Position, sel.Face)) return false;

            BlockPos at = sel.Position.AddCopy(sel.Face);

            // not where somebody may not build
            if (!world.Claims.TryAccess(player, at, EnumBlockAccessFlags.BuildOrBreak)) return false;

            // the placing itself is left to the server
            if (world.Side != EnumAppSide.Server) return true;

            // remember the helper displays standing there, to box them up again afterwards
            var helpers = DisplayHelpersOnly(ba, at);
            // the helpers are read first, because SetBlock puts the pile over the helper at this
            // place
            ba.SetBlock(pile.Id, at);

            if (ba.GetBlockEntity(at) is BEUniversalDisplay display)
            {
                // straight, not turned the way you are facing,
                // and the meshes were made for the angle before that
                display.MeshAngleRad = 0f;
                // the angle is set before the boxes are recomputed so they are made for 0; the
                // meshes are marked dirty because they were built for the angle before, and
                // MarkDirty(true) sends the change on
                display.AutoBoxesAngleChanged();
                display.MarkMeshesDirty();
                display.InvalidateBoxes();
                display.MarkDirty(true);

                // done after the pile exists, so the helpers box themselves around it
                Remeasure(helpers);

                // only the face it was put on
                int slotting = display.SurfaceLookingOut(sel.Face);

                // success needs both the put to succeed and the inventory to hold something
                // afterwards; otherwise the pile is taken away below
                if (slotting >= 0 && display.TryPutAt(player, InFront(sel.HitPosition, sel.Face), slotting) &&
                    !display.Inventory.Empty)
                    return true;
            }

            // it did not stand up against its surface after all, so leave nothing behind
            ba.SetBlock(0, at);
            // the helpers measure again now that the place is empty; true is still returned so the
            // click is spent
            Remeasure(helpers);
            return true;
        }

        // the pad the held item would go onto, for its highlight
        public static bool Target(ICoreClientAPI capi,
                                  ItemSlot held,
                                  BlockSelection aimed,
                                  bool anyDisplayable,
                                  out BEUniversalDisplay target,
                                  out BlockSelection onTarget)
        {
            // cleared first so that every false return leaves both outs null
            target = null;
            onTarget = null;

            if (aimed?.Face == null ||
                !Handles(aimed.Face) ||
                aimed.HitPosition == null) return false;

            if (!DisplayFeatures.Ground(capi)) return false;

            Block pile = CombinedPile(capi.World);
            if (pile == null) return false;

            IBlockAccessor ba = capi.World.BlockAccessor;

            // same spot where the item would go if you put it on the wall
            Vec3d hit = InFront(aimed.HitPosition, aimed.Face);

            // a pile that already has this surface: aim at its own pad for it
            BEUniversalDisplay combined = CombinedPileOn(ba, aimed.Position, aimed.Face);
            // an existing per-surface pile is aimed at directly, with no phantom
            if (combined != null)
            {
                int slotting = combined.SurfaceLookingOut(aimed.Face);
                if (slotting < 0 || !GroundStorageHook.TakesOver(held, anyDisplayable)) return false;

                target = combined;
                onTarget = combined.PadSelectionAt(hit, slotting);
                return onTarget != null;
            }

            // looks the same as one you can put the item on, or it would not be highlighted
            if (!GroundStorageHook.TakesOver(held, anyDisplayable)) return false;
            // the same gates as Place, so the highlight never promises a spot Place would refuse
            if (!CanStart(ba, pile, aimed.Position, aimed.Face)) return false;

            BlockPos at = aimed.Position.AddCopy(aimed.Face);
            long time = capi.World.ElapsedMilliseconds;

            // the held item's preview, so that it shows in parts instead of as whole.
            // client side only, made on sight and unticked, so it never lands anywhere.
            if (phantom == null || !phantom.Pos.Equals(at) || phantomFace != aimed.Face ||
                time - phantomMade > 1000)
            {
                // made afresh when there is none, the place or face changed, or it is more than
                // 1000 ms old, e.g. made at 5000 it is kept at 6000 and rebuilt at 6001
                phantom = BEUniversalDisplay.Phantom(capi, pile, at);
                phantomFace = aimed.Face;
                phantomMade = time;
            }

            target = phantom;
            int slot = phantom.SurfaceLookingOut(aimed.Face);
            // a phantom with no slot on this face gives no selection and so no highlight
            onTarget = slot < 0 ? null : phantom.PadSelectionAt(hit, slot);
            return onTarget != null;
        }

        // a fresh look, e.g. after a reload
        public static void Forget()
        {
            // phantomMade is left as it is; a null phantom is rebuilt on the next Target call
            // anyway
            phantom = null;
            phantomFace = null;
        }
    }
}
