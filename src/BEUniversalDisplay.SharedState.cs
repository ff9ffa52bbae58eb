/*
 * The shared tables every display reads and the small records it keeps its caches and state in.
 * Static sets and maps are shared by all instances of a side: the live instances, the client
 * render sets (Layered, Wobbling, LatchedInWind, ShutInWind), glass memory and weather hand-offs
 * that outlive a reload, shape and animation lookups, and the extension lists other mods fill
 * (DisplayResolvers, PlacementRoomChecks). The records are immutable snapshots published by one
 * reference write, except the mutable wind and glass state classes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay
{
    /// <summary>Client instances alive now, for edits that must reach every display (transform edits).</summary>
    internal static readonly HashSet<BEUniversalDisplay> LiveClientInstances = new();

    /// <summary>Server instances alive now, used as a set (the value is unused).</summary>
    internal static readonly ConcurrentDictionary<BEUniversalDisplay, byte> LiveServerInstances = new();

    /// <summary>The shared empty set of turned pad ids; never added to.</summary>
    static readonly HashSet<string> NoTurnedPads = new();

    /// <summary>The block behind an item, by its short code; a null result is cached too.</summary>
    static readonly ConcurrentDictionary<string, Block> _blockBehindItem = new();

    /// <summary>Extent (x1, y1, z1, x2, y2, z2) per mesh object, dropped with the mesh.</summary>
    static readonly ConditionalWeakTable<MeshData, float[]> meshExtents = new();

    /// <summary>The faces an embedded display looks through for open space, up first and down last.</summary>
    static readonly BlockFacing[] EmbeddedOpenFaces = { BlockFacing.UP, BlockFacing.NORTH, BlockFacing.EAST, BlockFacing.SOUTH, BlockFacing.WEST, BlockFacing.DOWN };

    /// <summary>The neighbours a display may borrow light from; on equal light the earlier one wins, so light from above is preferred.</summary>
    static readonly BlockFacing[] lightSides = EmbeddedOpenFaces;

    /// <summary>The position field of the animator's renderer, which ApplyBorrowedLight swaps for its own vector; null when the renderer has none.</summary>
    static readonly FieldInfo rendererPosField = AccessTools.Field(typeof(AnimatableRenderer), "pos");

    /// <summary>
    /// Free stacking (an item resting on a placed item at any point) is on where items are measured
    /// by the embedded rules: embedded displays and displays with unbounded stacking, the same ones
    /// that publish their storage reach.
    /// </summary>
    bool FreeStackingEnabled => IsEmbedded || UnboundedStacking;

    /// <summary>Frame counts of block animations by "shape path|code", -1 when missing.</summary>
    static readonly ConcurrentDictionary<string, int> AnimFrames = new();

    /// <summary>Finders of displays that have no block entity of their own at a position (e.g. chiselled shelves); first non-null wins.</summary>
    public static readonly List<Func<IBlockAccessor, BlockPos, BEUniversalDisplay>> DisplayResolvers = new();

    /// <summary>Extra room tests an item's block-frame box must pass before it is placed; all must accept it.</summary>
    public static readonly List<Func<BEUniversalDisplay, Cuboidf, bool>> PlacementRoomChecks = new();

    /// <summary>Per block accessor (one per world side), the displays whose stored items reach into a cell.</summary>
    static readonly ConditionalWeakTable<IBlockAccessor, ConcurrentDictionary<BlockPos, ReachedStorageCell>> embeddedReach = new();

    /// <summary>Client displays with glass layer pieces to draw.</summary>
    internal static readonly HashSet<BEUniversalDisplay> Layered = new();

    /// <summary>Client displays with at least one pane rocking in wind.</summary>
    internal static readonly HashSet<BEUniversalDisplay> Wobbling = new();

    /// <summary>Client displays shut and latched in wind, and shut but unlatched in wind.</summary>
    internal static readonly HashSet<BEUniversalDisplay> LatchedInWind = new(), ShutInWind = new();

    static readonly Dictionary<BlockPos, GlassMemory> glassMemory = new();
    static readonly Dictionary<BlockPos, WeatherHandOff> weatherHandOffs = new();

    /// <summary>Block base shapes by asset path, handed out as clones.</summary>
    static readonly Dictionary<string, Shape> paneShapes = new();

    /// <summary>Texture codes drawn by a shape, by its base path; locked on itself.</summary>
    static readonly Dictionary<string, HashSet<string>> shapeCodes = new();

    /// <summary>One joint matrix, overwritten by every LayerJointMatrix call.</summary>
    static readonly float[] jointBuffer = new float[16];

    /// <summary>The frame range a clip really moves in, per Animation instance.</summary>
    static readonly ConditionalWeakTable<Animation, Tuple<float, float>> movingRanges = new();

    /// <summary>
    /// The particle offset, in voxels, turned and scaled the way the item's displayable transform
    /// turns and scales its model, so an emitter stays on the part of the model it was set for.
    /// Translation and origin move the whole model, not a direction, so they are left out. Without
    /// a transform the offset is returned as it is, and null stays null.
    /// </summary>
    Vec3f TransformedOffset(Vec3f offsetVoxels, DisplayableAttributes dattr)
    {
        var t = dattr?.Transform;
        if (offsetVoxels == null || t == null) return offsetVoxels;
        t.EnsureDefaultValues();
        return new Matrixf()
            .RotateX(t.Rotation.X * GameMath.DEG2RAD).RotateY(t.Rotation.Y * GameMath.DEG2RAD).RotateZ(t.Rotation.Z * GameMath.DEG2RAD)
            .Scale(t.ScaleXYZ.X, t.ScaleXYZ.Y, t.ScaleXYZ.Z)
            .TransformVector(new Vec4f(offsetVoxels.X, offsetVoxels.Y, offsetVoxels.Z, 0))
            .XYZ;
    }

    /// <summary>
    /// Tesselates a stored custom model for an item with the item's own textures (and pot contents)
    /// over the shape's, turned by the shape's rotation. Null when the shape can't be found.
    /// </summary>
    MeshData TesselateCustomShape(ItemSlot slot, CollectibleObject collectible, CompositeShape customShape)
    {
        if (customShape?.Base == null) return null;
        var shape = capi.TesselatorManager.GetCachedShape(customShape.Base)
            ?? Shape.TryGet(capi, customShape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
        if (shape == null) return null;
        capi.Tesselator.TesselateShape(new TesselationMetaData
        {
            TexSource = BuildContainedTextureSource(shape, slot, collectible),
            IgnoreElements = customShape.IgnoreElements
        }, shape, out var mesh);
        if (mesh != null && (customShape.rotateX != 0 || customShape.rotateY != 0 || customShape.rotateZ != 0))
            mesh.MatrixTransform(new Matrixf().Translate(0.5f, 0.5f, 0.5f)
                .RotateX(customShape.rotateX * GameMath.DEG2RAD).RotateY(customShape.rotateY * GameMath.DEG2RAD).RotateZ(customShape.rotateZ * GameMath.DEG2RAD)
                .Translate(-0.5f, -0.5f, -0.5f).Values);
        return mesh;
    }

    /// <summary>Grid pads turned by the mesh angle, per surface (-1: all), for one angle, grid generation and behaviour.</summary>
    sealed record RotatedPadCache(float Angle, int Generation, BlockBehaviorDisplaySurfaces Behavior)
    {
        public readonly ConcurrentDictionary<int, CuboidfWithId[]> BySurface = new();
    }

    /// <summary>This display's item boxes for one mesh angle and pane mask.</summary>
    sealed record FootprintCache(Cuboidf[] Boxes, float Angle, int Panes);

    /// <summary>A free-stacked item's support slot and the voxel height it rests at.</summary>
    internal sealed record FreeStackData(string Parent, float RestY);

    /// <summary>A free stack edge not yet committed: the target slot and its data.</summary>
    sealed record FreeProposal(string Slot, FreeStackData Data);

    /// <summary>One slot's particle emitters: block-local position and cloned properties.</summary>
    sealed record EmbeddedEmitter(string SlotId, Vec3f Position, AdvancedParticleProperties[] Properties);

    /// <summary>The light (HSV, null for none) and emitters of an embedded display's items.</summary>
    sealed record EmbeddedEffectsSnapshot(byte[] Light, EmbeddedEmitter[] Emitters);

    static readonly EmbeddedEffectsSnapshot NoEmbeddedEffects = new(null, Array.Empty<EmbeddedEmitter>());

    /// <summary>A mesh an embedded display hands to its host's chunk mesh.</summary>
    readonly record struct EmbeddedMesh(MeshData Mesh, ColorMapData? ColorMap, int Lod);

    /// <summary>Overlay meshes for one part of the host model (joint -1: the still part).</summary>
    internal sealed class GlassPiece
    {
        public int Joint;
        /// <summary>Outward and inward directions of a moving piece in the display's frame; unset for the still part.</summary>
        public Vec3f FrontFacing, BackFacing;
        /// <summary>Frost/snow/grime panes: mesh, texture width and height, bottom Y, upper pane.</summary>
        public readonly List<(MeshRef Mesh, int W, int H, float Y, bool Upper)> Panes = new();
        /// <summary>Parallel to Panes: the direction each pane faces, or null to ignore facing.</summary>
        public readonly List<Vec3f> Facing = new();
        public readonly MeshRef[] Rain = new MeshRef[3], RainBack = new MeshRef[3], DampFront = new MeshRef[3], DampBack = new MeshRef[3];
    }

    /// <summary>Frost and snow left by an unloaded display, for the same block at the same place.</summary>
    sealed class GlassMemory
    {
        public int BlockId, FrostLevel, FrostStep, SnowStep;
        public float FrostThick;
    }

    /// <summary>Shown and target weather of a removed display, taken by one made at its place soon after.</summary>
    sealed class WeatherHandOff
    {
        public long At;
        public float Rain, Damp, RainClock, Frost, FrostThick, Snow;
        public int FrostTarget, SnowTarget, FrostLevel;
    }

    /// <summary>One pane rocking in wind: its clip, seeded phases and tempo, offset and sound triggers.</summary>
    sealed class PaneWobble
    {
        public int Pane;
        public bool Open, Settling, Creaked, Tapped;
        public AnimationMetaData Meta;
        public double P1, P2, P3, Tempo;
        public float At;
    }

    /// <summary>How a levitating item floats: rise, bob, periods, ease, tilts, spin and offsets (voxels, seconds, degrees).</summary>
    internal readonly record struct FloatMotion(float RiseVoxels, float BobVoxels, float BobSeconds, float TurnSeconds, float EaseSeconds,
        float TiltDeg, float RotDeg, float TiltForwardDeg, float OffsetXVoxels, float OffsetZVoxels);
}
