/*
 * Attaches an embedded display to a chiselled microblock so items can sit on its top, side and
 * underside surfaces. TryFloor and TryFace read a player's aim and decide whether it lands on a
 * real surface of a chiselled block, and at what depth in sixteenths. PreviewFace and PlaceOnFace
 * then turn that depth into a surface slot, either on the real display or on a phantom used only
 * for previews. Ensure builds the real display lazily, from the tree stashed by FromTreeAttributes
 * or as empty, and server instances stay in LoadedOnServer until Finish runs. Fit checks walk
 * every cell an item box reaches, testing it against collision boxes and against other displays'
 * items. Light and particle changes the display reports are republished on the host block, and
 * Finish clears them and drops or unloads the contents exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays
{
    /// <summary>Lets a chiselled block hold an embedded display on its top, side and bottom surfaces.
    /// The behaviour lives on the microblock entity; the display itself is created lazily the first time
    /// something is put on the shelf, or when saved contents are loaded.</summary>
    public sealed class BEBehaviorChiselShelf : BlockEntityBehavior
    {
        /// <summary>Every shelf with an embedded display currently loaded on the server.</summary>
        public static readonly HashSet<BEBehaviorChiselShelf> LoadedOnServer = new HashSet<BEBehaviorChiselShelf>();

        // written on one thread and read while meshing on another, so published through a volatile field
        private volatile BEUniversalDisplay display;
        /// <summary>
        /// Block code that both the real and the phantom displays are built from; if no such block
        /// is registered, neither is ever created.
        /// </summary>
        private static readonly AssetLocation DisplayCode = new AssetLocation("chiseledblockdisplay", "chiselshelf");
        /// <summary>
        /// Saved display tree held until Api is available; Ensure consumes it and sets it back to
        /// null.
        /// </summary>
        private ITreeAttribute pending;
        // set once the host is broken, removed or unloaded; after that the behaviour does nothing
        private bool ended;

        // the phantom display used to preview placements while no real display exists yet
        private BEUniversalDisplay preview;
        /// <summary>
        /// Copy of the first three light bytes last published for the host, or null when none was
        /// published; each refresh compares against it, and it is used to clear the old light.
        /// </summary>
        private byte[] publishedLight;
        /// <summary>
        /// Particle state last published, so a change in particles alone also triggers a refresh.
        /// </summary>
        private bool publishedParticles;

        public BEBehaviorChiselShelf(BlockEntity host) : base(host)
        {
        }

        /// <summary>
        /// Reads and writes go through the volatile field, so a meshing thread sees either null or
        /// the display as assigned.
        /// </summary>
        public BEUniversalDisplay Display { get => display; private set => display = value; }

        /// <summary>Whether an upward-facing aim lands on a chiselled shelf, and the floor height in
        /// sixteenths. An aim on the top of a cell that has a chiselled block above it is treated as that
        /// block's floor; otherwise the aim must be on the real top of one of the chiselled block's own
        /// collision boxes.</summary>
        public static bool TryFloor(IWorldAccessor world, BlockSelection aim, out BEBehaviorChiselShelf shelf, out float floor)
        {
            // Both outputs are reset first, so every false return leaves them as null and 0.
            shelf = null;
            floor = 0;
            if (ChiselShelfSystem.StorageBlocked) return false;
            if (aim?.Position == null || aim.Face != BlockFacing.UP || aim.HitPosition == null) return false;
            var hit = aim.HitPosition;
            // a wall, ceiling or spot-row display with its back on this cell owns its upward face
            if (ChiselShelfSystem.EmbeddedAim(world, aim) != null) return false;
            // True only for a hit on the very top plane of the aimed cell, within its horizontal
            // extent.
            var onBoundary = double.IsFinite(hit.X) && double.IsFinite(hit.Y) && double.IsFinite(hit.Z) &&
                hit.X >= 0 && hit.X < 1 && hit.Z >= 0 && hit.Z < 1 && Math.Abs(hit.Y - 1) < 1e-4;
            // A chiselled block directly above takes this hit as its own floor, so the result
            // refers to that upper block and floor stays 0.
            var host = onBoundary ? world.BlockAccessor.GetBlockEntity(aim.Position.UpCopy()) as BlockEntityMicroBlock : null;
            if (host != null)
            {
                // the aimed cell must own the hit and have a full-height box under the aimed point
                var embedded = BEUniversalDisplay.WindowSelection(world.BlockAccessor, aim);
                // The window selection must resolve back to the aimed cell; otherwise another
                // display owns this point.
                if (embedded == null || embedded.Position?.Equals(aim.Position) != true) return false;
                var aimedBoxes = world.BlockAccessor.GetBlock(aim.Position)?.GetCollisionBoxes(
                    world.BlockAccessor, aim.Position);
                // The aimed cell needs a collision box reaching full height under the hit, so a
                // gap in its top cannot serve as the upper block's floor.
                if (aimedBoxes == null || !aimedBoxes.Any(box => box != null &&
                    hit.X >= box.X1 && hit.X <= box.X2 && hit.Z >= box.Z1 &&
                    hit.Z <= box.Z2 && Math.Abs(box.Y2 - 1) < 1e-4)) return false;
                shelf = host.GetBehavior<BEBehaviorChiselShelf>();
                return shelf != null;
            }
            // Otherwise the hit must lie strictly inside the cell, which rules out the top and
            // bottom planes.
            if (!ValidFloorHit(hit)) return false;
            var block = world.BlockAccessor.GetBlockEntity(aim.Position) as BlockEntityMicroBlock;
            shelf = block?.GetBehavior<BEBehaviorChiselShelf>();
            if (shelf == null) return false;
            // A pile in the cell above covers this top, so placing here is refused.
            if (DisplayPlacementSystem.IsPile(world.BlockAccessor.GetBlock(aim.Position.UpCopy())?.Code)) return false;
            var claimed = BEUniversalDisplay.WindowSelection(world.BlockAccessor, aim);
            if (claimed == null || claimed.Position?.Equals(aim.Position) != true) return false;
            var boxes = block.GetCollisionBoxes(world.BlockAccessor, aim.Position);
            // only a point that really is on the top of one of the block's boxes counts
            if (boxes == null || !boxes.Any(box => box != null &&
                hit.X >= box.X1 && hit.X <= box.X2 && hit.Z >= box.Z1 && hit.Z <= box.Z2 && Math.Abs(hit.Y - box.Y2) < 0.001))
                return false;
            // Floor height in sixteenths: for example, a box top at 0.5 gives 8.
            floor = (float)hit.Y * 16f;
            return true;
        }

        /// <summary>Whether a hit lies strictly inside the cell vertically and within it horizontally.</summary>
        public static bool ValidFloorHit(Vec3d hit) =>
            hit != null && double.IsFinite(hit.X) && double.IsFinite(hit.Y) && double.IsFinite(hit.Z) &&
            hit.X >= 0 && hit.X < 1 && hit.Z >= 0 && hit.Z < 1 && hit.Y > 0 && hit.Y < 1;

        /// <summary>Whether an aim on a side or bottom face lands on a chiselled shelf, and the distance of
        /// that face from the cell's wall in sixteenths. Upward faces are handed to <see cref="TryFloor"/>.
        /// A hit on the cell boundary belongs to the chiselled block on the other side of it; a hit inside
        /// the cell must lie on a face of one of the host's own collision boxes.</summary>
        public static bool TryFace(IWorldAccessor world, BlockSelection aim, out BEBehaviorChiselShelf shelf,
            out BlockFacing face, out float depth)
        {
            shelf = null;
            depth = 0;
            // The face is assigned before any check, so callers get the aimed face even on a false
            // return.
            face = aim?.Face;
            // Upward faces use the floor logic, and the floor height is returned as the depth.
            if (face == BlockFacing.UP) return TryFloor(world, aim, out shelf, out depth);
            if (ChiselShelfSystem.StorageBlocked || !ChiselFaces.Handles(face)) return false;
            if (aim.Position == null || aim.HitPosition == null) return false;
            var hit = aim.HitPosition;
            if (!(double.IsFinite(hit.X) && double.IsFinite(hit.Y) && double.IsFinite(hit.Z))) return false;
            if (ChiselShelfSystem.EmbeddedAim(world, aim) != null) return false;
            // The axis is the component the face is perpendicular to, and plane is the hit's
            // position along it; the two other components must lie in [0, 1).
            int axis = ChiselFaces.Axis(face);
            bool positive = ChiselFaces.Positive(face);
            double plane = ChiselFaces.Comp(hit, axis);
            for (int k = 0; k < 3; k++)
                if (k != axis && (ChiselFaces.Comp(hit, k) < 0 || ChiselFaces.Comp(hit, k) >= 1)) return false;
            var claimedWindow = BEUniversalDisplay.WindowSelection(world.BlockAccessor, aim);
            if (claimedWindow == null || claimedWindow.Position?.Equals(aim.Position) != true) return false;
            var boxes = world.BlockAccessor.GetBlock(aim.Position)?.GetCollisionBoxes(world.BlockAccessor, aim.Position);
            if (boxes == null) return false;
            // A boundary hit lies on the cell wall the face points out of: at 1 for east and
            // south, and at 0 for west, north and down.
            bool boundary = positive ? Math.Abs(plane - 1) < 1e-4 : Math.Abs(plane) < 1e-4;
            if (boundary)
            {
                // The aimed cell's own boxes must have a face on that wall under the point; the
                // shelf is then the chiselled block beyond that wall, and depth stays 0.
                if (!OnHostFace(boxes, plane, axis, positive, hit)) return false;
                var host = world.BlockAccessor.GetBlockEntity(aim.Position.AddCopy(face)) as BlockEntityMicroBlock;
                shelf = host?.GetBehavior<BEBehaviorChiselShelf>();
                return shelf != null;
            }
            // Interior hits must lie strictly between the cell walls.
            if (plane <= 0 || plane >= 1) return false;
            var chisel = world.BlockAccessor.GetBlockEntity(aim.Position) as BlockEntityMicroBlock;
            shelf = chisel?.GetBehavior<BEBehaviorChiselShelf>();
            // The shelf is reset so that a failed face check does not hand the behaviour to the
            // caller.
            if (shelf == null || !OnHostFace(boxes, plane, axis, positive, hit)) { shelf = null; return false; }
            // Depth is the distance from the cell wall the face points away from: an east face at
            // x 0.75 gives 12, and a west face at x 0.25 gives 16 − 4 = 12.
            depth = (float)(positive ? plane * 16 : 16 - plane * 16);
            return true;
        }

        /// <summary>
        /// Inclusive test on the two axes that run across the face; the face's own axis is skipped
        /// because OnHostFace matches it separately.
        /// </summary>
        private static bool Covers(Cuboidf box, Vec3d hit, int axis)
        {
            for (int k = 0; k < 3; k++)
                if (k != axis)
                {
                    double v = ChiselFaces.Comp(hit, k);
                    if (v < ChiselFaces.Lo(box, k) || v > ChiselFaces.Hi(box, k)) return false;
                }
            return true;
        }

        /// <summary>Whether one of the host's boxes has its face on the given plane and covers the aimed
        /// point across that face.</summary>
        private static bool OnHostFace(Cuboidf[] boxes, double plane, int axis, bool positive, Vec3d hit) =>
            boxes != null && boxes.Any(b => b != null &&
                Math.Abs((positive ? ChiselFaces.Hi(b, axis) : ChiselFaces.Lo(b, axis)) - plane) < 1e-3 &&
                    Covers(b, hit, axis));

        /// <summary>The display an aim would place into, real or phantom, with the selection it maps to.</summary>
        public bool PreviewFloor(ICoreClientAPI client, BlockSelection aim, float floor,
            out BEUniversalDisplay target, out BlockSelection selection) =>
            PreviewFace(client, aim, BlockFacing.UP, floor, out target, out selection);

        /// <summary>
        /// The real display is used once it exists; until then a phantom is created on the first
        /// call and reused, and its room check is pointed at this shelf on every call.
        /// </summary>
        public bool PreviewFace(ICoreClientAPI client, BlockSelection aim, BlockFacing face, float depth,
            out BEUniversalDisplay target, out BlockSelection selection)
        {
            target = null;
            selection = null;
            if (Display != null) target = Display;
            else
            {
                var displayBlock = Api.World.GetBlock(DisplayCode);
                if (displayBlock == null) return false;
                if (preview == null) preview = BEUniversalDisplay.EmbeddedPhantom(client, Blockentity, displayBlock);
                preview.EmbeddedRoomCheck = Fits;
                target = preview;
            }
            // A negative surface means the display has no slot for this face and depth, so nothing
            // is previewed.
            int surface = target.EmbeddedSurfaceFor(face, depth);
            if (surface < 0) return false;
            // The hit is moved into the host's frame because boundary aims come from the
            // neighbouring cell: an aim on the cell below with hit Y 1 becomes Y 0 for a host one
            // cell up.
            selection = target.PadSelectionAt(HitInHost(aim), surface);
            return selection != null;
        }

        public bool PlaceOnFloor(IPlayer player, BlockSelection aim, float floor) =>
            PlaceOnFace(player, aim, BlockFacing.UP, floor);

        public bool PlaceOnFace(IPlayer player, BlockSelection aim, BlockFacing face, float depth)
        {
            // While the player is chiselling, false is returned and this shelf does not claim the
            // interaction.
            if (GroundStorageHook.IsChiselling(player?.InventoryManager?.ActiveHotbarSlot, player)) return false;
            // Without use access the interaction is still reported as handled, but nothing is
            // placed.
            if (!Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use)) return true;
            // Placing is the point where an empty shelf first gets a real display.
            var built = Ensure();
            if (built == null) return true;
            int surface = built.EmbeddedSurfaceFor(face, depth);
            if (surface < 0) return true;
            // built.TryPutAt does the taking itself and settles its own feedback
            return built.TryPutAt(player, HitInHost(aim), surface);
        }

        /// <summary>The hit position re-expressed relative to the host block.</summary>
        private Vec3d HitInHost(BlockSelection aim) => aim.HitPosition.AddCopy(aim.Position.X - Pos.X, aim.Position.Y - Pos.Y, aim.Position.Z - Pos.Z);

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            // A tree read before Api was set is built into a display now.
            if (pending != null) Ensure();
        }

        /// <summary>Create the embedded display from whatever FromTreeAttributes stashed, or as empty the
        /// first time this shelf is used.</summary>
        public BEUniversalDisplay Ensure()
        {
            // Returns the existing display, or null once the shelf has ended or before
            // initialisation, so a display is never rebuilt after Finish.
            if (Display != null || ended || Api == null) return Display;
            var displayBlock = Api.World.GetBlock(DisplayCode);
            if (displayBlock == null) return null;
            // A null pending tree gives an empty display.
            Display = BEUniversalDisplay.Embedded(Blockentity, displayBlock, pending);
            Display.EmbeddedRoomCheck = Fits;
            // The display calls back here whenever its light or particle effects change.
            Display.EmbeddedEffectsChanged = RefreshHostEffects;
            // Only server instances are registered; Finish removes them.
            if (Api.Side == EnumAppSide.Server) LoadedOnServer.Add(this);
            pending = null;
            return Display;
        }

        private void RefreshHostEffects()
        {
            if (ended || Api == null) return;
            var host = Api.World.BlockAccessor.GetBlock(Pos);
            // The host counts as alive only if this same entity still sits at Pos on a block with
            // the same id; otherwise the display's effects are just marked stale and nothing is
            // published.
            bool alive = Api.World.BlockAccessor.GetBlockEntity(Pos) == Blockentity &&
                host != null && host.Id == Blockentity.Block.Id;
            if (!alive)
            {
                Display?.MarkEmbeddedEffectsStale();
                return;
            }
            var vanilla = host.GetLightHsv(Api.World.BlockAccessor, Pos);
            var own = Display?.CachedLightHsv;
            // The published light is the stronger of the block's own light and the display's
            // cached light.
            var strongest = ChiselShelfSystem.StrongerLight(vanilla, own);
            // an embedded light source registers the host for light propagation
            if (own?[2] > 0) EmbeddedLightPropagation.Register(Pos);
            bool particles = Display?.HasParticleEmittingItem() ?? false;
            // A refresh is needed when SameLight reports a difference or particle emission has
            // toggled.
            bool updated = !SameLight(publishedLight, strongest) || publishedParticles != particles;
            var obsolete = publishedLight;
            // Only three bytes are kept, and a missing or shorter array counts as no light.
            publishedLight = strongest == null || strongest.Length < 3 ? null :
                new[] { strongest[0], strongest[1], strongest[2] };
            publishedParticles = particles;
            if (!updated) return;
            // When the display says so, the old light is removed first; the same block id is then
            // exchanged through an accessor with relighting enabled so the new light takes effect.
            if (BEUniversalDisplay.LightMustBeCleared(obsolete, publishedLight))
                Api.World.BlockAccessor.RemoveBlockLight(obsolete, Pos);
            Api.World.GetBlockAccessor(false, true, false, false).ExchangeBlock(host.Id, Pos.Copy());
        }

        /// <summary>
        /// Two lights match when both have zero in byte 2, or when byte 2 is equal and, if lit,
        /// bytes 0 and 1 are equal too; the hue and saturation of an unlit value are ignored.
        /// </summary>
        private static bool SameLight(byte[] a, byte[] b) =>
            (a?[2] ?? 0) == (b?[2] ?? 0) && (a == null || a[2] == 0 || (a[0] == b[0] && a[1] == b[1]));

        /// <summary>Whether an item box fits at this shelf's position in the world.</summary>
        private bool Fits(Cuboidf item)
        {
            // Installed as the display's room check, so every fit test uses the shelf's own cell
            // as the owner.
            return FitsWorld(Api.World.BlockAccessor, Pos, item);
        }

        /// <summary>World fit for an owner cell. Only grounded placement supplies a ground reference.</summary>
        public static bool FitsWorld(IBlockAccessor accessor, BlockPos owner, Cuboidf item) =>
            FitsWorldCore(accessor, owner, item, false);

        /// <summary>
        /// Non-pile displays always pass here; piles also check the world while ignoring the owner
        /// cell's own boxes, since the pile rests in that cell.
        /// </summary>
        internal static bool FitsGround(BEUniversalDisplay display, Cuboidf item) =>
            !DisplayPlacementSystem.IsPile(display.Block?.Code) ||
            FitsWorldCore(display.Api.World.BlockAccessor, display.Pos, item, true);

        private static bool FitsWorldCore(IBlockAccessor accessor, BlockPos owner, Cuboidf item, bool ground)
        {
            // A null or non-finite box never fits.
            if (item == null || !(float.IsFinite(item.X1) && float.IsFinite(item.X2) &&
                float.IsFinite(item.Y1) && float.IsFinite(item.Y2) && float.IsFinite(item.Z1) &&
                float.IsFinite(item.Z2))) return false;
            // every cell the item box reaches into, ignoring a tiny margin at its edges
            int lo0 = (int)Math.Floor(item.X1 + 0.0001f), hi0 = (int)Math.Ceiling(item.X2 - 0.0001f);
            int lo1 = (int)Math.Floor(item.Y1 + 0.0001f), hi1 = (int)Math.Ceiling(item.Y2 - 0.0001f);
            int lo2 = (int)Math.Floor(item.Z1 + 0.0001f), hi2 = (int)Math.Ceiling(item.Z2 - 0.0001f);
            for (int cx = lo0; cx < hi0; cx++)
                for (int cy = lo1; cy < hi1; cy++)
                    for (int cz = lo2; cz < hi2; cz++)
                    {
                        var at = owner.AddCopy(cx, cy, cz);
                        // A cell outside the world means the item cannot fit.
                        if (!accessor.IsValidPos(at)) return false;
                        // The item box moved into that cell's local coordinates, for comparison
                        // with the cell's boxes.
                        var local = item.OffsetCopy(-cx, -cy, -cz);
                        var host = accessor.GetBlock(at);
                        var hostEntity = accessor.GetBlockEntity(at);
                        if (host == null) return false;
                        Cuboidf[] boxes;
                        // The chain picks the obstacles in this order: none for the ground owner
                        // cell, then a microblock's voxel boxes, then the boxes other owners'
                        // displays project into a filler cell (this owner excluded so it never
                        // blocks itself), then a stacked display's collision without this owner,
                        // and finally the block's ordinary boxes.
                        if (ground && cx == 0 && cy == 0 && cz == 0) boxes = Array.Empty<Cuboidf>();
                        else if (hostEntity is BlockEntityMicroBlock micro) boxes = micro.GetCollisionBoxes(accessor, at);
                        else if (hostEntity is BEAutoBoxesFiller filler)
                            boxes = filler.AllOwners().Where(pos => !pos.Equals(owner)).SelectMany(pos =>
                                BEUniversalDisplay.At(accessor, pos)?.AutoCollisionAt(at) ??
                                Array.Empty<Cuboidf>()).ToArray();
                        else if (hostEntity is BEUniversalDisplay stacked) boxes = stacked.CollisionExcept(owner);
                        else boxes = host.GetCollisionBoxes(accessor, at);
                        // Any overlap with an obstacle rejects the item.
                        if (!FitsVoxels(local, boxes ?? Array.Empty<Cuboidf>())) return false;
                        // unless the server allows it, the item must not overlap items of any other display
                        // reaching into this cell
                        if (!ServerRules.ItemOverlapAllowed)
                            foreach (var other in BEUniversalDisplay.StorageGuestsAt(accessor, at)
                                .Append(BEUniversalDisplay.At(accessor, at)).Where(be => be != null).Distinct())
                            {
                                // The owner's own display is skipped; Distinct stops a display
                                // found both as guest and as block from being tested twice.
                                if (other.Pos.Equals(owner)) continue;
                                // The item is shifted from the owner's frame into the other
                                // display's frame before the comparison.
                                if (other.EmbeddedItemsIntersect(item.OffsetCopy(
                                    owner.X - other.Pos.X, owner.Y - other.Pos.Y, owner.Z - other.Pos.Z))) return false;
                            }
                    }
            return true;
        }

        /// <summary>Whether <paramref name="item"/> stays clear of every box, with a 1/32 block inset so a
        /// box that merely touches another does not count as overlapping it.</summary>
        public static bool FitsVoxels(Cuboidf item, Cuboidf[] boxes)
        {
            // Overlap counts only past 1/32 on every axis: an item ending at x 0.5 against a box
            // starting at 0.47 is still clear, since 0.5 is not above 0.50125. A null item or
            // array never fits, while an empty array always does.
            const float inset = 0.03125f;
            if (item == null || boxes == null) return false;
            foreach (var other in boxes) if (other != null &&
                item.X2 > other.X1 + inset && item.X1 < other.X2 - inset &&
                item.Y2 > other.Y1 + inset && item.Y1 < other.Y2 - inset &&
                item.Z2 > other.Z1 + inset && item.Z1 < other.Z2 - inset) return false;
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            // A built display writes its current state; an unbuilt shelf writes back a copy of the
            // tree it still holds, so those contents are not lost.
            if (Display != null)
            {
                var attr = new TreeAttribute();
                Display.ToTreeAttributes(attr);
                tree["chiseledBlockDisplay"] = attr;
            }
            else if (pending != null) tree["chiseledBlockDisplay"] = pending.Clone();
            // the older "ugsShelf" node is read on load but never written again
            tree.RemoveAttribute("ugsShelf");
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            // The current node is preferred, with a fallback to the older one.
            pending = tree.GetTreeAttribute("chiseledBlockDisplay")?.Clone() ?? tree.GetTreeAttribute("ugsShelf")?.Clone();
            // Before initialisation the tree is only kept, and Initialize builds the display from
            // it.
            if (Api == null) return;
            // A built display is reloaded in place, from an empty tree when nothing was saved, so
            // it ends up empty.
            if (Display != null) Display.LoadEmbedded(pending ?? new TreeAttribute(), world);
            else if (pending != null) Ensure();
            // Cleared here as well in case Ensure did not build a display and consume the tree.
            pending = null;
        }

        public override bool OnTesselation(ITerrainMeshPool pool, ITesselatorAPI tesselator)
        {
            // Returning false keeps the chiselled block's own mesh; the display only adds its
            // meshes to the pool.
            Display?.AddEmbeddedMeshes(pool);
            return false;
        }

        /// <summary>Shows the info of the embedded display the player is aiming at, or else this shelf's
        /// own display.</summary>
        public override void GetBlockInfo(IPlayer player, StringBuilder text)
        {
            var claimed = BEUniversalDisplay.WindowSelection(Api.World.BlockAccessor, player?.CurrentBlockSelection);
            BEUniversalDisplay aimed = claimed?.Position == null ? null : BEUniversalDisplay.At(Api.World.BlockAccessor, claimed.Position);
            // Info comes from an embedded display under the player's aim, which may belong to
            // another cell, or else from this shelf's display; with neither, nothing is added.
            BlockEntity speak = aimed != null && aimed.IsEmbedded ? aimed : Display;
            if (speak == null) return;
            speak.GetBlockInfo(player, text);
        }

        /// <summary>
        /// Breaking and removal drop the contents, while unloading keeps them in place.
        /// </summary>
        public override void OnBlockBroken(IPlayer player = null) => Finish(drop: true);
        public override void OnBlockRemoved() => Finish(drop: true);
        public override void OnBlockUnloaded() => Finish(drop: false);

        /// <summary>Drops everything the embedded display holds at the host's centre. Server side only.</summary>
        public void DropStored()
        {
            // Does nothing without a display or on the client.
            if (Display == null || Api.Side != EnumAppSide.Server) return;
            Display.Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            // The change is signalled after emptying so the display updates.
            Display.OnContentsChanged();
        }

        private void Finish(bool drop)
        {
            // Finish runs at most once, so breaking followed by removal cannot drop the contents
            // twice.
            if (ended) return;
            ended = true;
            // The shelf is unregistered even when no display was ever built. Only server instances
            // are in the set, so only the server thread touches it.
            if (Api?.Side == EnumAppSide.Server) LoadedOnServer.Remove(this);
            if (Display == null) return;
            // clear the light this shelf published when the host goes away
            if (drop && (publishedLight?[2] ?? 0) > 0) Api.World.BlockAccessor.RemoveBlockLight(publishedLight, Pos);
            // The callback is detached before the effects are cleared, so the display no longer
            // reports to this shelf.
            Display.EmbeddedEffectsChanged = null;
            Display.ClearEmbeddedEffects();
            // Items are dropped only on the server, at the host's centre.
            if (drop && Api.Side == EnumAppSide.Server) Display.Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            if (drop) Display.OnBlockRemoved(); else Display.OnBlockUnloaded();
        }

        /// <summary>
        /// Forwarded to the display when one is built; a shelf without one stores nothing.
        /// </summary>
        public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blocks, Dictionary<int, AssetLocation> items)
        {
            Display?.OnStoreCollectibleMappings(blocks, items);
        }

        public override void OnLoadCollectibleMappings(IWorldAccessor world, Dictionary<int, AssetLocation> blocks, Dictionary<int, AssetLocation> items, int seed, bool resolveImports)
        {
            Display?.OnLoadCollectibleMappings(world, blocks, items, seed, resolveImports);
        }
    }
}
