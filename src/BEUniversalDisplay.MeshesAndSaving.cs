/*
 * Builds the stand's block mesh and the mesh of each displayed item, resolves textures while items
 * are tesselated, saves and restores the stand's state, and writes hover info. Block meshes go
 * through a client-wide material cache, and item meshes go through MeshCache, which is keyed per
 * slot. During item tesselation the indexer below reads _nowTesselatingObj and
 * _nowTesselatingShape, so those fields are only valid between their set and clear around
 * TesselateItem. Loading compares the new pane states with the previous ones to pick sounds,
 * animations and pane-changed events. The static helpers encode and decode pane and hidden-part
 * selection box ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using UniversalDisplayLib.Materials;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    MeshData BuildBlockMesh()
    {
        // The ignore list combines the surface element names, the block's animatedElements
        // attribute and the shape's own ignore list into one array. The same array is passed to
        // tesselation and also joined into the material cache key.
        var ignore = (SurfaceBehavior?.SurfaceElementNames ?? Array.Empty<string>())
            .Append(Block.Attributes?["animatedElements"].AsArray<string>(null))
            .Append(Block.Shape?.IgnoreElements);

        var attrs = Block.Attributes;
        var mat = Block.GetBehavior<BlockBehaviorMaterials>();
        var beMat = GetBehavior<BEBehaviorMaterials>();
        // A "shape" object in the block attributes takes precedence over Block.Shape; without a
        // Base path there is nothing to draw, so the method returns null.
        var shape = attrs?["shape"].AsObject<CompositeShape>() ?? Block.Shape;
        if (shape?.Base == null) return null;

        if (mat != null && beMat != null)
        {
            // The cache is shared by every stand on the client. Stands with the same block, shape,
            // material key and ignore list tesselate once, and each caller gets a Clone so later
            // changes to its copy never reach the cached mesh.
            var cache = ObjectCacheUtil.GetOrCreate(capi, "universaldisplaylib-materialblockmeshes", ()
                => new ConcurrentDictionary<string, MeshData>());
            // The ignore names are joined with commas, so the same materials with a different
            // ignore list give a different key and a separately tesselated mesh.
            var key = Block.Id + "|" + shape.Base + "|" + beMat.Key + "|" + string.Join(",", ignore);
            if (cache.TryGetValue(key, out var cached)) return cached.Clone();
            // The tesselator's shape cache is tried first; otherwise the shape is loaded from
            // assets after adding the "shapes/" prefix and the ".json" suffix to a copy of the
            // path.
            var shapeMat = capi.TesselatorManager.GetCachedShape(shape.Base)
                ?? Shape.TryGet(capi, shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (shapeMat == null) return null;
            var matSource = new MaterialTextureSource(capi, Block, mat, beMat.Types, shapeMat, Pos);
            capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = matSource, IgnoreElements = ignore }, shapeMat, out var matMesh);
            if (matSource.Waiting) return null; // an image part is still fetching: draw nothing until its cover and the tesselation are the real ones
            // The mesh is stored only after the Waiting check, so a mesh built while an image was
            // still fetching never enters the cache and the next build tries again.
            cache[key] = matMesh;
            return matMesh.Clone();
        }

        // Without both material behaviors the block is tesselated from the same shape with the
        // default block texture source, and the result is not cached here.
        var cachedShape = capi.TesselatorManager.GetCachedShape(shape.Base);
        if (cachedShape == null) return null;
        var texSource = capi.Tesselator.GetTextureSource(Block, 0);
        capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = texSource, IgnoreElements = ignore }, cachedShape, out var mesh);
        return mesh;
    }

    ITexPositionSource BuildBlockTextureSource(Shape shape)
    {
        var mat = Block.GetBehavior<BlockBehaviorMaterials>();
        var beMat = GetBehavior<BEBehaviorMaterials>();
        // Either material behavior missing means plain block textures; otherwise the material
        // source resolves the given shape's textures per position.
        if (mat == null || beMat == null) return capi.Tesselator.GetTextureSource(Block);
        return new MaterialTextureSource(capi, Block, mat, beMat.Types, shape, Pos);
    }



    /// <summary>
    /// The key has the form category|itemPart, with |wornPart added only when the item has a
    /// worn-shape part. For example, an apple on a plain slot gives "shelf|game:fruit-apple" unless
    /// its IContainedMeshSource supplies its own key part.
    /// </summary>
    string GetItemMeshCacheKey(ItemSlot slot)
    {
        string category = (slot as ItemSlotDisplay)?.DisplayCategory ?? "shelf";
        string itemPart = slot.Itemstack.Collectible?.GetCollectibleInterface<IContainedMeshSource>()?.GetMeshCacheKey(slot) ?? slot.Itemstack.Collectible.Code.ToString();
        string wornPart = WornShapeMesh.MeshKeyPart(slot.Itemstack);
        return category + "|" + itemPart
            + (wornPart != null ? "|" + wornPart : "");
    }

    // Read-only cache probe: "does this exist" without building it.
    MeshData GetCachedItemMesh(ItemSlot slot) => MeshCache.TryGetValue(GetItemMeshCacheKey(slot), out var m) ? m : null;

    /// <summary>
    /// Feed the freshly built geometry to the size measure; when something was actually measured,
    /// drop the cached boxes and repaint on the main thread.
    /// </summary>
    void MeasuredNew(ItemSlot slot, string category, MeshData mesh)
    {
        if (Api is not ICoreClientAPI clientApi || !MeasuredItemSizes.Measure(clientApi, slot, category, mesh, IsStandInMesh(slot))) return;
        // Invalidating boxes, marking meshes dirty and marking the block dirty run together as one
        // main-thread task, so the new size is applied in a single redraw.
        clientApi.Event.EnqueueMainThreadTask(() => { InvalidateBoxes(); MarkMeshesDirty(); Api?.World.BlockAccessor.MarkBlockDirty(Pos); }, "universaldisplaylib-measuredredraw");
    }

    string DisplayCategoryFor(string slotId)
        => SurfaceBehavior?.GetDisplayCategory(DisplaySlotId.Decode(slotId)?.SurfaceIndex ?? 0) ?? "shelf";

    /// <summary>
    /// Sources are tried in a fixed order: cached mesh, stored custom shape, the item's own
    /// IContainedMeshSource, the worn shape, and finally the default block or item mesh. Whatever
    /// wins is flag-masked, transformed and stored in MeshCache under the slot key, and that stored
    /// instance is what the method returns.
    /// </summary>
    MeshData GetOrCreateItemMesh(ItemSlot slot, DisplayableAttributes dattr)
    {
        if (slot == null || slot.Empty) return null;

        var key = GetItemMeshCacheKey(slot);
        // A null stored under the key does not count as a hit, so the mesh is rebuilt.
        if (MeshCache.TryGetValue(key, out var cachedMesh) && cachedMesh != null) return cachedMesh;
        var collectible = slot.Itemstack.Collectible;
        MeshData itemMesh = null;

        // A stored custom model (dattr.Shape) is drawn instead of the item's default model.
        var customShape = dattr?.Shape;
        if (customShape != null)
        {
            // The shape is part of the key.
            var meshKey = "universaldisplaylib-shape-" + collectible.Code + "-" + customShape;
            // This object cache is client-wide and keyed by item code plus shape, and the clone
            // keeps the later transform from changing the shared copy.
            itemMesh = ObjectCacheUtil.GetOrCreate(capi, meshKey, () => TesselateCustomShape(slot, collectible, customShape))?.Clone();
        }

        // Geometry-less shape (marker model) — fall through to the item's own mesh.
        if (itemMesh != null && itemMesh.VerticesCount == 0)
        {
            capi.Logger.Debug("[UniversalDisplayLib] custom shape '{0}' for {1} tesselated to an empty mesh; falling back to the item's own.", customShape?.Base, collectible?.Code);
            itemMesh = null;
        }
        // This records whether the custom shape won, so clothing extent registration can be
        // skipped below.
        bool shapeMesh = itemMesh != null;
        var contained = collectible?.GetCollectibleInterface<IContainedMeshSource>();
        // GenMesh runs even when a custom shape mesh exists. Its result is only used when itemMesh
        // is still null, and to detect a generator that returned nothing.
        var ownMesh = contained?.GenMesh(slot, capi.BlockTextureAtlas, Pos);
        bool noMesh = itemMesh == null && contained != null && ownMesh == null; // a real generator vetoed this slot
        if (itemMesh == null) itemMesh = ownMesh?.Clone();

        // Wearables with no custom shape and no generator of their own: the worn shape mesh.
        bool wornMesh = false;
        // The worn shape is used only when nothing else applies, including the absence of a mesh
        // generator, so a generator's null veto is never overridden by it.
        if (itemMesh == null && contained == null && customShape == null && WornShapeMesh.Applies(collectible))
        {
            itemMesh = WornShapeMesh.TryGet(capi, slot.Itemstack, Pos, out var standIn);
            wornMesh = itemMesh != null;
            if (standIn) noMesh = true;
        }

        if (itemMesh == null)
        {
            var stack = slot.Itemstack;
            if (stack.Class == EnumItemClass.Block)
            {
                // The default block mesh is shared by the tesselator manager, so it is cloned
                // before being transformed.
                itemMesh = capi.TesselatorManager.GetDefaultBlockMesh(stack.Block).Clone();
            }
            else
            {
                // TesselateItem is given this object as texture source, and the indexer reads
                // these two fields to resolve texture codes. They are set just before the call and
                // cleared just after it.
                _nowTesselatingObj = stack.Collectible;
                _nowTesselatingShape = stack.Item.Shape?.Base != null ? capi.TesselatorManager.GetCachedShape(stack.Item.Shape.Base) : null;
                capi.Tesselator.TesselateItem(stack.Item, out itemMesh, this);
                itemMesh.RenderPassesAndExtraBits.Fill((short)1);
                _nowTesselatingObj = null;
                _nowTesselatingShape = null;
            }
        }

        if (itemMesh?.Flags != null)
        {
            for (int i = 0; i < itemMesh.FlagsCount; i++)
            {
                // Only the low 25 bits of each vertex flag are kept; every higher bit is cleared.
                itemMesh.Flags[i] &= 0x1FFFFFF;
            }
        }

        if (dattr?.Transform != null)
        {
            // Defaults are filled in before the stored transform is applied to the geometry.
            dattr.Transform.EnsureDefaultValues();
            itemMesh.ModelTransform(dattr.Transform);
        }
        else if (slot.Itemstack.Class == EnumItemClass.Item && (slot.Itemstack.Item.Shape == null || slot.Itemstack.Item.Shape.VoxelizeTexture))
        {
            // Voxelized or shapeless items lie flat: rotated a quarter turn about X, scaled to a
            // third, and lowered by 0.46875 of a block.
            itemMesh.Rotate(GameMath.PIHALF, 0f, 0f);
            itemMesh.Scale(0.33f, 0.33f, 0.33f);
            itemMesh.Translate(0, -0.46875f, 0);
        }

        // Custom shapes and worn meshes skip the clothing extent registration.
        if (itemMesh != null && !shapeMesh && !wornMesh) ClothingExtent.Register(capi, slot, dattr?.Transform, itemMesh);

        // This is called for every mesh, including custom-shape meshes.
        VisibleExtent.NoteOwner(itemMesh, collectible, customShape);

        MeshCache[key] = itemMesh;
        if (noMesh) StandInMeshes[key] = 0; else StandInMeshes.TryRemove(key, out _);
        return itemMesh;
    }

    /// <summary>
    /// Texture codes resolve in three layers, with each later layer replacing earlier ones by name:
    /// the shape's own textures, then the stack's block or item textures, then pot contents. If the
    /// shape maps "soil" and the pot props also define "soil", the pot's path wins.
    /// </summary>
    ITexPositionSource BuildContainedTextureSource(Shape shape, ItemSlot slot, CollectibleObject collectible)
    {
        var textures = new Dictionary<string, AssetLocation>(shape.Textures);
        var contained = slot.Itemstack.Class == EnumItemClass.Block ? slot.Itemstack.Block.Textures : slot.Itemstack.Item.Textures;
        if (contained != null)
        {
            foreach (var texture in contained) textures[texture.Key] = texture.Value.Base;
        }
        // Pot content (if any): overwrite, not add - a field can reuse a name.
        var pottedProps = BlockBehaviorDisplaySurfaces.PottedProps(collectible);
        if (pottedProps?.Textures != null)
        {
            // Pot textures with no Base path are skipped, so they do not erase the earlier
            // mapping.
            foreach (var texture in pottedProps.Textures) if (texture.Value?.Base != null) textures[texture.Key] = texture.Value.Base;
        }
        return new ContainedTextureSource(capi, capi.BlockTextureAtlas, textures, $"For displayed item {collectible.Code}");
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;



    /// <summary>
    /// Lookup order: the tesselated object's texture for the code, then its "all" texture, then the
    /// shape's default, then the code itself as an asset path. For example, code "lid" on an item
    /// that defines only "all" resolves to the baked name of "all".
    /// </summary>
    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            var objectTextures = (_nowTesselatingObj as Item)?.Textures ?? (_nowTesselatingObj as Block)?.Textures;
            AssetLocation texturePath = null;
            if (objectTextures != null)
            {
                // Unnamed parts fall back to "all".
                if (objectTextures.TryGetValue(textureCode, out var texture)) texturePath = texture.Baked.BakedName;
                else if (objectTextures.TryGetValue("all", out var all)) texturePath = all.Baked.BakedName;
            }
            // Else inherit the shape's own default.
            if (texturePath == null) _nowTesselatingShape?.Textures.TryGetValue(textureCode, out texturePath);
            texturePath ??= new AssetLocation(textureCode);
            var atlasPosition = capi.BlockTextureAtlas[texturePath];
            // A path not yet in the atlas is inserted on demand, and only a failed insert returns
            // the unknown-texture position.
            if (atlasPosition == null && !capi.BlockTextureAtlas.GetOrInsertTexture(texturePath, out _, out atlasPosition, null, 0f))
            {
                return capi.BlockTextureAtlas.UnknownTexturePosition;
            }
            return atlasPosition;
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // Free stacks, float tunings and the embedded floor are read before
        // base.FromTreeAttributes. The old pane states are cloned first so the later comparison
        // has a snapshot to compare against.
        ReadFreeStacks(tree);
        ReadFloatTunings(tree);
        EmbeddedFloorVoxels = tree.GetFloat("embeddedFloor");
        base.FromTreeAttributes(tree, worldForResolving);
        var oldPaneStates = (bool[])paneStates?.Clone();
        MeshAngleRad = tree.GetFloat("meshAngleRad");
        bool wasSlamFast = _slamFast;
        _slamFast = tree.GetBool("hauntSlam");
        ReadLatch(tree);
        _rattle = tree.GetBool("hauntRattle");
        string floatSlots = tree.GetString("hauntFloat");
        int floatSeq = tree.GetInt("hauntFloatSeq");
        int floatMs = tree.GetInt("hauntFloatMs");
        // A float sequence number not seen before schedules one StartFloat per slot id, staggered
        // by FloatStaggerMs. "a|b|c" starts at 0, FloatStaggerMs and 2×FloatStaggerMs, and a
        // repeat sync with the same sequence schedules nothing.
        if (capi != null && floatSlots != null && floatSeq != _floatSeqSeen && floatMs > 0)
        {
            var slots = floatSlots.Split('|');
            for (int k = 0; k < slots.Length; k++)
            {
                string one = slots[k];
                int seq = floatSeq;
                capi.Event.RegisterCallback(_ => StartFloat(one, floatMs, seq), k * FloatStaggerMs);
            }
        }
        _floatSeqSeen = floatSeq;

        int hauntOpen = tree.GetInt("hauntOpen", -1);
        // The creak plays only when hauntOpen goes from none (-1) to a pane index, not on every
        // sync that carries the same value.
        if (capi != null && hauntOpen >= 0 && _hauntOpenSeen < 0) PlayHauntCreak(hauntOpen);
        _hauntOpenSeen = hauntOpen;

        // A missing or empty pane string leaves the previous paneStates array in place; each '1'
        // means true and any other character means false.
        string paneString = tree.GetString("paneStates", "");
        if (!string.IsNullOrEmpty(paneString))
        {
            paneStates = new bool[paneString.Length];
            for (int i = 0; i < paneString.Length; i++) paneStates[i] = paneString[i] == '1';
        }
        autoHeld = AutoBoxes.Read(tree.GetString("autoboxesHeld"));
        // paneFallback is always replaced, and a missing attribute gives an empty array.
        paneFallback = tree.GetString("paneFallback", "").Select(c => c == '1').ToArray();
        if (Api != null) AutoBoxesMeasureTurned();

        // Each per-slot map is reset to null when its attribute is absent, so entries removed on
        // the other side do not linger here.
        customRotationDegBySlot = null;
        if (tree.HasAttribute("rotation"))
        {
            customRotationDegBySlot = new Dictionary<string, float>();
            foreach (var entry in tree.GetTreeAttribute("rotation"))
            {
                // Entries that are not float attributes are skipped.
                if (entry.Value is FloatAttribute rot) customRotationDegBySlot[entry.Key] = rot.value;
            }
        }
        customHeightBySlot = null;
        if (tree.HasAttribute("itemheight"))
        {
            customHeightBySlot = new Dictionary<string, float>();
            foreach (var entry in tree.GetTreeAttribute("itemheight"))
            {
                if (entry.Value is FloatAttribute height) customHeightBySlot[entry.Key] = height.value;
            }
        }
        lockedSlotBySurface = null;
        if (tree.HasAttribute("lockedslots"))
        {
            lockedSlotBySurface = new Dictionary<int, string>();
            foreach (var entry in tree.GetTreeAttribute("lockedslots"))
            {
                // Keys that do not parse as integers, and values that are not strings, are
                // skipped.
                if (entry.Value is StringAttribute locked && int.TryParse(entry.Key, out var surface))
                {
                    lockedSlotBySurface[surface] = locked.value;
                }
            }
        }

        InvalidateBoxes();
        MarkMeshesDirty();
        // An embedded display only queues its meshes and effects; the sound, animation and
        // pane-event handling below is for non-embedded stands on the client.
        if (IsEmbedded)
        {
            QueueEmbeddedMeshes();
            QueueEmbeddedEffects();
        }
        if (!IsEmbedded && worldForResolving.Side == EnumAppSide.Client && Api != null)
        {
            RefreshStoredLight();
            bool animatorChanged = EnsureAnimatorCurrent();
            // A missing array on either side or a length change counts as a change, so the first
            // load on a client always updates the animation state.
            bool panesChanged = oldPaneStates == null || paneStates == null || oldPaneStates.Length != paneStates.Length;
            if (!panesChanged)
            {
                for (int i = 0; i < paneStates.Length && i < oldPaneStates.Length; i++)
                {
                    if (oldPaneStates[i] != paneStates[i])
                    {
                        panesChanged = true;
                        break;
                    }
                }
            }
            if (panesChanged && capi != null) _paneMovedAtMs = capi.World.ElapsedMilliseconds;
            if (panesChanged || animatorChanged) UpdateAnimationState();
            // The slam swoosh plays only when the slam flag has just turned on, and only for the
            // first pane that went from open to closed.
            if (_slamFast && !wasSlamFast && panesChanged && capi != null && oldPaneStates != null)
            {
                for (int i = 0; i < paneStates.Length && i < oldPaneStates.Length; i++)
                {
                    if (oldPaneStates[i] && !paneStates[i])
                    {
                        PlaySnapSwoosh(i);
                        break;
                    }
                }
            }
            // The creak stops when its pane index is out of range or that pane is now closed.
            if (_creak != null && (!(_creakPane >= 0 && _creakPane < paneStates.Length) || !paneStates[_creakPane])) StopHauntCreak();
            // The ordinary open or close sound is used only when no haunt open, slam or rattle is
            // driving the panes.
            if (panesChanged && hauntOpen < 0 && !_slamFast && !_rattle) PlayOpenCloseSound(oldPaneStates);
            if (panesChanged && oldPaneStates != null)
            {
                for (int i = 0; i < paneStates.Length && i < oldPaneStates.Length; i++)
                {
                    // No pane-changed events are raised when there was no earlier snapshot.
                    if (oldPaneStates[i] != paneStates[i]) RaisePaneChanged(this, i, paneStates[i]);
                }
            }
            soundHandler?.FadeSharedSoundsToCurrentTarget();
            UpdateHovers();
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        WriteFreeStacks(tree);
        WriteFloatTunings(tree);
        // embeddedFloor is only written for embedded displays, so other stands read back
        // GetFloat's default.
        if (IsEmbedded) tree.SetFloat("embeddedFloor", EmbeddedFloorVoxels);
        tree.SetFloat("meshAngleRad", MeshAngleRad);
        // An empty or null pane array writes nothing, and the reader then keeps its current array.
        if (paneStates != null && paneStates.Length != 0)
        {
            var chars = new char[paneStates.Length];
            for (int i = 0; i < paneStates.Length; i++) chars[i] = paneStates[i] ? '1' : '0';
            tree.SetString("paneStates", new string(chars));
        }
        tree.SetString("autoboxesHeld", AutoBoxes.Write(autoHeld));
        if (paneFallback.Any(f => f)) tree.SetString("paneFallback", new string(paneFallback.Select(f => f ? '1' : '0').ToArray()));

        // Empty maps are not written, and the reader turns their absence into null.
        if (customRotationDegBySlot != null && customRotationDegBySlot.Count > 0)
        {
            var rotationTree = new TreeAttribute();
            foreach (var entry in customRotationDegBySlot) rotationTree[entry.Key] = new FloatAttribute(entry.Value);
            tree["rotation"] = rotationTree;
        }
        if (customHeightBySlot != null && customHeightBySlot.Count > 0)
        {
            var heightTree = new TreeAttribute();
            foreach (var entry in customHeightBySlot) heightTree[entry.Key] = new FloatAttribute(entry.Value);
            tree["itemheight"] = heightTree;
        }
        if (lockedSlotBySurface != null && lockedSlotBySurface.Count > 0)
        {
            var lockedTree = new TreeAttribute();
            foreach (var entry in lockedSlotBySurface)
            {
                // Surface keys are written with invariant formatting so int.TryParse on load reads
                // them back.
                lockedTree[entry.Key.ToString(CultureInfo.InvariantCulture)] = new StringAttribute(entry.Value);
            }
            tree["lockedslots"] = lockedTree;
        }

        WriteLatch(tree);
        if (_slamFast) tree.SetBool("hauntSlam", true);
        if (_rattle) tree.SetBool("hauntRattle", true);
        // Pane -1 is not written, and the reader's default of -1 then means no haunt open.
        if (_hauntOpenPane >= 0) tree.SetInt("hauntOpen", _hauntOpenPane);
        // The three float values are written together, so the reader's sequence check sees a
        // matching slot list and duration.
        if (_floatSlotServer != null)
        {
            tree.SetString("hauntFloat", _floatSlotServer);
            tree.SetInt("hauntFloatSeq", _floatSeq);
            tree.SetInt("hauntFloatMs", _floatMsServer);
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // The open or closed state line appears only when the stand can open and the room-safe
        // opening rule is off.
        bool roomSafe = ServerRules.RoomSafeOpening;
        if (CanOpen && !roomSafe)
        {
            dsc.AppendLine(StateLine());
        }
        if (_latched) dsc.AppendLine(Lang.Get("universaldisplaylib:info-latched", _latchedByName ?? "?"));

        // The room is reloaded first so StoredPerishRate uses the current room.
        container.ReloadRoom();
        float perishRate = StoredPerishRate();
        if ((SurfaceBehavior?.Surfaces.Length ?? 0) > 0) dsc.AppendLine(Lang.Get("Stored food perish speed: {0}x", Math.Round(perishRate, 2)));

        if (Api?.Side == EnumAppSide.Client && UniversalDisplayLibMod.Mode != default)
            dsc.AppendLine(Lang.Get("universaldisplaylib:adjust-info", UniversalDisplayLibMod.ModeName(UniversalDisplayLibMod.Mode)));

        // The placement rotation hint shows only when the placement ghost setting is not on, the
        // rotation is not 0 and the player is holding something.
        if (UniversalDisplayLibConfig.Current?.PlacementGhost != true)
        {
            int rotation = PlacementRotation.For(Api, forPlayer);
            if (rotation != 0 && forPlayer?.InventoryManager?.ActiveHotbarSlot?.Empty == false)
            {
                dsc.AppendLine(Lang.Get("universaldisplaylib:placement-rotation", rotation));
            }
        }

        var sel = WindowSelection(Api.World.BlockAccessor, forPlayer?.CurrentBlockSelection);
        // The selection must be on this block's position; a selection elsewhere shows no
        // stored-item lines.
        string slotId = sel?.Position?.Equals(Pos) == true ? GetSelectedNonEmptySlotId(sel) : null;
        var slot = slotId != null ? inv[slotId] : null;
        if (slot != null && !slot.Empty)
        {
            AppendStoredItemInfo(dsc, slot);
            float scale = ItemScale.Of(slot.Itemstack);
            // The scale line appears when the scale differs from 1 by more than 0.0001, so a scale
            // of 1.25 shows 125.
            if (Math.Abs(scale - 1f) > 0.0001f) dsc.AppendLine(Lang.Get("universaldisplaylib:item-scale", (int)Math.Round(scale * 100f)));
        }
    }

    void AppendStoredItemInfo(StringBuilder dsc, ItemSlot slot)
    {
        var stack = slot.Itemstack;
        if (stack?.Collectible == null) return;
        var props = stack.Collectible.GetTransitionableProperties(Api.World, stack, null);
        if (props != null && props.Length != 0)
        {
            // A perish rate of 0.25 gives a ripen rate of (1−0.25−0.5)×3 = 0.75; any rate of 0.5
            // or more gives 0, and any rate of about 0.167 or less is clamped to 1.
            float ripenRate = GameMath.Clamp((1f - StoredPerishRate() - 0.5f) * 3f, 0f, 1f);
            dsc.Append(BlockEntityShelf.PerishableInfoCompact(Api, slot, ripenRate, true));
        }
        else
        {
            // Non-perishables show the collectible's contained-info text when it provides one,
            // otherwise the stack name.
            dsc.AppendLine(stack.Collectible.GetCollectibleInterface<IContainedCustomName>()?.GetContainedInfo(slot) ?? stack.GetName());
        }
        // Temperature is shown only for stacks that carry a temperature tree, rounded to whole
        // degrees.
        if (stack.Attributes?.GetTreeAttribute("temperature") != null)
        {
            float temperature = stack.Collectible.GetTemperature(Api.World, stack);
            dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)Math.Round(temperature)));
        }
    }

    /// <summary>
    /// Pane 3 gives "pane3" for n 0 and "pane3-2" for n 2.
    /// </summary>
    public static string PaneBoxId(int pane, int n) => n == 0 ? "pane" + pane : "pane" + pane + "-" + n;

    /// <summary>
    /// This reverses PaneBoxId: "pane3-2" gives pane 3. Text after "pane" that is not a number, as
    /// in "panel", returns false with pane left at 0.
    /// </summary>
    public static bool PaneOfBoxId(string boxId, out int pane)
    {
        pane = 0;
        if (boxId == null || !boxId.StartsWith("pane", StringComparison.Ordinal)) return false;
        string rest = boxId.Substring(4);
        int dash = rest.IndexOf('-');
        return int.TryParse(dash >= 0 ? rest.Substring(0, dash) : rest, out pane);
    }

    /// <summary>
    /// Any number of guest prefixes, each ending at the first colon after it, are stripped before
    /// the hidden-part prefix is checked. A guest prefix with no colon after it returns false.
    /// </summary>
    public static bool IsHiddenPartBox(string id)
    {
        while (id != null && id.StartsWith(GuestBoxPrefix, StringComparison.Ordinal))
        {
            int colon = id.IndexOf(':', GuestBoxPrefix.Length);
            if (colon < 0) return false;
            id = id.Substring(colon + 1);
        }
        return id != null && id.StartsWith(HiddenPartBoxPrefix, StringComparison.Ordinal);
    }
}
