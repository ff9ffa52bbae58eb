/*
 * Handles three jobs for a display block entity: light and particles from stored items, free
 * stacking of items on top of other stored items, and picking which glass or wood texture codes
 * cover the carried block. RefreshEmbeddedEffects builds an EmbeddedEffectsSnapshot, and
 * SpawnEmbeddedParticles reads it on every spawn until ClearEmbeddedEffects or StopEmbeddedEffects
 * swaps in NoEmbeddedEffects. Free stacking goes in two steps: TryResolveFreeStack stores a
 * pending freeProposal that FreeData already treats as an edge, and TryPutFreeStack then commits
 * it into freeStacks. freeStacks is always replaced by a new dictionary, never edited in place,
 * and is saved under "freeStacking". The overlay-code properties are worked out lazily and cached
 * per block id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using UniversalDisplayLib.Materials;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
    {
        /// <summary>
        /// Rebuilds the effects snapshot from every slot and resets the idle tick counter. Light
        /// keeps the HSV of the brightest source by its third value: stored items with values 7 and
        /// 14 leave 14's triple. Particles are gathered only on the client, where capi is set.
        /// </summary>
        public void RefreshEmbeddedEffects()
        {
            // When it returns early here, the previous snapshot stays in place.
            if (!IsEmbedded || Api == null || inv?.Api == null || _removed) return;
            embeddedEffectsIdleTicks = 0;
            try
            {
                // Resolves stacks so each Collectible is set; a stack still without one marks the
                // snapshot stale instead of failing.
                inv.ResolveBlocksOrItems();
                var slots = SlotsSnapshot();
                byte[] light = null;
                var stale = false;
                var emitters = new List<EmbeddedEmitter>();
                foreach (var entry in slots)
                {
                    var stack = entry.Value?.Itemstack;
                    if (stack == null) continue;
                    if (stack.Collectible == null) { stale = true; continue; }
                    var source = StoredGlowIgnored(stack) ? null : stack.Collectible.GetLightHsv(Api.World.BlockAccessor, null, stack);
                    // Copies the first three entries into a new array, so the snapshot never holds
                    // the array the collectible returned.
                    if (source != null && source.Length >= 3 && source[2] > (light?[2] ?? 0)) light = new[] { source[0], source[1], source[2] };
                    if (capi == null) continue;
                    var particles = ParticlesFor(entry.Value, CategoryForSlot(entry.Key), out var mount);
                    if (particles == null) continue;
                    var position = SlotEmitPosition(entry.Key, entry.Value, mount, slots);
                    if (position == null) continue;
                    // Each property is cloned and its basePos zeroed, because
                    // SpawnEmbeddedParticles overwrites basePos and wind on these objects at every
                    // spawn.
                    emitters.Add(new EmbeddedEmitter(entry.Key, position, particles.Where(p => p != null).Select(p =>
                    {
                        var reference = p.Clone();
                        reference.basePos = new Vec3d();
                        return reference;
                    }).ToArray()));
                }
                // The new snapshot is published with one reference write, so a reader that copies
                // embeddedEffects once sees either the whole old set or the whole new one.
                embeddedEffects = new EmbeddedEffectsSnapshot(light, emitters.ToArray());
                embeddedEffectsStale = stale;
                EmbeddedEffectsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later failures are silent, and the last good
                // snapshot stays in use.
                if (!embeddedEffectsFailureLogged) Api.Logger.Warning("[UniversalDisplayLib] Embedded effects refresh failed: {0}", ex);
                embeddedEffectsFailureLogged = true;
            }
        }
        /// <summary>
        /// Unlike StopEmbeddedEffects, this keeps the tick listener and subscribers and only
        /// empties the effects.
        /// </summary>
        public void ClearEmbeddedEffects()
        {
            embeddedEffects = NoEmbeddedEffects;
            EmbeddedEffectsChanged?.Invoke();
        }
        /// <summary>
        /// A listener id of 0 means none is registered. Subscribers are dropped, so a later refresh
        /// notifies no one.
        /// </summary>
        void StopEmbeddedEffects()
        {
            if (embeddedEffectsListener != 0) UnregisterGameTickListener(embeddedEffectsListener);
            embeddedEffectsListener = 0;
            EmbeddedEffectsChanged = null;
            embeddedEffects = NoEmbeddedEffects;
        }
        /// <summary>
        /// Reads the snapshot into a local once. The lock is needed because the same property
        /// objects are mutated and spawned on every call.
        /// </summary>
        void SpawnEmbeddedParticles(IAsyncParticleManager manager, BlockPos pos, float wind)
        {
            var snapshot = embeddedEffects;
            lock (embeddedParticleLock)
            {
                foreach (var emitter in snapshot.Emitters)
                {
                    foreach (var particles in emitter.Properties)
                    {
                        // The offset is computed again for each property so hovering slots move
                        // their emitters; Y uses InternalY.
                        var mount = FollowHover(emitter.SlotId, emitter.Position);
                        particles.WindAffectednesAtPos = wind;
                        particles.basePos.Set(pos.X + mount.X, pos.InternalY + mount.Y, pos.Z + mount.Z);
                        manager.Spawn(particles);
                    }
                }
            }
        }

        /// <summary>
        /// A stored edge wins; otherwise the pending proposal answers only for its own slot. A null
        /// id gives null.
        /// </summary>
        private FreeStackData FreeData(string id) => id == null ? null
            : freeStacks.TryGetValue(id, out var data) ? data : freeProposal is var proposal && proposal?.Slot == id ? proposal.Data : null;

        /// <summary>
        /// Climbs parents until it reaches ancestor. With c→b→a, asking (c, a) reads b, then a, and
        /// returns true. A missing row or a repeat in seen ends the walk with false, so cycles
        /// can't loop forever.
        /// </summary>
        private bool FreeDescendsFrom(string child, string ancestor)
        {
            var seen = new HashSet<string>();
            while (child != null && seen.Add(child))
            {
                var data = FreeData(child);
                if (data == null) return false;
                if (data.Parent == ancestor) return true;
                child = data.Parent;
            }
            return false;
        }
        /// <summary>Whether any stored support refers to this slot.</summary>
        private bool HasFreeChildren(string id) => freeStacks.Values.Any(row => row.Parent == id);
        /// <summary>
        /// Returns true, and shows a client error, when the slot has stored children or, failing
        /// that, when any filled slot stands higher in the same embedded column.
        /// </summary>
        private bool RefuseFreeSupportEdit(string id)
        {
            var aimed = DisplaySlotId.Decode(id);
            bool occupied = HasFreeChildren(id);
            // Refuse before touching descendants when a top collectible would stay floating.
            if (!occupied && aimed != null)
                foreach (var entry in SlotsSnapshot())
                {
                    if (entry.Key == id || entry.Value == null || entry.Value.Empty) continue;
                    var other = DisplaySlotId.Decode(entry.Key);
                    if (other != null && other.Y > aimed.Y && SameEmbeddedColumn(aimed, other)) { occupied = true; break; }
                }
            if (occupied && Api is ICoreClientAPI capi)
                capi.TriggerIngameError(this, "freestackoccupied", Lang.Get("universaldisplaylib:stack-take-top-first"));
            return occupied;
        }
        /// <summary>
        /// Rotates the hit point about the block centre (0.5, 0.5) by MeshAngleRad, unposes it for
        /// the surface, then converts to voxels relative to the surface. A local X of 0.75 with
        /// VoxelPosition.X 4 gives 12 − 4 = 8. Y is always 0.
        /// </summary>
        public Vec3f FreeStackPoint(Vec3d hit, DisplaySurface surface)
        {
            var dx = hit.X - 0.5;
            var dz = hit.Z - 0.5;
            var cos = Math.Cos(MeshAngleRad);
            var sin = Math.Sin(MeshAngleRad);
            var (localX, _, localZ) = Unposed(surface,
                cos * dx - sin * dz + 0.5, hit.Y, sin * dx + cos * dz + 0.5);
            return new Vec3f((float)(localX * 16) - surface.VoxelPosition.X, 0f, (float)(localZ * 16) - surface.VoxelPosition.Z);
        }
        /// <summary>
        /// Returns false when the placement can't even be evaluated; otherwise true, with fits
        /// telling whether the item may go there.
        /// </summary>
        public bool TryResolveFreeStack(DisplaySlotId aimed, DisplayableAttributes held,
            BlockSelection selection, IPlayer player,
            out DisplaySlotId target, out float rotation, out bool fits)
        {
            target = null;
            rotation = 0;
            fits = false;
            var surface = SurfaceBehavior?.GetSurface(aimed?.SurfaceIndex ?? -1);
            if (surface == null || selection?.HitPosition == null || held?.Size == null
                || !inv.SlotsByslotId.TryGetValue(aimed.Encoded, out var support) || support?.Empty != false) return false;
            var supporting = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(support, surface.DisplayCategory);
            if (supporting?.Size == null) return false;
            rotation = PlacementRotation.ForSurface(Api, player, this, surface);
            var top = FreeStackPoint(selection.HitPosition, surface);
            // Precise placement snaps to half voxels: 3.3 becomes Round(6.6)/2 = 3.5, and without
            // it Round(3.3) = 3.
            float stepsPerVoxel = ServerRules.PrecisePlacementOn ? 2f : 1f;
            var x = (float)Math.Round(top.X * stepsPerVoxel) / stepsPerVoxel;
            var z = (float)Math.Round(top.Z * stepsPerVoxel) / stepsPerVoxel;
            // With snapping on, climbs the chain of items resting on the aimed slot at its own
            // X/Z, up to 64 levels, and takes the top one as the support and its X/Z.
            if (StackSnap.IsOn(Api?.World, player))
            {
                var slots = SlotsSnapshot();
                for (int i = 0; i < 64; i++)
                {
                    var below = ItemOn(aimed, aimed.X, aimed.Z, slots);
                    if (below.Key == null || DisplaySlotId.Decode(below.Key) is not DisplaySlotId beneath) break;
                    var beneathAttributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(below.Value, surface.DisplayCategory);
                    if (beneathAttributes?.Size == null) break;
                    aimed = beneath;
                    supporting = beneathAttributes;
                }
                x = aimed.X;
                z = aimed.Z;
            }
            // Clamps the centre to non-negative coordinates before the slot id is built.
            x = Math.Max(0, x); z = Math.Max(0, z);
            target = new DisplaySlotId { SurfaceIndex = aimed.SurfaceIndex, X = x, Z = z, Y = aimed.Y + 1, IsPlacedItem = true };
            while (inv.SlotsByslotId.TryGetValue(target.Encoded, out var there) && there?.Empty == false) target = target.UpCopy();
            // The new item rests on the support's top: the support's rest height plus its size
            // height.
            var restY = SlotRestY(aimed, surface, supporting, null) + supporting.Size.Height;
            // Stored before the fit check because FreePlacementFits finds this edge through
            // FreeData.
            freeProposal = new FreeProposal(target.Encoded, new FreeStackData(aimed.Encoded, restY));
            fits = FreePlacementFits(target, held, rotation, PlacementHeight.For(Api, player), player);
            // Refuses a second item resting on the same support at the same X/Z.
            if (fits && ItemOn(aimed, x, z, SlotsSnapshot()).Key != null) fits = false;
            return true;
        }
        /// <summary>
        /// Finds the filled slot on the support's surface within 0.01 of (x, z) that rests on it. A
        /// stored edge decides this; without one, it falls back to being exactly one level above.
        /// Returns a default pair with a null Key when none is found.
        /// </summary>
        KeyValuePair<string, ItemSlot> ItemOn(DisplaySlotId support, float x, float z,
            KeyValuePair<string, ItemSlot>[] slots)
        {
            var data = freeStacks;
            foreach (var entry in slots)
            {
                if (entry.Value == null || entry.Value.Empty) continue;
                var loc = DisplaySlotId.Decode(entry.Key);
                if (loc == null || loc.SurfaceIndex != support.SurfaceIndex || Math.Abs(loc.X - x) > 0.01f || Math.Abs(loc.Z - z) > 0.01f) continue;
                if (data.TryGetValue(entry.Key, out var row) ? row.Parent == support.Encoded : loc.Y == support.Y + 1)
                    return entry;
            }
            return default;
        }
        /// <summary>
        /// Checks bounds, floor height, overlap with other items, and the shared embedded rules,
        /// using the support edge from FreeData.
        /// </summary>
        bool FreePlacementFits(DisplaySlotId loc, DisplayableAttributes attr, float rotation, float nudge, IPlayer player)
        {
            var data = FreeData(loc?.Encoded);
            var surface = SurfaceBehavior?.GetSurface(loc?.SurfaceIndex ?? -1);
            if (data == null || surface == null || attr?.Size == null || !inv.SlotsByslotId.TryGetValue(data.Parent, out var support) || support?.Empty != false) return false;
            var supporting = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(support, surface.DisplayCategory);
            if (supporting?.Size == null) return false;
            // The footprint is turned by the item rotation plus the surface facing, so its width
            // and length match the world.
            var footprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(attr.Size, rotation + SurfaceFacingDeg(surface));
            // Accept a center only when the full rotated footprint stays on its level.
            if (loc.X - footprint.Width / 2f < -0.5f || loc.Z - footprint.Length / 2f < -0.5f
                || loc.X + footprint.Width / 2f > surface.Size.Width + 0.5f || loc.Z + footprint.Length / 2f > surface.Size.Length + 0.5f
                || !UnboundedStacking && data.RestY >= surface.Size.Height) return false;
            // The nudge from the player's placement height is fed into the bounds.
            var slots = SlotsSnapshot();
            var bounds = EmbeddedBounds(loc, surface, attr, rotation + SurfaceFacingDeg(surface), slots, nudge);
            var lowest = ItemTilt.AboveFloor(bounds, attr, surface.VoxelPosition.Y / 16f);
            // Refuses if tilting would push the item more than 0.0001 below the surface floor.
            if (lowest.Y1 < surface.VoxelPosition.Y / 16f - 0.0001f) return false;
            bool overlap = false;
            // The overlap scan runs only when the server forbids overlapping items.
            if (!ServerRules.ItemOverlapAllowed)
                foreach (var neighbour in slots)
                {
                    if (neighbour.Value == null || neighbour.Value.Empty || neighbour.Key == loc.Encoded) continue;
                    // A stored support is this child's parent rather than a peer.
                    if (FreeDescendsFrom(loc.Encoded, neighbour.Key)) continue;
                    var other = DisplaySlotId.Decode(neighbour.Key);
                    var otherSurface = SurfaceBehavior.GetSurface(other?.SurfaceIndex ?? -1);
                    if (otherSurface == null) continue;
                    var otherAttr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(neighbour.Value, otherSurface.DisplayCategory);
                    if (otherAttr?.Size != null && EmbeddedItemsOverlap(bounds,
                        EmbeddedBounds(other, otherSurface, otherAttr, ItemRotationDeg(neighbour.Key, otherAttr, otherSurface), slots, null)))
                    { overlap = true; break; }
                }
            return !overlap && EmbeddedPlacementFitsCore(loc, attr, rotation, player, loc.Encoded, nudge);
        }
        /// <summary>
        /// A missing fit still returns true after showing the error, so the interaction counts as
        /// handled.
        /// </summary>
        bool TryPutFreeStack(IPlayer player, BlockSelection selection, DisplaySlotId aimed, DisplayableAttributes held)
        {
            if (!TryResolveFreeStack(aimed, held, selection, player, out var target, out var rotation, out var fits))
                return false;
            if (!fits)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "freestackfit", Lang.Get("universaldisplaylib:stack-needs-space"));
                return true;
            }
            var proposed = freeProposal;
            var before = freeStacks;
            // The edge is committed before PlaceItem so placement sees it, and it is rolled back
            // if placement fails.
            var resulting = new Dictionary<string, FreeStackData>(before);
            resulting[target.Encoded] = proposed.Data;
            freeStacks = resulting;
            // The rotation is stored as whole degrees.
            var done = PlaceItem(player, player.InventoryManager.ActiveHotbarSlot, target.Encoded, (int)Math.Round(rotation));
            if (!done) freeStacks = before;   // never record a failed take
            freeProposal = null;
            return done;
        }
        /// <summary>
        /// Copy-on-write removal; any pending proposal is dropped as well.
        /// </summary>
        void ForgetFreeStack(string id)
        {
            var data = new Dictionary<string, FreeStackData>(freeStacks);
            data.Remove(id);
            freeStacks = data;
            freeProposal = null;
        }
        /// <summary>
        /// Writes one row per stacked slot, keyed by its encoded id, holding the support id and
        /// restY.
        /// </summary>
        void WriteFreeStacks(ITreeAttribute tree)
        {
            if (freeStacks.Count == 0)
            {
                // A persistent owner must delete stale bytes rather than retain an empty tree.
                tree.RemoveAttribute("freeStacking");
                return;
            }
            var rows = new TreeAttribute();
            foreach (var entry in freeStacks)
            {
                var row = new TreeAttribute();
                row.SetString("support", entry.Value.Parent);
                row.SetFloat("restY", entry.Value.RestY);
                rows[entry.Key] = row;
            }
            tree["freeStacking"] = rows;
        }
        /// <summary>
        /// Rebuilds the edges, keeping only rows whose ids both decode, that don't support
        /// themselves, and whose restY is finite and not negative. The NaN default means a row
        /// without restY is dropped.
        /// </summary>
        void ReadFreeStacks(ITreeAttribute tree)
        {
            var data = new Dictionary<string, FreeStackData>();
            if (tree.GetTreeAttribute("freeStacking") is { } rows)
                foreach (var entry in rows)
                {
                    if (entry.Value is not ITreeAttribute row) continue;
                    var support = row.GetString("support");
                    var restY = row.GetFloat("restY", float.NaN);
                    // Malformed support edges would enter the descent walk on every footprint scan.
                    if (DisplaySlotId.Decode(entry.Key) != null && DisplaySlotId.Decode(support) != null
                        && entry.Key != support && float.IsFinite(restY) && restY >= 0f) data[entry.Key] = new FreeStackData(support, restY);
                }
            freeStacks = data;
            freeProposal = null;
        }

        /// <summary>
        /// Which of the three substrate-frost textures a stack wears, fixed the first time it is asked for.
        /// </summary>
        int FrostVariant => _frostVariant >= 0 ? _frostVariant : (_frostVariant = (int)(PosSeed(11) % FrostVariants));

        /// <summary>
        /// The glass texture codes of the carried block, limited to the codes its mesh draws.
        /// </summary>
        HashSet<string> GlassCodes { get { ResolveOverlayCodes(); return _glassCodes; } }

        /// <summary>
        /// Whether the carried block is covered by its wood codes rather than glass: it has no
        /// drawn glass, is openable or marked <c>boardSnow</c>, and has wood codes.
        /// </summary>
        bool SnowOnly { get { ResolveOverlayCodes(); return _snowOnly; } }

        /// <summary>
        /// The texture codes that cover the block: its glass when it has any, its wood otherwise.
        /// </summary>
        HashSet<string> OverlayCodes { get { ResolveOverlayCodes(); return _overlayCodes; } }

        /// <summary>
        /// The drawn wood texture codes of the carried block that are not also glass codes.
        /// </summary>
        HashSet<string> WoodCodes { get { ResolveOverlayCodes(); return _woodCodes; } }

        /// <summary>
        /// Every texture code used under <c>#name</c> references in the shape and its
        /// child elements, so a code can be told apart by whether the mesh draws it.
        /// </summary>
        static HashSet<string> ShapeTextureCodes(ICoreAPI api, AssetLocation shapeBase)
        {
            // Null arguments give a fresh empty set that isn't cached.
            if (api == null || shapeBase == null) return new();
            var key = shapeBase.ToString();
            // The cache is locked only while read or written. Concurrent first calls may both
            // scan, and the last write stays.
            lock (shapeCodes) { if (shapeCodes.TryGetValue(key, out var known)) return known; }
            var codes = new HashSet<string>();
            // Loads "shapes/<path>.json"; a missing asset leaves an empty set, and that set is
            // cached.
            var shape = api.Assets.TryGet(shapeBase.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"), true)?.ToObject<Shape>();
            void scan(ShapeElement[] elements)
            {
                if (elements == null) return;
                foreach (var element in elements)
                {
                    // Only face textures starting with '#' count, stored without it, so "#glass"
                    // adds "glass".
                    foreach (var face in element.FacesResolved) { if (face?.Texture?[0] == '#') codes.Add(face.Texture.Substring(1)); }
                    scan(element.Children);
                }
            }
            scan(shape?.Elements);
            lock (shapeCodes) { shapeCodes[key] = codes; }
            return codes;
        }

        /// <summary>
        /// Recomputes the cached sets only when the block id differs from the one they were built
        /// for.
        /// </summary>
        void ResolveOverlayCodes()
        {
            var blockId = Block.Id;
            if (_glassCodesFor == blockId && _glassCodes != null) return;
            _glassCodesFor = blockId;
            var slots = Block.GetBehavior<BlockBehaviorMaterials>()?.Slots;
            // Only the codes the mesh draws can cover it.
            var drawn = ShapeTextureCodes(Api, Block.Shape?.Base);
            _glassCodes = slots != null && slots.TryGetValue(GlassKind, out var glass)
                ? glass.Keys.Where(drawn.Contains).ToHashSet() : new HashSet<string>();
            // Wood covers the block only when no glass is drawn, the block is openable or marked
            // boardSnow, and a "wood" slot exists.
            _snowOnly = _glassCodes.Count == 0 && (CanOpen || (Block.Attributes?["boardSnow"].AsBool() ?? false)) && slots != null && slots.ContainsKey("wood");
            _overlayCodes = _glassCodes.Count > 0 ? _glassCodes
                : _snowOnly ? slots["wood"].Keys.Where(drawn.Contains).ToHashSet() : new HashSet<string>();
            // If none of the wood codes are drawn, the block is not treated as wood-covered.
            if (_overlayCodes.Count == 0) _snowOnly = false;
            // Wood codes leave out any code that is also glass, so the same texture is never
            // counted twice.
            _woodCodes = slots != null && slots.TryGetValue("wood", out var wood)
                ? wood.Keys.Where(c => drawn.Contains(c) && !_glassCodes.Contains(c)).ToHashSet() : new HashSet<string>();
        }
    }
}
