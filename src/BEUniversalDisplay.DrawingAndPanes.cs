/*
 * Draws the items stored on a block's display surfaces and animates its panes. On the client,
 * OnTesselation calls GenerateMeshes when the meshes are flagged dirty or the block id has
 * changed, then adds each slot's item mesh at the matrix from BuildSlotMatrix. The ghost preview
 * and the drawn-item boxes use the same builder, so a preview matches the placed item. A pane
 * toggle goes from ToggleWindow to TogglePane, which on the server checks room and neighbours
 * before calling SetPaneState, and SyncStateVariant swaps the block's open or closed variant on
 * the server. EnsureAnimatorCurrent rebuilds the animator when the shape key or mesh angle
 * changes, and UpdateAnimationState starts the animation that matches each pane's state.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using UniversalDisplayLib.Reach;
using UniversalDisplayLib.Materials;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        /// <summary>
        /// Opens all animated panes if any of them is closed, otherwise closes them all. Once latched, panes that
        /// seal a room are left out.
        /// </summary>
        public void ToggleWindow(IPlayer? byPlayer = null)
        {
            // Without a surface behaviour the group list is empty and nothing toggles.
            // ClampPaneStatesToBlock is called when the state array is shorter than the group
            // list, and the Min below still guards both arrays if it stays shorter.
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
            if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
            // Only groups with an open animation take part, and once _latched is set, groups
            // flagged SealsRoom are also skipped.
            int[] sealing = Enumerable.Range(0, Math.Min(groups.Length, paneStates.Length))
                .Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen) && (!_latched || !groups[i].SealsRoom)).ToArray();
            // Any closed pane means all chosen panes open, and they only close together once all
            // are open. E.g. states [open, closed] give anyClosed true, so only pane 1 is toggled.
            // With no chosen panes nothing happens.
            bool anyClosed = sealing.Any(i => !paneStates[i]);
            // Each pane goes through TogglePane, so the server-side refusals apply per pane and
            // some panes may stay as they were.
            foreach (int i in sealing)
                if (paneStates[i] != anyClosed) TogglePane(i, byPlayer);
        }

        /// <summary>
        /// Flips pane `index` between open and closed. On the server the flip is refused when the pane can't be used,
        /// when opening has no room (neither the normal nor the fallback motion), or when an open neighbour is in the way
        /// of closing; closing a pane with open dependents closes them in order first.
        /// </summary>
        public void TogglePane(int index, IPlayer? byPlayer = null)
        {
            FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
            // Negative or too-large indices, and a block without groups, are ignored without any
            // message.
            if (groups == null || index < 0 || index >= groups.Length) return;
            FrameBoxGroup group = groups[index];
            // A group with no open box, no closed box and no open animation has nothing to toggle.
            if (group.OpenFrameBox == null && group.ClosedFrameBox == null && string.IsNullOrEmpty(group.AnimOpen)) return;
            // The state array is clamped first, and if the index still falls outside it the call
            // returns.
            if (index >= paneStates.Length) ClampPaneStatesToBlock();
            if (index >= paneStates.Length) return;
            // The checks below run only when Api is on the server side, so on the client the flip
            // goes straight to SetPaneState. A closed pane that PaneUsable rejects stays closed.
            if (Api?.Side == EnumAppSide.Server && !paneStates[index] && !PaneUsable(index)) return;
            // Closing a pane that has open dependents hands over to CloseInOrder and returns, so
            // this pane's own flip is left to that call.
            if (Api?.Side == EnumAppSide.Server && paneStates[index] && HasOpenDependents(index)) { CloseInOrder(index, byPlayer); return; }
            // Opening: prefer the natural motion, else the block's fallback motion, else refuse.
            if (Api?.Side == EnumAppSide.Server && !paneStates[index])
            {
                (string, string)? fallback = base.Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(index);
                // The natural open animation wins when it has room, and the fallback flag is then
                // cleared. Only otherwise is the fallback's first animation tried and the flag
                // set. If neither fits, the player gets a localised error and the state is
                // unchanged.
                if (HasRoomToOpen(index, groups[index].AnimOpen, byPlayer)) SetFallback(index, false);
                else if (fallback.HasValue && HasRoomToOpen(index, fallback.Value.Item1, byPlayer)) SetFallback(index, true);
                else { (byPlayer as IServerPlayer)?.SendIngameError("reach-blocked", Lang.Get("universaldisplaylib:reach-blocked")); return; }
            }
            // Closing: refuse while an open pane of another group is in the way.
            else if (Api?.Side == EnumAppSide.Server && paneStates[index] && OpenNeighbourInTheWay(index)) { (byPlayer as IServerPlayer)?.SendIngameError("reach-closeblocked", Lang.Get("universaldisplaylib:reach-closeblocked")); return; }

            // Reached only when no check above returned. The new state is the negation of the
            // current one.
            SetPaneState(index, !paneStates[index]);
        }

        /// <summary>
        /// Server only: swaps the block for its "state" open/closed variant so it matches whether any sealing pane is
        /// open, carrying this entity's full state over to the new block entity.
        /// </summary>
        private void SyncStateVariant()
        {
            // Only the server swaps blocks, and only blocks that have a "state" variant are
            // handled.
            if (Api?.Side != EnumAppSide.Server || Block.Variant["state"] == null) return;
            // One open sealing pane makes the wanted variant "open". The variant is "closed" only
            // when every sealing pane is closed.
            string desired = IsAnySealingPaneOpen ? "open" : "closed";
            if (Block.Variant["state"] == desired) return;
            // A null result or the same block id means there is no distinct variant to swap to, so
            // the swap is skipped.
            Block target = Api.World.GetBlock(Block.CodeWithVariant("state", desired));
            if (target == null || target.Id == Block.Id) return; // no such variant (custom shapes) -> nothing to do
            // The state is serialised before the swap so that it can be handed to whichever entity
            // sits at Pos afterwards.
            ITreeAttribute tree = new TreeAttribute();
            ToTreeAttributes(tree); // our full state
            // The swap goes through this accessor, and the entity at Pos is read back from it
            // right after the exchange.
            IBlockAccessor ba = Api.World.GetBlockAccessor(false, true, false, false);
            ba.ExchangeBlock(target.Id, Pos);
            BEUniversalDisplay? newBe = ba.GetBlockEntity(Pos) as BEUniversalDisplay; // the NEW entity that the swap just created or reused
            // Only a different entity receives the saved state, a light-cache update and a dirty
            // mark. In both cases MatchFillerLight then runs on the display entity found at Pos,
            // or on this one when none is found.
            if (newBe != null && newBe != this) { newBe.FromTreeAttributes(tree, Api.World); newBe.UpdateLightCache(); newBe.MarkDirty(true); }
            (ba.GetBlockEntity(Pos) as BEUniversalDisplay ?? this).MatchFillerLight();
        }

        /// <summary>
        /// Turns element names into selective element paths: a name that already ends in "/*" (or is "*") stays,
        /// any other gets "/*" appended. Null or empty input gives null.
        /// </summary>
        static string[]? ToSelectiveElementPaths(string[]? elementNames)
        {
            // Null and empty input both give null, so the tesselation metadata gets no selective
            // list.
            if (elementNames == null || elementNames.Length == 0) return null;
            string[] paths = new string[elementNames.Length];
            for (int i = 0; i < elementNames.Length; i++)
            {
                string n = elementNames[i];
                paths[i] = (n.EndsWith("/*", StringComparison.Ordinal) || n == "*") ? n : n + "/*";
            }
            return paths;
        }

        // The animator is rebuilt when this key (block shape plus material key) changes.
        private string? ResolveAnimatorShapeKey()
        {
            // A missing materials behaviour adds an empty key, so the result then depends on the
            // shape alone. E.g. a shape base S with material key "oak" gives "block:" + S +
            // "|oak".
            string matKey = base.GetBehavior<BEBehaviorMaterials>()?.Key ?? "";
            return "block:" + (string?)base.Block.Shape?.Base + "|" + matKey;
        }

        // Materials count as ready when there is no materials behaviour, when it has types, or after waiting a few frames.
        private bool MaterialsReady
        {
            get
            {
                // Without a materials behaviour there is nothing to wait for.
                BEBehaviorMaterials? mats = base.GetBehavior<BEBehaviorMaterials>();
                if (mats == null) return true;
                if (mats.Types.Count > 0) return true;
                // With no types yet, readiness is reached only once _variantWaitTicks exceeds 8.
                return _variantWaitTicks > MaxVariantWaitTicks;
            }
        }

        /// <summary>
        /// Rebuilds the animator when the shape key or the mesh angle changed, and drops it when the block doesn't
        /// animate. Returns whether the animator was rebuilt.
        /// </summary>
        private bool EnsureAnimatorCurrent()
        {
            // Animators are only built on the client, because capi is needed.
            if (capi == null || base.Block == null) return false;
            // When the block doesn't animate, the drawer model, the tick renderer and the animator
            // are released. The key and angle are reset to null and NaN, so a later return to
            // animating rebuilds from scratch.
            if (!Animates)
            {
                if (animUtil != null)
                {
                    ForgetDrawerModel();
                    ReleaseAnimTick();
                    animUtil.Dispose();
                    animUtil = null;
                    _animatorShapeKey = null;
                    _animatorAngleRad = float.NaN;
                }
                return false;
            }
            // Waiting for materials keeps the animator from being built with a material key that
            // is about to change.
            if (!MaterialsReady) return false;
            bool shapeChanged = ResolveAnimatorShapeKey() != _animatorShapeKey;
            // NaN means no animator has been built yet. Otherwise only a change above 0.001 rad
            // counts, e.g. going from 0 to 1.5708 after a quarter turn triggers a rebuild.
            bool angleChanged = float.IsNaN(_animatorAngleRad) || Math.Abs(_animatorAngleRad - MeshAngleRad) > 0.001f;
            if (!shapeChanged && !angleChanged) return false;
            // After a rebuild the wobbles are cleared, and the next UpdateAnimationState snaps the
            // panes to their states instead of playing the animations.
            InitializeAnimator();
            ForgetWobbles();
            _snapNextAnimationUpdate = true;
            return true;
        }

        /// <summary>
        /// Whether any frame box group on this block has both an open and a close animation. Cached per block id.
        /// </summary>
        bool Animates
        {
            get
            {
                // Recomputed only when the block id differs from the cached one, e.g. after a
                // variant swap changes Block.
                if (_animatesBlockId != Block.Id)
                {
                    FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
                    // A group needs both an open and a close animation, so one with only AnimOpen
                    // doesn't make the block animate.
                    _animates = groups != null && groups.Any(group => !string.IsNullOrEmpty(group.AnimOpen) && !string.IsNullOrEmpty(group.AnimClose));
                    _animatesBlockId = Block.Id;
                }
                return _animates;
            }
        }

        /// <summary>Replaces the animator's own once-per-frame tick with our PaneAnimTicker.</summary>
        void TakeOverAnimTick()
        {
            if (capi == null || animUtil == null) return;
            // The animator's own renderer is removed before PaneAnimTicker is registered at the
            // same Opaque stage, so only the ticker drives the animator.
            capi.Event.UnregisterRenderer(animUtil, EnumRenderStage.Opaque);
            _animTicker = new PaneAnimTicker(animUtil, this);
            capi.Event.RegisterRenderer(_animTicker, EnumRenderStage.Opaque, "universaldisplaylib-panetick");
        }
        void ReleaseAnimTick()
        {
            // Does nothing when no ticker is registered, so it can run before every rebuild.
            if (_animTicker == null) return;
            capi?.Event.UnregisterRenderer(_animTicker, EnumRenderStage.Opaque);
            _animTicker = null;
        }
        private void InitializeAnimator()
        {
            if (capi == null || base.Block == null) return;
            // The key and angle of what is about to be built.
            _animatorShapeKey = ResolveAnimatorShapeKey();
            _animatorAngleRad = MeshAngleRad;
            // The old ticker and drawer model are released and the old animator disposed before
            // the new animator is created and its tick is taken over.
            ReleaseAnimTick();
            ForgetDrawerModel();
            animUtil?.Dispose();
            animUtil = new BlockEntityAnimationUtil(capi, this);
            TakeOverAnimTick();
            try
            {
                // An optional list of animated element names from the block attributes. It becomes
                // the selective element list below.
                string[]? animatedElementsNames = Block.Attributes?["animatedElements"].AsArray<string>(null, "game");
                // The shape's base path gets the "shapes/" prefix and the ".json" suffix, each
                // added only if missing.
                AssetLocation? assetLoc = base.Block.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                Shape? entityShape = assetLoc == null ? null : (capi.Assets.TryGet(assetLoc, true)?.ToObject<Shape>());
                string stateKey = "universaldisplaylib-" + Block.Code;
                // Without a shape, a warning is logged and the new animator is left without an
                // initialised mesh. No base mesh or drawer model is rebuilt.
                if (entityShape == null)
                {
                    Api.Logger.Warning("[UniversalDisplayLib] No animation shape for {0}; panes will not animate.", Block.Code);
                    return;
                }
                ITexPositionSource texSource = BuildBlockTextureSource(entityShape);
                // Surface elements are left out of the animated mesh. When a list of animated
                // elements is given, only those elements are tesselated.
                TesselationMetaData meta = new TesselationMetaData()
                {
                    TexSource = texSource,
                    IgnoreElements = (SurfaceBehavior?.SurfaceElementNames ?? Array.Empty<string>()).ToArray(),
                    SelectiveElements = ToSelectiveElementPaths(animatedElementsNames)
                };
                MeshData baseMesh = animUtil.CreateMesh(Block.Code.ToString(), entityShape, out Shape nowTesselatedShape, texSource, meta);
                // The Y rotation is the mesh angle in degrees, so the animated parts face the same
                // way as the block mesh drawn in OnTesselation.
                animUtil.InitializeAnimator(stateKey, baseMesh, nowTesselatedShape, new Vec3f(0, MeshAngleRad * GameMath.RAD2DEG, 0), EnumRenderStage.Opaque);
                _animBaseMesh = baseMesh;
                RebuildDrawerModel();
            }
            catch (Exception e)
            {
                // Only the message is logged. The key and angle set above keep this failure from
                // repeating every frame.
                Api.Logger.Error("[UniversalDisplayLib] Error initializing animation for {0}: {1}", Block?.Code, e.Message);
            }
        }

        // Keep in-game panes aligned with block-state animations.
        private void UpdateAnimationState()
        {
            if (animUtil == null) return;
            FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
            if (groups == null) return;
            // The snap flag is read and cleared here, so it affects this one update only.
            bool snap = _snapNextAnimationUpdate;
            _snapNextAnimationUpdate = false;
            // A snap (a reconcile, not something the player watches) ignores the animation speed setting;
            // >= 1000 is effectively instantaneous.
            float animSpeed = snap ? 1000f : (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f);
            // Only groups that also have an entry in paneStates are processed.
            for (int i = 0; i < groups.Length && i < paneStates.Length; i++)
            {
                FrameBoxGroup group = groups[i];
                if (string.IsNullOrEmpty(group.AnimOpen) || string.IsNullOrEmpty(group.AnimClose)) continue; // not an aperture
                if (WobbleHolds(i)) continue; // mid-slam, mid-flip, or mid-settle — see WobbleHolds
                // The wanted animation follows the pane's state, and the opposite animation is
                // stopped if it is running.
                string openAnim = OpenAnimFor(i), closeAnim = CloseAnimFor(i);
                string wantedAnim = paneStates[i] ? openAnim : closeAnim;
                string otherAnim = paneStates[i] ? closeAnim : openAnim;
                if (animUtil!.activeAnimationsByAnimCode.ContainsKey(otherAnim)) animUtil!.StopAnimation(otherAnim);
                // Any other animation of this pane that is still running is stopped, so only the
                // wanted one remains.
                foreach (string stale in AllAnimsFor(i))
                    if (stale != wantedAnim && stale != otherAnim
                        && animUtil!.activeAnimationsByAnimCode.ContainsKey(stale)) animUtil!.StopAnimation(stale);
                // An animation that is already playing is not restarted.
                if (animUtil!.activeAnimationsByAnimCode.ContainsKey(wantedAnim)) continue;
                // A rattle, or a fast slam while closing, plays five times as fast; a haunted open plays slowly.
                float speedMult = (!snap && !_rattle && _hauntOpenSeen == i && paneStates[i]) ? HauntOpenSpeedFactor
                                : (!snap && (_rattle || (_slamFast && !paneStates[i]))) ? SlamSpeedFactor
                                : 1f;
                // E.g. with a config speed of 2, a fast slam while closing gives 2 × 5 = 10, and a
                // group AnimSpeed of 0.5 brings it to 5. A snap stays at 1000, since the group
                // speed is skipped.
                float speed = animSpeed * speedMult;
                if (!snap && groups[i].AnimSpeed > 0f && groups[i].AnimSpeed != 1f) speed *= groups[i].AnimSpeed;
                // Ease-in and ease-out scale inversely with speed: they are 10000 at speed 1 and
                // 10 at speed 1000. The animation blends additively at full weight.
                animUtil!.StartAnimation(new AnimationMetaData() {
                    Animation = wantedAnim, Code = wantedAnim,
                    AnimationSpeed = speed, EaseInSpeed = 10000f / speed, EaseOutSpeed = 10000f / speed,
                    Weight = 1.0f, BlendMode = EnumAnimationBlendMode.Add });
            }
        }

        /// <summary>
        /// Marks the item meshes for regeneration; on the client the block is also marked dirty so it is re-tesselated.
        /// </summary>
        public void MarkMeshesDirty()
        {
            // Only the flag is cleared here. The meshes are rebuilt in the next OnTesselation.
            meshesGenerated = false;
            if (Api?.Side == EnumAppSide.Client)
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Without a client API nothing is added to the mesher.
            if (capi == null) return false;
            _leftOutDrawn = _leftOutVersion; // this frame draws the left-out list as it is now

            // The stacks are resolved to their blocks or items before any mesh is looked up.
            inv.ResolveBlocksOrItems();
            int bid = Block.Id;
            if (_meshBlockId != bid) // the base block changed: meshes and boxes must be rebuilt
            {
                _meshBlockId = bid;
                meshesGenerated = false;
                InvalidateBoxes();
            }
            // The drawer model is queued only on the pass that actually produced meshes.
            // GenerateMeshes returns early while materials or textures aren't ready, which leaves
            // the flag false for the next pass.
            bool wasUngenerated = !meshesGenerated;
            if (!meshesGenerated) GenerateMeshes();
            if (wasUngenerated && meshesGenerated) QueueDrawerModel();

            foreach (KeyValuePair<string, ItemSlot> entry in SlotsSnapshot())
            {
                ItemSlot slot = entry.Value;
                if (slot.Empty || slot.Itemstack?.Collectible?.Code == null) continue;
                // Floating slots and slots drawn by the drawer model are skipped here.
                if (_floatingSlots.ContainsKey(entry.Key)) continue;
                if (SlotInDrawerModel(entry.Key)) continue; // the drawer model draws it
                // A matrix missing from TfMatrices is built and cached here without a slot list,
                // e.g. for a slot filled after the last GenerateMeshes. A slot whose matrix can't
                // be built is skipped.
                if (!TfMatrices.TryGetValue(entry.Key, out float[]? tfMatrix))
                {
                    tfMatrix = BuildSlotMatrix(entry.Key, slot, out _);
                    if (tfMatrix == null) continue;
                    TfMatrices[entry.Key] = tfMatrix;
                }
                // On a cache miss the mesh is built from the slot's displayable attributes, and
                // its measured size is recorded through MeasuredNew.
                MeshData? itemMesh = GetCachedItemMesh(slot);
                if (itemMesh == null)
                {
                    DisplayableAttributes? dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, DisplayCategoryFor(entry.Key));
                    if (dattr != null) itemMesh = GetOrCreateItemMesh(slot, dattr);
                    if (itemMesh != null) MeasuredNew(slot, DisplayCategoryFor(entry.Key), itemMesh);
                }
                if (itemMesh != null) mesher.AddMeshData(itemMesh, tfMatrix, 1);
            }

            // An item drawn larger than its box: drop the cached boxes so they are rebuilt.
            if (_itemBoxNeedsMesh)
            {
                // Clearing both cached box lists forces them to be recomputed on their next use.
                _itemBoxNeedsMesh = false;
                _padOnlyBoxes = null;
                _allBoxes = null;
            }

            // The block mesh turns about the cell centre on X and Z, so any yaw keeps it inside
            // the block. Embedded displays don't draw it.
            if (blockMesh != null && !IsEmbedded)
            {
                float[] blockMatrix = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateY(MeshAngleRad).Translate(-0.5f, 0f, -0.5f).Values;
                mesher.AddMeshData(blockMesh, blockMatrix, 1);
            }

            return true;
        }

        /// <summary>
        /// Decides where a held item would land if placed at the aimed slot, at which rotation, and whether that is allowed.
        /// </summary>
        public bool TryResolveStackTarget(DisplaySlotId aimed, DisplayableAttributes heldAttr, out DisplaySlotId target, out float rotDeg, out bool allowed)
            => TryResolveStackTargetOn(aimed, heldAttr, out target, out rotDeg, out allowed, null);

        /// <summary>
        /// Like <see cref="TryResolveStackTarget"/>, but also takes the block selection (for free stacking) and the player.
        /// Otherwise the target is the first empty slot at or above the aimed one.
        /// </summary>
        public bool TryResolveStackTargetOn(DisplaySlotId aimed, DisplayableAttributes heldAttr, out DisplaySlotId target, out float rotDeg, out bool allowed, BlockSelection? selection = null, IPlayer? player = null)
        {
            // Float stacking is tried first, then free stacking, which needs a selection, and
            // otherwise the column rule below applies.
            if (TryResolveFloatStack(aimed, heldAttr, player, out target, out rotDeg, out allowed)) return true;
            if (FreeStackingEnabled && selection != null)
                return TryResolveFreeStack(aimed, heldAttr, selection, player ?? (Api as ICoreClientAPI)?.World.Player, out target, out rotDeg, out allowed);
            // These defaults are what a missing surface or a missing size returns, together with
            // false.
            target = aimed;
            rotDeg = 0f;
            allowed = false;
            DisplaySurface? surface = SurfaceBehavior?.GetSurface(aimed?.SurfaceIndex ?? -1);
            if (surface == null || heldAttr?.Size == null) return false;
            // Climb to the first free slot so the fit test uses the layer the item would actually land on.
            while (true)
            {
                // The climb stops at the first id that is absent from the inventory or empty. E.g.
                // with heights 0 and 1 filled, the target climbs from 0 to 2.
                if (!inv.SlotsByslotId.TryGetValue(target.Encoded, out ItemSlot? higher) || higher == null || higher.Empty) break;
                target = target.UpCopy();
            }
            // A pending rotation from PlacementRotation takes precedence over the rotation chosen
            // for the aimed slot.
            rotDeg = PlacementRotation.HasPending(Api, null) ? PlacementRotation.For(Api, null) : ChosenRotationDeg(aimed!.Encoded);
            // Only Ground items are allowed, their base height must stay below the surface height
            // unless stacking is unbounded, and their footprint must fit at the target with this
            // rotation. Returning true means a target was resolved, whatever allowed says.
            allowed = heldAttr.Behavior == EnumDisplayableBehavior.Ground
                      && (UnboundedStacking || StackBaseY(target, surface, heldAttr) < surface.Size.Height)
                      && StackTargetFits(target, surface, heldAttr, rotDeg);
            return true;
        }

        // The world box of a drawn item, from its cached mesh and its slot matrix; null when nothing is cached.
        private Cuboidf? DrawnItemBox(string slotId, ItemSlot slot, KeyValuePair<string, ItemSlot>[]? slots)
        {
            // Uses only the cached mesh, so a box query never builds a mesh.
            MeshData? mesh = GetCachedItemMesh(slot);
            if (mesh == null) return null;
            float[]? matrix = BuildSlotMatrix(slotId, slot, out _, null, slots);
            return matrix == null ? null : MeshBounds(mesh, matrix);
        }

        /// <summary>
        /// An extent stored here is used by MeshBounds instead of one computed on demand. Entries
        /// are keyed by the mesh object.
        /// </summary>
        internal static void SetMeshExtent(MeshData mesh, float[] extent) => meshExtents.AddOrUpdate(mesh, extent);

        /// <summary>
        /// The axis-aligned box of a mesh after transforming it by `matrix`: the eight corners of the mesh's extent
        /// (its visible extent when known, else the raw vertex extent) are transformed and bounded.
        /// </summary>
        public static Cuboidf? MeshBounds(MeshData mesh, float[] matrix)
        {
            // Null inputs and meshes without vertices give null.
            if (mesh?.xyz == null || mesh.VerticesCount == 0 || matrix == null) return null;
            // Computed once per mesh and then reused. The visible extent is preferred, and the raw
            // vertex extent is used when it gives null.
            float[] extent = meshExtents.GetValue(mesh, m => VisibleExtent.Of(m) ?? RawExtent(m));
            float[] min = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] max = { float.MinValue, float.MinValue, float.MinValue };
            // Bounding the eight transformed corners gives a box that contains the mesh. Under
            // rotation this box can be larger than the mesh's tight bounds.
            float[] xs = { extent[0], extent[3] }, ys = { extent[1], extent[4] }, zs = { extent[2], extent[5] };
            foreach (float x in xs)
                foreach (float y in ys)
                    foreach (float z in zs)
                        for (int axis = 0; axis < 3; axis++)
                        {
                            // The matrix is column-major: elements 0..2, 4..6 and 8..10 are the
                            // basis columns and 12..14 the translation. E.g. a pure translation by
                            // (1, 0, 0) maps the corner (0, 0, 0) to (1, 0, 0).
                            float v = matrix[axis] * x + matrix[4 + axis] * y + matrix[8 + axis] * z + matrix[12 + axis];
                            min[axis] = Math.Min(min[axis], v);
                            max[axis] = Math.Max(max[axis], v);
                        }
            return new Cuboidf(min[0], min[1], min[2], max[0], max[1], max[2]);
        }

        // Min (0..2) and max (3..5) of all vertex positions.
        private static float[] RawExtent(MeshData m)
        {
            // Starting from the extreme values lets the first vertex replace them. MeshBounds
            // returns before this for meshes without vertices.
            float[] extent = { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            for (int vertex = 0; vertex < m.VerticesCount; vertex++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    float v = m.xyz[vertex * 3 + axis];
                    if (v < extent[axis]) extent[axis] = v;
                    if (v > extent[axis + 3]) extent[axis + 3] = v;
                }
            }
            return extent;
        }

        /// <summary>
        /// The box a held item would occupy if placed at `slotId` with `rotDeg`; null for items outlined by size or
        /// when no preview can be built.
        /// </summary>
        public Cuboidf? GhostBox(string slotId, ItemSlot heldSlot, DisplayableAttributes dattr, float rotDeg)
        {
            // Items whose outline comes from their size get no mesh box here.
            if (BlockBehaviorDisplaySurfaces.OutlineFromSize(heldSlot, DisplayCategoryFor(slotId))) return null;
            if (!TryBuildGhost(slotId, heldSlot, dattr, rotDeg, out MeshData? mesh, out float[]? tf) || tf == null) return null;
            return MeshBounds(mesh!, tf);
        }

        /// <summary>
        /// The mesh and matrix a held item would draw with at this slot and rotation, built with the same builder
        /// OnTesselation uses, so the preview and the placed item match.
        /// </summary>
        public bool TryBuildGhost(string slotId, ItemSlot heldSlot, DisplayableAttributes dattr, float rotDeg,
            out MeshData? mesh, out float[]? matrix)
        {
            mesh = null;
            // The matrix is built first, with the candidate rotation and the player's placement
            // height, so an unusable slot returns before any mesh is created.
            matrix = BuildSlotMatrix(slotId, heldSlot, out _, rotDeg, null, PlacementHeight.For(Api, (Api as ICoreClientAPI)?.World.Player));
            if (matrix == null) return false;
            mesh = GetOrCreateItemMesh(heldSlot, dattr);
            // The mesh's size is measured for this slot's display category, the same way as for
            // placed items.
            if (mesh != null) MeasuredItemSizes.Measure(Api as ICoreClientAPI, heldSlot, DisplayCategoryFor(slotId), mesh, IsStandInMesh(heldSlot));
            return mesh != null;
        }

        /// <summary>
        /// The world matrix placing a normalized (1×1×1 at origin) model into slot `slotId`'s cell, or null when the
        /// slot is empty or has no surface or displayable attributes.
        /// </summary>
        // rotationOverrideDeg: replaces the slot's own item rotation when given.
        // heightOverrideVoxels: a candidate rest height to test instead of the slot's own.
        // localOnly: passed to PlacedFrame.
        private float[]? BuildSlotMatrix(string slotId, ItemSlot slot,
            out DisplayableAttributes? dattr, float? rotationOverrideDeg = null,
            KeyValuePair<string, ItemSlot>[]? slots = null, float? heightOverrideVoxels = null, bool localOnly = false)
        {
            // dattr is cleared first so that every early return leaves it defined.
            dattr = null;
            if (SurfaceBehavior == null || slot.Empty || slot.Itemstack?.Collectible?.Code == null) return null;
            DisplaySlotId id = DisplaySlotId.Decode(slotId);
            DisplaySurface? surface = SurfaceBehavior.GetSurface(id?.SurfaceIndex ?? -1);
            if (surface == null) return null;
            // Surfaces without a display category are treated as "shelf".
            dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
            if (dattr == null) return null;

            Vec3f surfaceOrigin = surface.VoxelPosition;
            Vec3f centreOffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(dattr.Size);
            // SlotRestY gives the height in voxels that the item rests at, and
            // heightOverrideVoxels replaces it when a candidate height is tested.
            float restY = SlotRestY(id, surface, dattr, slots, heightOverrideVoxels);
            float rotDeg = rotationOverrideDeg ?? ItemRotationDeg(slotId, dattr, surface);
            // The third floating value is added to the yaw, and the pitch, roll and offsets are
            // applied further down.
            var (floatTiltX, floatTiltZ, floatSpinDeg, floatNudgeX, floatNudgeZ) = FloatPose(id, slots);
            rotDeg += floatSpinDeg;
            var (tiltAngles, tiltRaise, tiltSink) = TiltPose(slot, surface, dattr);
            float totalYaw = rotDeg;
            float scale = ItemScale.For(slot);

            // The steps act on the model from the bottom up: the unit model is centred on the
            // origin, scaled, tilted, yawed about its centre, then placed at the slot, with voxel
            // positions divided by 16. E.g. a 4-voxel-wide item in slot X=2 on a surface at X=6
            // with no centre offset lands at (6+2)/16 - 0.5 + 4/2/16 = 0.125 on X.
            return PlacedFrame(surface, localOnly)
                .Translate((surfaceOrigin.X + id.X + centreOffset.X) / 16, // Start from the surface's origin and the slot within it
                           (surfaceOrigin.Y + restY) / 16,
                           (surfaceOrigin.Z + id.Z + centreOffset.Z) / 16)
                .Translate(-0.5f + (dattr.Size.Width) / 2f / 16f, 0f, -0.5f + (dattr.Size.Length) / 2f / 16f) // Centre the item's footprint above that slot's origin
                .RotateY(GameMath.DEG2RAD * totalYaw)               // then yaw around its centre
                .Translate(floatNudgeX / 16f, 0f, floatNudgeZ / 16f)        // floating offset, after the yaw
                .Translate(0f, tiltRaise, 0f)
                .RotateX(GameMath.DEG2RAD * floatTiltX).RotateZ(GameMath.DEG2RAD * floatTiltZ) // floating pitch and roll
                .RotateX(GameMath.DEG2RAD * tiltAngles.Item1).RotateZ(GameMath.DEG2RAD * tiltAngles.Item2) // tilt pose
                .Translate(0f, -tiltSink, 0f)
                .Scale(scale, scale, scale) // Shrink it down to its size in the cell.
                .Translate(-0.5f, 0f, -0.5f)
                .Values;
        }

        /// <summary>
        /// Rebuilds the block mesh and the slot -> world matrix map from the current slot contents, once materials and
        /// their textures are ready.
        /// </summary>
        private void GenerateMeshes()
        {
            if (SurfaceBehavior == null) return; // no surface behaviour on this block -> no items
            if (!MaterialsReady) return;
            BlockBehaviorMaterials? blockMaterials = Block.GetBehavior<BlockBehaviorMaterials>();
            BEBehaviorMaterials? entityMaterials = base.GetBehavior<BEBehaviorMaterials>();
            // Until the material textures are ready the method returns with meshesGenerated still
            // false, so the next tesselation tries again.
            if (blockMaterials != null && entityMaterials != null && !blockMaterials.TexturesReady(capi, entityMaterials.Types, Pos)) return;

            bool blockMeshFailed = false;
            try
            {
                // A failed block-mesh build leaves blockMesh null, and the item matrices are still
                // rebuilt below.
                blockMesh = BuildBlockMesh();
            }
            catch (Exception e)
            {
                Api?.Logger.Warning("[UniversalDisplayLib] Block mesh build failed at {0}, retrying next frame: {1}", Pos, e.Message);
                blockMesh = null;
                blockMeshFailed = true;
            }

            // Rebuild the fully-resolved slot -> world matrix map from the current slot contents.
            TfMatrices.Clear();
            // One snapshot is passed to every BuildSlotMatrix call in this pass.
            KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
            foreach (KeyValuePair<string, ItemSlot> entry in slots)
            {
                float[]? matrix = BuildSlotMatrix(entry.Key, entry.Value, out DisplayableAttributes? dattr, null, slots);
                if (matrix == null) continue;
                // BuildSlotMatrix sets dattr whenever it returns a matrix, so dattr is set here.
                MeshData? itemMesh = GetOrCreateItemMesh(entry.Value, dattr!);
                if (itemMesh != null) MeasuredNew(entry.Value, DisplayCategoryFor(entry.Key), itemMesh);
                TfMatrices[entry.Key] = matrix;
            }
            // Set even when some slots produced no matrix. OnTesselation tries those slots again
            // and skips them if building still fails. A failed block-mesh build leaves it false,
            // so the next tesselation builds again.
            meshesGenerated = !blockMeshFailed;
        }
    }
}
