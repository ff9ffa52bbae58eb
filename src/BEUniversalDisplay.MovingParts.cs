/*
 * Handles the moving parts of a display block: closing them in order, drawing items that ride on
 * them, dropping items whose surface loses its backing, a player-owned latch, close thuds and wind
 * sounds. On the server, CloseInOrder walks the FrameBoxGroups dependency links and schedules each
 * close after the closes it waits on. On the client, QueueDrawerModel collapses many requests into
 * one RebuildDrawerModel on the main thread. That rebuild swaps the renderer's opaque mesh and
 * sets _drawerItemsInAnim, and SlotInDrawerModel reads that flag to tell which items are already
 * drawn in the animated mesh. The latch state (_latched, _latchedBy, _latchedByName) is changed
 * only through ToggleLatch and is saved and loaded through WriteLatch and ReadLatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        #region Pane state

        /// <summary>
        /// Shuts <paramref name="pane"/>'s open dependents first, recursively and with a depth limit
        /// against cycles, then the pane itself once they are gone. Returns how long, in milliseconds,
        /// until the pane has finished closing. Server-side.
        /// </summary>
        int CloseInOrder(int pane, IPlayer byPlayer, int depth = 0)
        {
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
            // The depth check stops a cycle of NeedsOpen links from recursing forever, because no
            // chain without a cycle can be deeper than the number of groups.
            if (groups == null || depth > groups.Length) return 0;
            int waitForDependents = 0;
            for (int other = 0; other < groups.Length; other++)
            {
                // A dependent is any other open group whose NeedsOpen points at this pane. Each
                // one is closed first, and the longest of their close times is how long this pane
                // must wait.
                if (other == pane || groups[other].NeedsOpen != pane || !PaneOpen(other)) continue;
                waitForDependents = Math.Max(waitForDependents, CloseInOrder(other, byPlayer, depth + 1));
            }
            // With no open dependents the pane can shut at once. ShutPaneNow still refuses if a
            // dependent is open, for example one left unvisited because the depth limit was
            // reached.
            if (waitForDependents <= 0)
            {
                ShutPaneNow(pane, byPlayer);
            }
            else
            {
                // The callback checks the state again when it fires, because in the meantime the
                // block may be removed, the pane may already be shut, or a player may have
                // reopened a dependent.
                RegisterDelayedCallback(_ =>
                {
                    if (!_removed && PaneOpen(pane) && !HasOpenDependents(pane))
                        ShutPaneNow(pane, byPlayer);
                }, waitForDependents);
            }
            // Example: pane 0 has one open dependent, pane 1, which takes 1100 ms to close. Pane 1
            // shuts now and reports 1100. Pane 0 is scheduled for 1100 ms later and reports 1100
            // plus its own close time. A parent of pane 0 would wait that total.
            return waitForDependents + PaneCloseMs(pane);
        }

        private void ShutPaneNow(int pane, IPlayer byPlayer)
        {
            // These guards make the call close-only, because TogglePane never runs on a shut pane.
            // They also keep a pane from closing over a dependent that is still open.
            if (!PaneOpen(pane) || HasOpenDependents(pane)) return;
            TogglePane(pane, byPlayer);
        }

        // The time a part's close animation takes: frame count at 30 fps over its speed (authored speed ×
        // the animation-speed config), plus a small margin.
        int PaneCloseMs(int pane)
        {
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
            // An out-of-range pane, or a block without frame groups, reports 0 ms, so callers do
            // not wait for it.
            if (groups == null || pane < 0 || pane >= groups.Length) return 0;
            int frames = PaneBoxes.AnimationFrames(Api, MeasuredBlock()?.Shape, CloseAnimFor(pane));
            float speed = (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f)
                          * (groups[pane].AnimSpeed > 0 ? groups[pane].AnimSpeed : 1f);
            // Example: 30 frames at config speed 1 and authored speed 2 gives 30/30/2 = 0.5 s, so
            // 600 ms with the margin. The 0.05 floor caps a 30-frame animation at 20 000 ms plus
            // the margin, even when the speed is zero or negative.
            return (int)(frames / 30f / Math.Max(0.05f, speed) * 1000f) + 100;
        }

        /// <summary>
        /// Whether some moving surface of this block is carried by <paramref name="pane"/>.
        /// </summary>
        bool PaneCarriesSurface(int pane)
        {
            DisplaySurface[] surfaces = SurfaceBehavior?.Surfaces;
            if (surfaces == null) return false;
            foreach (DisplaySurface surface in surfaces)
                if (surface.IsMoving && surface.MovingPane == pane) return true;
            return false;
        }

        #endregion Pane state

        #region Moving surfaces: items in the animated model

        // Whether the slot's item is currently drawn as part of the animated model.
        bool SlotInDrawerModel(string slotId)
        {
            if (!_drawerItemsInAnim) return false;
            // A slot id that does not decode asks for surface -1.
            DisplaySlotId target = DisplaySlotId.Decode(slotId);
            DisplaySurface surface = SurfaceBehavior?.GetSurface(target != null ? target.SurfaceIndex : -1);
            return surface != null && surface.IsMoving;
        }

        void QueueDrawerModel()
        {
            // Only the client renders, and embedded displays and blocks with no moving surface
            // have no animated model to fill.
            if (capi == null || IsEmbedded || SurfaceBehavior?.HasMovingSurfaces != true) return;
            // The flag is swapped atomically, so calls made before the queued task runs add no
            // second task, and several changes cost only one rebuild.
            if (System.Threading.Interlocked.Exchange(ref _drawerMeshQueued, 1) == 1) return;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // The flag is cleared before the rebuild, so a change that arrives during the
                // rebuild queues a fresh one instead of being lost.
                System.Threading.Interlocked.Exchange(ref _drawerMeshQueued, 0);
                RebuildDrawerModel();
            }, "universaldisplaylib-drawer");
        }

        // Drops the saved base mesh and, if the items were drawn in the animated model, has the
        // meshes rebuilt so they are drawn the ordinary way again.
        void ForgetDrawerModel()
        {
            // Without a base mesh RebuildDrawerModel returns at once, so no further item model is
            // built until a new base mesh is saved.
            _animBaseMesh = null;
            if (_drawerItemsInAnim)
            {
                _drawerItemsInAnim = false;
                // MarkMeshesDirty is skipped once the block is removed, because there is nothing
                // left to draw.
                if (capi != null && !_removed) MarkMeshesDirty();
            }
        }

        // Builds the block's animated mesh afresh with the items on its moving surfaces bound to the
        // surfaces' joints, and uploads it in place of the renderer's opaque mesh. It always starts from
        // a copy of the saved base mesh, so items never pile up across rebuilds.
        void RebuildDrawerModel()
        {
            AnimatableRenderer renderer = animUtil?.renderer;
            MeshData baseMesh = _animBaseMesh;
            DisplaySurface[] surfaces = SurfaceBehavior?.Surfaces;
            // Every input is read once into a local, so the checks and the rest of the build use
            // the same objects.
            if (_removed || renderer == null || baseMesh == null || surfaces == null || renderer.mtmeshrefOpaque == null) return;
            if (!(SurfaceBehavior?.HasMovingSurfaces ?? false)) return;
            try
            {
                int verticesPerFace = Math.Max(1, baseMesh.VerticesPerFace);
                int faceCount = baseMesh.VerticesCount / verticesPerFace;

                var passes = baseMesh.RenderPassesAndExtraBits;
                int transparentPass = 3;
                // Only faces whose render-pass entry equals transparentPass are left out. Faces
                // past the end of the pass array, or meshes with no array, count as opaque.
                MeshData.MeshDataFilterDelegate opaqueFace = face => passes == null || face >= passes.Length || passes[face] != transparentPass;

                MeshData shape = WithoutExtras(baseMesh);
                // If WithoutExtras returned the very same instance, it is cloned anyway, so
                // OneTexturePerFace below never changes the saved base mesh.
                if (shape == baseMesh) shape = baseMesh.Clone();
                OneTexturePerFace(shape);
                MeshData combined = shape.EmptyClone();
                combined.AddMeshData(shape, opaqueFace);
                // Extras collects per-vertex data in the same order that vertices are added to
                // combined. The copies below must follow exactly the order of the AddMeshData calls,
                // or a vertex's joint data would land on a different vertex.
                var extras = new Extras(baseMesh);

                // The block's own faces keep the per-vertex data they came with.
                for (int face = 0; face < faceCount; face++)
                    if (opaqueFace(face))
                        for (int vertex = 0; vertex < verticesPerFace; vertex++)
                            extras.CopyVertex(face * verticesPerFace + vertex);

                var touched = false;

                foreach (KeyValuePair<string, ItemSlot> item in SlotsSnapshot())
                {
                    ItemSlot slot = item.Value;
                    if (slot == null || slot.Empty || slot.Itemstack.Collectible?.Code == null) continue;
                    // Floating items are left out, so they keep being drawn the ordinary way.
                    if (_floatingSlots.ContainsKey(item.Key)) continue;
                    DisplaySlotId slotId = DisplaySlotId.Decode(item.Key);
                    DisplaySurface surface = SurfaceBehavior.GetSurface(slotId != null ? slotId.SurfaceIndex : -1);
                    if (surface is not { IsMoving: true })
                    {
                        continue;
                    }
                    // The item is bound to a vertex that already sits on the surface's joint. If
                    // no such vertex exists, the item has nothing to follow.
                    int jointVertex = extras.VertexOfJoint(SurfaceJoint(surface));
                    if (jointVertex < 0)
                    {
                        // No vertex on the surface's joint: the items stay drawn the ordinary way.
                        if (!_drawerMeshWarned) Api.Logger.Warning("[UniversalDisplayLib] {0}: no joint found for the moving part around '{1}'; its items are drawn still.",
                            Block.Code, surface.ElementName);
                        _drawerMeshWarned = true;
                        // Returning here leaves the renderer's mesh and _drawerItemsInAnim as they
                        // were, so every item on this block stays drawn still, not only this one.
                        // The warning is logged once per block entity.
                        return;
                    }
                    DisplayableAttributes attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, DisplayCategoryFor(item.Key));
                    MeshData itemMesh = GetCachedItemMesh(slot) ?? (attributes == null ? null : GetOrCreateItemMesh(slot, attributes));
                    // The matrix places the item in block space as it would stand when still. The
                    // joint then carries it along with the moving part.
                    float[] matrix = BuildSlotMatrix(item.Key, slot, out DisplayableAttributes resolved, null, null, null, true);
                    if (itemMesh == null || matrix == null) continue;

                    // The item's copy, without per-vertex data, bound rigidly to the surface's joint.
                    MeshData animItem = WithoutExtras(itemMesh);
                    if (animItem == itemMesh) animItem = itemMesh.Clone();
                    animItem.MatrixTransform(matrix);
                    OneTexturePerFace(animItem);
                    combined.AddMeshData(animItem);
                    for (int vertex = 0; vertex < animItem.VerticesCount; vertex++)
                        extras.CopyVertex(jointVertex);
                    touched = true;
                }

                extras.PutOn(combined);

                MultiTextureMeshRef uploaded = capi.Render.UploadMultiTextureMesh(combined);
                MultiTextureMeshRef obsolete = renderer.mtmeshrefOpaque;
                // The new mesh is put in place before the old one is disposed, so the renderer
                // never holds a disposed reference.
                renderer.mtmeshrefOpaque = uploaded;
                obsolete?.Dispose();
                bool meshWasDrawerless = !_drawerItemsInAnim;
                _drawerItemsInAnim = true;
                // The other meshes are marked dirty only the first time items move into the
                // animated model, and only if some item did. They are then rebuilt without the
                // items that the animated mesh now draws.
                if (meshWasDrawerless && touched) MarkMeshesDirty();
            }
            catch (Exception error)
            {
                // Any failure leaves the previous opaque mesh in place, and the warning is logged
                // once per block entity.
                if (!_drawerMeshWarned) Api.Logger.Warning("[UniversalDisplayLib] {0}: could not put the drawer's items into its animated model, they are drawn still: {1}", Block?.Code, error);
                _drawerMeshWarned = true;
            }
        }

        // The joint of the nearest element, from the end of the surface's parent names, that has one.
        // 0 when there is no animator, no surface, or none of those elements has a joint.
        int SurfaceJoint(DisplaySurface surface)
        {
            AnimatorBase animator = animUtil?.animator;
            if (animator == null || surface == null) return 0;
            // The walk runs from the last parent name backwards and stops at the first joint id
            // above 0.
            for (int i = surface.ParentNames.Length - 1; i >= 0; i--)
            {
                int joint = animator.GetPosebyName(surface.ParentNames[i], StringComparison.InvariantCultureIgnoreCase)?.ForElement?.JointId ?? 0;
                if (joint > 0) return joint;
            }
            return 0;
        }

        // A copy of the mesh without its custom per-vertex data, or the mesh itself when it has none.
        static MeshData WithoutExtras(MeshData mesh)
        {
            // Callers compare the returned reference with the mesh they passed in, to tell whether
            // they still need a copy of their own.
            if (mesh.CustomInts == null && mesh.CustomFloats == null
                && mesh.CustomShorts == null && mesh.CustomBytes == null) return mesh;
            MeshData stripped = mesh.Clone();
            stripped.CustomInts = null;
            stripped.CustomFloats = null;
            stripped.CustomShorts = null;
            stripped.CustomBytes = null;
            return stripped;
        }

        // Makes every face use a single texture: the mesh's first texture id, or the block atlas's first
        // texture when it has none. Left alone when it already has an index for every face.
        void OneTexturePerFace(MeshData mesh)
        {
            int faces = mesh.VerticesCount / Math.Max(1, mesh.VerticesPerFace);
            // A mesh that already has a texture id and an index for every face is left as it is.
            if (mesh.TextureIds is { Length: > 0 } ids && mesh.TextureIndices != null && mesh.TextureIndices.Length >= faces) return;
            int id = mesh.TextureIds is { Length: > 0 } given
                ? mesh.TextureIds[0]
                : capi.BlockTextureAtlas.AtlasTextures[0].TextureId;
            mesh.TextureIds = new[] { id };
            // A new byte array is all zeros, so every face points at index 0, the single id.
            mesh.TextureIndices = new byte[faces];
        }

        /// <summary>
        /// Whether rain is falling on the glass: rain on windows is enabled, it is above freezing, there
        /// is enough precipitation, and the glass is open to the weather.
        /// </summary>
        bool RainReaches()
        {
            if (UniversalDisplayLibConfig.Current?.RainOnWindows == false) return false;
            // A missing climate reading counts as 10 degrees, so it does not stop the rain.
            float temperature = capi.World.BlockAccessor
                .GetClimateAt(Pos, EnumGetClimateMode.NowValues)?.Temperature ?? 10f;
            // Both the freezing point and the 0.05 precipitation threshold must be passed before
            // the exposure check runs.
            if (temperature <= 0f || WindWeather.PrecipitationAt(capi, Pos) <= 0.05f) return false;
            return GlassOpenToWeather(leavesCover: true, precipitation: true);
        }

        /// <summary>
        /// Whether the glass is open to the weather: with a shutter in front, whether any of its panes is
        /// open; otherwise whether the weather reaches this block.
        /// </summary>
        internal bool GlassOpenToWeather(bool leavesCover = false, bool precipitation = false)
        {
            BEUniversalDisplay shutter = ShutterInFront();
            // A shutter in front decides alone: one open pane is enough to let weather through,
            // and the flags for leaves and precipitation are not used then.
            if (shutter != null) return shutter.paneStates.Any(open => open);
            return ExposedToWeather(out _, leavesCover, precipitation);
        }

        #endregion Moving surfaces

        #region Placement & outward-facing geometry

        /// <summary>
        /// Whether each surface of this block needs the block it backs onto to hold what stands on it
        /// (block attribute <c>supportPerSurface</c>).
        /// </summary>
        internal bool SupportPerSurface =>
            Block?.Attributes?["supportPerSurface"].AsBool(false) ?? false;

        /// <summary>
        /// Whether placing this block should go by the block faces; the same as
        /// <see cref="SupportPerSurface"/>.
        /// </summary>
        internal bool PlacedByBlockFaces => SupportPerSurface;

        /// <summary>
        /// The direction a surface, and everything standing on it, points to out of this block, after
        /// the block's rotation.
        /// </summary>
        internal BlockFacing OutwardFacing(DisplaySurface surface)
        {
            (int axis, int sign) = OutwardOf(surface);
            // The surface's axis and sign become a unit offset on one axis. For example, axis 2
            // and sign -1 give z = -1.
            float x = axis == 0 ? sign : 0;
            float y = axis == 1 ? sign : 0;
            float z = axis == 2 ? sign : 0;
            // The cuboid has no size and marks a point 0.4 from the centre. Rotating it with the
            // block shows where that outward point ends up.
            Cuboidf corners = Rotated(new Cuboidf(0.5f + 0.4f * x, 0.5f + 0.4f * y, 0.5f + 0.4f * z,
                0.5f + 0.4f * x, 0.5f + 0.4f * y, 0.5f + 0.4f * z), null);
            double px = corners.X1 - 0.5, py = corners.Y1 - 0.5, pz = corners.Z1 - 0.5;
            // The largest offset from the centre picks the facing. On a tie, Y beats X and Z, and
            // X beats Z. Example: an unrotated point at z 0.1 gives pz = -0.4 and so NORTH.
            if (Math.Abs(py) >= Math.Abs(px) && Math.Abs(py) >= Math.Abs(pz))
                return py > 0 ? BlockFacing.UP : BlockFacing.DOWN;
            if (Math.Abs(px) >= Math.Abs(pz)) return px > 0 ? BlockFacing.EAST : BlockFacing.WEST;
            return pz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
        }

        /// <summary>
        /// The index of the first posed surface whose outward facing is <paramref name="face"/>, or -1.
        /// </summary>
        internal int SurfaceLookingOut(BlockFacing face)
        {
            DisplaySurface[] all = SurfaceBehavior?.Surfaces;
            if (all == null || face == null) return -1;
            foreach (DisplaySurface surface in all)
                if (surface.IsPosed && OutwardFacing(surface) == face) return surface.Index;
            return -1;
        }

        /// <summary>
        /// Whether this surface still has the block it backs onto: for a posed surface the block behind
        /// its outward facing, otherwise the block below. Always true for blocks without
        /// <c>supportPerSurface</c>.
        /// </summary>
        internal bool SurfaceHeld(DisplaySurface surface)
        {
            // Without a per-surface rule, or with no world or position to check, the surface
            // counts as held, so nothing drops.
            if (!SupportPerSurface || surface == null || Api?.World?.BlockAccessor is not IBlockAccessor accessor || Pos == null) return true;
            BlockFacing backing = surface.IsPosed ? OutwardFacing(surface).Opposite : BlockFacing.DOWN;
            BlockPos neighbourPos = Pos.AddCopy(backing);
            Block neighbour = accessor.GetBlock(neighbourPos);
            if (neighbour == null) return false;
            if (backing == BlockFacing.DOWN && FollowSupport)
            {
                // A follower is held by anything below it that has collision boxes.
                return neighbour.GetCollisionBoxes(accessor, neighbourPos) is { Length: > 0 };
            }
            // The neighbour is asked whether it can hold this block on its side that faces back
            // towards this block.
            return neighbour.CanAttachBlockAt(accessor, Block, neighbourPos, backing.Opposite);
        }

        /// <summary>Whether <paramref name="surface"/> is posed but no longer held.</summary>
        internal bool SurfaceUnheldSide(DisplaySurface surface) => SupportPerSurface && surface?.IsPosed == true && !SurfaceHeld(surface);

        /// <summary>
        /// Drops what was on any surface backing onto <paramref name="changed"/> that is no longer held.
        /// Server side.
        /// </summary>
        internal void DropUnheldSurfaces(BlockPos changed)
        {
            if (!SupportPerSurface || Api?.Side != EnumAppSide.Server) return;
            DisplaySurface[] surfaces = SurfaceBehavior?.Surfaces;
            if (surfaces == null || changed == null) return;
            bool any = false;
            foreach (DisplaySurface surface in surfaces)
            {
                // The same backing direction as in SurfaceHeld: the inward side of a posed
                // surface, or down for any other surface.
                BlockFacing facing = surface.IsPosed ? OutwardFacing(surface).Opposite : BlockFacing.DOWN;
                if (!Pos.AddCopy(facing).Equals(changed)) continue;
                // `|=` collects the results over all surfaces, so the contents-changed, sync and
                // removal steps below run once for the whole batch.
                if (!SurfaceHeld(surface)) any |= DropSurfaceItems(surface.Index);
            }
            if (!any) return;
            OnContentsChanged();
            MarkDirty(true);
            // RemoveIfEmpty comes last, after the contents change has been sent out.
            RemoveIfEmpty();
        }

        /// <summary>
        /// Spawns everything standing on one surface as item entities and empties its slots. Server side.
        /// </summary>
        bool DropSurfaceItems(int surfaceIndex)
        {
            bool dropped = false;
            // The loop goes over a snapshot, so that emptying slots of the live inventory while
            // looping is safe.
            foreach (KeyValuePair<string, ItemSlot> item in SlotsSnapshot())
            {
                ItemSlot slot = item.Value;
                if (slot == null || slot.Empty) continue;
                DisplaySlotId slotId = DisplaySlotId.Decode(item.Key);
                if (slotId == null || slotId.SurfaceIndex != surfaceIndex) continue;
                // The stack is taken from the inventory itself by key and cleared there, not
                // through the snapshot's slot.
                ItemSlot real = inv[item.Key];
                ItemStack stack = real?.Itemstack;
                if (stack == null) continue;
                real.Itemstack = null;
                // Display-only scale and tilt data is stripped from the stack before it becomes an
                // item entity.
                ItemScale.StripIfStacks(stack);
                ItemTilt.Strip(stack);
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
                customRotationDegBySlot?.Remove(item.Key);
                customHeightBySlot?.Remove(item.Key);
                // The slot's custom rotation, height and free-stack record are cleared, so the
                // next item placed in this slot starts from defaults.
                if (freeStacks.ContainsKey(item.Key)) ForgetFreeStack(item.Key);
                dropped = true;
            }
            return dropped;
        }

        /// <summary>
        /// Whether an item on another surface overlaps <paramref name="placed"/>. Items on the same
        /// surface are not checked.
        /// </summary>
        /// <param name="placed">Where the item would stand, in block space.</param>
        /// <param name="surfaceIndex">The surface it is on.</param>
        /// <param name="excludeSlot">The slot to skip.</param>
        bool OtherSurfaceItemsHit(Cuboidf placed, int surfaceIndex, KeyValuePair<string, ItemSlot>[] slots, string excludeSlot)
        {
            // When the server allows items to overlap, or there is no box to test, nothing counts
            // as a hit.
            if (ServerRules.ItemOverlapAllowed || placed == null) return false;
            foreach (KeyValuePair<string, ItemSlot> item in slots)
            {
                if (item.Value == null || item.Value.Empty || item.Key == excludeSlot) continue;
                DisplaySlotId otherId = DisplaySlotId.Decode(item.Key);
                // Items on the placed item's own surface are checked elsewhere, so only other
                // surfaces are tested here.
                if (otherId == null || otherId.SurfaceIndex == surfaceIndex) continue;
                DisplaySurface otherSurface = SurfaceBehavior?.GetSurface(otherId.SurfaceIndex);
                if (otherSurface == null) continue;
                var other = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(item.Value, otherSurface.DisplayCategory);
                if (other?.Size == null) continue;
                var otherBounds = EmbeddedBounds(otherId, otherSurface, other,
                    ItemRotationDeg(item.Key, other, otherSurface), slots, null);
                // Each other item's box is built from its surface, its displayable size and its
                // rotation, and the search returns at the first overlap.
                if (EmbeddedItemsOverlap(placed, BlockFrameBox(otherBounds, otherSurface))) return true;
            }
            return false;
        }

        public bool Latched => _latched;

        /// <summary>
        /// Whether this wind pane is currently folded flat.
        /// </summary>
        public bool FoldsFlat(int pane) => WindPane(pane) && _foldsFlat != null && pane < _foldsFlat.Length && _foldsFlat[pane];

        /// <summary>Whether this block has a part that seals the room and can be opened, and so can be latched.</summary>
        public bool CanLatch => CanOpen && (SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>()).Any(g => g.SealsRoom && !string.IsNullOrEmpty(g.AnimOpen));

        /// <summary>
        /// Whether the latch holds the part that <paramref name="boxId"/> belongs to.
        /// </summary>
        public bool LatchLocks(string boxId)
        {
            if (!_latched) return false;
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
            int pane = PaneOfBox(boxId);
            // An index past the frame groups counts as held, as does any pane that seals the room.
            if (pane >= 0) return pane >= groups.Length || groups[pane].SealsRoom;
            // A box with no pane of its own is held only when no openable group leaves the room
            // unsealed. Example: a block with a sealing door and an openable non-sealing hatch
            // does not hold such a box.
            return !groups.Any(g => !g.SealsRoom && !string.IsNullOrEmpty(g.AnimOpen));
        }

        /// <summary>
        /// Whether the latch holds this part shut.
        /// </summary>
        public bool PaneLatched(int pane)
        {
            if (!_latched) return false;
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
            // Negative or out-of-range panes count as held, like sealing ones.
            return pane < 0 || pane >= groups.Length || groups[pane].SealsRoom;
        }

        /// <summary>
        /// Whether this player may lift the latch: the player who set it, creative players, players with
        /// the controlserver privilege, or players with build access inside a land claim here.
        /// </summary>
        public bool MayUnlatch(IPlayer byPlayer)
        {
            if (!_latched) return true;
            if (byPlayer == null) return false;
            if (byPlayer.PlayerUID == _latchedBy) return true;
            if (byPlayer.WorldData?.CurrentGameMode == EnumGameMode.Creative || byPlayer.HasPrivilege(Privilege.controlserver)) return true;
            var claims = Api?.World?.Claims;
            // Outside any land claim only the latching player, creative players and operators can
            // lift the latch, because both claim tests must pass.
            return claims?.Get(Pos)?.Length > 0 && claims.TestAccess(byPlayer, Pos, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted;
        }

        static int PaneOfBox(string boxId)
        {
            if (boxId == null) return -1;
            // A part's position box.
            if (boxId.StartsWith("pane", StringComparison.Ordinal) && PaneOfBoxId(boxId, out int pane)) return pane;
            // …or one of the frame's own sections.
            if (boxId.StartsWith("frame", StringComparison.Ordinal))
            {
                int separator = boxId.IndexOf('-');
                // The digits after "frame" are read up to a '-' that comes after them. Examples:
                // "frame2-a" gives 2 and "frame3" gives 3. "frame-x" leaves "-x", which does not
                // parse, so the result is -1.
                if (int.TryParse(separator > 5 ? boxId.Substring(5, separator - 5) : boxId.Substring(5), out int legacy)) return legacy;
            }
            return -1;
        }

        /// <summary>Flips the latch. Unlatching is refused to players who may not lift it, latching while
        /// a part that seals the room is open. Server side.</summary>
        public void ToggleLatch(IPlayer byPlayer)
        {
            // Only the server changes the latch, and only on blocks that can be latched.
            if (Api?.Side != EnumAppSide.Server || !CanLatch || byPlayer == null) return;
            var serverPlayer = byPlayer as IServerPlayer;
            if (_latched)
            {
                if (!MayUnlatch(byPlayer))
                {
                    serverPlayer?.SendIngameError("latched-notyours", Lang.Get("universaldisplaylib:latched-notyours", _latchedByName ?? "?"));
                    return;
                }
                _latched = false;
                // The owner's id and name are cleared together, and both are set again only when
                // the block is latched.
                _latchedBy = _latchedByName = null;
            }
            else
            {
                // Only while every part that seals the room is shut.
                FrameBoxGroup[] sealing = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
                // Only panes that exist in both arrays are checked, so a state array shorter than
                // the group array cannot run past its end.
                if (paneStates != null && Enumerable.Range(0, Math.Min(paneStates.Length, sealing.Length)).Any(i => paneStates[i] && sealing[i].SealsRoom))
                {
                    serverPlayer?.SendIngameError("latch-shutfirst", Lang.Get("universaldisplaylib:latch-shutfirst"));
                    return;
                }
                _latched = true;
                _latchedBy = byPlayer.PlayerUID;
                _latchedByName = byPlayer.PlayerName;
            }
            // Latching plays at pitch 1 and unlatching at 1.15, within 12 blocks and at volume
            // 0.8.
            Api.World.PlaySoundAt(new AssetLocation(LatchSound), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, _latched ? 1f : 1.15f, 12f, 0.8f);
            // MarkDirty(true) sends the new latch state to clients.
            MarkDirty(true);
        }

        void WriteLatch(ITreeAttribute tree)
        {
            // Nothing is written while unlatched, and ReadLatch treats a missing key as unlatched,
            // so saving and loading keep the same state.
            if (!_latched) return;
            tree.SetBool("latched", true);
            if (_latchedBy != null) tree.SetString("latchedBy", _latchedBy);
            if (_latchedByName != null) tree.SetString("latchedByName", _latchedByName);
        }

        void ReadLatch(ITreeAttribute tree)
        {
            _latched = tree.GetBool("latched", false);
            // The owner fields are read only when the block is latched, so stale keys cannot make
            // an unlatched block look owned.
            _latchedBy = _latched ? tree.GetString("latchedBy", null) : null;
            _latchedByName = _latched ? tree.GetString("latchedByName", null) : null;
        }

        #endregion Placement, facing and latching

        #region Sound helpers

        /// <summary>
        /// Plays the closing thud for the first part that was open in <paramref name="before"/> and is
        /// shut now, once its close animation has run. Client side.
        /// </summary>
        private void PlayCloseThud(bool[] before)
        {
            if (capi == null || Pos == null || paneStates == null || UniversalDisplayLibConfig.Current?.CloseThud == false) return;
            float volume = 0.5f * (UniversalDisplayLibConfig.Current?.OpenCloseSoundVolumeValue ?? 1f);
            // A config volume of zero or less turns the thud off entirely.
            if (volume <= 0f) return;
            FrameBoxGroup[] sections = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
            for (int pane = 0; pane < paneStates.Length && pane < sections.Length; pane++)
            {
                // Only a pane that was open before and is shut now counts. Panes beyond the old
                // array are skipped.
                if (before == null || pane >= before.Length || !before[pane] || paneStates[pane]) continue;
                float speed = UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f;
                if (sections[pane].AnimSpeed > 0) speed *= sections[pane].AnimSpeed;
                // The delay waits out the close animation, limited to between 0 and 3000 ms.
                int delay = (int)Math.Clamp(AnimSeconds(CloseAnimFor(pane), speed) * 1000f, 0f, 3000f);
                // The random pitch is drawn now, and the callback plays the sound with that value
                // later.
                float pitch = SlamBodyPitch + (float)capi.World.Rand.NextDouble() * 0.1f;
                capi.Event.RegisterCallback(_ =>
                {
                    // The callback checks again, because the block may have been removed during
                    // the delay.
                    if (_removed || capi == null) return;
                    capi.World.PlaySoundAt(new AssetLocation(SlamSound),
                        Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, pitch, 16f, volume);
                }, delay);
                // Only the first pane that closed gets a thud, so several panes closing at once
                // make a single sound.
                return;
            }
        }

        #endregion Sound helpers

        #region Wind & weather hooks

        /// <summary>
        /// Has the glass rattle in the wind for nearby players. False, and nothing is played, for a frame
        /// with no glass. Server side.
        /// </summary>
        public bool WindRattle(Random rnd, float strength = 0f)
        {
            // A rattle needs glass: GlassCodes must not be empty.
            if (_removed || Api?.Side != EnumAppSide.Server || GlassCodes.Count == 0) return false;
            SendWindSound(1, strength, 12f, rnd);
            return true;
        }

        /// <summary>
        /// Has the frame creak in the wind for nearby players. False, and nothing is played, for a frame
        /// that cannot open. Server side.
        /// </summary>
        public bool WindCreak(Random rnd, float strength = 0f)
        {
            if (_removed || Api?.Side != EnumAppSide.Server || !CanOpen) return false;
            // A creak clamps negative strength to zero, while a rattle passes strength through
            // unchanged, and a creak carries 16 blocks against the rattle's 12.
            SendWindSound(0, Math.Max(0f, strength), 16f, rnd);
            return true;
        }

        /// <summary>
        /// Sends a <see cref="WindSoundPacket"/> for this block to every playing player within
        /// <paramref name="range"/> blocks.
        /// </summary>
        /// <param name="kind">1 for a rattle, 0 for a creak.</param>
        void SendWindSound(int kind, float strength, float range, Random rnd)
        {
            double ox = Pos.X + 0.5, oy = Pos.Y + 0.5, oz = Pos.Z + 0.5;
            // Only players in the Playing state who have an entity are counted. Comparing squared
            // distances against range² avoids a square root; for a 12-block range the limit is
            // 144.
            IServerPlayer[] inEarshot = Api.World.AllOnlinePlayers.OfType<IServerPlayer>()
                .Where(p => p.ConnectionState == EnumClientState.Playing && p.Entity != null
                    && p.Entity.Pos.SquareDistanceTo(ox, oy, oz) <= range * range)
                .ToArray();
            // No packet is sent when nobody is in range.
            if (inEarshot.Length == 0) return;
            // A single packet goes to every listener, so all of them get the same Seed from the
            // caller's Random.
            UniversalDisplayLibMod.ServerChannel?.SendPacket(new WindSoundPacket
            {
                X = Pos.X, Y = Pos.Y, Z = Pos.Z, Kind = kind,
                Strength = strength, Seed = rnd.Next()
            }, inEarshot);
        }

        #endregion Wind & weather hooks
    }
}
