/*
 * Keeps the window panes of a display block working: it measures the collision parts of open
 * panes, picks each pane's open and close animations (a fallback pair when the normal one has no
 * room), and runs server-side hauntings, namely floating props, rattles, swing-and-slam and
 * creaks, plus auto-close timers. Server code changes panes through SetHauntedPane or TogglePane,
 * then chains later steps through delayed callbacks. The _haunted, _rattle and _floatSlotServer
 * fields stop a second effect from starting while one is running. Client code starts and ends item
 * floats and plays creak and swoosh sounds. Animation lengths come from frame counts in the shape,
 * cached by shape path and code.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Block entity for the Universal Display family.
/// </summary>
public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>The parts of the open panes that fall into the given cell.</summary>
    private IEnumerable<Cuboidf> OpenPartsIn(BlockPos cell)
    {
        // A missing surface behaviour gives an empty group list, so nothing below indexes a null
        // array.
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        bool[] open = paneStates ?? Array.Empty<bool>();
        // The method stops before any shape measuring when no pane is open or the entity has no
        // API yet.
        if (Api == null || !open.Contains(true)) yield break;
        // Each pane is measured with the animation from OpenAnimFor, so a pane that opened on its
        // fallback is measured with that animation.
        string[] anims = Enumerable.Range(0, groups.Length).Select(OpenAnimFor).ToArray();
        PaneBoxes measured = PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims, open);
        // When no measurement is available, no part is yielded.
        if (measured == null) yield break;
        // This is the cell's offset from the block itself. For example, a cell one block east
        // gives (1,0,0), which is the key used to look up the pieces returned by Cut.
        var offset = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);
        // The loop is bounded by both lengths, so a shorter measured array never indexes out of
        // range.
        for (int i = 0; i < open.Length && i < measured.OpenParts.Length; i++)
        {
            if (!open[i]) continue;
            foreach (Cuboidf part in measured.OpenParts[i])
            {
                // Each part is turned and cut into per-cell pieces, and only the piece lying in
                // the asked-for cell is yielded.
                if (AutoBoxes.Cut(Turned(part)).TryGetValue(offset, out var piece)) yield return piece;
            }
        }
    }

    /// <summary>The open animation a pane uses, the fallback one when it opens with that.</summary>
    private string OpenAnimFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        // An out-of-range pane gets an empty code, which AnimSeconds treats as unknown and answers
        // with 0.5 s.
        if (pane < 0 || pane >= groups.Length) return "";
        // In fallback mode, Item1 of the fallback pair is the open animation.
        return UsesFallback(pane)
            ? Block.GetBehavior<BlockBehaviorUDAutoBoxes>().FallbackFor(pane).Value.Item1
            : groups[pane].AnimOpen ?? "";
    }

    /// <summary>The close animation a pane uses, the fallback one when it opened with that.</summary>
    private string CloseAnimFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        if (pane < 0 || pane >= groups.Length) return "";
        // A fallback with no close animation of its own closes with the group's normal close
        // animation.
        return UsesFallback(pane)
            ? Block.GetBehavior<BlockBehaviorUDAutoBoxes>().FallbackFor(pane).Value.Item2 ?? groups[pane].AnimClose
            : groups[pane].AnimClose;
    }

    /// <summary>Every animation code a pane may play, fallback ones included.</summary>
    private IEnumerable<string> AllAnimsFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        if (pane < 0 || pane >= groups.Length) yield break;
        // The group's codes are yielded even when they are null.
        yield return groups[pane].AnimOpen;
        yield return groups[pane].AnimClose;
        (string, string)? fallback = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        // There is nothing more when the block lacks the behaviour or the pane has no fallback.
        if (fallback == null) yield break;
        yield return fallback.Value.Item1;
        if (fallback.Value.Item2 != null) yield return fallback.Value.Item2;
    }

    // ------------------------------------------------------------------ haunting
    public bool HauntFloat(Random rnd, int floatMs, bool several = false)
    {
        // A new float is refused until the previous one has fully landed (_floatSlotServer
        // cleared), and always off the server.
        if (_removed || _floatSlotServer != null || Api?.Side != EnumAppSide.Server
            || IsFloatBlock) return false;
        // Only props on the bottom level are floated.
        var filled = SlotsSnapshot()
            .Where(kv => !kv.Value.Empty).Select(kv => kv.Key).ToList();
        // Slot ids that cannot be decoded are dropped here as well.
        var candidates = filled.Where(id =>
        {
            var loc = DisplaySlotId.Decode(id);
            if (loc == null || loc.Y > 0f) return false;
            // A cell holding a second prop is left alone.
            return !filled.Any(other => other != id &&
                DisplaySlotId.Decode(other) is var o && o?.SurfaceIndex == loc.SurfaceIndex
                && o.X == loc.X && o.Z == loc.Z);
        }).ToList();
        if (candidates.Count == 0) return false;
        // A single prop by default; several picks two to four at once.
        var picked = candidates.OrderBy(_ => rnd.Next())
            .Take(several ? Math.Min(candidates.Count, 2 + rnd.Next(3)) : 1)
            .ToList();
        // One '|'-joined string carries the whole batch to clients. Bumping _floatSeq makes a
        // repeat of the same slots count as a fresh float, and MarkDirty(true) sends both.
        _floatSlotServer = string.Join("|", picked);
        _floatSeq++;
        _floatMsServer = floatMs;
        MarkDirty(true);
        // Each prop lands a little after the one before it.
        for (int i = 0; i < picked.Count; i++)
        {
            // Only the last landing clears _floatSlotServer, which keeps HauntFloat locked until
            // every prop is down.
            bool last = i == picked.Count - 1;
            // For floatMs 3000 and three props, the thuds fall at 3000, 3000 + FloatStaggerMs and
            // 3000 + 2 × FloatStaggerMs.
            RegisterDelayedCallback(_ =>
            {
                if (last) { _floatSlotServer = null; MarkDirty(true); }
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/thud"),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
                    null, true, 16, 0.8f);
            }, floatMs + i * FloatStaggerMs);
        }
        return true;
    }

    // ---------- floating items ----------
    /// <summary>Client: starts the float of the prop in the given slot.</summary>
    private void StartFloat(string slotId, int ms, int seq)
    {
        // A slot that is already floating is skipped, so one float never starts twice.
        if (capi == null || _removed || _floatingSlots.ContainsKey(slotId)) return;
        if (inv?.Api == null) return;
        inv.ResolveBlocksOrItems();
        if (!(inv.SlotsByslotId.TryGetValue(slotId, out var slot) && slot != null && !slot.Empty))
            return;
        if (slot.Itemstack.Collectible?.Code == null) return;
        var cat = DisplayCategoryFor(slotId);
        var attrs = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, cat);
        // Prefer the renderer's own cached mesh.
        var mesh = GetCachedItemMesh(slot) ?? (attrs == null ? null : GetOrCreateItemMesh(slot, attrs));
        var matrix = BuildSlotMatrix(slotId, slot, out _);
        // Without both a mesh and a placement matrix there is nothing to draw, so the float does
        // not start.
        if (mesh == null || matrix == null) return;
        // Seed from the host placement + the prop identity so a repeat
        // haunt of the same prop still sways differently each time.
        uint seed = 2166136261;
        string s = Pos!.X + "," + Pos.Y + "," + Pos.Z + "|" + slotId + "|" + seq;
        // This is 32-bit FNV-1a over the position, slot id and sequence, and the uint multiply
        // wraps.
        foreach (char ch in s) { seed ^= ch; seed *= 16777619; }
        // phaseMs lies from 0 to 60, so the value passed on ranges from 3.0 to 9.0. For example,
        // 25 gives 5.5.
        int phaseMs = (int)(seed % 61);
        if (!FloatingItemRenderer.TryStart(capi, this, slotId, slot.Itemstack, mesh, matrix, ms,
                3f + phaseMs / 10f)) return;
        // Only the keys of _floatingSlots matter. Adding one here and rebuilding the block mesh
        // makes the block redraw with this slot floating.
        _floatingSlots[slotId] = 0;
        NoteLeftOutChanged();
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }
    /// <summary>Client callback: the float landed and left.</summary>
    internal void EndFloat(string slotId)
    {
        // Only the first end call for a slot does anything, and a later duplicate returns here.
        if (!_floatingSlots.TryRemove(slotId, out _)) return;
        NoteLeftOutChanged();
        // A removed entity skips the redraw.
        if (!_removed && capi != null) capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }
    /// <summary>The slot's item, client-side — the float clones it from here.</summary>
    internal ItemStack StackIn(string slotId) =>
        inv.SlotsByslotId.TryGetValue(slotId, out var slot) ? slot?.Itemstack : null;

    /// <summary>Client: this instance is gone for good (unload, not the animation ending).</summary>
    internal bool IsGone => _removed;

    /// <summary>Every placed Universal Display on the server within range, for hauntings.</summary>
    public static List<BEUniversalDisplay> ServerWindowsNear(BlockPos pos, int range)
    {
        var list = new List<BEUniversalDisplay>();
        // Entries that are removed, unplaced or in another dimension are skipped.
        foreach (var be in LiveServerInstances.Keys)
        {
            if (be._removed || be.Pos == null || be.Pos.dimension != pos.dimension) continue;
            int dx = be.Pos.X - pos.X, dy = be.Pos.Y - pos.Y, dz = be.Pos.Z - pos.Z;
            // This compares squared distances, giving a sphere. For example, with range 16 an
            // offset of (10,10,10) gives 300 > 256 and is left out.
            if (dx * dx + dy * dy + dz * dz > range * range) continue;
            list.Add(be);
        }
        return list;
    }

    /// <summary>Rattle a shut window open and shut a few times, ending on a slam.</summary>
    public bool HauntRattle(Random rnd, int flaps)
    {
        // Refused while latched, while another haunt is running, after removal, on the client, or
        // when the block cannot open.
        if (_latched || _haunted || _removed || Api?.Side != EnumAppSide.Server || !CanOpen) return false;
        FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null) return false;
        // The Min below still bounds every index by both lengths.
        if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
        // Candidates are shut panes that have an open animation to play.
        var shut = Enumerable.Range(0, Math.Min(groups.Length, paneStates.Length))
            .Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen) && !paneStates[i])
            .ToArray();
        if (shut.Length == 0) return false;
        int pane = shut[rnd.Next(shut.Length)];
        (string, string)? fallback = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        // The pane's own animation is tried first and the fallback second. SetFallback records the
        // choice so that OpenAnimFor and CloseAnimFor use the same pair later.
        if (HasRoomToOpen(pane, groups[pane].AnimOpen, null))
            SetFallback(pane, false);
        else if (fallback != null && HasRoomToOpen(pane, fallback.Value.Item1, null))
            SetFallback(pane, true);
        else
            return false;
        _haunted = true;
        _rattle = true;
        // Each flap is an open beat and a close beat. For example, 3 flaps give steps 0 to 5, with
        // even steps opening and step 5, the last, closing.
        RattleStep(rnd, pane, 0, flaps * 2);
        return true;
    }
    /// <summary>One beat of a rattle. The target pane toggles open/shut; a pane
    /// found in an unexpected state ends the rattle.</summary>
    private void RattleStep(Random rnd, int pane, int step, int steps)
    {
        if (_removed) return;
        bool open = step % 2 == 0;
        // The pane must be in the opposite state of this beat. If it was toggled by hand, or
        // closing would hit an open neighbour, the rattle ends and leaves the pane as it is.
        if (pane >= paneStates.Length || paneStates[pane] != !open ||
            (!open && OpenNeighbourInTheWay(pane)))
        {
            _haunted = false;
            // _rattle outlives _haunted by 600 ms.
            RegisterDelayedCallback(_ => _rattle = false, 600);
            return;
        }
        SetHauntedPane(pane, open);
        double x = Pos.X + 0.5, y = Pos.Y + 0.5, z = Pos.Z + 0.5;
        bool last = step == steps - 1;
        // The close half of each flap thuds, pitched a touch off per
        // beat. The last of them is the slam, and the rattling ends there.
        if (!open && !last)
            Api.World.PlaySoundAt(new AssetLocation(SlamSound), x, y, z, null,
                SlamBodyPitch + (float)rnd.NextDouble() * 0.2f, 24, 0.7f);
        // With at least one flap the last step is odd, so the rattle always ends on a close.
        if (last)
        {
            PlaySlam(Api.World, x, y, z, SlamSound, SlamSnap, SlamBodyPitch, 4, 2);
            _haunted = false;
            RegisterDelayedCallback(_ => _rattle = false, 600);
            // The block's state variant is synced once it still reads "open" although no sealing
            // pane is open.
            if (Block?.Variant["state"] == "open" && !IsAnySealingPaneOpen)
                SyncStateVariant();
            return;
        }
        // The next beat comes 180 to 320 ms later, since the upper bound of Next is exclusive.
        RegisterDelayedCallback(
            _ => RattleStep(rnd, pane, step + 1, steps),
            rnd.Next(180, 321));
    }

    /// <summary>Swing a shut window open and slam it after <paramref name="openMs"/>.</summary>
    public bool Haunt(Random rnd, int openMs)
    {
        if (_latched || _haunted || _removed || Api?.Side != EnumAppSide.Server || !CanOpen) return false;
        FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null) return false;
        if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
        var shut = Enumerable.Range(0, Math.Min(groups.Length, paneStates.Length))
            .Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen) && !paneStates[i])
            .ToArray();
        if (shut.Length == 0) return false;
        int pane = shut[rnd.Next(shut.Length)];
        (string, string)? fallback = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        if (HasRoomToOpen(pane, groups[pane].AnimOpen, null)) SetFallback(pane, false);
        else if (fallback != null && HasRoomToOpen(pane, fallback.Value.Item1, null))
            SetFallback(pane, true);
        else return false;   // no room left for even the roomy one
        _haunted = true;
        _hauntOpenPane = pane;
        SetHauntedPane(pane, true);
        // At speed 0.35, a 30-frame animation lasts 30 / 30 / 0.35 ≈ 2.857 s, so the slam is due
        // 2857 + openMs ms later.
        int openAnimMs = (int)(AnimSeconds(OpenAnimFor(pane), 0.35f) * 1000f);
        RegisterDelayedCallback(_ => HauntSlam(pane, 0), openAnimMs + openMs);
        return true;
    }

    /// <summary>The slam snap: the barrel close at a raised pitch.</summary>
    public static (string, float) SlamSnap => (SlamSound, 1.3f);

    /// <summary>The slam: a body (pitched off its default) layered under the close-snap.</summary>
    public static void PlaySlam(IWorldAccessor world, double x, double y, double z, string body, (string, float) snap,
                               float bodyPitch = 0.7f, int bodyCopies = 2, int snapCopies = 1)
    {
        // The body copies and then the snap copies play at the same point, each with range 48 and
        // volume 1.
        var b = new AssetLocation(body);
        var s = new AssetLocation(snap.Item1);
        for (int i = 0; i < bodyCopies; i++)
            world.PlaySoundAt(b, x, y, z, null, bodyPitch, 48, 1f);
        for (int i = 0; i < snapCopies; i++)
            world.PlaySoundAt(s, x, y, z, null, snap.Item2, 48, 1f);
    }

    private void HauntSlam(int pane, int tries)
    {
        if (_removed) return;
        if (pane >= paneStates.Length || !paneStates[pane])
        {
            // Closed by hand during the slam delay (or already down):
            // the slam has nothing to do, and _haunted must not stay pinned.
            _haunted = false;
            _hauntOpenPane = -1;
            return;
        }
        // The slam is retried once a second, at most five more times.
        if (OpenNeighbourInTheWay(pane))
        {
            // don't wait forever for a neighbour that never closes.
            if (tries < 5)
                RegisterDelayedCallback(_ => HauntSlam(pane, tries + 1), 1000);
            else { _haunted = false; _hauntOpenPane = -1; }   // ...but never stick
            return;
        }
        // _slamFast stays set for 1500 ms around the close.
        _slamFast = true;
        _hauntOpenPane = -1;
        SetHauntedPane(pane, false);
        _haunted = false;
        RegisterDelayedCallback(_ => _slamFast = false, 1500);
        double x = Pos.X + 0.5, y = Pos.Y + 0.5, z = Pos.Z + 0.5;
        // At speed 5 a 60-frame close lasts 0.4 s, so the slam sound lands after 400 ms. The clamp
        // keeps the delay at most 1000 ms.
        int closeMs = (int)Math.Clamp(AnimSeconds(CloseAnimFor(pane), 5f) * 1000f, 0f, 1000f);
        RegisterDelayedCallback(_ => PlaySlam(Api.World, x, y, z,
            SlamSound, SlamSnap, SlamBodyPitch, 4, 2), closeMs);
        if (Block?.Variant["state"] == "open" && !IsAnySealingPaneOpen)
            SyncStateVariant();
    }

    /// <summary>
    /// Whether the panes that changed since <paramref name="before"/> are all
    /// non-sealing ones (and at least one changed).
    /// </summary>
    private bool ChangedPanesAreSolid(bool[] before)
    {
        // Returns false when groups or pane states are missing.
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null || paneStates == null) return false;
        bool any = false;
        for (int i = 0; i < paneStates.Length && i < groups.Length; i++)
        {
            // A missing or shorter before array counts as shut.
            var was = before != null && i < before.Length && before[i];
            if (was == paneStates[i]) continue;
            // Any changed sealing pane makes the whole answer false at once.
            if (groups[i].SealsRoom) return false;
            any = true;
        }
        return any;
    }

    // -------------------------------------------------------- haunting animations
    /// <summary>Client: a long wood creak while a haunted pane swings open.</summary>
    private void PlayHauntCreak(int pane)
    {
        if (capi == null || Pos == null) return;
        string[] variants = { "woodcreak_long1", "woodcreak_long2", "woodcreak_long3" };
        var sound = capi.World.LoadSound(new SoundParams
        {
            Location = new AssetLocation("game:sounds/block/creak/" + variants[capi.World.Rand.Next(variants.Length)]),
            Position = new Vec3f(Pos.X + 0.5f, Pos.Y + 0.5f, Pos.Z + 0.5f),
            DisposeOnFinish = true,
            Range = 24f,
            Volume = 1f,
            Pitch = 0.95f + (float)capi.World.Rand.NextDouble() * 0.1f
        });
        if (sound == null) return;
        // A previous creak is faded out first, so only one creak plays at a time.
        StopHauntCreak();
        sound.Start();
        // Playback skips 0.2 s in, and any error from setting the position is swallowed.
        try { sound.PlaybackPosition = SqueakLeadInSeconds; } catch { }
        _creak = sound;
        _creakPane = pane;
        // Fade the creak as the opening animation ends, but never before 250ms.
        capi.Event.RegisterCallback(_ =>
        {
            // The config speed is scaled by 0.35. At speed 1, a 30-frame animation gives 2857 + 60
            // = 2917 ms.
            float speed = (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f) * HauntOpenSpeedFactor;
            int fadeMs = (int)(AnimSeconds(OpenAnimFor(pane), speed) * 1000f) + SqueakGraceMs;   // 60ms grace past the animation's end
            capi.Event.RegisterCallback(__ =>
            {
                // The stop only happens if this sound is still the current creak, so a newer creak
                // is never cut short.
                if (_creak == sound) StopHauntCreak();
            }, Math.Max(250, fadeMs));
        }, 0);
    }
    /// <summary>Snap swoosh that arrives as a haunted close settles.</summary>
    private void PlaySnapSwoosh(int pane)
    {
        if (capi == null || Pos == null) return;
        var sound = capi.World.LoadSound(new SoundParams
        {
            Location = new AssetLocation("game:sounds/effect/swoosh"),
            Position = new Vec3f(Pos.X + 0.5f, Pos.Y + 0.5f, Pos.Z + 0.5f),
            DisposeOnFinish = true, Range = 24f, Volume = 1f, Pitch = 1.3f
        });
        if (sound == null) return;
        sound.Start();
        float speed = (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f) * 5f;
        // The delay is clamped to 60–1000 ms. For example, at config speed 1 a 15-frame close
        // gives 15 / 30 / 5 = 0.1 s, which is 100 ms.
        int snapMs = (int)Math.Clamp(AnimSeconds(CloseAnimFor(pane), speed) * 1000f, 60f, 1000f);
        capi.Event.RegisterCallback(_ =>
        {
            // The swoosh fades over 0.03 s and is disposed 150 ms later if it has not been
            // disposed already.
            if (sound.IsDisposed) return;
            sound.FadeOutAndStop(0.03f);
            capi.Event.RegisterCallback(__ =>
            {
                if (!sound.IsDisposed) sound.Dispose();
            }, 150);
        }, snapMs);
    }
    private void StopHauntCreak()
    {
        // The fields are cleared before fading, so checks against _creak already see no creak.
        ILoadedSound s = _creak;
        _creak = null;
        _creakPane = -1;
        if (s != null && !s.IsDisposed)
        {
            s.FadeOutAndStop(0.08f);
            capi?.Event.RegisterCallback(_ => { if (!s.IsDisposed) s.Dispose(); }, 200);
        }
    }
    /// <summary>Animation duration in seconds by animation code, or a safe short beat
    /// when the code / shape / animation isn't available.</summary>
    private float AnimSeconds(string code, float speed)
    {
        if (string.IsNullOrEmpty(code) || speed <= 0f || Api == null) return 0.5f;
        // The asset path is the block's base shape with a "shapes/" prefix and a ".json" suffix.
        var path = Block?.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        if (path == null) return 0.5f;
        // Cached by path and code. A missing asset or animation is stored as -1, so it is looked
        // up once and then always answers 0.5 s.
        int frames = AnimFrames.GetOrAdd($"{path}|{code}", _ =>
            Api.Assets.TryGet(path, true)?.ToObject<Shape>()
                ?.Animations?.FirstOrDefault(c => c.Code == code)?.QuantityFrames ?? -1);
        // Vintage Story animations run at 30 frames per second.
        return frames < 0 ? 0.5f : frames / 30f / speed;
    }
    /// <summary>Plays a random wood creak at the block.</summary>
    public bool HauntCreak(Random rnd)
    {
        if (_removed || Api?.Side != EnumAppSide.Server || !CanOpen) return false;
        // A short creak is chosen 4 times in 10, and a long one otherwise.
        string[] variants = rnd.Next(10) < 4
            ? new[] { "woodcreak_1", "woodcreak_2", "woodcreak_3", "woodcreak_4" }
            : new[] { "woodcreak_long1", "woodcreak_long2", "woodcreak_long3" };
        Api.World.PlaySoundAt(
            new AssetLocation("game:sounds/block/creak/" + variants[rnd.Next(variants.Length)]),
            Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
            null, 0.85f + (float)rnd.NextDouble() * 0.25f, 20, 0.8f);
        return true;
    }
    // A pane haunt flips the pane; the animation follows from the new state.
    private void SetHauntedPane(int index, bool open)
    {
        // There is no bounds check here, because every caller has already picked an index inside
        // paneStates. After the state changes, the boxes, meshes and client sync are refreshed
        // before the listeners hear of it.
        paneStates[index] = open;
        AutoBoxesAngleChanged();
        MarkMeshesDirty();
        MarkDirty(true);
        RaisePaneChanged(this, index, open);
    }
    /// <summary>
    /// Raised whenever a pane's state is set through <see cref="SetHauntedPane"/>.
    /// </summary>
    public static event Action<BEUniversalDisplay, int, bool> PaneChanged;

    /// <summary>
    /// Invocation-list trampoline: one subscriber throwing must not take the
    /// rest of the dispatch down or crash the server thread with it.
    /// </summary>
    static void RaisePaneChanged(BEUniversalDisplay be, int pane, bool open)
    {
        // The delegate is copied once, so subscribing or unsubscribing during dispatch does not
        // change this round.
        var handler = PaneChanged;
        if (handler == null) return;
        foreach (Action<BEUniversalDisplay, int, bool> sub in handler.GetInvocationList())
        {
            try { sub(be, pane, open); }
            catch (Exception ex) { be.Api?.Logger.Error("[UniversalDisplayLib] a PaneChanged listener failed: {0}", ex); }
        }
    }
    /// <summary>
    /// Plays the sound of the first pane that changed since <paramref name="before"/>,
    /// or the slide sound when that pane configures none.
    /// </summary>
    private void PlayOpenCloseSound(bool[] before)
    {
        // The close thud is played before the pane or slide sound is chosen.
        PlayCloseThud(before);
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        for (int i = 0; i < paneStates.Length && i < groups.Length; i++)
        {
            bool was = before != null && i < before.Length && before[i];
            if (was == paneStates[i]) continue;
            // Only the first changed pane decides. If it sets no sound, the loop breaks to the
            // slide sound.
            var codes = paneStates[i] ? groups[i].OpenSound : groups[i].CloseSound;
            if (!string.IsNullOrWhiteSpace(codes))
            {
                soundHandler?.PlayPaneSound(codes);
                return;
            }
            break;
        }
        // The slide sound is told whether every changed pane is non-sealing.
        soundHandler?.PlaySlideSound(ChangedPanesAreSolid(before));
    }

    /// <summary>
    /// Localized open/closed word for the HUD, from the first group that defines one —
    /// falling back to the plain Open/Closed words when no group names its states.
    /// </summary>
    private string StateLine()
    {
        FrameBoxGroup group = (SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>())
            .FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.OpenState) || !string.IsNullOrWhiteSpace(g.ClosedState));
        // Without named states only sealing panes count, while with them any open pane counts.
        if (group == null) return Lang.Get(IsAnySealingPaneOpen ? "Open" : "Closed");
        bool open = paneStates != null && paneStates.Any(s => s);
        string key = open ? group.OpenState : group.ClosedState;
        // A group that names only one of its states uses the plain word for the other.
        return Lang.Get(string.IsNullOrWhiteSpace(key) ? (open ? "Open" : "Closed") : key);
    }

    // Auto-close support: the timer goes on when a pane opens, and the close
    // fires from the callback — unless the pane was shut (or reopened) first,
    // in which case the pending close finds a stale sequence and stays quiet.
    private void ScheduleAutoClose(int pane)
    {
        if (Api?.Side != EnumAppSide.Server) return;   // the close is a state change: server decides
        var groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null || pane < 0 || pane >= groups.Length) return;
        float auto = groups[pane].AutoCloseSeconds;
        if (auto <= 0f) return;
        // Each open bumps the pane's sequence. For example, opening gives seq 1; if the pane is
        // then closed and reopened it gets seq 2, and the first callback finds 2 ≠ 1 and does
        // nothing.
        if (_openSeq.Length <= pane) Array.Resize(ref _openSeq, pane + 1);
        int seq = ++_openSeq[pane];
        // The delay is never under 100 ms. For example, 0.05 s becomes 100 ms, and 2.5 s becomes
        // 2500 ms.
        RegisterDelayedCallback(_ => AutoClose(pane, seq, 0), Math.Max(100, (int)(auto * 1000f)));
    }
    private void AutoClose(int pane, int seq, int tries)
    {
        if (_removed) return;
        if (pane >= paneStates.Length || !paneStates[pane] || pane >= _openSeq.Length || _openSeq[pane] != seq)
            return;   // closed by hand, or reopened since: no close to do
        if (OpenNeighbourInTheWay(pane))
        {
            // The close is retried once a second for up to 30 more tries, after which the pane is
            // left open.
            if (tries < 30)
                RegisterDelayedCallback(_ => AutoClose(pane, seq, tries + 1), 1000);
            return;
        }
        // The checks above proved the pane open, so toggling it closes it.
        TogglePane(pane);
    }

    private void SetFallback(int pane, bool on)
    {
        // The array grows to fit the pane, and new entries start false.
        if (paneFallback.Length <= pane) Array.Resize(ref paneFallback, pane + 1);
        paneFallback[pane] = on;
    }
}
