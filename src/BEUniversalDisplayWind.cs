/*
 * Drives wind motion for a display's hinged panes on the client. UpdateWobble runs a throttled
 * check, about once a second, that the player is within 32 blocks and that weather reaches the
 * display, either through a neighbouring open cell or through an outer shutter with an open pane.
 * It then starts a PaneWobble for each pane WindPane judges able to swing, leaving out panes
 * covered by the shutter's shut leaves. Each frame, WobbleFrame eases each wobble toward a seeded
 * sine sway, writes it into the open clip's frame through SetMovingFrame, and plays creaks and
 * taps. When wind or rocking stops, wobbles settle and EndWobble returns the pane to its resting
 * pose; a change of pane state instead releases the wobble to the normal animation, while
 * _wobbles, Wobbling, LatchedInWind and ShutInWind are kept in step throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>
    /// Decides whether a pane rocks in wind. An explicit WindBlown setting wins. Otherwise only
    /// panes with an open clip that seal the room qualify, and their answer comes from geometry
    /// measured once per block id and cached in _windPanes and _foldsFlat for every pane at once.
    /// </summary>
    public bool WindPane(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        // Out-of-range indices and panes with no open clip never rock, even when WindBlown is set.
        if (pane < 0 || pane >= groups.Length || string.IsNullOrEmpty(groups[pane].AnimOpen))
        {
            return false;
        }
        bool? windBlown = groups[pane].WindBlown;
        if (windBlown.HasValue)
        {
            return windBlown.GetValueOrDefault();
        }
        if (!groups[pane].SealsRoom)
        {
            return false;
        }
        // The cache is rebuilt when the block id changes, so a block swapped under this entity is
        // measured again.
        if (_windPanes == null || _windPanesFor != Block.Id)
        {
            // Missing open clips become empty strings so the array keeps one slot per pane index.
            string[] anims = Enumerable.Range(0, groups.Length).Select((int i) => groups[i].AnimOpen ?? "").ToArray();
            PaneBoxes paneBoxes = PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims);
            bool[] windPanes = new bool[groups.Length];
            bool[] foldsFlat = new bool[groups.Length];
            // If PaneBoxes.For returns null the loop body never runs and every pane is cached as
            // not wind-blown.
            for (int i = 0; i < groups.Length && paneBoxes != null; i++)
            {
                Cuboidf shut = ((i >= paneBoxes.Shut.Length) ? null : paneBoxes.Shut[i]);
                Cuboidf open = ((i >= paneBoxes.Open.Length) ? null : paneBoxes.Open[i]);
                if (shut == null || open == null)
                {
                    continue;
                }
                // Measures along the horizontal axis where the shut box is shorter; for a shut box
                // 0.125 by 1 on X by Z that axis is X, with width 0.125.
                bool widthIsX = shut.X2 - shut.X1 < shut.Z2 - shut.Z1;
                float width = (widthIsX ? (shut.X2 - shut.X1) : (shut.Z2 - shut.Z1));
                float reach = 0f;
                Cuboidf[][] swept = new Cuboidf[2][]
                {
                    new[] { open },
                    i < paneBoxes.Sweep.Length ? paneBoxes.Sweep[i] : Array.Empty<Cuboidf>()
                };
                // reach is the widest combined span of the shut box with the open pose or any
                // sweep box along that axis; with shut X 0 to 0.125 and open X 0 to 1, reach is 1.
                foreach (Cuboidf box in swept.SelectMany((Cuboidf[] c) => c))
                {
                    float lo = Math.Min(widthIsX ? box.X1 : box.Z1, widthIsX ? shut.X1 : shut.Z1);
                    float hi = Math.Max(widthIsX ? box.X2 : box.Z2, widthIsX ? shut.X2 : shut.Z2);
                    reach = Math.Max(reach, hi - lo);
                }
                // A pane counts only if it moves more than 0.125 beyond its shut width; in the
                // example 1 - 0.125 = 0.875 qualifies.
                windPanes[i] = reach - width > 0.125f;
                float openSpan = Math.Max(widthIsX ? open.X2 : open.Z2, widthIsX ? shut.X2 : shut.Z2) - Math.Min(widthIsX ? open.X1 : open.Z1, widthIsX ? shut.X1 : shut.Z1);
                // Folds flat: the pane swings out during its sweep but its final open pose adds no
                // more than 0.125, for example open X 0 to 0.2 giving 0.2 - 0.125 = 0.075. Such
                // panes get a larger open sway and can tap in strong wind.
                foldsFlat[i] = windPanes[i] && openSpan - width <= 0.125f;
            }
            _windPanes = windPanes;
            _foldsFlat = foldsFlat;
            _windPanesFor = Block.Id;
        }
        // Guards against an index past the cached array.
        return pane < _windPanes.Length && _windPanes[pane];
    }
    /// <summary>
    /// Looks for a horizontal neighbour weather can reach: the first passable neighbour, in
    /// BlockFacing.HORIZONTALS order, that is open to the sky or has a clear run of up to three
    /// cells outward to open sky. outside receives that neighbour and is null on false.
    /// </summary>
    public bool ExposedToWeather(out BlockPos? outside, bool leavesCover = false, bool precipitation = false)
    {
        outside = null;
        if (Api == null || Pos == null)
        {
            return false;
        }
        IBlockAccessor ba = Api.World.BlockAccessor;
        // With precipitation set, the sideways run-out counts only when
        // ServerRules.CoveredWindowsWeather allows it; without precipitation it always counts.
        bool allowShelter = !precipitation || ServerRules.CoveredWindowsWeather;
        foreach (BlockFacing horizontal in BlockFacing.HORIZONTALS)
        {
            BlockPos pos = Pos.AddCopy(horizontal);
            // A blocked neighbour on this side rules out both tests for it.
            if (!Passable(ba, pos))
            {
                continue;
            }
            if (OpenToSky(ba, pos, leavesCover))
            {
                outside = pos;
                return true;
            }
            if (allowShelter && SkyStraightOut(ba, pos, horizontal, leavesCover))
            {
                outside = pos;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A cell lets weather through when it is empty (id 0), has Replaceable of at least 6000, or
    /// holds a BEAutoBoxesFiller entity.
    /// </summary>
    internal static bool Passable(IBlockAccessor ba, BlockPos at)
    {
        Block block = ba.GetBlock(at, 1);
        return block.Id == 0 || block.Replaceable >= 6000 || ba.GetBlockEntity(at) is BEAutoBoxesFiller;
    }
    /// <summary>
    /// Steps outward from at one cell at a time for three cells, without rechecking at itself; the
    /// first blocked cell ends the search, so sky beyond a wall is never found.
    /// </summary>
    internal static bool SkyStraightOut(IBlockAccessor ba, BlockPos at, BlockFacing outward, bool leavesCover = false)
    {
        BlockPos cell = at.Copy();
        for (int i = 1; i <= CoverReach; i++)
        {
            cell.Add(outward);
            if (!Passable(ba, cell))
            {
                break;
            }
            if (OpenToSky(ba, cell, leavesCover))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A cell is open when the rain map height is at or below it. Otherwise, unless leavesCover is
    /// set, the column above is scanned for at most 48 cells, and only empty, leaves and highly
    /// replaceable blocks let it through.
    /// </summary>
    internal static bool OpenToSky(IBlockAccessor ba, BlockPos at, bool leavesCover = false)
    {
        int rainHeight = ba.GetRainMapHeightAt(at);
        if (rainHeight <= at.Y)
        {
            return true;
        }
        if (leavesCover)
        {
            return false;
        }
        BlockPos pos = at.Copy();
        for (int i = at.Y + 1; i <= rainHeight; i++)
        {
            // Cap at 48 cells: with at.Y 60 and rain height 120 the scan stops after Y 108.
            if (i > at.Y + MaxCanopyScan)
            {
                break;
            }
            pos.Y = i;
            Block block = ba.GetBlock(pos, 1);
            if (block.Id != 0 && block.BlockMaterial != EnumBlockMaterial.Leaves && block.Replaceable < 6000)
            {
                return false;
            }
        }
        // A column scanned all the way to the rain height counts as open; in the capped example
        // 120 <= 108 fails and the cell is treated as covered.
        return rainHeight <= at.Y + MaxCanopyScan;
    }
    /// <summary>
    /// Level and strength are -1 whenever the last check found no wind reaching the display.
    /// </summary>
    internal float LoopLevel => _loopLevel;
    internal float LoopStrength => _loopStrength;
    internal bool Gone => _removed;
    internal float WobbleStrength => _wobbleStrength;
    /// <summary>
    /// Null pane states count as all shut.
    /// </summary>
    internal bool AllPanesShut => paneStates == null || !paneStates.Any((bool open) => open);
    // A shutter in front of this one means wind passing it blows against *that* one, not this one. Otherwise
    // this is an outer display reached directly.
    private bool WindReaches(out BlockPos? outside, out BEUniversalDisplay? shutter)
    {
        shutter = ShutterInFront();
        if (shutter != null)
        {
            outside = null;
            // Through a shutter, wind needs at least one open shutter pane and the shutter's own
            // exposure; with none open the exposure test is skipped and outside stays null.
            return shutter.paneStates.Any((bool open) => open) && shutter.ExposedToWeather(out outside);
        }
        return ExposedToWeather(out outside);
    }
    /// <summary>
    /// Returns indices of this display's panes that overlap any shut shutter pane by more than
    /// 0.0625 along the width axis in world coordinates. Null means nothing to exclude: no shutter,
    /// no pane states, no known depth axis or no boxes.
    /// </summary>
    private HashSet<int>? PanesBehindShutLeaves(BEUniversalDisplay? shutter)
    {
        if (shutter == null || shutter.paneStates == null)
        {
            return null;
        }
        bool? depthIsX = DepthIsX();
        if (!depthIsX.HasValue)
        {
            return null;
        }
        // Width runs across the axis depth does not use.
        bool widthIsX = !depthIsX.Value;
        Cuboidf[] own = ShutBoxes();
        Cuboidf[] theirs = shutter.ShutBoxes();
        if (own == null || theirs == null)
        {
            return null;
        }
        HashSet<int> covered = new HashSet<int>();
        checked
        {
            for (int i = 0; i < own.Length; i++)
            {
                if (own[i] == null)
                {
                    continue;
                }
                var (lo, hi) = WidthSpan(own[i], Pos, widthIsX);
                for (int j = 0; j < theirs.Length && j < shutter.paneStates.Length; j++)
                {
                    if (theirs[j] == null || shutter.paneStates[j])
                    {
                        continue;
                    }
                    var (shutLo, shutHi) = WidthSpan(theirs[j], shutter.Pos, widthIsX);
                    // Example: own span 10.0 to 10.5 against a shutter pane at 10.4 to 11.0
                    // overlaps by 0.1, so the pane is covered; against 10.45 to 11.0 the overlap
                    // is 0.05 and it is not.
                    if (Math.Min(hi, shutHi) - Math.Max(lo, shutLo) > 0.0625)
                    {
                        covered.Add(i);
                        // One covering leaf is enough.
                        break;
                    }
                }
            }
            return covered;
        }
    }
    /// <summary>
    /// Shut-pose boxes per pane, measured with the clips OpenAnimFor picks and turned by Turned to
    /// match placement. Null entries stay in place so indices still match pane numbers.
    /// </summary>
    private Cuboidf[]? ShutBoxes()
    {
        FrameBoxGroup[] frameBoxGroups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        if (frameBoxGroups.Length == 0)
        {
            return null;
        }
        string[] poses = Enumerable.Range(0, frameBoxGroups.Length).Select(OpenAnimFor).ToArray();
        PaneBoxes? paneBoxes = PaneBoxes.For(Api, MeasuredBlock()?.Shape, poses);
        Cuboidf[] shut = paneBoxes?.Shut;
        if (shut == null)
        {
            return null;
        }
        return shut.Select((Cuboidf b) => (b != null) ? Turned(b) : null).ToArray();
    }
    /// <summary>
    /// Shifts the box's extent on the chosen axis by the block position so spans of two displays
    /// can be compared.
    /// </summary>
    private static (double Lo, double Hi) WidthSpan(Cuboidf box, BlockPos at, bool widthIsX)
    {
        return widthIsX ? (at.X + box.X1, at.X + box.X2) : (at.Z + box.Z1, at.Z + box.Z2);
    }
    /// <summary>
    /// Periodic client check that starts, settles and releases wobbles. Without a client API,
    /// animator or block, or while embedded, all wobbles are ended and nothing else runs.
    /// </summary>
    private void UpdateWobble()
    {
        if (capi == null || animUtil?.animator == null || Block == null || IsEmbedded)
        {
            EndAllWobbles();
            return;
        }
        if (_wobbles.Count > 0)
        {
            bool released = false;
            // Iterates a copy because ReleaseWobble removes from _wobbles.
            foreach (PaneWobble paneWobble in _wobbles.Values.ToArray())
            {
                // A pane whose open state no longer matches its wobble was toggled; the wobble is
                // released so regular animation takes over, and the animation state is refreshed
                // once afterwards.
                if (paneWobble.Pane >= paneStates.Length || paneStates[paneWobble.Pane] != paneWobble.Open)
                {
                    ReleaseWobble(paneWobble.Pane);
                    released = true;
                }
            }
            if (released)
            {
                UpdateAnimationState();
            }
        }
        long nowMs = capi.World.ElapsedMilliseconds;
        // Everything below runs at most once per 1000 to 1249 ms; the random part spreads the
        // checks of many displays over time.
        if (nowMs < _wobbleCheckAt)
        {
            return;
        }
        _wobbleCheckAt = nowMs + 1000 + capi.World.Rand.Next(250);
        BlockPos outside = null;
        BEUniversalDisplay shutter = null;
        // Reached needs CanOpen, the player within 32 blocks of the block centre (squared distance
        // 1024), and wind reaching the display. A missing player makes the lifted comparison
        // false, so WindReaches is not called and outside and shutter stay null.
        bool reached = CanOpen && capi.World.Player?.Entity?.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) <= WobbleRange * WobbleRange && WindReaches(out outside, out shutter);
        float windStrength = (reached ? WindWeather.StrengthAt(capi, Pos) : (-1f));
        _loopLevel = (reached ? WindWeather.LevelAt(capi, Pos) : (-1f));
        _loopStrength = windStrength;
        // Shut in wind means reached, a non-negative level and no open pane. Latched displays go
        // in LatchedInWind and unlatched ones in ShutInWind; each check also removes the display
        // from whichever set no longer applies.
        bool shutInWind = reached && _loopLevel >= 0f && AllPanesShut;
        if (shutInWind && _latched)
        {
            LatchedInWind.Add(this);
        }
        else
        {
            LatchedInWind.Remove(this);
        }
        if (shutInWind && !_latched)
        {
            ShutInWind.Add(this);
        }
        else
        {
            ShutInWind.Remove(this);
        }
        bool rocking = false;
        // Latched displays never rock; otherwise rocking follows WindRocking and is on when no
        // config is loaded.
        if (!_latched)
        {
            UniversalDisplayLibConfig config = UniversalDisplayLibConfig.Current;
            rocking = config == null || config.WindRocking;
        }
        rocking = rocking && reached && windStrength >= 0f;
        if (rocking)
        {
            // Lee and strength are updated only while rocking, so settling wobbles keep the last
            // values.
            _wobbleLee = LeeFactor(outside);
            _wobbleStrength = windStrength;
        }
        HashSet<int> covered = (rocking ? PanesBehindShutLeaves(shutter) : null);
        // Every wobble settles when rocking stops; while rocking, panes covered by the shutter's
        // shut leaves settle too.
        foreach (PaneWobble wobble in _wobbles.Values)
        {
            wobble.Settling = !rocking || (covered != null && covered.Contains(wobble.Pane));
        }
        if (!rocking)
        {
            return;
        }
        // No new wobbles start until SettleMs has passed since a pane last moved.
        if (capi.World.ElapsedMilliseconds - _paneMovedAtMs < SettleMs)
        {
            return;
        }
        FrameBoxGroup[] frameBoxGroups = SurfaceBehavior?.FrameBoxGroups;
        if (frameBoxGroups == null)
        {
            return;
        }
        for (int i = 0; i < Math.Min(frameBoxGroups.Length, paneStates.Length); i++)
        {
            // A pane gets one wobble at a time and must be wind-blown, have a close clip and not
            // be covered. Open panes sway from the open pose and shut ones from the shut pose;
            // either start returns null while its clip is not at its end.
            if (!_wobbles.ContainsKey(i) && WindPane(i) && !string.IsNullOrEmpty(frameBoxGroups[i].AnimClose) && (covered == null || !covered.Contains(i)))
            {
                PaneWobble wobble = (paneStates[i] ? StartOpenWobble(i) : StartShutWobble(i));
                if (wobble != null)
                {
                    // Phases and tempo come from block position and pane index, so a display sways
                    // the same way on every start while neighbours differ. PosSeed / 4294967295
                    // gives 0 to 1, scaled to 0 to 2π; tempo spans 0.85 to 1.15.
                    wobble.P1 = PosSeed(1 + i * 10) / 4294967295.0 * Math.PI * 2.0;
                    wobble.P2 = PosSeed(2 + i * 10) / 4294967295.0 * Math.PI * 2.0;
                    wobble.P3 = PosSeed(3 + i * 10) / 4294967295.0 * Math.PI * 2.0;
                    wobble.Tempo = 0.85 + PosSeed(4 + i * 10) / 4294967295.0 * 0.3;
                    _wobbles[i] = wobble;
                    Wobbling.Add(this);
                }
            }
        }
    }
    /// <summary>
    /// Scales sway by how the horizontal wind lines up with the step from this block to the exposed
    /// cell. For a direct neighbour dx and dz form a unit step, so along runs from -1 to 1 and the
    /// result from 0.4 to 1: wind along the step gives 1, against it 0.4, across it 0.7. Calm wind
    /// gives 1.
    /// </summary>
    private float LeeFactor(BlockPos outside)
    {
        Vec3d wind = capi.World.BlockAccessor.GetWindSpeedAt(outside);
        double speed = Math.Sqrt(wind.X * wind.X + wind.Z * wind.Z);
        if (speed < 0.01)
        {
            return 1f;
        }
        double dx = (double)outside.X - Pos.X;
        double dz = (double)outside.Z - Pos.Z;
        double along = (wind.X * dx + wind.Z * dz) / speed;
        return 0.4f + 0.6f * (float)((along + 1.0) / 2.0);
    }
    /// <summary>
    /// Prepares a shut pane: the open clip is played additively at near-zero speed so WobbleFrame
    /// can set its frame directly. Returns null without an open clip or while the close clip has
    /// not reached its end; a finished close clip is stopped first so the two do not stack.
    /// </summary>
    private PaneWobble? StartShutWobble(int pane)
    {
        string openAnim = OpenAnimFor(pane);
        string closeAnim = CloseAnimFor(pane);
        if (string.IsNullOrEmpty(openAnim))
        {
            return null;
        }
        if (!string.IsNullOrEmpty(closeAnim) && FrameFraction(closeAnim) < 0.999f)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(closeAnim) && animUtil.activeAnimationsByAnimCode.ContainsKey(closeAnim))
        {
            animUtil.StopAnimation(closeAnim);
        }
        AnimationMetaData meta = new AnimationMetaData
        {
            Animation = openAnim,
            Code = openAnim,
            AnimationSpeed = 0.001f,
            EaseInSpeed = 10000000f,
            EaseOutSpeed = 10000000f,
            Weight = 1f,
            BlendMode = EnumAnimationBlendMode.Add
        };
        animUtil.StartAnimation(meta);
        return new PaneWobble
        {
            Pane = pane,
            Open = false,
            Meta = meta
        };
    }
    /// <summary>
    /// Reuses the running open clip and freezes it by slowing it to 0.001, but only once it has
    /// reached its end, so a pane still opening is left alone. RestoreSpeed later undoes this
    /// through the same Meta.
    /// </summary>
    private PaneWobble? StartOpenWobble(int pane)
    {
        string openAnim = OpenAnimFor(pane);
        AnimationMetaData meta;
        if (string.IsNullOrEmpty(openAnim) || !animUtil.activeAnimationsByAnimCode.TryGetValue(openAnim, out meta) || meta == null)
        {
            return null;
        }
        if (FrameFraction(openAnim) < 0.999f)
        {
            return null;
        }
        meta.AnimationSpeed = 0.001f;
        return new PaneWobble
        {
            Pane = pane,
            Open = true,
            Meta = meta
        };
    }
    /// <summary>
    /// True while a wobble matches its pane's state; a mismatch releases the wobble at once, as
    /// UpdateWobble would on its next check.
    /// </summary>
    private bool WobbleHolds(int pane)
    {
        if (!_wobbles.TryGetValue(pane, out var wobble))
        {
            return false;
        }
        if (pane < paneStates.Length && paneStates[pane] == wobble.Open)
        {
            return true;
        }
        ReleaseWobble(pane);
        return false;
    }
    /// <summary>
    /// Drops a wobble without re-posing the pane, restoring clip speed so normal animation
    /// continues from the current frame; the display leaves Wobbling with its last wobble.
    /// </summary>
    private void ReleaseWobble(int pane)
    {
        if (!_wobbles.Remove(pane, out var wobble))
        {
            return;
        }
        if (_wobbles.Count == 0)
        {
            Wobbling.Remove(this);
        }
        RestoreSpeed(wobble);
    }
    /// <summary>
    /// Speed is the configured animation speed (1 without config) times the pane's AnimSpeed when
    /// positive, and both ease speeds are 10000 divided by it, so speed 2 gives 5000. Meta is
    /// cleared so a second call does nothing.
    /// </summary>
    private void RestoreSpeed(PaneWobble w)
    {
        if (w.Meta == null)
        {
            return;
        }
        FrameBoxGroup[] frameBoxGroups = SurfaceBehavior?.FrameBoxGroups;
        float speed = UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f;
        if (frameBoxGroups != null && w.Pane < frameBoxGroups.Length && frameBoxGroups[w.Pane].AnimSpeed > 0f)
        {
            speed *= frameBoxGroups[w.Pane].AnimSpeed;
        }
        w.Meta.AnimationSpeed = speed;
        w.Meta.EaseInSpeed = 10000f / speed;
        w.Meta.EaseOutSpeed = 10000f / speed;
        w.Meta = null;
    }
    /// <summary>
    /// Ends a wobble by snapping the pane to its resting pose. An open pane goes to the open clip's
    /// last frame with speed restored; for a shut pane the open clip is stopped and the close clip
    /// started at its last frame, then the animation state is refreshed.
    /// </summary>
    private void EndWobble(int pane)
    {
        if (!_wobbles.Remove(pane, out var wobble))
        {
            return;
        }
        if (_wobbles.Count == 0)
        {
            Wobbling.Remove(this);
        }
        if (animUtil?.animator == null)
        {
            return;
        }
        string openAnim = OpenAnimFor(pane);
        string closeAnim = CloseAnimFor(pane);
        if (wobble.Open)
        {
            SetFrame(openAnim, 1f);
            RestoreSpeed(wobble);
            return;
        }
        if (!string.IsNullOrEmpty(openAnim) && animUtil.activeAnimationsByAnimCode.ContainsKey(openAnim))
        {
            animUtil.StopAnimation(openAnim);
        }
        if (!string.IsNullOrEmpty(closeAnim))
        {
            animUtil.StartAnimation(new AnimationMetaData
            {
                Animation = closeAnim,
                Code = closeAnim,
                AnimationSpeed = 1000f,
                EaseInSpeed = 10f,
                EaseOutSpeed = 10f,
                Weight = 1f,
                BlendMode = EnumAnimationBlendMode.Add
            });
            SetFrame(closeAnim, 1f);
        }
        UpdateAnimationState();
    }
    private void EndAllWobbles()
    {
        // Keys are copied because EndWobble removes entries.
        foreach (int pane in _wobbles.Keys.ToArray())
        {
            EndWobble(pane);
        }
    }
    /// <summary>
    /// Drops all wobble tracking and set memberships without touching any animation.
    /// </summary>
    private void ForgetWobbles()
    {
        _wobbles.Clear();
        Wobbling.Remove(this);
        LatchedInWind.Remove(this);
        ShutInWind.Remove(this);
    }
    /// <summary>
    /// Per-frame step using the strength and lee stored by UpdateWobble. Each wobble's offset At
    /// eases toward a target, threshold crossings play sounds, and the result is written into the
    /// open clip's moving range.
    /// </summary>
    internal void WobbleFrame(float dt)
    {
        if (_removed || capi == null || _wobbles.Count == 0)
        {
            return;
        }
        float windStrength = _wobbleStrength;
        double seconds = WorldSeconds();
        float gust = WindGusts.At(seconds, windStrength);
        float loudness = (1f + 0.4f * windStrength) * (1f + 0.3f * gust);
        _wobbleFrameList.Clear();
        // Works on a copy because EndWobble inside the loop removes from _wobbles.
        _wobbleFrameList.AddRange(_wobbles.Values);
        foreach (PaneWobble wobble in _wobbleFrameList)
        {
            float target = 0f;
            if (!wobble.Settling)
            {
                double phase = seconds * wobble.Tempo * (0.35 + 0.65 * windStrength) * Math.PI * 2.0;
                // Three sines at unrelated ratios with seeded phases; the weights sum to 1, so
                // wave stays within -1 to 1.
                double wave = 0.45 * Math.Sin(phase * 0.61 + wobble.P1) + 0.35 * Math.Sin(phase * 1.13 + wobble.P2) + 0.2 * Math.Sin(phase * 2.37 + wobble.P3);
                // Wave at or below -0.15 maps to 0 and wave 1 to 1; a gust then lifts the floor to
                // gust × 0.9.
                float swing = (float)Math.Clamp((wave + 0.15) / 1.15, 0.0, 1.0);
                swing = Math.Max(swing, gust * 0.9f);
                // Open panes scale by 1.4 minus lee and shut panes by lee itself, so they react
                // oppositely to wind direction. Example: shut, strength 0.5, lee 1, swing 1, no
                // gust gives (0.16 + 0.09) × 1 = 0.25.
                target = (wobble.Open ? ((FoldsFlat(wobble.Pane) ? 0.06f + 0.16f * windStrength : 0.05f + 0.07f * windStrength) * (1.4f - _wobbleLee) * swing) : ((0.16f + 0.18f * windStrength) * _wobbleLee * swing));
                target *= 1f + 0.6f * gust;
            }
            // Closes a fraction min(1, k·dt) of the gap, with k 10 while rocking and 3 while
            // settling; at dt 0.05 that is half the gap or 0.15 of it.
            wobble.At += (target - wobble.At) * Math.Min(1f, (wobble.Settling ? 3f : 10f) * dt);
            // Creak hysteresis: at most one creak per rise above 0.03, rearmed only after At falls
            // below 0.01; half are skipped at random and WindSounds.MayPlay can veto the rest.
            if (wobble.At < 0.01f)
            {
                wobble.Creaked = false;
            }
            else if (!wobble.Creaked && wobble.At > 0.03f)
            {
                wobble.Creaked = true;
                if (capi.World.Rand.NextDouble() < 0.5 && WindSounds.MayPlay(capi, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 10f))
                {
                    string[] creaks = new[] { "woodcreak_1", "woodcreak_2", "woodcreak_3", "woodcreak_4" };
                    WindSounds.PlayAtWindow(capi, new AssetLocation("game:sounds/block/creak/" + creaks[capi.World.Rand.Next(creaks.Length)]), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 1.05f + (float)capi.World.Rand.NextDouble() * 0.2f, 10f, 0.2f * loudness);
                }
            }
            // Shut panes tap as they fall back under 0.012, rearmed after rising above 0.05.
            // Folded-flat open panes do the same in wind of 0.5 or more, rearmed above 0.08, with
            // lower pitch and louder volume.
            if (!wobble.Open)
            {
                if (wobble.At > 0.05f)
                {
                    wobble.Tapped = false;
                }
                else if (!wobble.Tapped && wobble.At < 0.012f)
                {
                    wobble.Tapped = true;
                    if (WindSounds.MayPlay(capi, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 12f))
                    {
                        capi.World.PlaySoundAt(new AssetLocation("game:sounds/block/barrelclose"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 1.25f + (float)capi.World.Rand.NextDouble() * 0.2f, 12f, 0.18f * loudness * WindSounds.NearBoost(capi, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5));
                    }
                }
            }
            else if (windStrength >= 0.5f && FoldsFlat(wobble.Pane))
            {
                if (wobble.At > 0.08f)
                {
                    wobble.Tapped = false;
                }
                else if (!wobble.Tapped && wobble.At < 0.012f)
                {
                    wobble.Tapped = true;
                    if (WindSounds.MayPlay(capi, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 16f))
                    {
                        capi.World.PlaySoundAt(new AssetLocation("game:sounds/block/barrelclose"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.85f + (float)capi.World.Rand.NextDouble() * 0.1f, 16f, 0.45f * loudness * WindSounds.NearBoost(capi, Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5));
                    }
                }
            }
            // A settling wobble ends once At falls below 0.004; otherwise shut panes show At as a
            // fraction of the moving range and open panes 1 - At, swinging back from fully open.
            if (wobble.Settling && wobble.At < 0.004f)
            {
                EndWobble(wobble.Pane);
            }
            else
            {
                SetMovingFrame(OpenAnimFor(wobble.Pane), wobble.Open ? (1f - wobble.At) : wobble.At);
            }
        }
    }
    /// <summary>
    /// Current frame over the clip's last frame index; with no animator or the clip not running it
    /// returns 1, counting the clip as finished.
    /// </summary>
    private float FrameFraction(string code)
    {
        RunningAnimation[] animations = animUtil?.animator?.Animations;
        if (animations == null)
        {
            return 1f;
        }
        for (int i = 0; i < animations.Length; i++)
        {
            if (animations[i]?.Animation?.Code != code)
            {
                continue;
            }
            int lastFrame = Math.Max(1, animations[i].Animation.QuantityFrames - 1);
            return animations[i].CurrentFrame / lastFrame;
        }
        return 1f;
    }
    /// <summary>
    /// Game time in seconds with the calendar's speed-up divided out, so sway tempo does not follow
    /// day speed; the 0.001 floor keeps the divisor non-zero.
    /// </summary>
    private double WorldSeconds()
    {
        IGameCalendar calendar = capi.World.Calendar;
        double timeScale = Math.Max(0.001, calendar.SpeedOfTime * calendar.CalendarSpeedMul);
        return calendar.TotalHours * 3600.0 / timeScale;
    }
    /// <summary>
    /// Per-position seed: the text X,Y,Z|salt is hashed char by char with xor then multiply,
    /// keeping the low 32 bits, so equal positions and salts always give equal values.
    /// </summary>
    private uint PosSeed(int salt)
    {
        uint hash = 2166136261u;
        string key = Pos.X + "," + Pos.Y + "," + Pos.Z + "|" + salt;
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            hash = (uint)((hash ^ c) * 16777619L);
        }
        return hash;
    }
    // The frames a clip's motion actually spans, when it doesn't fill the timeline. Clips without at least
    // two keyframes, or whose held start and end poses overlap, keep their whole range.
    private static (float Start, float End) MovingRange(Animation anim)
    {
        // Results are cached per Animation instance in movingRanges.
        Tuple<float, float> range = movingRanges.GetValue(anim, delegate(Animation a)
        {
            float lastFrame = Math.Max(1, a.QuantityFrames - 1);
            AnimationKeyFrame[] keys = a.KeyFrames?.OrderBy((AnimationKeyFrame k) => k.Frame).ToArray();
            if (keys == null || keys.Length < 2)
            {
                return Tuple.Create(0f, lastFrame);
            }
            string firstPose = PoseOf(keys[0]);
            string lastPose = PoseOf(keys[keys.Length - 1]);
            float start = 0f;
            float end = lastFrame;
            checked
            {
                // start moves to the last key of the leading run that repeats the first pose, end
                // to the first key of the trailing run that repeats the last pose; keys at 0, 5,
                // 20, 30 with poses A, A, B, B give 5 to 20.
                for (int i = 1; i < keys.Length && PoseOf(keys[i]) == firstPose; i++)
                {
                    start = keys[i].Frame;
                }
                for (int j = keys.Length - 2; j >= 0 && PoseOf(keys[j]) == lastPose; j--)
                {
                    end = keys[j].Frame;
                }
                // If the two runs meet or cross, the whole range is used.
                return (!(end > start))
                    ? Tuple.Create(0f, lastFrame)
                    : Tuple.Create(start, end);
            }
        });
        return (range.Item1, range.Item2);
    }
    /// <summary>
    /// Builds comparable text for a keyframe: elements in ordinal key order, values rounded to
    /// three decimals, missing offsets and rotations as 0 and stretches as 1. Keys without elements
    /// all give the same empty text.
    /// </summary>
    private static string PoseOf(AnimationKeyFrame? key)
    {
        if (key?.Elements == null)
        {
            return "";
        }
        StringBuilder text = new StringBuilder();
        foreach (KeyValuePair<string, AnimationKeyFrameElement> entry in key.Elements.OrderBy((KeyValuePair<string, AnimationKeyFrameElement> e) => e.Key, StringComparer.Ordinal))
        {
            AnimationKeyFrameElement element = entry.Value;
            if (element != null)
            {
                text.Append(entry.Key).Append(':').Append(Math.Round(element.OffsetX ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.OffsetY ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.OffsetZ ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.RotationX ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.RotationY ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.RotationZ ?? 0.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.StretchX ?? 1.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.StretchY ?? 1.0, 3))
                    .Append(',')
                    .Append(Math.Round(element.StretchZ ?? 1.0, 3))
                    .Append(';');
            }
        }
        return text.ToString();
    }
    /// <summary>
    /// Sets a running clip's frame inside its moving range with fraction clamped to 0 to 1, so
    /// range 5 to 20 at 0.5 gives frame 12.5. Only the first clip with the code changes.
    /// </summary>
    private void SetMovingFrame(string code, float fraction)
    {
        RunningAnimation[] animations = animUtil?.animator?.Animations;
        if (animations == null || string.IsNullOrEmpty(code))
        {
            return;
        }
        for (int i = 0; i < animations.Length; i++)
        {
            if (animations[i]?.Animation?.Code != code)
            {
                continue;
            }
            var (start, end) = MovingRange(animations[i].Animation);
            float clamped = GameMath.Clamp(fraction, 0f, 1f);
            animations[i].CurrentFrame = start + clamped * (end - start);
            break;
        }
    }
    /// <summary>
    /// Like SetMovingFrame but over the full timeline; with 31 frames, fraction 1 gives frame 30.
    /// </summary>
    private void SetFrame(string code, float fraction)
    {
        RunningAnimation[] animations = animUtil?.animator?.Animations;
        if (animations == null || string.IsNullOrEmpty(code))
        {
            return;
        }
        for (int i = 0; i < animations.Length; i++)
        {
            if (animations[i]?.Animation?.Code != code)
            {
                continue;
            }
            int lastFrame = Math.Max(1, animations[i].Animation.QuantityFrames - 1);
            animations[i].CurrentFrame = GameMath.Clamp(fraction, 0f, 1f) * lastFrame;
            break;
        }
    }
}
