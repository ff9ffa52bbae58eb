/*
 * Levitating items on this display have per-spot tuning, hover renderers and pane-dependent poses,
 * and the code here resolves which spot an aim or placement refers to and keeps those three in
 * step. A spot is a DisplaySlotId string: a levitating base item sits at Y 0 or below and its
 * float spot is the same cell one above, while a float block uses a single spot centred on surface
 * 0. Tunings live in a map that is swapped whole on each change, pruned against the slots and
 * round-tripped through the "floatTuning" tree. On the client, UpdateHovers starts, retargets and
 * stops FloatingItemRenderer instances and drives redraws, with a version counter and a one-second
 * retry confirming that non-embedded redraws land.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    #region float aiming

    // tilt, forward tilt, rotation and offsets of a float spot; zeros when there is none
    private (float tilt, float tiltForward, float rot, float offsetX, float offsetZ) FloatPose(DisplaySlotId loc, KeyValuePair<string, ItemSlot>[] slots)
    {
        // With no float source at this spot, every pose component is zero, so callers can apply
        // the result unconditionally.
        CollectibleObject source = FloatSourceOf(loc, slots);
        if (source == null) return (0f, 0f, 0f, 0f, 0f);

        FloatMotion motion = MotionAt(loc.Encoded, source);
        return (motion.TiltDeg, motion.TiltForwardDeg, motion.RotDeg, motion.OffsetXVoxels, motion.OffsetZVoxels);
    }

    // Menu: slot id to mount (null: no control).
    // Only direct aim counts.
    internal string FloatMenuSpot(BlockSelection selection)
    {
        // A float block has only the centred spot on surface 0, whatever box the player aims at.
        if (IsFloatBlock)
        {
            DisplaySurface fsurface = SurfaceBehavior?.GetSurface(0);
            return fsurface == null ? null : FloatBlockSpot(0, fsurface).Encoded;
        }

        DisplaySlotId aimed = DisplaySlotId.Decode(AimedBoxId(selection));
        if (aimed == null || !aimed.IsPlacedItem) return null;

        KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
        // aimed at a mounted float spot itself
        if (FloatSourceOf(aimed, slots) != null) return aimed.Encoded;

        // a levitating base item: its float spot sits one above
        return aimed.Y <= 0 && FreeData(aimed.Encoded) == null && IsLevitatingDisplay(StackAt(slots, aimed.Encoded)?.Collectible)
            ? aimed.WithY(aimed.Y + 1).Encoded
            : null;
    }

    /// <summary>
    /// Runs only on the server; a null tuning deletes the spot's entry and any other value is
    /// stored clamped.
    /// </summary>
    public void SetFloatTuning(string spotId, FloatTuning tuning)
    {
        if (Api?.Side != EnumAppSide.Server || spotId == null) return;

        DisplaySlotId id = DisplaySlotId.Decode(spotId);
        // Comparing against the re-encoded id keeps only keys in their canonical form, so the same
        // spot cannot be stored under two spellings.
        if (id == null || id.Encoded != spotId || FloatSourceOf(id, null) == null) return;

        DisplaySurface surface;
        if (IsFloatBlock)
        {
            surface = SurfaceBehavior?.GetSurface(0);
            // On a float block only the centred spot of surface 0 may be tuned.
            if (surface == null || FloatBlockSpot(0, surface).Encoded != spotId) return;
        }

        // Builds a new map and swaps the reference instead of editing in place; readers such as
        // PruneFloatTunings and WriteFloatTunings take a local copy first and never see a
        // half-edited map.
        Dictionary<string, FloatTuning> next = new(floatTunings);
        if (tuning == null) next.Remove(spotId); else next[spotId] = tuning.Clamped();
        floatTunings = next;

        // Boxes, meshes and the client redraw all depend on the tuned pose, so all three are
        // refreshed.
        InvalidateBoxes();
        MarkMeshesDirty();
        MarkDirty(redrawOnClient: true);
    }

    // mounts whose tuned item is gone are tidied
    private void PruneFloatTunings()
    {
        Dictionary<string, FloatTuning> tunings = floatTunings;
        if (tunings.Count == 0 || Api?.Side != EnumAppSide.Server) return;

        KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
        // Keeps an entry only while its key still resolves to a float source in the current slots.
        Dictionary<string, FloatTuning> kept = tunings
            .Where(kv => FloatSourceOf(DisplaySlotId.Decode(kv.Key), slots) != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The field is reassigned only when something was dropped, so an unchanged map keeps its
        // identity.
        if (kept.Count != tunings.Count) floatTunings = kept;
    }

    private void WriteFloatTunings(ITreeAttribute tree)
    {
        Dictionary<string, FloatTuning> tunings = floatTunings;
        // An empty map removes the attribute so that stale tuning from an earlier save does not
        // survive.
        if (tunings.Count == 0)
        {
            tree.RemoveAttribute("floatTuning");
            return;
        }

        // Each spot becomes a subtree keyed by its encoded id, holding the nine tuning floats
        // under fixed names that ReadFloatTunings reads back.
        TreeAttribute data = new();
        foreach (KeyValuePair<string, FloatTuning> entry in tunings)
        {
            TreeAttribute one = new();
            one.SetFloat("rise", entry.Value.Rise);
            one.SetFloat("tilt", entry.Value.Tilt);
            one.SetFloat("rot", entry.Value.Rot);
            one.SetFloat("spin", entry.Value.Spin);
            one.SetFloat("bob", entry.Value.Bob);
            one.SetFloat("bobSeconds", entry.Value.BobSeconds);
            one.SetFloat("tiltForward", entry.Value.TiltForward);
            one.SetFloat("offsetX", entry.Value.OffsetX);
            one.SetFloat("offsetZ", entry.Value.OffsetZ);
            data[entry.Key] = one;
        }

        tree["floatTuning"] = data;
    }

    private void ReadFloatTunings(ITreeAttribute tree)
    {
        // Always replaces the whole map, so a tree without "floatTuning" clears every tuning.
        Dictionary<string, FloatTuning> tunings = new();
        ITreeAttribute data = tree.GetTreeAttribute("floatTuning");
        if (data != null)
        {
            foreach (KeyValuePair<string, IAttribute> entry in data)
            {
                ITreeAttribute one = entry.Value as ITreeAttribute;
                // Entries that are not subtrees or whose key does not decode are skipped rather
                // than failing the load.
                if (one == null || DisplaySlotId.Decode(entry.Key) == null) continue;

                // Missing fields fall back to GetFloat's default, except bobSeconds, which
                // defaults to 2; values are clamped again so a saved tree cannot bring
                // out-of-range tuning.
                tunings[entry.Key] = new FloatTuning(
                    one.GetFloat("rise"),
                    one.GetFloat("tilt"),
                    one.GetFloat("rot"),
                    one.GetFloat("spin"),
                    one.GetFloat("bob"),
                    one.GetFloat("bobSeconds", 2f),
                    one.GetFloat("tiltForward"),
                    one.GetFloat("offsetX"),
                    one.GetFloat("offsetZ")).Clamped();
            }
        }
        floatTunings = tunings;
    }

    // allowed: false means a stack-needs-space error
    internal bool TryResolveFloatStack(DisplaySlotId aimed, DisplayableAttributes heldAttr, IPlayer player,
        out DisplaySlotId target, out float rotDeg, out bool allowed)
    {
        // The out values are set first, so every early false leaves target as the aimed spot,
        // rotation 0 and allowed false.
        target = aimed;
        rotDeg = 0f;
        allowed = false;
        if (aimed == null) return false;

        DisplaySurface surface = SurfaceBehavior?.GetSurface(aimed.SurfaceIndex);
        if (surface == null || heldAttr?.Size == null) return false;

        KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
        if (StackAt(slots, aimed.Encoded) == null) return false;

        // Without an explicit player, the client's own player is used for the held item and the
        // rotation.
        player ??= (Api as ICoreClientAPI)?.World.Player;
        bool floatHeld = IsLevitatingDisplay(player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible);
        bool floatTop = FloatSourceOf(aimed, slots) != null; // aimed at a mounted float spot
        bool floatBase = !floatTop && aimed.Y <= 0 && FreeData(aimed.Encoded) == null && IsLevitatingDisplay(StackAt(slots, aimed.Encoded).Collectible);
        // Returns false when there is no float case: not aimed at a mount, not at a levitating
        // base, and not holding a levitating item.
        if (!floatTop && !floatBase && !floatHeld) return false;

        rotDeg = PlacementRotation.ForSurface(Api, player, this, surface);
        // The stack goes one cell up; for example, a base aimed at Y 0 gives a target at Y 1.
        target = aimed.WithY(aimed.Y + 1);
        // In the mount or held-item cases the method reports true and leaves allowed false.
        if (!floatBase || floatHeld) return true;

        // An occupied cell above also leaves allowed false.
        if (StackAt(slots, target.Encoded) != null) return true;

        // allowed is true only when the stack height stays under the surface height (or stacking
        // is unbounded) and the target passes the fit check at the resolved rotation.
        allowed = (UnboundedStacking || StackBaseY(target, surface, heldAttr, slots) < surface.Size.Height) &&
                  StackTargetFits(target, surface, heldAttr, rotDeg, player);
        return true;
    }

    private bool TryPutFloatStack(IPlayer byPlayer, ItemSlot held, DisplaySlotId target, float rotDeg, bool allowed)
    {
        // Returns true even when refused, which consumes the interaction; the error shows only on
        // the client because the cast yields null on the server.
        if (!allowed)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "freestackfit",
                Lang.Get("universaldisplaylib:stack-needs-space"));
            return true;
        }

        // The rotation is rounded to whole degrees; for example, 89.6 becomes 90.
        return PlaceItem(byPlayer, held, target.Encoded, (int)Math.Round(rotDeg));
    }
    #endregion float aiming

    // float-block spot: centred on the surface
    private static DisplaySlotId FloatBlockSpot(int surfaceIndex, DisplaySurface surface) =>
        new()
        {
            SurfaceIndex = surfaceIndex,
            X = surface.Size.Width / 2f,
            Z = surface.Size.Length / 2f,
            Y = 0
        };

    /// <summary>
    /// Counts only non-empty slots whose id decodes to the given surface.
    /// </summary>
    private bool HasItemOn(int surfaceIndex, KeyValuePair<string, ItemSlot>[] slots) =>
        slots.Any(kv => kv.Value is { Empty: false } &&
                        DisplaySlotId.Decode(kv.Key)?.SurfaceIndex == surfaceIndex);

    internal bool TryFloatBlockSpot(
        DisplaySlotId aimed,
        DisplayableAttributes heldAttr,
        out DisplaySlotId spot,
        out bool free)
    {
        // False means this is not a float block or the aim or surface is missing; true with free
        // false means placement is refused.
        spot = null;
        free = false;
        if (!IsFloatBlock || aimed == null) return false;

        DisplaySurface surface = SurfaceBehavior?.GetSurface(aimed.SurfaceIndex);
        if (surface == null) return false;

        KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
        spot = FloatBlockSpot(aimed.SurfaceIndex, surface);
        // Free only when aiming at the surface itself rather than an item, the surface holds
        // nothing yet, and the held item's stack would stay under the surface height, or its size
        // is unknown, or stacking is unbounded.
        free = !aimed.IsPlacedItem &&
               !HasItemOn(aimed.SurfaceIndex, slots) &&
               (UnboundedStacking ||
                heldAttr?.Size == null ||
                StackBaseY(spot, surface, heldAttr, slots) < surface.Size.Height);
        return true;
    }

    private bool TryPutOnFloatBlock(
        IPlayer byPlayer,
        ItemSlot held,
        DisplaySurface surface,
        DisplayableAttributes dattr,
        DisplaySlotId aimed)
    {
        // False passes control back to the caller; every other outcome below returns true,
        // consuming the click.
        if (!TryFloatBlockSpot(aimed, dattr, out DisplaySlotId spot, out bool free)) return false;

        if (!free)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "freestackfit",
                Lang.Get("universaldisplaylib:stack-needs-space"));
            return true;
        }

        // The player-facing rotation is added to the surface's own facing, so the footprint is
        // tested at the angle it will actually have.
        int rotDeg = PlacementRotation.ForSurface(Api, byPlayer, this, surface);
        // the base cell must hold the footprint at that angle
        Size3f foot = FitSize(BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, rotDeg + SurfaceFacingDeg(surface)));
        // The footprint must fit inside the single base cell in both width and length or the
        // too-large error is shown.
        if (surface.Size.Width < foot.Width || surface.Size.Length < foot.Length)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "toolarge", Lang.Get("shelfhelp-toolarge-error"));
            return true;
        }

        // A failed embedded fit still returns true so the click is not handled again elsewhere.
        if (!EmbeddedPlacementFits(spot, dattr, rotDeg, byPlayer)) return true;
        return PlaceItem(byPlayer, held, spot.Encoded, rotDeg);
    }

    internal WorldInteraction FloatBlockHelp()
    {
        // Each prompt's lang code can be overridden through the block attributes; the outer
        // fallback covers a block with no attributes at all.
        JsonObject attributes = Block?.Attributes;
        bool occupied = SlotsSnapshot().Any(kv => kv.Value is { Empty: false });
        // Any non-empty slot switches the prompt from placing to a free-hand take.
        return occupied
            ? new WorldInteraction
            {
                ActionLangCode =
                    attributes?["levitateTakeHelp"].AsString("blockhelp-groundstorage-remove") ??
                    "blockhelp-groundstorage-remove",
                MouseButton = EnumMouseButton.Right,
                RequireFreeHand = true
            }
            : new WorldInteraction
            {
                ActionLangCode =
                    attributes?["levitatePlaceHelp"].AsString("blockhelp-groundstorage-add") ??
                    "blockhelp-groundstorage-add",
                MouseButton = EnumMouseButton.Right
            };
    }

    #region levitation tracking
    // Client hover state for the offset bob
    private void UpdateHovers()
    {
        if (capi == null || _removed || inv == null || SurfaceBehavior == null) return;

        // long.MaxValue marks the first call; the settle deadline then begins SettleMs from now,
        // and hovers started before it do not count as fresh placements.
        if (_hoverEaseFrom == long.MaxValue) _hoverEaseFrom = Environment.TickCount64 + SettleMs;

        KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
        bool anyFloat = slots.Any(kv => kv.Value is { Empty: false } &&
                                        IsLevitatingDisplay(kv.Value.Itemstack.Collectible));
        // Nothing is tracked and nothing could float, so the loop and the distance work are
        // skipped.
        if (_hovers.Count == 0 && _hoverKnown.Count == 0 && !IsFloatBlock && !anyFloat) return;

        bool fancy = UniversalDisplayLibConfig.Current?.LevitatingAnimation ?? true;
        Vec3d cameraPos = capi.World.Player?.Entity?.CameraPos;
        // Distance is measured from the camera to the block centre; with no camera it is treated
        // as infinitely far, so no new hover starts.
        double distance = cameraPos == null
            ? double.MaxValue
            : Math.Sqrt(Math.Pow(cameraPos.X - Pos.X - 0.5, 2) + Math.Pow(cameraPos.Y - Pos.Y - 0.5, 2) + Math.Pow(cameraPos.Z - Pos.Z - 0.5, 2));
        bool settled = Environment.TickCount64 >= _hoverEaseFrom;

        HashSet<string> seen = new();
        foreach (KeyValuePair<string, ItemSlot> entry in slots)
        {
            ItemSlot slot = entry.Value;
            if (slot == null || slot.Empty || slot.Itemstack.Collectible?.Code == null) continue;

            CollectibleObject source = FloatSourceOf(DisplaySlotId.Decode(entry.Key), slots);
            if (source == null) continue;
            seen.Add(entry.Key);

            // Class and id identify the item type; a different item in the same spot counts as a
            // change and restarts the hover.
            string sig = slot.Itemstack.Class + ":" + slot.Itemstack.Id;
            bool stackChanged = !_hoverKnown.TryGetValue(entry.Key, out string prev) || prev != sig;
            _hoverKnown[entry.Key] = sig;

            float[] matrix = BuildSlotMatrix(entry.Key, slot, out DisplayableAttributes attributes);
            bool alive = _hovers.TryGetValue(entry.Key, out FloatingItemRenderer current) && !current.Finished;
            // A running renderer is kept up to HoverFarBlocks away while a new one needs to be
            // within HoverNearBlocks, and nothing hovers with the animation setting off or no slot
            // matrix.
            bool wanted = fancy && matrix != null && distance <= (alive ? HoverFarBlocks : HoverNearBlocks);

            FloatMotion motion = MotionAt(entry.Key, source);
            // The usual per-tick path: same item, still wanted, so the existing renderer just
            // follows the new matrix and motion.
            if (alive && wanted && !stackChanged)
            {
                current.Retarget(matrix, motion);
                continue;
            }

            // Finished, unwanted or replaced renderers are stopped before any new one starts.
            if (alive || current != null) StopHover(entry.Key);
            if (!wanted) continue;

            // The cached mesh is preferred; a new one is built only when display attributes are
            // known.
            MeshData mesh = GetCachedItemMesh(slot) ??
                            (attributes == null ? null : GetOrCreateItemMesh(slot, attributes));
            if (mesh == null) continue;

            FloatingItemRenderer fresh = FloatingItemRenderer.TryStartHover(
                capi, this, entry.Key, slot.Itemstack, mesh, matrix, motion, stackChanged && settled);
            if (fresh == null) continue;
            _hovers[entry.Key] = fresh;
            // Marking the slot as floating changes what the static mesh leaves out, so the
            // left-out version is bumped next.
            _floatingSlots[entry.Key] = default;

            NoteLeftOutChanged();
            // not enclosed: watch the redraw actually go through before dropping

            if ((!stackChanged || !settled) && !IsEmbedded) fresh.HoldUntilRedrawn(_leftOutVersion);
            RedrawWithoutMovingItems();
        }

        // Slots that no longer float lose their renderer and their remembered item signature.
        foreach (string leftover in _hovers.Keys.Where(id => !seen.Contains(id)).ToList()) StopHover(leftover);
        foreach (string emptied in _hoverKnown.Keys.Where(id => !seen.Contains(id)).ToList()) _hoverKnown.Remove(emptied);
    }

    // Bob-following position for a mounted item
    internal Vec3f FollowHover(string slotId, Vec3f still) =>
        still != null && slotId != null && _hovers.TryGetValue(slotId, out FloatingItemRenderer hover)
            ? hover.Follow(still)
            : still;

    // Current mid-float lift; 0 when not floating
    internal float HoverLift(string slotId) =>
        slotId != null && _hovers.TryGetValue(slotId, out FloatingItemRenderer hover) ? hover.LiftNow : 0f;

    // Leaving Levitation
    private void StopHover(string slotId)
    {
        // Only a tracked hover is stopped; an unknown id does nothing, not even a redraw.
        if (!_hovers.TryGetValue(slotId, out FloatingItemRenderer removed)) return;
        _hovers.TryRemove(slotId, out _);
        removed.Stop();

        // embedded: redraw
        if (IsEmbedded) RedrawWithoutMovingItems();
    }

    // Refold without moving items
    private void RedrawWithoutMovingItems()
    {
        // Embedded displays rebuild their queued meshes while others mark the chunk block dirty,
        // and either way items keep their positions.
        if (IsEmbedded) QueueEmbeddedMeshes();
        else capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    private void NoteLeftOutChanged()
    {
        // Each change gets a new version, and the first retry is allowed one second later.
        _leftOutVersion++;
        _leftOutRetryAt = Environment.TickCount64 + 1000;
        // The animated model leaves floating slots out too, so it is rebuilt for the new set.
        QueueDrawerModel();
    }

    // did the redraw actually go through since this version
    internal bool RedrawnSince(int version) => _leftOutDrawn >= version;

    private void RecheckLeftOutRedraw()
    {
        // Does nothing once the drawn counter has caught up with the latest version.
        if (_leftOutDrawn == _leftOutVersion || capi == null || _removed) return;
        long now = Environment.TickCount64;
        if (now < _leftOutRetryAt) return;
        // Re-marks the block dirty at most once per second until the redraw is confirmed.
        _leftOutRetryAt = now + LeftOutRedrawRetryMs;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }
    #endregion levitation tracking

    /// <summary>
    /// A negative or out-of-range pane, or no pane states, counts as shut.
    /// </summary>
    private bool PaneOpen(int pane) => pane >= 0 && paneStates != null && pane < paneStates.Length && paneStates[pane];

    // The surface's rest pose, composed with its pane's open pose while that pane is open.
    private float[] StillPose(DisplaySurface surface)
    {
        if (surface == null) return null;

        // The open pose applies only to a moving surface whose pane is currently open.
        float[] open = surface.IsMoving && PaneOpen(surface.MovingPane) ? surface.OpenPose : null;
        float[] shut = surface.RestPose;
        if (open == null) return shut;
        if (shut == null) return open;

        // composed once and cached on the surface
        return surface.OpenRestPose ??= MulColumnMajor(open, shut);
    }

    // Column-major product a * b: applying the result equals applying b, then a.
    private static float[] MulColumnMajor(float[] a, float[] b)
    {
        // Elements are stored column by column, so entry (row, col) lives at col * 4 + row.
        float[] product = new float[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
                product[col * 4 + row] = sum;
            }
        }

        return product;
    }

    // any rotation shows in the off-diagonal terms
    private static bool PoseTurns(float[] p) =>
        p != null && (Math.Abs(p[1]) > 0.0001f || Math.Abs(p[2]) > 0.0001f || Math.Abs(p[4]) > 0.0001f ||
                      Math.Abs(p[6]) > 0.0001f || Math.Abs(p[8]) > 0.0001f || Math.Abs(p[9]) > 0.0001f);

    // whether the surface is turned in the current state
    internal bool SurfaceTurnedNow(DisplaySurface surface) => PoseTurns(StillPose(surface));

    internal bool SurfaceShut(DisplaySurface surface) =>
        surface != null && (surface.IsMoving && !PaneOpen(surface.MovingPane) && !SurfacesUsableShut(surface.MovingPane) ||
                            SurfaceCovered(surface.Index));

    internal bool SurfacesUsableShut(int pane) =>
        SurfaceBehavior?.FrameBoxGroups is { } groups && pane >= 0 && pane < groups.Length && groups[pane].SurfacesUsableShut;

    // a surface is covered while a pane that covers it is shut
    private bool SurfaceCovered(int surfaceIndex)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null) return false;
        // Group index i is also the pane index, so a group's covered surfaces are hidden while
        // pane i is shut.
        for (int i = 0; i < groups.Length; i++)
        {
            int[] covers = groups[i].CoversSurfaces;
            if (covers is { Length: > 0 } && Array.IndexOf(covers, surfaceIndex) >= 0 && !PaneOpen(i)) return true;
        }

        return false;
    }

    private bool SlotSurfaceShut(string slotId)
    {
        DisplaySlotId id = DisplaySlotId.Decode(slotId);
        // The surface is looked up from the slot id's surface index and passed to SurfaceShut.
        return SurfaceShut(SurfaceBehavior?.GetSurface(id?.SurfaceIndex ?? -1));
    }

    // Centred on the block's tile centre, yawed by the block,
    // then the surface's own pose about its (yawed) pivot.
    // localOnly: unyawed, rest pose only
    private Matrixf PlacedFrame(DisplaySurface surface, bool localOnly)
    {
        // The frame starts at the tile centre; the -0.5 and +0.5 brackets below let a pose written
        // in block coordinates act on points measured from that centre.
        Matrixf frame = new Matrixf().Translate(.5f, 0f, .5f);
        if (localOnly)
        {
            // The local frame skips the block yaw and the open pose and uses only the rest pose.
            if (surface?.RestPose != null)
                frame.Translate(-.5f, 0f, -.5f).Mul(surface.RestPose).Translate(.5f, 0f, .5f);
            return frame;
        }

        // The shape's yaw in degrees comes first, then the mesh angle in radians, and only then
        // the surface pose, so the pose pivots with the yawed block.
        frame.RotateYDeg(Block.Shape?.rotateY ?? 0f).RotateY(MeshAngleRad);
        if (StillPose(surface) is { } pose) frame.Translate(-.5f, 0f, -.5f).Mul(pose).Translate(.5f, 0f, .5f);
        return frame;
    }

    // inverse of StillPose
    private (double x, double y, double z) Unposed(DisplaySurface surface, double x, double y, double z)
    {
        // Without a pose the point passes through unchanged.
        float[] pose = StillPose(surface);
        if (pose == null) return (x, y, z);

        double dx = x - pose[12], dy = y - pose[13], dz = z - pose[14];
        return (pose[0] * dx + pose[1] * dy + pose[2] * dz, pose[4] * dx + pose[5] * dy + pose[6] * dz,
            pose[8] * dx + pose[9] * dy + pose[10] * dz);
    }

    // The same transform applied to this box's corners, bounding-boxed
    internal Cuboidf PosedBox(Cuboidf box, DisplaySurface surface)
    {
        // All eight corners are transformed and then bounded, so a turned box becomes the
        // axis-aligned box that encloses it.
        float[] pose = StillPose(surface);
        if (pose == null) return box;

        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        foreach (float x in new[] { box.X1, box.X2 })
        foreach (float y in new[] { box.Y1, box.Y2 })
        foreach (float z in new[] { box.Z1, box.Z2 })
        {
            float wx = pose[0] * x + pose[4] * y + pose[8] * z + pose[12];
            float wy = pose[1] * x + pose[5] * y + pose[9] * z + pose[13];
            float wz = pose[2] * x + pose[6] * y + pose[10] * z + pose[14];
            minX = Math.Min(minX, wx); minY = Math.Min(minY, wy); minZ = Math.Min(minZ, wz);
            maxX = Math.Max(maxX, wx); maxY = Math.Max(maxY, wy); maxZ = Math.Max(maxZ, wz);
        }

        return new Cuboidf(minX, minY, minZ, maxX, maxY, maxZ);
    }

    // A hidden box
    private static CuboidfWithId HiddenBox(string id) =>
        new(.5f, .5f, .5f, .5f, .5f, .5f) { Id = id };

    #region drawer alignment
    // Alignment for aisles
    private List<(int X, int Y, int Z)> DrawerCells() =>
        autoLayout.Selection.Keys
            .Where(c => c.Y != 0 || c.X != 0 || c.Z != 0)
            .OrderBy(c => c.X)
            .ThenBy(c => c.Y)
            .ThenBy(c => c.Z)
            .ToList();
    #endregion drawer alignment

    // pane: matching group, for claiming stamped pieces; open picks the pose tree
    // group: the pane's own, for the outline split (null/empty parts: no split)
    private static bool OutlinedPieces(int pane, bool open, PaneBoxes panes, FrameBoxGroup group,
        out List<Cuboidf> outlined, out List<Cuboidf> unoutlined)
    {
        // Both lists always start empty; false means no outline split applies, with no parts, no
        // panes, or no pieces for this pane.
        outlined = [];
        unoutlined = [];
        string[] parts = group?.OutlineParts;
        if (parts is not { Length: > 0 } || panes == null) return false;

        (string[] chain, Cuboidf box)[][] trees = open ? panes.OpenNamed : panes.ShutNamed;
        if (pane >= trees.Length || trees[pane].Length == 0) return false;

        // one bounding box per outline part
        Cuboidf[] merged = new Cuboidf[parts.Length];
        foreach ((string[] chain, Cuboidf box) in trees[pane])
        {
            int match = -1;
            // The chain is searched from its last name backwards and the first name matching an
            // outline part, case-insensitively, claims the piece.
            for (int n = chain.Length - 1; n >= 0 && match < 0; n--)
                match = Array.FindIndex(parts,
                    p => string.Equals(p, chain[n], StringComparison.OrdinalIgnoreCase));
            if (match < 0) { unoutlined.Add(box); continue; }

            Cuboidf c = merged[match];
            // Pieces claimed by the same part are merged into one bounding box by taking the min
            // and max of their corners.
            merged[match] = c == null ? box : new Cuboidf(
                Math.Min(c.X1, box.X1), Math.Min(c.Y1, box.Y1), Math.Min(c.Z1, box.Z1),
                Math.Max(c.X2, box.X2), Math.Max(c.Y2, box.Y2), Math.Max(c.Z2, box.Z2));
        }

        // Parts that claimed no piece add nothing, so outlined can have fewer entries than parts.
        foreach (Cuboidf a in merged) if (a != null) outlined.Add(a);
        return true;
    }

    // a pane that needs another one open is unusable while that one is shut
    private bool PaneUsable(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
        // Without groups or for an out-of-range pane there is no restriction.
        if (groups is not { } || pane < 0 || pane >= groups.Length) return true;
        int needed = groups[pane].NeedsOpen;
        // A negative NeedsOpen means no dependency, and a pane that names itself is not blocked by
        // itself.
        return needed < 0 || needed == pane || PaneOpen(needed);
    }

    // whether another pane that needs this one open is open
    private bool HasOpenDependents(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null) return false;
        // For example, if pane 2 has NeedsOpen 0 and is open, pane 0 has an open dependent.
        for (int i = 0; i < groups.Length; i++)
            if (i != pane && groups[i].NeedsOpen == pane && PaneOpen(i)) return true;
        return false;
    }
}
