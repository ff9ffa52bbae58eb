/*
 * Works out client-side weather state for a display block and builds overlay mesh pieces for it.
 * UpdateFrost and UpdateGlassLayer each run on a throttled timer and only near the player. They
 * set targets for frost, snow, drops, damp and grime, and on the first pass after load they copy
 * those targets straight into the shown values so nothing fades in. Exposure is judged along the
 * depth axis from DepthIsX, and a shutter display in front takes over the exposure test. State
 * outlives a reload through the static glassMemory and weatherHandOffs maps, and layer pieces are
 * rebuilt only when shape, angle or outside side changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Reach;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using System.ComponentModel.DataAnnotations;

namespace UniversalDisplayLib;

/// <summary>
/// Block entity for the Universal Display.
/// </summary>
public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner, IRotatable
{
    /// <summary>
    /// Caches, per block id and mesh angle, whether the display's thin axis is X, and measures
    /// again only when either changes.
    /// </summary>
    bool? DepthIsX()
    {
        if (_depthFor == base.Block.Id && _depthAngle == MeshAngleRad) return _depthIsX;
        _depthFor = base.Block.Id;
        _depthAngle = MeshAngleRad;
        _depthIsX = null;

        var groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        var anims = Enumerable.Range(0, groups.Length).Select(i => groups[i].AnimOpen ?? "").ToArray();
        // Each group passes its open animation name, or an empty string where it has none, and
        // only the Shut boxes are read below.
        var boxes = groups.Length == 0 ? null : PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims, null);

        Cuboidf sample = boxes?.Shut?.FirstOrDefault(b => b != null);
        if (sample != null)
        {
            // The first shut box is turned to the mesh angle and its extents compared: a box 0.125
            // wide in X and 1 deep in Z gives true.
            var box = Turned(sample);
            _depthIsX = box.X2 - box.X1 < box.Z2 - box.Z1;
        }
        else _depthIsX = GlassDepthIsX();
        return _depthIsX;
    }

    /// <summary>
    /// Runs at most once every 10 to 12 seconds and only within 64 blocks of the player, setting
    /// frost and snow targets from temperature, exposure and precipitation.
    /// </summary>
    void UpdateFrost()
    {
        if (capi == null || IsEmbedded || base.Block == null || OverlayCodes.Count == 0) return;
        var now = capi.World.ElapsedMilliseconds;
        if (now < _frostCheckAt) return;
        // The random extra delay of up to 2 seconds spreads out displays that loaded together.
        _frostCheckAt = now + FrostCheckMs + capi.World.Rand.Next(2000);

        var player = capi.World.Player;
        var nearby = player?.Entity?.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
        // With no player entity the distance is null, the comparison is false, and the update
        // still runs.
        if (nearby > FrostRange * FrostRange) return;

        var shutterAhead = ShutterInFront();
        // A shutter counts as shut only when none of its panes are open.
        bool shut = shutterAhead != null && !shutterAhead.paneStates.Any(open => open);
        int level = 0;
        var snowAt = SnowTarget;
        BlockPos beyond;
        bool exposed = true;
        // With a shutter in front, its exposure test only supplies the outside position, and
        // exposed stays true.
        if (shutterAhead != null) shutterAhead.ExposedToWeather(out beyond, false, false);
        else exposed = ExposedToWeather(out beyond, false, false);
        int coverSnow = 0;
        // Settled snow needs sky above the outside position, except behind a shutter, where sky is
        // assumed.
        bool beyondSky = shutterAhead != null || ExposedToWeather(out _, true, true);
        bool onWindow = UniversalDisplayLibConfig.Current?.FrostOnWindows ?? true;
        bool snowOnFrame = UniversalDisplayLibConfig.Current?.SnowOnWindows ?? true;
        if ((onWindow || snowOnFrame) && exposed)
        {
            // Without climate data the temperature defaults to 10, which grows no frost and melts
            // snow.
            float temp = capi.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0)?.Temperature ?? 10f;
            // Ground snow is copied onto the frame only before the glass has settled, that is on
            // the first pass.
            if (snowOnFrame && beyondSky && !_glassSettled && temp < 0 && !shut)
                coverSnow = SnowOnGroundNear(beyond);
            if (onWindow && !SnowOnly && temp < FrostStartsBelow)
            {
                level = SnowSteps;
                // Thickness rises linearly from -1 to -25 degrees: at -13 it is (-1 + 13) / 24 =
                // 0.5, then scaled by BehindShutterThick when the shutter is shut.
                FrostThickTarget = Math.Clamp((FrostStartsBelow - temp) / (FrostStartsBelow - FullFrostAt), 0, 1) * (shut ? BehindShutterThick : 1);
            }
            // At -10 degrees the grow rate is 0.2 + 0.04 * 10 = 0.6.
            FrostGrowRate = 0.2f + 0.04f * Math.Max(0, -temp);
            FrostMeltRate = temp > 0 ? 0.3f + 0.15f * temp : 0.08f;
            // Frost melting above 0 keeps the glass wet for 90 seconds, and UpdateGlassLayer shows
            // light drops during that time.
            if (temp > 0 && FrostShown > 0.5f) WetUntilMs = now + WetAfterThawMs;
            // Snow steps drop by up to 3 per check above 2 degrees, build by 1 to 3 per check
            // below 0 under precipitation, and hold from 0 to 2 degrees.
            if (!snowOnFrame) snowAt = 0;
            else if (temp > SnowMeltAbove) snowAt = Math.Max(0, snowAt - SnowMeltSteps);
            else if (temp < 0 && !shut && beyondSky)
            {
                var depth = WindWeather.PrecipitationAt(capi, Pos);
                // Precipitation above 0.05 adds 1, 2 or 3 steps by its depth, capped at SnowSteps.
                if (depth > 0.05f) snowAt = Math.Min(SnowSteps, snowAt + (depth < 0.3f ? 1 : depth < 0.6f ? 2 : 3));
            }
        }
        else
        {
            // Unexposed glass loses up to 3 snow steps per check, and its frost melts at rate 1.
            snowAt = Math.Max(0, snowAt - SnowMeltSteps);
            FrostMeltRate = 1;
        }
        _frostLevel = level;
        FrostTarget = level;
        // On the first pass the shown values jump to the targets, and snow starts at least as deep
        // as the ground cover outside.
        if (!_glassSettled)
        {
            FrostShown = level;
            FrostThick = FrostThickTarget;
            snowAt = Math.Max(snowAt, coverSnow);
        }
        SnowTarget = snowAt;
        if (!_glassSettled) SnowShown = snowAt;
        // A disabled option forces the shown amount to zero even when a target remains.
        if (!onWindow) FrostShown = 0;
        if (!snowOnFrame) SnowShown = 0;
        // After this, later passes only move targets and leave the shown values alone.
        _glassSettled = true;
    }

    /// <summary>
    /// Empties every static cache shared by all displays, and shapeCodes is cleared under a lock on
    /// itself.
    /// </summary>
    internal static void ForgetAllGlass()
    {
        glassMemory.Clear();
        weatherHandOffs.Clear();
        paneShapes.Clear();
        lock (shapeCodes) shapeCodes.Clear();
    }

    void RememberGlass()
    {
        if (capi == null || IsEmbedded || base.Block == null || Pos == null) return;
        // A display with no frost or snow removes its entry rather than storing zeros.
        if (_frostLevel == 0 && FrostTarget == 0 && SnowTarget == 0) { glassMemory.Remove(Pos); return; }
        // Keyed by a copy of the position, so the key does not follow later changes to Pos, and
        // RestoreGlass accepts it only for the same block id.
        glassMemory[Pos.Copy()] = new GlassMemory
        { BlockId = base.Block.Id, FrostLevel = _frostLevel, FrostStep = FrostTarget, SnowStep = SnowTarget, FrostThick = FrostThick };
    }

    void HandOffWeather()
    {
        if (capi == null || IsEmbedded || Pos == null) return;
        // Saves shown and target weather with the current time, so a display recreated at this
        // position within WeatherHandOffMs carries on without a jump.
        weatherHandOffs[Pos.Copy()] = new WeatherHandOff
        {
            At = capi.World.ElapsedMilliseconds, Rain = RainShown, Damp = DampShown, RainClock = RainClock,
            Frost = FrostShown, FrostThick = FrostThick, Snow = SnowShown,
            FrostTarget = FrostTarget, SnowTarget = SnowTarget, FrostLevel = _frostLevel
        };
    }

    void TakeWeatherHandOff()
    {
        // The entry is removed even when it turns out too old, so each hand-off is taken once.
        if (capi == null || IsEmbedded || Pos == null || !weatherHandOffs.Remove(Pos, out var left)) return;
        if (capi.World.ElapsedMilliseconds - left.At > WeatherHandOffMs) return;
        RainShown = left.Rain;
        DampShown = left.Damp;
        RainClock = left.RainClock;
        FrostShown = left.Frost;
        FrostTarget = left.FrostTarget;
        _frostLevel = left.FrostLevel;
        FrostThick = left.FrostThick;
        // A negative saved thickness becomes 0 for the target, while the shown thickness keeps it.
        FrostThickTarget = Math.Max(0, left.FrostThick);
        SnowShown = left.Snow;
        SnowTarget = left.SnowTarget;
        // Marking both settled stops the next updates from snapping the shown values to their
        // targets.
        _rainSettled = true;
        _glassSettled = true;
    }

    void ForgetGlass()
    {
        if (capi != null && Pos != null) glassMemory.Remove(Pos);
    }

    void RestoreGlass()
    {
        if (capi == null || IsEmbedded || base.Block == null) return;
        // Memory left by a different block at this position is ignored.
        if (!glassMemory.TryGetValue(Pos, out var left) || left.BlockId != base.Block.Id) return;
        _frostLevel = left.FrostLevel;
        FrostTarget = left.FrostStep;
        FrostShown = left.FrostStep;
        FrostThick = FrostThickTarget = Math.Max(0, left.FrostThick);
        // Snow shown and snow target both take the remembered step, and frost shown takes the
        // frost target rather than the frost level.
        SnowTarget = (int)(SnowShown = left.SnowStep);
        _glassSettled = true;
    }

    /// <summary>
    /// Takes the deeper snow level of the rain map top block and the block above it, and turns it
    /// into steps: 0.5 gives ceil(0.5 * 16 / 3) = ceil(2.67) = 3, capped at SnowSteps. A null
    /// position or no snow gives 0.
    /// </summary>
    int SnowOnGroundNear(BlockPos at)
    {
        if (at == null) return 0;
        var blocks = capi.World.BlockAccessor;
        int topY = blocks.GetRainMapHeightAt(at);
        float depth = 0;
        for (int y = 0; y <= 1; y++)
        {
            var there = new BlockPos(at.X, topY + y, at.Z, at.dimension);
            depth = Math.Max(depth, blocks.GetBlock(there).GetSnowLevel(there));
        }
        return depth <= 0 ? 0 : Math.Min(SnowSteps, (int)Math.Ceiling(depth * 16 / 3));
    }

    /// <summary>
    /// Picks the horizontal side that faces the weather, checking only sides along the depth axis
    /// when it is known.
    /// </summary>
    BlockFacing OutsideFacing()
    {
        var blocks = capi.World.BlockAccessor;
        var depthIsX = DepthIsX();
        var shutter = ShutterInFront();
        var placedOutside = PlacedOutside();
        BlockFacing passable = null;
        foreach (var face in BlockFacing.HORIZONTALS)
        {
            if (depthIsX != null && (face.Normali.X != 0) != depthIsX.Value) continue;
            var next = Pos.AddCopy(face);
            if (shutter != null)
            {
                // Behind a shutter, the first side holding another display or a filler is the
                // outside.
                if (blocks.GetBlockEntity(next) is BEUniversalDisplay or BEAutoBoxesFiller) return face;
                continue;
            }
            if (!Passable(blocks, next)) continue;
            // Otherwise a side needs a passable neighbour with sky either above it or straight out
            // from it.
            if (!OpenToSky(blocks, next, false) && !SkyStraightOut(blocks, next, face, false)) continue;
            if (face == placedOutside) return face;
            passable ??= face;
        }
        // The side from PlacedOutside wins when it qualifies, then the first qualifying side in
        // HORIZONTALS order, else null.
        return passable;
    }

    BlockFacing PlacedOutside()
    {
        // Maps the mesh angle to the nearest horizontal side: angle 0 gives (0, -1) and NORTH,
        // angle pi/2 gives (-1, about 0) and WEST, and ties go to the Z sides.
        float wallX = -(float)Math.Sin(MeshAngleRad), wallZ = -(float)Math.Cos(MeshAngleRad);
        if (Math.Abs(wallX) > Math.Abs(wallZ)) return wallX > 0 ? BlockFacing.EAST : BlockFacing.WEST;
        return wallZ > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
    }

    Shape PaneShapeCopy()
    {
        // Loads the block's base shape once per asset path into paneShapes and hands out a clone
        // on every call, never the cached instance.
        var location = base.Block.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        if (location == null) return null;
        string key = location.ToString();
        if (!paneShapes.TryGetValue(key, out var shape))
        {
            shape = capi.Assets.TryGet(location, true)?.ToObject<Shape>();
            if (shape == null) return null;
            paneShapes[key] = shape;
        }
        return shape.Clone();
    }

    /// <summary>
    /// Returns the first neighbour along the depth axis that is another display able to open, with
    /// pane states and exposed itself; a filler neighbour is expanded to its owners.
    /// </summary>
    BEUniversalDisplay ShutterInFront()
    {
        var blocks = capi.World.BlockAccessor;
        var depthIsX = DepthIsX();
        foreach (var face in BlockFacing.HORIZONTALS)
        {
            if (depthIsX != null && (face.Normali.X != 0) != depthIsX.Value) continue;
            var next = Pos.AddCopy(face);
            var be = blocks.GetBlockEntity(next);
            var candidates = be is BEAutoBoxesFiller filler
                ? filler.AllOwners().Select(blocks.GetBlockEntity)
                : new[] { be };
            foreach (var found in candidates)
                if (found is BEUniversalDisplay beyond && beyond != this && !beyond.Pos.Equals(Pos) &&
                    beyond.CanOpen && beyond.paneStates != null && beyond.ExposedToWeather(out _, false, false))
                    return beyond;
        }
        return null;
    }

    /// <summary>
    /// A phase from 0 to 31 taken from the position seed.
    /// </summary>
    internal int DropPhase => (int)(PosSeed(23) % DropFrames);
    internal int FrostPattern => FrostVariant;

    private string LayerShapeKey => base.Block?.Shape?.Base?.ToString() ?? "";

    /// <summary>A joint's transform matrix, straight from the layer animator.</summary>
    internal float[] LayerJointMatrix(int joint)
    {
        // Returns null for a negative joint or when the layer animator is not the live one.
        if (joint < 0 || LayerAnimator == null || LayerAnimator != animUtil?.animator) return null;
        float[] all = LayerAnimator.Matrices;
        // Each joint's matrix takes 16 floats, so joint 2 copies from index 32, and the
        // shared jointBuffer is overwritten on the next call.
        if (all == null || (joint + 1) * 16 > all.Length) return null;
        Array.Copy(all, joint * 16, jointBuffer, 0, 16);
        return jointBuffer;
    }

    internal void CatchUpGlassLayer()
    {
        var current = animUtil?.animator;
        // When shape and angle still match the built layer, only the animator reference is
        // refreshed.
        if (_layerShape == LayerShapeKey && _layerAngle == MeshAngleRad)
        {
            if (LayerAnimator != current) LayerAnimator = current;
        }
        else
        {
            // Resetting the check time makes UpdateGlassLayer run at once, and a layer still not
            // built for this shape is stopped.
            _layerCheckAt = 0;
            UpdateGlassLayer();
            if (_layerShape != LayerShapeKey) StopGlassLayer();
        }
    }

    /// <summary>
    /// Runs about once a second with a random stagger, sets the rain, damp and grime targets, then
    /// builds or drops this display's overlay pieces.
    /// </summary>
    void UpdateGlassLayer()
    {
        if (capi == null || IsEmbedded || base.Block == null || LayerCodes.Count == 0) return;
        var now = capi.World.ElapsedMilliseconds;
        if (now < _layerCheckAt) return;
        _layerCheckAt = now + LayerCheckMs + capi.World.Rand.Next(250);

        // No player entity counts as infinitely far.
        double nearby = capi.World.Player?.Entity?.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) ?? double.MaxValue;
        DropLevel = 0;
        DampTarget = 0;
        if (nearby <= DropRange * DropRange && RainReaches())
        {
            float depth = WindWeather.PrecipitationAt(capi, Pos);
            // Drop levels use the same depth thresholds that build snow in UpdateFrost.
            DropLevel = depth < 0.3f ? 1 : depth < 0.6f ? 2 : 3;
            // Damp is a quarter of SnowSteps per drop level plus one, up to four quarters: level 1
            // gives SnowSteps * 2 / 4.
            if (SnowOnly || WoodCodes.Count > 0) DampTarget = SnowSteps * Math.Min(4, DropLevel + 1) / 4;
        }
        else if (GlassCodes.Count > 0 && nearby <= DropRange * DropRange && now < WetUntilMs &&
                 (UniversalDisplayLibConfig.Current?.RainOnWindows ?? true) && GlassOpenToWeather(false, false))
            DropLevel = 1;
        if (!_rainSettled)
        {
            RainShown = DropLevel;
            DampShown = DampTarget;
            _rainSettled = true;
        }
        // While damp dries, it counts as sheltered only behind a shut shutter.
        if (DampTarget == 0 && DampShown > 0.01f)
        {
            var shutterAhead = ShutterInFront();
            DampSheltered = shutterAhead != null && !shutterAhead.paneStates.Any(open => open);
        }
        else DampSheltered = false;

        GrimeTarget = 0;
        if (GlassCodes.Count > 0 && !BoardSnow && nearby <= 64 * 64 &&
            (UniversalDisplayLibConfig.Current?.StormGrimeOnWindows ?? true) && GlassOpenToWeather(false, false))
        {
            float layer = WindWeather.StormGrimeThickness(capi);
            if (layer > 0)
            {
                GrimeTarget = SnowSteps;
                GrimeThickTarget = layer;
            }
        }
        if (!_grimeSettled)
        {
            GrimeShown = GrimeTarget;
            GrimeThick = GrimeThickTarget;
            _grimeSettled = true;
        }

        // Storm overlays are needed while any frost, snow or grime is targeted or still shows
        // above 0.01.
        bool storm = nearby <= 64 * 64 && (FrostTarget > 0 || FrostShown > 0.01f || SnowTarget > 0 || SnowShown > 0.01f || GrimeTarget > 0 || GrimeShown > 0.01f);
        var outside = (DropLevel > 0 || RainShown > 0.01f || DampShown > 0.01f || storm) ? OutsideFacing() : null;
        if (outside == null)
        {
            // With nothing to show, far displays stop their layer, while near ones only leave
            // Layered and keep their pieces.
            if (nearby > 64 * 64) StopGlassLayer(); else Layered.Remove(this);
            return;
        }

        var current = animUtil?.animator;
        // Pieces are rebuilt only when the shape, the angle or the outside side changes.
        string key = LayerShapeKey + "|" + MeshAngleRad + "|" + outside.Code;
        if (key != _layerKey)
        {
            DisposeLayerPieces();
            _layerKey = key;
            _layerShape = LayerShapeKey;
            _layerAngle = MeshAngleRad;
            LayerSideNormal = outside.Normali;
            LayerAnimator = current;
            // A failed build is logged at debug level and keeps whatever pieces were added before
            // the failure.
            try { BuildLayerPieces(outside); }
            catch (Exception e) { capi.Logger.Debug("[UniversalDisplayLib] glass layer failed at {0}: {1}", Pos, e.Message); }
        }
        else if (LayerAnimator != current) LayerAnimator = current;
        if (LayerPieces.Count == 0) Layered.Remove(this);
        else Layered.Add(this);
    }

    /// <summary>
    /// Tesselates the static shape, minus surface, animated and ignored elements, as one piece with
    /// joint -1, then adds pieces for animated elements found in a pane shape copy.
    /// </summary>
    private void BuildLayerPieces(BlockFacing side)
    {
        // Wood codes are marked only when the display does not carry snow alone.
        var marker = new GlassMarkerSource(capi, LayerCodes, SnowOnly ? null : WoodCodes);
        _dampSeen.Clear();

        string[] surface = SurfaceBehavior?.SurfaceElementNames ?? Array.Empty<string>();
        var movable = base.Block.Attributes?["animatedElements"].AsArray<string>(null, "game") ?? Array.Empty<string>();
        var shape = base.Block.Attributes?["shape"].AsObject<CompositeShape>() ?? base.Block.Shape;
        Shape blockShape = shape?.Base == null ? null : capi.TesselatorManager.GetCachedShape(shape.Base) ??
                      Shape.TryGet(capi, shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
        if (blockShape != null)
        {
            capi.Tesselator.TesselateShape(new TesselationMetaData
            {
                TexSource = marker,
                IgnoreElements = surface.Concat(movable).Concat(base.Block.Shape?.IgnoreElements ?? Array.Empty<string>()).ToArray()
            }, blockShape, out var mesh);
            AddLayerPiece(mesh, side, -1);
        }

        if (movable.Length > 0 && Animates && LayerAnimator != null)
        {
            var paneShape = PaneShapeCopy();
            foreach (string entry in movable)
            {
                var name = entry.EndsWith("/*", StringComparison.Ordinal) ? entry[..^2] : entry;
                if (name == "*" || name.Length == 0) continue;
                var element = FindElement(paneShape?.Elements, name, "", out string path); if (element != null) AddMovingPieces(element, path, marker, surface, side);
            }
        }
        MarkUpperPanes();
    }

    /// <summary>
    /// An element with a joint becomes its own piece without its inner jointed elements, which then
    /// recurse into pieces of their own; elements without a joint pass the search to their
    /// children.
    /// </summary>
    private void AddMovingPieces(ShapeElement element, string path, GlassMarkerSource marker,
        string[] surface, BlockFacing side)
    {
        int joint = LayerJoint(element);
        if (joint > 0)
        {
            var inside = new List<(ShapeElement, string)>();
            FindInnerMovers(element, path, inside);
            var ignored = surface.Concat(inside.SelectMany(m => new[] { m.Item1.Name, m.Item2 })).ToArray();
            // A nested element tries its full path first, then its bare name, and stops at the
            // first scope that adds a piece.
            foreach (var scope in path.Contains('/') ? new[] { path + "/*", element.Name + "/*" } : new[] { path + "/*" })
            {
                var shape = PaneShapeCopy();
                // A missing shape ends this element, including its inner movers.
                if (shape == null) return;
                capi.Tesselator.TesselateShape(new TesselationMetaData
                {
                    TexSource = marker,
                    IgnoreElements = ignored,
                    SelectiveElements = new[] { scope }
                }, shape, out var mesh);
                if (AddLayerPiece(mesh, side, joint)) break;
            }
            foreach (var (child, childPath) in inside) AddMovingPieces(child, childPath, marker, surface, side);
        }
        else if (element.Children != null)
            foreach (var child in element.Children)
                if (child != null) AddMovingPieces(child, path + "/" + child.Name, marker, surface, side);
    }

    /// <summary>
    /// A missing pose or joint gives 0, which callers read as not moving.
    /// </summary>
    private int LayerJoint(ShapeElement element) =>
        LayerAnimator.GetPosebyName(element.Name, StringComparison.InvariantCultureIgnoreCase)?.ForElement?.JointId ?? 0;

    private void FindInnerMovers(ShapeElement element, string path, List<(ShapeElement, string)> found)
    {
        if (element.Children == null) return;
        foreach (var child in element.Children)
        {
            if (child == null) continue;
            string childPath = path + "/" + child.Name;
            if (LayerJoint(child) > 0) found.Add((child, childPath));
            else FindInnerMovers(child, childPath, found);
        }
    }

    /// <summary>
    /// A depth-first search ignoring case that returns the first element with the name and its
    /// slash-joined path, such as "frame/pane".
    /// </summary>
    private static ShapeElement FindElement(ShapeElement[] elements, string name, string prefix, out string path)
    {
        path = null;
        if (elements == null) return null;
        foreach (var element in elements)
        {
            if (element == null) continue;
            string here = prefix.Length == 0 ? element.Name : prefix + "/" + element.Name;
            if (string.Equals(element.Name, name, StringComparison.InvariantCultureIgnoreCase)) { path = here; return element; }
            var match = FindElement(element.Children, name, here, out path);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Flags panes whose fourth value lies more than 0.25 above the lowest across all pieces: with
    /// a lowest of 0, a pane at 0.5 is upper and one at 0.2 is not.
    /// </summary>
    private void MarkUpperPanes()
    {
        if (SnowOnly) return;
        float lowest = float.MaxValue;
        foreach (var piece in LayerPieces)
            foreach (var pane in piece.Panes) lowest = Math.Min(lowest, pane.Item4);
        for (int p = 0; p < LayerPieces.Count; p++)
        {
            var piece = LayerPieces[p];
            for (int i = 0; i < piece.Panes.Count; i++)
            {
                var pane = piece.Panes[i];
                piece.Panes[i] = (pane.Item1, pane.Item2, pane.Item3, pane.Item4, pane.Item4 > lowest + 0.25f);
            }
        }
    }

    /// <summary>The codes this display's weather lands on: windows if it has them, else its overlay when it only carries snow.</summary>
    private HashSet<string> LayerCodes => GlassCodes.Count > 0 ? GlassCodes : (SnowOnly ? OverlayCodes : GlassCodes);

    internal bool BoardSnow => SnowOnly;
}
