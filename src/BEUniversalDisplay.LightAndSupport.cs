/*
 * Keeps a display block's light, particles, item heights and surface locks in step with what it
 * stores. Light comes from the brightest glowing stored item and is cached in _cachedLightHsv.
 * RefreshStoredLight compares that cache before and after a recompute, so the cache must not be
 * updated anywhere in between. Particles are spawned at each slot's posed position, which is built
 * from stacking, float, tilt and support offsets. RefreshSupport stores the boxes beneath in
 * _support, and SupportVoxels later reads them to lift items. lockedSlotBySurface records which
 * slot owns each lockable surface, and InvalidateBoxes drops the cached geometry after any change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>
    /// Recomputes the stored-item light and touches the world only when the cached HSV actually
    /// changed, either by switching between null and non-null or by any byte differing.
    /// </summary>
    private void RefreshStoredLight()
    {
        if (IsEmbedded || Api == null)
        {
            return;
        }
        byte[] before = _cachedLightHsv;
        UpdateLightCache();
        bool changed =
            (before == null) != (_cachedLightHsv == null)
            || (before != null && _cachedLightHsv != null
                && !before.AsSpan().SequenceEqual(_cachedLightHsv));
        if (!changed)
        {
            return;
        }
        // With no earlier cache, the light in effect was the block's own LightHsv, so that is what
        // may need removing; the same fallback gives the light that now applies.
        byte[] held = before ?? Block?.LightHsv;
        byte[] current = _cachedLightHsv ?? Block?.LightHsv;
        // Old light is removed only when it would otherwise linger; a same-colour light that is
        // equal or brighter is left for the reapply to cover.
        if (LightMustBeCleared(held, current))
        {
            Api.World.BlockAccessor.RemoveBlockLight(held, Pos);
        }
        if (_cachedLightHsv != null)
        {
            ApplyLight();
        }
        else if ((current?.Length ?? 0) >= 3 && current[2] > 0
                 && !_removed
                 && Api.World.BlockAccessor.GetBlock(Pos).Id == Block.Id)
        {
            Api.World.BlockAccessor.ExchangeBlock(Block.Id, Pos);
        }
    }

    /// <summary>
    /// Example: before [10,3,7] and after [10,3,12] gives false, a brighter light of the same
    /// colour. After [11,3,12] gives true because the hue changed, and after null also gives true.
    /// A dark or short before array always gives false.
    /// </summary>
    internal static bool LightMustBeCleared(byte[] before, byte[] after)
    {
        bool beforeLit = before != null && before.Length >= 3 && before[2] > 0;
        bool afterLit = after != null && after.Length >= 3 && after[2] > 0;
        if (!beforeLit)
        {
            return false;
        }
        if (!afterLit)
        {
            return true;
        }
        return !(after[2] >= before[2]
                 && after[0] == before[0] && after[1] == before[1]);
    }

    private void UpdateLightCache()
    {
        if (IsEmbedded) return;

        if (Api == null)
        {
            return;
        }

        inv.ResolveBlocksOrItems();

        byte hue = 0, saturation = 0, luminance = 0;

        // Hue and saturation come from the single brightest item and are never blended. The
        // comparison is a strict >, so on a luminance tie the first slot in inventory order wins.
        foreach (var slot in inv)
        {
            var stack = slot?.Itemstack;
            if (stack?.Collectible == null)
            {
                continue;
            }
            if (StoredGlowIgnored(stack))
            {
                continue;
            }
            byte[] lightHsv = stack.Collectible.GetLightHsv(Api.World.BlockAccessor, null, stack);
            if (lightHsv == null || lightHsv.Length < 3)
            {
                continue;
            }
            if (lightHsv[2] > luminance)
            {
                hue = lightHsv[0];
                saturation = lightHsv[1];
                luminance = lightHsv[2];
            }
        }

        // A zero luminance is stored as null, so callers test null rather than a zero array.
        _cachedLightHsv = luminance > 0 ? [hue, saturation, luminance] : null;
    }

    /// <summary>
    /// Stored display blocks are skipped, so a nested display never lends this one its glow.
    /// </summary>
    internal static bool StoredGlowIgnored(ItemStack stack) => stack?.Block is BlockUniversalDisplay;

    /// <summary>
    /// Only the stored-item light is removed here; the block's own LightHsv is never passed.
    /// </summary>
    private void RemoveLight()
    {
        if (IsEmbedded) return;
        if (Api != null && _cachedLightHsv != null)
        {
            Api.World.BlockAccessor.RemoveBlockLight(_cachedLightHsv, Pos);
        }
    }

    /// <summary>
    /// Applies the cached light by exchanging the same block id in place. It refuses to act once
    /// the entity is removed or another block has taken Pos.
    /// </summary>
    private void ApplyLight()
    {
        if (Api == null || Pos == null || _cachedLightHsv == null) return;
        if (_removed) return;
        if (Api.World.BlockAccessor.GetBlock(Pos).Id != Block.Id) return;
        Api.World.BlockAccessor.ExchangeBlock(Block.Id, Pos);
    }


    public bool HasParticleEmittingItem()
    {
        // Embedded displays answer from their precomputed emitter list instead of the inventory.
        if (IsEmbedded) return embeddedEffects.Emitters.Length != 0;
        var slots = SlotsSnapshot();
        foreach (var (slotId, slot) in slots)
        {
            if (ParticlesFor(slot, CategoryForSlot(slotId), out _) != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the slot map into an array so callers can iterate while slots are added. Any
    /// exception while copying gives an empty array, so that pass simply does nothing.
    /// </summary>
    private KeyValuePair<string, ItemSlot>[] SlotsSnapshot()
    {
        try
        {
            var byId = inv?.SlotsByslotId;
            return byId == null ? [] : [.. byId];
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Reads displayable.&lt;category&gt;.particleOffset and falls back to the windowdisplay entry;
    /// a null category goes straight to windowdisplay. A missing offset returns null, which
    /// ParticlesFor treats as "emits nothing".
    /// </summary>
    private Vec3f ParticleOffsetFor(CollectibleObject collectible, string category)
    {
        var display = collectible?.Attributes?["displayable"];
        if (display == null) return null;
        var offset = display[category ?? "windowdisplay"]?["particleOffset"];
        if (offset?.Exists != true && category != "windowdisplay")
        {
            offset = display["windowdisplay"]?["particleOffset"];
        }
        if (offset?.Exists != true) return null;
        return new Vec3f(offset["x"].AsFloat(0), offset["y"].AsFloat(0), offset["z"].AsFloat(0));
    }

    private string CategoryForSlot(string slotId)
    {
        // A slot id that fails to decode asks for surface -1.
        var loc = DisplaySlotId.Decode(slotId);
        return SurfaceBehavior?.GetSurface(loc?.SurfaceIndex ?? -1)?.DisplayCategory;
    }

    /// <summary>
    /// A slot emits only when it has an offset, a resolvable block with a non-empty
    /// ParticleProperties, and no IGroundStoredParticleEmitter veto. The veto is skipped when Api
    /// is null.
    /// </summary>
    private AdvancedParticleProperties[] ParticlesFor(ItemSlot slot, string category, out Vec3f offsetVoxels)
    {
        offsetVoxels = null;

        var collectible = slot?.Itemstack?.Collectible;
        if (collectible == null) return null;

        offsetVoxels = ParticleOffsetFor(collectible, category);
        if (offsetVoxels == null) return null;

        var block = collectible as Block ?? BlockBehindItem(collectible);
        if (block?.ParticleProperties == null || block.ParticleProperties.Length == 0) return null;

        if (collectible.GetCollectibleInterface<IGroundStoredParticleEmitter>() is { } emitter
            && Api != null
            && !emitter.ShouldSpawnGSParticles(Api.World, slot.Itemstack)) return null;

        return block.ParticleProperties;
    }

    /// <summary>
    /// Clears the static lookup cache that every display instance shares.
    /// </summary>
    public static void ForgetBlockLookups() => _blockBehindItem.Clear();

    /// <summary>
    /// Looks up a block by exact code, then by the blockfirstcodepart attribute, then takes the
    /// first block in the same domain whose path starts with that prefix. Results are cached per
    /// short code, a null result included, so later lookups never search again.
    /// </summary>
    private Block BlockBehindItem(CollectibleObject collectible)
    {
        if (Api?.World == null || collectible?.Code == null) return null;
        return _blockBehindItem.GetOrAdd(collectible.Code.ToShortString(), _ =>
        {
            var block = Api.World.GetBlock(collectible.Code);
            if (block != null) return block;
            var firstPart = collectible.Attributes?["blockfirstcodepart"].AsString();
            if (firstPart == null) return null;
            var prefix = new AssetLocation(firstPart);
            block = Api.World.GetBlock(prefix);
            if (block != null) return block;
            foreach (var candidate in Api.World.Blocks)
            {
                if (candidate?.Code != null
                    && candidate.Code.Domain == prefix.Domain
                    && candidate.Code.Path.StartsWith(prefix.Path, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        });
    }

    public void SpawnStoredItemParticles(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos)
    {
        if (IsEmbedded)
        {
            SpawnEmbeddedParticles(manager, pos, windAffectednessAtPos);
            return;
        }

        // Embedded displays take the early return above, so this guard only covers normal ones.
        if (inv == null || SurfaceBehavior == null) return;
        // Snapshot the slot map before yielding to the Api on each spawn:
        // an interleaved server TryTransferTo adds a surface slot and the
        // dictionary enumerator throws mid-iteration.
        var slots = SlotsSnapshot();

        foreach (var (slotId, slot) in slots)
        {
            var particles = ParticlesFor(slot, CategoryForSlot(slotId), out var offsetVoxels);
            if (particles == null) continue;

            // The emit position is block-local and measured in blocks, so it is added straight
            // onto the world position below.
            var emitPos = SlotEmitPosition(slotId, slot, offsetVoxels, slots);
            if (emitPos == null) continue;
            emitPos = FollowHover(slotId, emitPos);

            foreach (var particle in particles)
            {
                // The block's particle property objects are reused for every slot, so basePos is
                // overwritten just before each Spawn call.
                particle.WindAffectednesAtPos = windAffectednessAtPos;
                particle.basePos.X = pos.X + emitPos.X;
                particle.basePos.Y = pos.InternalY + emitPos.Y;
                particle.basePos.Z = pos.Z + emitPos.Z;
                manager.Spawn(particle);
            }
        }
    }

    /// <summary>
    /// Turns a slot into a block-local point in blocks. The surface voxel position and slot X/Z are
    /// divided by 16 and shifted by -0.5 so the block centre is the origin; for example, surface X
    /// 8 with slot X 0 gives 0. Yaw, float nudges, tilt and lean are then applied in the order
    /// shown.
    /// </summary>
    private Vec3f SlotEmitPosition(string slotId, ItemSlot slot, Vec3f offsetVoxels,
        KeyValuePair<string, ItemSlot>[] slots = null)
    {
        var loc = DisplaySlotId.Decode(slotId);
        var surface = SurfaceBehavior.GetSurface(loc?.SurfaceIndex ?? -1);
        if (surface == null) return null;

        var dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
        if (dattr?.Size == null) return null;

        var surfacePos = surface.VoxelPosition;
        var nudgeY = SlotRestY(loc, surface, dattr, slots);
        var yawDeg = ItemRotationDeg(slotId, dattr, surface);
        var (tiltX, tiltZ, spinDeg, nudgeX, nudgeZ) = FloatPose(loc, slots);
        yawDeg += spinDeg;
        var ((leanX, leanZ), settle, slotSettle) = TiltPose(slot, surface, dattr);

        var offset = TransformedOffset(offsetVoxels, dattr);
        var particleScale = ItemScale.For(slot);
        // The particle offset scales with the item, so a scale of 2 turns an offset of (1,4,0)
        // into (2,8,0).
        if (offset != null && particleScale != 1) offset = new Vec3f(offset.X * particleScale, offset.Y * particleScale, offset.Z * particleScale);

        // Tilt pivots about the item's mid-height: the chain raises by settle, rotates, then
        // lowers by slotSettle. Without tilt, settle and slotSettle are both h/32, so the point
        // lands at 2*slotSettle = h/16, the item's top. For an 8-voxel item that is 0.5 block,
        // with the offset added on top.
        return PlacedFrame(surface, false)
            .Translate((surfacePos.X + loc.X) / 16f - 0.5f, (surfacePos.Y + nudgeY) / 16f, (surfacePos.Z + loc.Z) / 16f - 0.5f)
            .RotateY(yawDeg * GameMath.DEG2RAD)
            .Translate(nudgeX / 16f, 0, nudgeZ / 16f)
            .Translate(0, settle, 0)
            .RotateX(tiltX * GameMath.DEG2RAD).RotateZ(tiltZ * GameMath.DEG2RAD)
            .RotateX(leanX * GameMath.DEG2RAD).RotateZ(leanZ * GameMath.DEG2RAD)
            .Translate(0, -slotSettle, 0)
            .TransformVector(new Vec4f((offset?.X ?? 0) / 16f, 2 * slotSettle + (offset?.Y ?? 0) / 16f, (offset?.Z ?? 0) / 16f, 1))
            .XYZ;
    }

    /// <summary>
    /// Settle is half the tilted height in blocks, while slotSettle uses the untilted height; the
    /// two are equal when there is no tilt.
    /// </summary>
    private static ((float X, float Z) Tilt, float Settle, float SlotSettle) TiltPose(ItemSlot slot, DisplaySurface surface, DisplayableAttributes dattr)
    {
        var tilt = ItemTilt.For(slot);
        var settle = dattr.Size.Height / 32f;
        if (ItemTilt.None(tilt)) return (tilt, settle, settle);
        var untilted = BlockBehaviorDisplaySurfaces.GetUntiltedDisplayableAttributes(slot, surface?.DisplayCategory ?? "shelf");
        return (tilt, settle, (untilted?.Size?.Height ?? dattr.Size.Height) / 32f);
    }

    /// <summary>
    /// A freely placed slot uses its stored RestY. Otherwise the heights of every slot beneath it
    /// in the column are summed, with the slot's own height used for empty lower slots, and its
    /// float rise is added. Example: at Y=2 with lower heights 4 and 6 the result is 10 plus the
    /// rise.
    /// </summary>
    public float StackBaseY(DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes selfAttr, KeyValuePair<string, ItemSlot>[] slots = null)
    {
        if (loc != null && FreeData(loc.Encoded) is { } free) return free.RestY;
        if (loc == null || surface == null) return 0f;
        var selfY = FloatRiseVoxels(loc, slots);
        if (loc.Y <= 0) return selfY;
        slots ??= SlotsSnapshot();
        var category = surface.DisplayCategory ?? "shelf";
        var total = 0f;
        for (var j = 0; j < (int)loc.Y; j++)
        {
            total += FindSlotAttributes(slots, loc.WithY(j).Encoded, category)?.Size?.Height ?? selfAttr?.Size?.Height ?? 0f;
        }
        return total + selfY;
    }

    /// <summary>
    /// Free slots add only the chosen height. Stacked slots also add support from below, plus
    /// EmbeddedFloorVoxels on surface 0. nudgeOverrideVoxels replaces the stored chosen height when
    /// one is given.
    /// </summary>
    public float SlotRestY(DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes selfAttr,
        KeyValuePair<string, ItemSlot>[] slots = null, float? nudgeOverrideVoxels = null)
    {
        if (loc != null && FreeData(loc.Encoded) is { } free) return free.RestY + (nudgeOverrideVoxels ?? ChosenHeightVoxels(loc.Encoded));
        return StackBaseY(loc, surface, selfAttr, slots)
            + (nudgeOverrideVoxels ?? ChosenHeightVoxels(loc?.Encoded))
            + SupportUnder(loc, surface, selfAttr, slots)
            + (loc is { SurfaceIndex: 0 } ? EmbeddedFloorVoxels : 0f);
    }

    internal bool FollowSupport =>
        Block?.Attributes?["followSupport"].AsBool(false) ?? false;

    /// <summary>
    /// Re-reads the boxes below and stops early when they are unchanged. With react false the new
    /// support is recorded but nothing reacts to it.
    /// </summary>
    private void RefreshSupport(bool react)
    {
        if (Api == null) return;

        Cuboidf[] boxes = SupportBelow();

        if (!UpdateSupport(boxes))
        {
            return;
        }
        if (!react)
        {
            return;
        }
        // On the server, losing all support breaks a needsSupport block outright. A per-surface
        // block instead drops the surfaces that are no longer held, and stops if that removed this
        // entity.
        if (Api.Side == EnumAppSide.Server && !boxes.Any(b => b != null) && !SupportPerSurface
            && Block?.Attributes?["needsSupport"].AsBool(false) == true)
        {
            Api.World.BlockAccessor.BreakBlock(Pos, null);
        }
        else
        {
            if (Api.Side == EnumAppSide.Server && !boxes.Any(b => b != null) && SupportPerSurface)
            {
                DropUnheldSurfaces(Pos.DownCopy(1));
                if (_removed) return;
            }
            InvalidateBoxes();
            MarkMeshesDirty();
            if (capi != null) capi.World.BlockAccessor.MarkBlockDirty(Pos);
        }
    }

    /// <summary>
    /// Three sources of support are checked in turn: a non-embedded display below, minus its boxes
    /// for this position; a filler below that lists this block as an owner, taking the other
    /// owners' collision there; or the plain block below. None of them returns null.
    /// </summary>
    private Cuboidf[] SupportBelow()
    {
        var access = Api.World.BlockAccessor;
        var below = Pos.DownCopy(1);
        if (access.GetBlockEntity(below) is BEUniversalDisplay displayBelow && !displayBelow.IsEmbedded)
        {
            return displayBelow.CollisionExcept(Pos) ?? [];
        }
        if (access.GetBlockEntity(below) is BEAutoBoxesFiller filler
            && filler.AllOwners().Any(o => o.Equals(Pos)))
        {
            var beneath = new List<Cuboidf>();
            foreach (var owner in filler.AllOwners())
            {
                var other = owner.Equals(Pos) ? null : AutoBoxes.OwnerAt(access, owner);
                var collision = other?.AutoCollisionAt(below);
                if (collision != null) beneath.AddRange(collision);
            }
            return beneath.ToArray();
        }
        return access.GetBlock(below)?.GetCollisionBoxes(access, below) ?? [];
    }

    /// <summary>
    /// Returns false when the non-null boxes match the stored ones, same count and order, so
    /// nothing is redrawn. The same boxes in a different order count as a change. Stored boxes are
    /// clones.
    /// </summary>
    private bool UpdateSupport(Cuboidf[] boxes)
    {
        var old = _support;
        int j = 0;
        bool same = old != null;
        foreach (var box in boxes)
        {
            if (box == null) continue;
            if (same && (j >= old.Length || !SameSupportBox(old[j], box))) same = false;
            j++;
        }
        if (same && j == old.Length) return false;

        var support = new Cuboidf[j];
        int n = 0;
        foreach (var box in boxes) if (box != null) support[n++] = box.Clone();
        PublishSupport(support);
        return true;
    }

    private static bool SameSupportBox(Cuboidf a, Cuboidf b) =>
        a.X1 == b.X1 && a.Y1 == b.Y1 && a.Z1 == b.Z1 && a.X2 == b.X2 && a.Y2 == b.Y2 && a.Z2 == b.Z2;

    /// <summary>
    /// Swaps the whole array at once; SupportVoxels copies the reference into a local before
    /// reading it.
    /// </summary>
    private void PublishSupport(Cuboidf[] support) => _support = support;

    private float SupportUnder(DisplaySlotId loc, DisplaySurface surface, DisplayableAttributes selfAttr,
        KeyValuePair<string, ItemSlot>[] slots)
    {
        // Posed surfaces and blocks without followSupport never rise.
        if (loc == null || surface == null || !FollowSupport || surface.IsPosed) return 0f;
        var attr = selfAttr;
        // Stacked slots measure their footprint from the bottom slot of their column, so the whole
        // stack lifts by the same amount.
        var selfId = loc.WithY(0).Encoded;
        if (loc.Y > 0)
        {
            attr = FindSlotAttributes(slots ?? SlotsSnapshot(), selfId, surface.DisplayCategory ?? "shelf") ?? selfAttr;
        }
        var footprint = attr?.Size != null
            ? BlockBehaviorDisplaySurfaces.RotatedFootprint(attr.Size, ItemRotationDeg(selfId, attr, surface))
            : new Size3f(1, 1, 1);
        return SupportVoxels(surface.VoxelPosition.X + loc.X, surface.VoxelPosition.Z + loc.Z,
            footprint.Width / 2f, footprint.Length / 2f);
    }

    /// <summary>
    /// Takes the highest box top under the footprint, or the highest top overall if none overlaps,
    /// and returns its offset from full block height in voxels, clamped to ±16. Example: a slab
    /// with Y2 0.5 gives (0.5-1)*16 = -8, lowering items 8 voxels. Overlap is strict, so a box that
    /// only touches an edge does not count.
    /// </summary>
    public float SupportVoxels(float cx, float cz, float halfW, float halfL)
    {
        var support = _support;
        if (support == null || support.Length == 0 || !FollowSupport) return 0f;
        float x1 = (cx - halfW) / 16f, x2 = (cx + halfW) / 16f;
        float z1 = (cz - halfL) / 16f, z2 = (cz + halfL) / 16f;
        float column = float.MinValue, top = float.MinValue;
        foreach (var box in support)
        {
            top = Math.Max(top, box.Y2);
            if (box.X2 > x1 && box.X1 < x2 && box.Z2 > z1 && box.Z1 < z2)
            {
                column = Math.Max(column, box.Y2);
            }
        }
        if (column == float.MinValue) column = top;
        return GameMath.Clamp((column - 1) * 16f, -16f, 16f);
    }

    public float ChosenHeightVoxels(string slotId)
        => slotId != null && customHeightBySlot != null
           && customHeightBySlot.TryGetValue(slotId, out var custom) ? custom : 0f;

    /// <summary>
    /// Linear ordinal search. An empty or missing slot returns null so that callers fall back to
    /// their own height.
    /// </summary>
    private static DisplayableAttributes FindSlotAttributes(KeyValuePair<string, ItemSlot>[] slots, string slotId, string category)
    {
        for (var i = 0; i < slots.Length; i++)
        {
            if (!string.Equals(slots[i].Key, slotId, StringComparison.Ordinal)) continue;
            var slotOccupant = slots[i].Value;
            return slotOccupant == null || slotOccupant.Empty
                ? null
                : BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slotOccupant, category);
        }
        return null;
    }

    /// <summary>
    /// Counts as stacked when the block below is a display, or a filler whose owner is one.
    /// </summary>
    public bool IsStacked
    {
        get
        {
            if (Pos == null || Api == null) return false;
            return Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy(1)) is BEUniversalDisplay
                || Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy(1)) is BEAutoBoxesFiller filler
                && filler.Owner != null
                && Api.World.BlockAccessor.GetBlockEntity(filler.Owner) is BEUniversalDisplay;
        }
    }

    /// <summary>
    /// Without a showSurfacesWhenStacked list, every surface counts as hidden once stacked; only
    /// the listed indices stay shown.
    /// </summary>
    public bool IsSurfaceStacked(int surfaceIndex)
        => IsStacked && IsSurfaceHiddenWhenStacked(surfaceIndex, ShownSurfacesWhenStacked());

    private int[] ShownSurfacesWhenStacked()
    {
        var stacking = Block?.Attributes?["showSurfacesWhenStacked"];
        return stacking is { Exists: true } ? stacking.AsArray<int>(null) : null;
    }

    private static bool IsSurfaceHiddenWhenStacked(int surfaceIndex, int[] shown)
        => shown == null || Array.IndexOf(shown, surfaceIndex) < 0;

    /// <summary>
    /// Per-surface overrides are keyed by the index as a string, as in "surfaceFacingDeg": {"2":
    /// 90}; otherwise the surface's own facing applies.
    /// </summary>
    public float SurfaceFacingDeg(DisplaySurface surface)
    {
        var declared = Block?.Attributes?["surfaceFacingDeg"];
        if (declared != null && declared.Exists)
        {
            var facing = declared[surface.Index.ToString()];
            if (facing != null && facing.Exists) return facing.AsFloat(surface.FacingRotationDeg);
        }
        return surface.FacingRotationDeg;
    }

    private bool IsSlotSurfaceStacked(string slotId)
    {
        var loc = DisplaySlotId.Decode(slotId);
        return loc != null && IsSurfaceStacked(loc.SurfaceIndex);
    }

    /// <summary>
    /// A slot is locked only on a lockable surface, only when it is the recorded holder, and only
    /// while it still holds a microblock.
    /// </summary>
    public bool IsSlotLocked(string slotId)
    {
        var loc = DisplaySlotId.Decode(slotId);
        if (loc == null || !IsLockableSurface(loc.SurfaceIndex)) return false;
        return lockedSlotBySurface != null
               && lockedSlotBySurface.TryGetValue(loc.SurfaceIndex, out var locked)
               && locked == slotId
               // Defensive: a stale lock entry (occupant removed through an overload
               // that skipped OnStacked) self-heals — the surface is not "locked".
               && SlotById(slotId)?.Itemstack?.Block is BlockMicroBlock;
    }

    private bool IsLockableSurface(int surfaceIndex)
    {
        var lockable = Block?.Attributes?["lockChiselledSurfaces"];
        var indices = lockable is { Exists: true } ? lockable.AsArray<int>(null) : null;
        return indices != null && Array.IndexOf(indices, surfaceIndex) >= 0;
    }

    /// <summary>
    /// The first microblock placed on a lockable surface claims it. A claim stays while its slot
    /// still holds a microblock, and a stale claim is overwritten.
    /// </summary>
    private void ClaimLockIfFirst(string slotId, ItemSlot placed)
    {
        if (placed?.Itemstack?.Block is not BlockMicroBlock) return;
        var loc = DisplaySlotId.Decode(slotId);
        if (loc == null || !IsLockableSurface(loc.SurfaceIndex)) return;
        lockedSlotBySurface ??= new Dictionary<int, string>();
        if (lockedSlotBySurface.TryGetValue(loc.SurfaceIndex, out var existing)
            && SlotById(existing)?.Itemstack?.Block is BlockMicroBlock)
        {
            return;
        }
        lockedSlotBySurface[loc.SurfaceIndex] = slotId;
    }

    /// <summary>
    /// For lockable surfaces without a valid holder, adopts the microblock slot with the ordinally
    /// smallest id, so the choice does not depend on dictionary order. MarkDirty runs only when a
    /// lock was actually assigned.
    /// </summary>
    private void AdoptPreExistingLocks()
    {
        var lockable = Block?.Attributes?["lockChiselledSurfaces"];
        var indices = lockable is { Exists: true } ? lockable.AsArray<int>(null) : null;
        if (indices == null || indices.Length == 0) return;
        var changed = false;
        foreach (var surfaceIndex in indices)
        {
            if (lockedSlotBySurface != null
                && lockedSlotBySurface.TryGetValue(surfaceIndex, out var existing)
                && SlotById(existing)?.Itemstack?.Block is BlockMicroBlock)
            {
                continue;
            }
            string adopted = null;
            foreach (var (key, occupantSlot) in SlotsSnapshot())
            {
                if (occupantSlot == null || occupantSlot.Empty) continue;
                if (occupantSlot.Itemstack?.Block is not BlockMicroBlock) continue;
                var loc = DisplaySlotId.Decode(key);
                if (loc == null || loc.SurfaceIndex != surfaceIndex) continue;
                if (adopted == null || string.CompareOrdinal(key, adopted) < 0) adopted = key;
            }
            if (adopted == null) continue;
            lockedSlotBySurface ??= new Dictionary<int, string>();
            lockedSlotBySurface[surfaceIndex] = adopted;
            changed = true;
        }
        if (changed) MarkDirty();
    }

    /// <summary>
    /// Drops every cached box array; RefreshSupport calls this after support changes so stale
    /// geometry is not reused.
    /// </summary>
    public void InvalidateBoxes()
    {
        _padOnlyBoxes = null;
        _allBoxes = null;
        _collisionBoxes = null;
        _collisionWithGuests = null;
        _footprints = null;
    }
}
