/*
 * The block behaviour ("DisplaySurfaces", also "WindowSurfaces") that says where a display block
 * holds items. Initialize reads the surfaces, pads, frame and collision box groups from the
 * behaviour's JSON; OnLoaded places element-backed surfaces from the block's shape (rest pose, and
 * the pane whose open animation carries them). Grid pads are built on demand on the placement grid
 * (half voxels under precise placement, whole voxels otherwise) and rebuilt by RebuildAll when that
 * rule changes. Item sizes and transforms are in the .Items part, the ghost and outline in .Ghost.
 *
 * Properties read (all optional):
 *   "category": "shelf"                     default display category of the surfaces
 *   "surfaces": [ {
 *       "element": "shelf1",                shape element marking the usable volume; it is hidden from
 *                                           the block mesh, its box gives position and size, its chain
 *                                           of rotations the rest pose, a pane animation moving it the
 *                                           open pose
 *       "position": [1, 8, 1],              voxels, when there is no element (floor corner)
 *       "size": [14, 8, 14],                voxels: width, height above the floor, length
 *       "height": 8,                        replaces the size's height (e.g. for a flat marker element)
 *       "category": "windowdisplay",        this surface's category
 *       "facingDeg": 0,                     the surface's own turn, added to item turns
 *       "rotation": [0, 0, 90],             rest pose for a surface without an element (about the block centre)
 *   } ]
 *   "frameBoxGroups": [ {                   openable parts, group i is pane i (FrameBoxGroup fields):
 *       "closedFrameBox": {"x1":0,"y1":0,"z1":0,"x2":1,"y2":1,"z2":0.125}, "openFrameBox", "staticFrameBoxes",
 *       "animOpen": "open", "animClose": "close", "animSpeed": 1, "openLabel", "closeLabel",
 *       "openSound", "closeSound", "needsOpen": -1, "autoCloseSeconds": 0, "openState": "open",
 *       "closedState": "closed", "sealsRoom"/"isWindow": true, "boxStaysShut", "surfacesUsableShut",
 *       "windBlown", "coversSurfaces": [0], "outlineParts": ["pane"] } ]
 *   "collisionBoxGroups": [ { "closedCollisionBox", "openCollisionBox", "staticCollisionBoxes" } ]
 *   "swapAimPoints": ["frame0", "part-bevel"]     box ids (or id prefixes) that a wrench swap aims at
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public partial class BlockBehaviorDisplaySurfaces : BlockBehavior
{
    /// <summary>Never null; slot ids index it.</summary>
    public DisplaySurface[] Surfaces { get; private set; } = Array.Empty<DisplaySurface>();
    /// <summary>Never null; group i is pane i.</summary>
    public FrameBoxGroup[] FrameBoxGroups { get; private set; } = Array.Empty<FrameBoxGroup>();
    public CollisionBoxGroup[] CollisionBoxGroups { get; private set; } = Array.Empty<CollisionBoxGroup>();
    /// <summary>Shape elements that mark surfaces; the block mesh leaves them out.</summary>
    public string[] SurfaceElementNames { get; private set; } = Array.Empty<string>();
    public bool HasPosedSurfaces { get; private set; }
    public bool HasMovingSurfaces { get; private set; }

    string[] swapAimPoints = Array.Empty<string>();
    ICoreClientAPI clientApi;

    /// <summary>
    /// Bumped whenever pads or item sizes change; block entities compare it with the generation
    /// their boxes were built for.
    /// </summary>
    public static int GridGeneration => gridGeneration;
    static int gridGeneration;

    /// <summary>The precise-placement rule the current grids were built under; null before any build.</summary>
    static bool? gridPrecise;

    /// <summary>Pads per surface and all together, for the grid rule they were built under.</summary>
    volatile PadSet pads;

    sealed class PadSet
    {
        public bool Precise;
        public CuboidfWithId[][] BySurface;
        public CuboidfWithId[] All;
    }

    public BlockBehaviorDisplaySurfaces(Block block) : base(block) { }

    public static void BumpGeneration() => Interlocked.Increment(ref gridGeneration);

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        var category = properties?["category"].AsString(null);
        var list = new List<DisplaySurface>();
        foreach (var s in properties?["surfaces"].AsArray() ?? Array.Empty<JsonObject>())
        {
            var pos = s["position"].AsArray<float>(null);
            var size = s["size"].AsArray<int>(null);
            var surface = new DisplaySurface
            {
                Index = list.Count,
                ElementName = s["element"].AsString(null),
                DisplayCategory = s["category"].AsString(category),
                FacingRotationDeg = s["facingDeg"].AsFloat(0),
            };
            if (pos is { Length: 3 }) surface.VoxelPosition = new Vec3f(pos[0], pos[1], pos[2]);
            if (size is { Length: 3 }) surface.Size = new Size3i(size[0], size[1], size[2]);
            if (s["height"].Exists) surface.Size.Height = s["height"].AsInt();
            var rotation = s["rotation"].AsArray<float>(null);
            if (rotation is { Length: 3 } && rotation.Any(r => r != 0)) surface.RestPose = PoseAbout(rotation);
            if (surface.ElementName != null) surface.ParentNames = new[] { surface.ElementName };
            list.Add(surface);
        }
        Surfaces = list.ToArray();
        FrameBoxGroups = properties?["frameBoxGroups"].AsObject<FrameBoxGroup[]>(null) ?? Array.Empty<FrameBoxGroup>();
        CollisionBoxGroups = properties?["collisionBoxGroups"].AsObject<CollisionBoxGroup[]>(null) ?? Array.Empty<CollisionBoxGroup>();
        swapAimPoints = properties?["swapAimPoints"].AsArray<string>(null) ?? Array.Empty<string>();
        SurfaceElementNames = Surfaces.Select(s => s.ElementName).Where(n => n != null).Distinct().ToArray();
        UpdateFlags();
    }

    /// <summary>
    /// Places element-backed surfaces from the shape: the element's box, unturned, gives position
    /// and size, its chain of rotations the rest pose, and the first pane animation that moves the
    /// chain the moving pane and open pose. A missing shape or element leaves the JSON numbers.
    /// </summary>
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        clientApi = api as ICoreClientAPI ?? clientApi;
        if (!Surfaces.Any(s => s.ElementName != null)) return;
        var shapeLoc = (block.Attributes?["shape"].AsObject<CompositeShape>(null) ?? block.Shape)?.Base;
        Shape model = shapeLoc == null ? null
            : Shape.TryGet(api, shapeLoc.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
        var animOpen = FrameBoxGroups.Select(g => g.AnimOpen).ToArray();
        foreach (var surface in Surfaces)
        {
            if (surface.ElementName == null) continue;
            var path = model?.Elements == null ? null : PathTo(model.Elements, surface.ElementName);
            if (path == null)
            {
                api.Logger.Warning("[UniversalDisplayLib] {0}: surface element '{1}' not found in the shape; using its JSON position and size.", block.Code, surface.ElementName);
                continue;
            }
            PaneBoxes.NestedSurface(model, path, animOpen, out var from, out var to, out var pane, out var openPose, out var restPose);
            var height = surface.Size.Height;
            surface.VoxelPosition = new Vec3f(from[0], from[1], from[2]);
            surface.Size = new Size3i((int)Math.Round(to[0] - from[0]), (int)Math.Round(to[1] - from[1]), (int)Math.Round(to[2] - from[2]));
            // A flat marker (no height of its own) keeps the height the JSON gives.
            if (surface.Size.Height <= 0) surface.Size.Height = height;
            surface.ParentNames = path.Select(e => e.Name ?? "").ToArray();
            surface.RestPose = restPose ?? surface.RestPose;
            surface.MovingPane = pane;
            surface.OpenPose = openPose;
            surface.OpenRestPose = null;
        }
        UpdateFlags();
        pads = null;
    }

    void UpdateFlags()
    {
        HasPosedSurfaces = Surfaces.Any(s => s.IsPosed);
        HasMovingSurfaces = Surfaces.Any(s => s.IsMoving);
    }

    /// <summary>Null for an index outside Surfaces, -1 included.</summary>
    public DisplaySurface GetSurface(int index) => index >= 0 && index < Surfaces.Length ? Surfaces[index] : null;

    /// <summary>The surface's category; "shelf" when it has none or does not exist.</summary>
    public string GetDisplayCategory(int surfaceIndex) => GetSurface(surfaceIndex)?.DisplayCategory ?? "shelf";

    /// <summary>Every surface's pads, in surface order; ids are slot ids, boxes in block units.</summary>
    public CuboidfWithId[] GridBoxes => Pads().All;

    /// <summary>One surface's pads; empty for an unknown index.</summary>
    public CuboidfWithId[] GridBoxesForSurface(int surfaceIndex)
    {
        var set = Pads();
        return surfaceIndex >= 0 && surfaceIndex < set.BySurface.Length ? set.BySurface[surfaceIndex] : Array.Empty<CuboidfWithId>();
    }

    /// <summary>
    /// Whether a selection box id is one of the block's swap aim points: an exact id from
    /// swapAimPoints, or an id that starts with one followed by '-'.
    /// </summary>
    public static bool IsSwapAimPoint(BlockBehaviorDisplaySurfaces behavior, string id)
    {
        if (behavior == null || id == null) return false;
        foreach (var point in behavior.swapAimPoints)
        {
            if (id == point || id.StartsWith(point + "-", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Re-grids every display block type when the precise-placement rule differs from the one the
    /// grids were built under. Returns how many block types were rebuilt, or -1 when nothing changed.
    /// </summary>
    public static int RebuildAll(ICoreAPI api)
    {
        bool precise = ServerRules.PrecisePlacementOn;
        if (gridPrecise == precise || api?.World?.Blocks == null)
        {
            gridPrecise ??= precise;
            return -1;
        }
        gridPrecise = precise;
        int rebuilt = 0;
        foreach (var block in api.World.Blocks)
        {
            var behavior = block?.GetBehavior<BlockBehaviorDisplaySurfaces>();
            if (behavior == null) continue;
            behavior.pads = null;
            rebuilt++;
        }
        BumpGeneration();
        return rebuilt;
    }

    PadSet Pads()
    {
        bool precise = gridPrecise ??= ServerRules.PrecisePlacementOn;
        var set = pads;
        if (set != null && set.Precise == precise) return set;
        var bySurface = Surfaces.Select(s => PadsOf(s, precise ? 0.5f : 1f)).ToArray();
        set = new PadSet { Precise = precise, BySurface = bySurface, All = bySurface.SelectMany(p => p).ToArray() };
        pads = set;
        return set;
    }

    /// <summary>
    /// A surface's pads at its floor, zero high. Each pad surrounds one grid point (step apart, 0
    /// to the size) and is clipped to the surface; its id names that point, which is where an item
    /// placed there is centred.
    /// </summary>
    static CuboidfWithId[] PadsOf(DisplaySurface s, float step)
    {
        var list = new List<CuboidfWithId>();
        float y = s.VoxelPosition.Y / 16f;
        void Add(float x1, float z1, float x2, float z2, float x, float z)
        {
            if (x2 <= x1 || z2 <= z1) return;
            list.Add(new CuboidfWithId((s.VoxelPosition.X + x1) / 16f, y, (s.VoxelPosition.Z + z1) / 16f,
                (s.VoxelPosition.X + x2) / 16f, y, (s.VoxelPosition.Z + z2) / 16f)
            { Id = DisplaySlotId.Encode(s.Index, x, z, 0) });
        }
        float w = s.Size.Width, l = s.Size.Length;
        int nx = (int)Math.Floor(w / step), nz = (int)Math.Floor(l / step);
        for (int i = 0; i <= nx; i++)
            for (int j = 0; j <= nz; j++)
            {
                float x = i * step, z = j * step;
                Add(Math.Max(0, x - step / 2), Math.Max(0, z - step / 2), Math.Min(w, x + step / 2), Math.Min(l, z + step / 2), x, z);
            }
        return list.ToArray();
    }

    /// <summary>The chain of elements from a root element down to the one named, or null.</summary>
    static ShapeElement[] PathTo(ShapeElement[] elements, string name)
    {
        foreach (var e in elements ?? Array.Empty<ShapeElement>())
        {
            if (e == null) continue;
            if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return new[] { e };
            var below = PathTo(e.Children, name);
            if (below != null) return below.Prepend(e).ToArray();
        }
        return null;
    }

    /// <summary>
    /// A rest pose turning about the block centre by X, then Y, then Z degrees, column-major in
    /// block units, the order the shape's element rotations use.
    /// </summary>
    static float[] PoseAbout(float[] deg)
    {
        var m = new Matrixf().Translate(0.5f, 0.5f, 0.5f)
            .RotateX(deg[0] * GameMath.DEG2RAD).RotateY(deg[1] * GameMath.DEG2RAD).RotateZ(deg[2] * GameMath.DEG2RAD)
            .Translate(-0.5f, -0.5f, -0.5f);
        return (float[])m.Values.Clone();
    }
}
