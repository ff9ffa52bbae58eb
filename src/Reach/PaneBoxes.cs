/*
 * Measures axis-aligned collision boxes for the panes of an animated shape by posing every element
 * through 4x4 matrices and taking the box each element's eight corners span. For each named open
 * animation, Measure poses the model at rest, at the animation's end and at twelve steps along it.
 * Other panes that the state marks open are held at their end poses. A part counts toward a pane
 * only when the nearest moved element in its chain is moved by that pane's animation. Parts no
 * animation moves are split into static-named groups and loose solid boxes. Results and frame
 * counts are cached per key under a lock, and NestedSurface and SurfacePlace reuse the same matrix
 * chain to give a surface's rest box and its rest and open transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Reach;

/// <summary>
/// The boxes of a shape's panes, read from the shape's json: each pane's parts at rest, at the end of
/// its open animation and along the way there, plus the parts no animation moves.
/// Elements named static* form the fixed groups.
/// </summary>
public sealed class PaneBoxes
{
    /// <summary>
    /// Keyed by model file, ignored elements, animation codes and state bits, so each distinct
    /// combination is measured once; a null result for a missing model is cached too.
    /// </summary>
    private static readonly Dictionary<string, PaneBoxes> Cache = new();
    /// <summary>
    /// Keyed by model file and animation code.
    /// </summary>
    private static readonly Dictionary<string, int> FramesCache = new();

    /// <summary>
    /// One box per static-named group among the parts no animation moves.
    /// </summary>
    public Cuboidf[] Fixed { get; private init; } = Array.Empty<Cuboidf>();
    /// <summary>
    /// The unmoved parts outside static groups, with nested boxes removed and touching boxes
    /// merged.
    /// </summary>
    public Cuboidf[] Solid { get; private init; } = Array.Empty<Cuboidf>();
    /// <summary>
    /// Per pane, the box around the pane's own parts at rest, with the other open panes posed open.
    /// </summary>
    public Cuboidf[] Shut { get; private init; } = Array.Empty<Cuboidf>();
    /// <summary>
    /// Per pane, the box around the pane's own parts at the end of its open animation.
    /// </summary>
    public Cuboidf[] Open { get; private init; } = Array.Empty<Cuboidf>();
    /// <summary>
    /// Per pane, one box per part per sweep step, flattened into one array.
    /// </summary>
    public Cuboidf[][] Sweep { get; private init; } = Array.Empty<Cuboidf[]>();
    /// <summary>Each pane's parts, one box each, at the end of its open animation.</summary>
    public Cuboidf[][] OpenParts { get; private init; } = Array.Empty<Cuboidf[]>();
    /// <summary>Each pane's parts at rest, with their name paths.</summary>
    public (string[] Path, Cuboidf Box)[][] ShutNamed { get; private init; } = Array.Empty<(string[] Path, Cuboidf Box)[]>();
    /// <summary>The same parts at the end of the pane's open animation.</summary>
    public (string[] Path, Cuboidf Box)[][] OpenNamed { get; private init; } = Array.Empty<(string[] Path, Cuboidf Box)[]>();

    /// <summary>Steps taken along each open animation for the sweep.</summary>
    private const int SweepSteps = 12;

    /// <summary>
    /// Reads the number of frames of the animation <paramref name="code"/> names:
    /// its frame count when set, otherwise its last key frame plus one.
    /// </summary>
    public static int AnimationFrames(ICoreAPI api, CompositeShape? shape, string code)
    {
        // A missing base shape or empty code gives 0 frames, and that result is not cached.
        if (shape?.Base == null || string.IsNullOrEmpty(code)) return 0;

        // Same path normalisation as For, so both caches name the same model file.
        AssetLocation modelFile = shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        string key = modelFile + "|" + code;
        lock (FramesCache)
        {
            // The model is loaded inside the lock, so concurrent callers wait for one load instead
            // of each reading the file.
            if (FramesCache.TryGetValue(key, out var hit)) return hit;

            Shape? model = Shape.TryGet(api, modelFile);
            Animation? anim = Find(model, code);
            // With no frame count, key frames at 0 and 29 give 29 + 1 = 30 frames; an animation
            // with no key frames gives 0 + 1 = 1, and an unknown code gives 0.
            int frames = anim == null ? 0 : anim.QuantityFrames > 0
                ? anim.QuantityFrames
                : (int)anim.KeyFrames.Where(k => k != null).Select(k => (double)k.Frame).DefaultIfEmpty(0).Max() + 1;
            FramesCache[key] = frames;
            return frames;
        }
    }

    /// <summary>
    /// The boxes of a shape's panes, with the named <c>animOpen</c> animations applied,
    /// cached per shape, ignored elements, animations and state.
    /// <paramref name="state"/> marks which panes are open: their end poses apply while the
    /// other panes are measured. Null leaves every other pane at rest.
    /// </summary>
    public static PaneBoxes? For(ICoreAPI api, CompositeShape? shape, string[] animOpen, bool[]? state = null)
    {
        if (shape?.Base == null) return null;

        AssetLocation modelFile = shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        // For example, state {true, false, true} adds "101" to the key, while a null state adds an
        // empty segment, which differs from an empty array only by its length in the key.
        string key = modelFile + "|" + string.Join(",", shape.IgnoreElements ?? Array.Empty<string>())
            + "|" + string.Join(",", animOpen) + "|" + (state == null ? "" : new string(state.Select(b => b ? '1' : '0').ToArray()));

        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
            Shape? model = Shape.TryGet(api, modelFile);
            // Measuring happens inside the lock, so each key is built once even under concurrent
            // calls.
            var built = model == null ? null : Measure(model, animOpen, shape.IgnoreElements, state);
            Cache[key] = built;
            return built;
        }
    }

    private static PaneBoxes? Measure(Shape model, string[] animOpen, string[]? ignore, bool[]? state = null)
    {
        HashSet<string> skip = new(ignore ?? Array.Empty<string>());
        /* Every open animation, resolved once, with the elements it moves and its end pose. */
        List<(string[] Path, double[] Box)> closed = Parts(model, (Animation?)null, skip);
        HashSet<string>[] moving = new HashSet<string>[animOpen.Length];
        Cuboidf?[] open = new Cuboidf?[animOpen.Length];
        Cuboidf?[] shut = new Cuboidf?[animOpen.Length];
        Cuboidf[][] sweep = new Cuboidf[animOpen.Length][];
        Cuboidf[][] parts = new Cuboidf[animOpen.Length][];
        (string[] Path, Cuboidf Box)[][] shutNamed = new (string[] Path, Cuboidf Box)[animOpen.Length][];
        (string[] Path, Cuboidf Box)[][] openNamed = new (string[] Path, Cuboidf Box)[animOpen.Length][];
        Animation? [] anims = new Animation?[animOpen.Length];
        Dictionary<string, double[]>[] ends = new Dictionary<string, double[]>[animOpen.Length];
        for (int i = 0; i < animOpen.Length; i++)
        {
            anims[i] = Find(model, animOpen[i]);
            moving[i] = Moved(anims[i]);
            // Each animation's moved set and end pose are computed once here and reused for every
            // pane below.
            ends[i] = PoseAtEnd(anims[i]);
        }

        /* A pane's pose: every other pane the state shows open, at its end, with the pane's own
           pose laid over them. */
        Dictionary<string, double[]> PoseAllShut(int pane, Dictionary<string, double[]>? own)
        {
            // Later panes overwrite earlier ones where two open panes key the same element, and
            // the pane's own pose overwrites both.
            Dictionary<string, double[]> pose = new();
            for (int i = 0; i < animOpen.Length; i++)
                if (i != pane && state != null && i < state.Length && state[i])
                    foreach (var kv in ends[i]) pose[kv.Key] = kv.Value;
            if (own != null)
                foreach (var kv in own) pose[kv.Key] = kv.Value;
            return pose;
        }

        /* Whether element <paramref name="chain"/>'s pose is the pane's own animation, or another's.
           A part yields to the animation of the nearest moved element above it, so a part under,
           say, the outer panel follows the outer panel, not the inner one. */
        bool MovesWithPane(int pane, string[] chain)
        {
            // Walks from the part itself toward the root; the first element any animation moves
            // decides. For the chain [door, outer, handle], where only outer is moved by animation
            // 0, the handle belongs to pane 0 and to no other pane.
            for (int i = chain.Length - 1; i >= 0; i--)
            {
                bool movedBy = false;
                for (int j = 0; j < moving.Length && !movedBy; j++) movedBy = moving[j].Contains(chain[i]);
                if (movedBy) return moving[pane].Contains(chain[i]);
            }
            // A chain that no animation touches belongs to no pane.
            return false;
        }

        for (int i = 0; i < animOpen.Length; i++)
        {
            Animation? anim = anims[i];
            parts[i] = Array.Empty<Cuboidf>();
            sweep[i] = Array.Empty<Cuboidf>();
            shutNamed[i] = Array.Empty<(string[], Cuboidf)>();
            openNamed[i] = Array.Empty<(string[], Cuboidf)>();
            // An animation that is missing or moves nothing leaves its pane with empty part, sweep
            // and named arrays.
            if (moving[i].Count == 0) continue;
            // Captured copy of the loop index for the lambdas below.
            int pane = i;

            /* At rest: the pane's own parts, with the other open panes in place. */
            var atRest = Parts(model, PoseAllShut(pane, null), skip).Where(p => MovesWithPane(pane, p.Path)).ToList();
            shut[pane] = Bounds(atRest);

            /* Open: the pane's own parts at the end of its animation. */
            var opened = Parts(model, PoseAllShut(pane, ends[pane]), skip).Where(p => MovesWithPane(pane, p.Path)).ToList();
            open[pane] = Bounds(opened);
            // Each part gets its own box, unlike open[pane], which bounds all of them together.
            parts[i] = opened.Select(p => Bounds(new[] { p })).Where(b => b != null).ToArray()!;
            shutNamed[i] = atRest.Select(p => (p.Path, Bounds(new[] { p }))).Where(p => p.Item2 != null).ToArray()!;
            openNamed[i] = opened.Select(p => (p.Path, Bounds(new[] { p }))).Where(p => p.Item2 != null).ToArray()!;

            /* The sweep: the pane's own parts at each step of its open animation. */
            double last = anim.KeyFrames.Where(k => k != null).Select(k => (double)k.Frame).DefaultIfEmpty(0).Max();
            List<Cuboidf> swept = new();
            for (int s = 1; s <= SweepSteps; s++)
                foreach (var p in Parts(model, PoseAllShut(pane, PoseAt(anim, last * s / SweepSteps)), skip).Where(p => MovesWithPane(pane, p.Path)))
                    swept.Add(Bounds(new[] { p })!);
            sweep[i] = swept.Where(b => b != null).ToArray()!;
        }
        /* The part each animation acts on, and the closed parts everything else does. */
        HashSet<string> allMoving = new(moving.SelectMany(m => m));
        // A part is rigid only when no element anywhere in its chain is moved by any animation, so
        // a still child of a moving parent is excluded.
        List<(string[] Path, double[] Box)> rigid = closed.Where(p => !p.Path.Any(allMoving.Contains)).ToList();

        /* The static groups among the parts no animation moves. */
        Cuboidf[]? fixedBoxes = StaticGroups(rigid);

        return new PaneBoxes
        {
            Fixed = fixedBoxes ?? Array.Empty<Cuboidf>(),
            /* The unmoved parts outside the static groups, with nested boxes dropped and touching
               boxes joined. */
            Solid = Joined(Distinct(rigid.Where(p => !p.Path.Any(IsStatic)).Select(p => Bounds(new[] { p })!))),
            Shut = shut!,
            Open = open!,
            Sweep = sweep,
            OpenParts = parts,
            ShutNamed = shutNamed,
            OpenNamed = openNamed,
        };
    }

    private static Animation? Find(Shape? model, string code)
    {
        if (string.IsNullOrEmpty(code) || model?.Animations == null)
            return null;
        // Matches the code against Code, or against the lower-cased Name when Code is null,
        // ignoring case; the first match wins.
        return model.Animations.FirstOrDefault(a => string.Equals(a?.Code ?? a?.Name?.ToLowerInvariant(), code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Names of every element the animation gives a non-zero rotation or offset anywhere in it.</summary>
    private static HashSet<string> Moved(Animation? anim)
    {
        HashSet<string> moved = new();
        foreach (var key in anim?.KeyFrames ?? Array.Empty<AnimationKeyFrame>())
        {
            if (key?.Elements == null) continue;
            foreach (var (elem, pose) in key.Elements)
            {
                if (pose == null) continue;
                // Keys that only give an element zero rotation and zero offset do not count it as
                // moved.
                if ((pose.RotationX ?? 0) != 0 || (pose.RotationY ?? 0) != 0 || (pose.RotationZ ?? 0) != 0
                    || (pose.OffsetX ?? 0) != 0 || (pose.OffsetY ?? 0) != 0 || (pose.OffsetZ ?? 0) != 0)
                    moved.Add(elem);
            }
        }
        return moved;
    }

    /// <summary>The pose each element holds at the animation's end: that of its own last key frame.</summary>
    private static Dictionary<string, double[]> PoseAtEnd(Animation? anim)
    {
        Dictionary<string, double[]> pose = new();
        // Key frames are walked by frame number, so a later key overwrites an earlier one and an
        // element keyed only before the last key frame keeps its last pose.
        foreach (var key in anim?.KeyFrames?.Where(k => k?.Elements != null).OrderBy(k => k.Frame) ?? Enumerable.Empty<AnimationKeyFrame>())
        foreach (var (elem, p) in key.Elements)
        {
            if (p == null) continue;
            // Order is rotation X, Y, Z in degrees, then offset X, Y, Z in pixels, the layout Walk
            // and ChainMatrix read by index.
            pose[elem] = new[] { p.RotationX ?? 0, p.RotationY ?? 0, p.RotationZ ?? 0, p.OffsetX ?? 0, p.OffsetY ?? 0, p.OffsetZ ?? 0 };
        }
        return pose;
    }

    /// <summary>
    /// Each element's pose at <paramref name="frame"/>: its keys held and lerped between, in degrees and pixels, the same
    /// order as <see cref="PoseAtEnd"/>.
    /// </summary>
    private static Dictionary<string, double[]> PoseAt(Animation? anim, double frame)
    {
        Dictionary<string, List<(double Frame, double[] Pose)>> keys = new();
        foreach (var key in anim?.KeyFrames ?? Array.Empty<AnimationKeyFrame>())
        {
            if (key?.Elements == null) continue;
            foreach (var (elem, p) in key.Elements)
            {
                if (p == null) continue;
                if (!keys.TryGetValue(elem, out var track)) keys[elem] = track = new List<(double, double[])>();
                track.Add((key.Frame, new[] { p.RotationX ?? 0, p.RotationY ?? 0, p.RotationZ ?? 0, p.OffsetX ?? 0, p.OffsetY ?? 0, p.OffsetZ ?? 0 }));
            }
        }

        Dictionary<string, double[]> pose = new();
        foreach (var (elem, track) in keys)
        {
            track.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            // An element first keyed after frame 0 starts from a zero pose at frame 0, so it eases
            // in from rest.
            if (track[0].Frame > 0) track.Insert(0, (0, new double[6]));
            var (f0, p0) = track[0];
            var (f1, p1) = track[0];
            foreach (var k in track)
            {
                // Ends with (f0, p0) on the last key at or before the frame and (f1, p1) on the
                // next key; past the last key both hold that key.
                if (k.Frame <= frame) { (f0, p0) = k; (f1, p1) = k; }
                else { (f1, p1) = k; break; }
            }
            // With keys at 0 (rotation 0) and 10 (rotation 90), frame 2.5 gives ratio 0.25 and
            // rotation 22.5; equal frames give ratio 0, holding p0.
            double ratio = f1 > f0 ? Math.Clamp((frame - f0) / (f1 - f0), 0, 1) : 0;
            pose[elem] = Enumerable.Range(0, 6).Select(i => p0[i] + (p1[i] - p0[i]) * ratio).ToArray();
        }
        return pose;
    }

    /// <summary>
    /// Every element of the model with a volume as a part in blocks: its name path and the box its
    /// eight corners span, posed by the animation's last key frame.
    /// </summary>
    private static List<(string[] Path, double[] Box)> Parts(Shape model, Animation? anim, HashSet<string> skip)
        => Parts(model, PoseAtEnd(anim), skip);

    /// <summary>As <see cref="Parts"/>, with each element's animation pose given outright: the six values, degrees and pixels.</summary>
    private static List<(string[] Path, double[] Box)> Parts(Shape model, Dictionary<string, double[]> pose, HashSet<string> skip)
    {
        List<(string[] Path, double[] Box)> parts = new();
        foreach (var e in model.Elements ?? Array.Empty<ShapeElement>())
            Walk(e, Ident(), Array.Empty<string>(), pose, skip, parts);
        return parts;
    }

    private static void Walk(ShapeElement? e, double[,] parent, string[] chain, Dictionary<string, double[]> pose, HashSet<string> skip, List<(string[] Path, double[] Box)> parts)
    {
        // A skipped element drops its whole subtree. Unnamed elements cannot be skipped and are
        // keyed by the empty name.
        if (e == null || (e.Name != null && skip.Contains(e.Name))) return;
        string[] path = chain.Append(e.Name ?? "").ToArray();
        // Model values are in pixels; dividing by 16 gives blocks.
        double[] origin = (e.RotationOrigin ?? new double[3]).Select(v => v / 16.0).ToArray();
        double[] from = (e.From ?? new double[3]).Select(v => v / 16.0).ToArray();
        double[] to = (e.To ?? new double[3]).Select(v => v / 16.0).ToArray();

        double[] anim = pose.TryGetValue(e.Name ?? "", out var p) ? p : new double[6];

        // Local transform: move to the rotation origin, rotate X then Y then Z with the
        // animation's degrees added, scale, then move back and to the element's from corner plus
        // the animation offset. Because points are multiplied on the right, the last factor acts
        // first.
        var m = Mul(parent, Trans(origin[0], origin[1], origin[2]));
        m = Mul(m, Rot('x', e.RotationX + anim[0])); m = Mul(m, Rot('y', e.RotationY + anim[1])); m = Mul(m, Rot('z', e.RotationZ + anim[2]));
        m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
        m = Mul(m, Trans(from[0] + anim[3] / 16.0 - origin[0], from[1] + anim[4] / 16.0 - origin[1], from[2] + anim[5] / 16.0 - origin[2]));

        double dx = to[0] - from[0], dy = to[1] - from[1], dz = to[2] - from[2];
        // Flat or degenerate elements add no part, but their children are still walked below.
        if (Math.Abs(dx) > 1e-6 && Math.Abs(dy) > 1e-6 && Math.Abs(dz) > 1e-6)
        {
            double[] box = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            // Transforms all eight corners of the element's box, taken from 0 to its size in local
            // space. A 16x16x2 pixel panel turned 90° about Y thus yields a box whose X and Z
            // extents are swapped.
            foreach (double x in new[] { 0d, dx })
                foreach (double y in new[] { 0d, dy })
                    foreach (double z in new[] { 0d, dz })
                        for (int i = 0; i < 3; i++)
                        {
                            // Only the top three rows are needed, since the matrices are affine
                            // and the point's w is 1.
                            double w = m[i, 0] * x + m[i, 1] * y + m[i, 2] * z + m[i, 3];
                            box[i] = Math.Min(box[i], w);
                            box[i + 3] = Math.Max(box[i + 3], w);
                        }
            // Box layout is min X, Y, Z, then max X, Y, Z.
            parts.Add((path, box));
        }

        foreach (var c in e.Children ?? Array.Empty<ShapeElement>())
            Walk(c, m, path, pose, skip, parts);
    }

    private static Cuboidf? Bounds(IEnumerable<(string[] Path, double[] Box)> parts)
    {
        double[] b = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        foreach (var (_, box) in parts)
            for (int i = 0; i < 3; i++) { b[i] = Math.Min(b[i], box[i]); b[i + 3] = Math.Max(b[i + 3], box[i + 3]); }
        // No parts leave min above max, giving null instead of an inverted box.
        if (b[0] > b[3]) return null;
        return new Cuboidf((float)b[0], (float)b[1], (float)b[2], (float)b[3], (float)b[4], (float)b[5]);
    }

    /// <summary>Whether an element's name marks it static: it starts with "static".</summary>
    private static bool IsStatic(string? name)
        => name != null && name.StartsWith("static", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The static parts, one box per nearest element named static* above them;
    /// null when no part is static.
    /// </summary>
    private static Cuboidf[]? StaticGroups(List<(string[] Path, double[] Box)> parts)
    {
        Dictionary<string, List<(string[] Path, double[] Box)>> groups = new();
        List<string> order = new();
        foreach (var p in parts)
        {
            // The nearest static-named element above or at the part owns it, so static groups
            // nested inside static groups become their own group.
            var owner = p.Path.LastOrDefault(IsStatic);
            if (owner == null) continue;
            // Groups are keyed by name, so two static elements with the same name share one box;
            // order keeps first appearance so the output is stable.
            if (!groups.TryGetValue(owner, out var group)) { groups[owner] = group = new List<(string[] Path, double[] Box)>(); order.Add(owner); }
            group.Add(p);
        }
        // Null only when no part has a static element in its chain.
        return order.Count == 0 && !parts.Any(p => p.Path.Any(IsStatic))
            ? null : order.Select(g => Bounds(groups[g])).Where(b => b != null).ToArray()!;
    }

    /// <summary>
    /// Drops every box that lies inside another, keeping one of any equal boxes.
    /// </summary>
    private static Cuboidf[] Distinct(IEnumerable<Cuboidf> boxes)
    {
        var list = boxes.Where(b => b != null).ToList();
        var keep = new List<Cuboidf>();
        for (int i = 0; i < list.Count; i++)
        {
            // A box is dropped when a later box strictly contains it, or when an already kept box
            // contains it. Of two equal boxes, the first is kept and the second is dropped against
            // it. The tolerance is 1e-4 blocks.
            bool dropped = list.Skip(i + 1).Any(b => Inside(list[i], b) && !Inside(b, list[i]))
                || keep.Any(k => Inside(list[i], k));
            if (!dropped) keep.Add(list[i]);
        }
        return keep.ToArray();
    }

    private static bool Inside(Cuboidf a, Cuboidf b) =>
        a.X1 >= b.X1 - 1e-4f && a.Y1 >= b.Y1 - 1e-4f && a.Z1 >= b.Z1 - 1e-4f
        && a.X2 <= b.X2 + 1e-4f && a.Y2 <= b.Y2 + 1e-4f && a.Z2 <= b.Z2 + 1e-4f;

    /// <summary>
    /// Joins boxes that share their extents on two axes and touch on the third, until no two do.
    /// </summary>
    private static Cuboidf[] Joined(Cuboidf[] boxes)
    {
        const float slack = 0.001f;
        var list = boxes.ToList();
        bool changed = true;
        while (changed)
        {
            changed = false;
            // After each merge, the scan restarts from the beginning, since the merged box may now
            // join boxes already passed.
            for (int i = 0; i < list.Count && !changed; i++)
                for (int j = i + 1; j < list.Count && !changed; j++)
                {
                    var (a, b) = (list[i], list[j]);
                    bool alongX = Same(a.X1, b.X1) && Same(a.X2, b.X2);
                    bool alongY = Same(a.Y1, b.Y1) && Same(a.Y2, b.Y2);
                    bool alongZ = Same(a.Z1, b.Z1) && Same(a.Z2, b.Z2);
                    bool touchX = a.X1 <= b.X2 + slack && b.X1 <= a.X2 + slack;
                    bool touchY = a.Y1 <= b.Y2 + slack && b.Y1 <= a.Y2 + slack;
                    bool touchZ = a.Z1 <= b.Z2 + slack && b.Z1 <= a.Z2 + slack;
                    // Boxes [0,0,0]-[0.5,1,1] and [0.5,0,0]-[1,1,1] agree on Y and Z and touch on
                    // X, so they merge into [0,0,0]-[1,1,1]. Overlapping boxes with matching
                    // extents merge the same way.
                    if ((alongY && alongZ && touchX) || (alongX && alongZ && touchY) || (alongX && alongY && touchZ))
                    {
                        list[i] = new Cuboidf(Math.Min(a.X1, b.X1), Math.Min(a.Y1, b.Y1), Math.Min(a.Z1, b.Z1),
                            Math.Max(a.X2, b.X2), Math.Max(a.Y2, b.Y2), Math.Max(a.Z2, b.Z2));
                        // j is always greater than i, so removing it leaves list[i] in place.
                        list.RemoveAt(j);
                        changed = true;
                    }
                }
        }
        return list.ToArray();
    }

    private static bool Same(float x, float y) => Math.Abs(x - y) <= 0.001f;

    /// <summary>
    /// A surface element's place at rest, as <see cref="SurfacePlace"/> gives it, and, for the first
    /// open animation that moves an element of its chain, that pane's index and the change from the
    /// chain's rest matrix to its matrix at the animation's end, column-major.
    /// </summary>
    public static bool NestedSurface(Shape model, ShapeElement[] path, string[] animOpen,
        out float[] restFrom, out float[] restTo, out int pane, out float[]? openPose, out float[]? restPose)
    {
        openPose = null;
        pane = -1;
        Dictionary<string, double[]> none = new();
        // The rest matrix keeps the elements' own rotations; the turn below is measured from it.
        var rest = ChainMatrix(path, none, turns: true);
        SurfacePlace(path, out restFrom, out restTo, out restPose);

        // The chain is matched by element name, so any animation that moves a same-named element
        // in the chain selects that pane.
        HashSet<string> links = new(path.Select(e => e.Name ?? ""));
        /* The first animation that moves an element of the chain is the pane's own. */
        for (int i = 0; animOpen != null && i < animOpen.Length; i++)
        {
            var anim = Find(model, animOpen[i]);
            // Moved is recomputed here per animation; other panes' open state plays no part in the
            // surface's pose.
            if (anim == null || !Moved(anim).Overlaps(links)) continue;
            pane = i;
            var open = ChainMatrix(path, PoseAtEnd(anim), turns: true);
            /* The change from the chain at rest to the chain at the animation's end. */
            var turn = Mul(open, Invert(rest));
            openPose = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) openPose[c * 4 + r] = (float)turn[r, c];
            break;
        }
        // Always returns true; pane stays -1 and openPose null when no animation moves the chain.
        return true;
    }

    /// <summary>
    /// A surface element's box in pixels, placed by its chain without any turns, and the change
    /// the chain's own rotations make to it, column-major, or null when no element of the chain is rotated.
    /// </summary>
    public static void SurfacePlace(ShapeElement[] path, out float[] from, out float[] to, out float[]? restPose)
    {
        Dictionary<string, double[]> none = new();
        /* The chain's matrix without turns, and with them, in blocks. */
        var unturned = ChainMatrix(path, none, turns: false);
        // path must have at least one element, since its last entry is read as the surface.
        var turned = ChainMatrix(path, none, turns: true);
        var last = path[^1];
        // Size of the surface element in blocks, used as its local corner span.
        double eX = ((last.To?[0] ?? 0) - (last.From?[0] ?? 0)) / 16.0;
        double eY = ((last.To?[1] ?? 0) - (last.From?[1] ?? 0)) / 16.0;
        double eZ = ((last.To?[2] ?? 0) - (last.From?[2] ?? 0)) / 16.0;

        double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
        double[] hi = { double.MinValue, double.MinValue, double.MinValue };
        foreach (double x in new[] { 0d, eX })
            foreach (double y in new[] { 0d, eY })
                foreach (double z in new[] { 0d, eZ })
                {
                    double wx = unturned[0,0]*x + unturned[0,1]*y + unturned[0,2]*z + unturned[0,3];
                    double wy = unturned[1,0]*x + unturned[1,1]*y + unturned[1,2]*z + unturned[1,3];
                    double wz = unturned[2,0]*x + unturned[2,1]*y + unturned[2,2]*z + unturned[2,3];
                    lo[0] = Math.Min(lo[0], wx); lo[1] = Math.Min(lo[1], wy); lo[2] = Math.Min(lo[2], wz);
                    hi[0] = Math.Max(hi[0], wx); hi[1] = Math.Max(hi[1], wy); hi[2] = Math.Max(hi[2], wz);
                }
        // Converted back to pixels for the caller.
        from = new[] { (float)(lo[0] * 16), (float)(lo[1] * 16), (float)(lo[2] * 16) };
        to = new[] { (float)(hi[0] * 16), (float)(hi[1] * 16), (float)(hi[2] * 16) };

        /* With no rotation along the chain there is no rest pose. */
        restPose = null;
        if (!path.Any(e => e.RotationX != 0 || e.RotationY != 0 || e.RotationZ != 0)) return;
        // turned × inverse(unturned) carries the unturned box to where the chain's rotations place
        // it.
        var rig = Mul(turned, Invert(unturned));
        restPose = new float[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) restPose[c * 4 + r] = (float)rig[r, c];
    }

    /// <summary>The element path's world matrix in blocks, from each element's own offset, origin and turns.</summary>
    private static double[,] ChainMatrix(ShapeElement[] path, Dictionary<string, double[]> pose, bool turns = true)
    {
        var m = Ident();
        foreach (var e in path)
        {
            double[] origin = (e.RotationOrigin ?? new double[3]).Select(v => v / 16.0).ToArray();
            double[] from = (e.From ?? new double[3]).Select(v => v / 16.0).ToArray();
            double[] anim = pose.TryGetValue(e.Name ?? "", out var p) ? p : new double[6];
            m = Mul(m, Trans(origin[0], origin[1], origin[2]));
            if (turns)
            {
                // With turns off, both the elements' rotations and any animated rotations are
                // dropped; scale and offsets still apply.
                m = Mul(m, Rot('x', e.RotationX + anim[0])); m = Mul(m, Rot('y', e.RotationY + anim[1])); m = Mul(m, Rot('z', e.RotationZ + anim[2]));
            }
            m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
            // Same order as Walk, so a turned ChainMatrix matches the matrix Walk builds for the
            // same chain and pose.
            m = Mul(m, Trans(from[0] + anim[3] / 16.0 - origin[0], from[1] + anim[4] / 16.0 - origin[1], from[2] + anim[5] / 16.0 - origin[2]));
        }
        return m;
    }

    /// <summary>A 4x4 matrix's inverse: Gauss-Jordan over the augmented pair.</summary>
    private static double[,] Invert(double[,] a)
    {
        var m = (double[,])a.Clone();
        var inv = Ident();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            // Partial pivoting picks the row with the largest value in this column, keeping the
            // division below well-conditioned.
            for (int r = col + 1; r < 4; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            // A singular matrix, such as one with a zero scale, returns the identity instead of an
            // inverse.
            if (Math.Abs(m[pivot, col]) < 1e-12) return Ident();
            for (int c = 0; c < 4; c++)
            {
                (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
                (inv[col, c], inv[pivot, c]) = (inv[pivot, c], inv[col, c]);
            }
            double d = m[col, col];
            // Scales the pivot row so the diagonal becomes 1, applying the same step to the
            // inverse.
            for (int c = 0; c < 4; c++) { m[col, c] /= d; inv[col, c] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = m[r, col];
                if (f == 0) continue;
                // Clears this column in every other row; once all four columns are done, m is the
                // identity and inv holds the inverse.
                for (int c = 0; c < 4; c++) { m[r, c] -= f * m[col, c]; inv[r, c] -= f * inv[col, c]; }
            }
        }
        return inv;
    }

    private static double[,] Ident() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

    private static double[,] Trans(double x, double y, double z)
    {
        var m = Ident(); m[0, 3] = x; m[1, 3] = y; m[2, 3] = z; return m;
    }

    private static double[,] Scale(double x, double y, double z)
    {
        var m = Ident(); m[0, 0] = x; m[1, 1] = y; m[2, 2] = z; return m;
    }

    private static double[,] Rot(char axis, double deg)
    {
        // Degrees to radians; each branch fills the standard right-handed rotation about that
        // axis.
        double r = deg * Math.PI / 180.0;
        double c = Math.Cos(r), s = Math.Sin(r);
        var m = Ident();
        if (axis == 'x') { m[1, 1] = c; m[1, 2] = -s; m[2, 1] = s; m[2, 2] = c; }
        if (axis == 'y') { m[0, 0] = c; m[0, 2] = s; m[2, 0] = -s; m[2, 2] = c; }
        if (axis == 'z') { m[0, 0] = c; m[0, 1] = -s; m[1, 0] = s; m[1, 1] = c; }
        return m;
    }

    private static double[,] Mul(double[,] a, double[,] b)
    {
        var c = new double[4, 4];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                c[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
        return c;
    }
}
