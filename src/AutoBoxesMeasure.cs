/*
 * Works out the axis-aligned bounds, in block units, of a block's shape by walking its element
 * tree and transforming every element's eight corners through the accumulated matrices. FromModel
 * resolves the shape asset and caches the raw bounds per shape path and ignore list behind a lock.
 * It then returns either a clone of those bounds or a copy turned by the block's shape rotation
 * about the block centre. Elements named in the ignore list are skipped together with their
 * children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

#nullable enable
namespace UniversalDisplayLib;

/// <summary>Measures the bounds of a block's model shape, optionally turned by the shape's rotation.</summary>
public static class AutoBoxesMeasure
{
    /// <summary>
    /// Keyed by shape location plus the ignored element names; failed measurements are stored as
    /// null, so each is attempted and warned about only once.
    /// </summary>
    private static readonly Dictionary<string, Cuboidf?> Cache = new();

    public static Cuboidf? FromModel(ICoreAPI api, Block block, bool withShapeTurn = true)
    {
        var composite = block?.Shape;
        if (composite?.Base == null) return null;
        // Normalises the path to the shapes folder with a .json suffix; Clone leaves the block's
        // own location untouched.
        var location = composite.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        var key = location.ToString() + "|" + string.Join(",", composite.IgnoreElements ?? Array.Empty<string>());
        Cuboidf? measured;
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out measured))
            {
                measured = Measure(Shape.TryGet(api, location), composite.IgnoreElements);
                if (measured == null)
                    api.Logger.Warning("[AutoBoxes] Could not measure {0} from {1} - no auto boxes for it.", block!.Code, location);
                Cache[key] = measured;
            }
        }
        if (measured == null) return null;
        if (!withShapeTurn || (composite.rotateX == 0 && composite.rotateY == 0 && composite.rotateZ == 0))
            return measured.Clone();
        // Turning happens after caching, so blocks that share a shape but differ in rotation reuse
        // one measurement.
        return measured.RotatedCopy(composite.rotateX, composite.rotateY, composite.rotateZ, new Vec3d(0.5, 0.5, 0.5));
    }

    private static Cuboidf? Measure(Shape? shape, string[]? ignore)
    {
        if (shape?.Elements == null) return null;
        var skip = new HashSet<string>(ignore ?? Array.Empty<string>());
        // Starting at the opposite extremes means the first corner seen sets both bounds.
        double[] lo = [double.MaxValue, double.MaxValue, double.MaxValue];
        double[] hi = [double.MinValue, double.MinValue, double.MinValue];
        foreach (var element in shape.Elements) Walk(element, Ident(), skip, lo, hi);
        // Bounds that are still inverted mean no element contributed a corner, e.g. all were
        // ignored or flat.
        if (lo[0] > hi[0]) return null;
        return new Cuboidf((float)lo[0], (float)lo[1], (float)lo[2], (float)hi[0], (float)hi[1], (float)hi[2]);
    }

    private static void Walk(ShapeElement? element, double[,] parent, HashSet<string> skip, double[] lo, double[] hi)
    {
        if (element == null || (element.Name != null && skip.Contains(element.Name))) return;
        // Model coordinates are in sixteenths of a block; dividing maps 16 to 1.0.
        var origin = (element.RotationOrigin ?? new double[3]).Select(v => v / 16d).ToArray();
        var from = (element.From ?? new double[3]).Select(v => v / 16d).ToArray();
        var to = (element.To ?? new double[3]).Select(v => v / 16d).ToArray();

        // Builds parent · T(origin) · Rx · Ry · Rz · S · T(from − origin), so each element rotates
        // and scales around its rotation origin and its children inherit the whole transform.
        var matrix = Mul(parent, Trans(origin[0], origin[1], origin[2]));
        matrix = Mul(matrix, Rot('x', element.RotationX));
        matrix = Mul(matrix, Rot('y', element.RotationY));
        matrix = Mul(matrix, Rot('z', element.RotationZ));
        matrix = Mul(matrix, Scale(element.ScaleX, element.ScaleY, element.ScaleZ));
        matrix = Mul(matrix, Trans(from[0] - origin[0], from[1] - origin[1], from[2] - origin[2]));

        var sizeX = to[0] - from[0];
        var sizeY = to[1] - from[1];
        var sizeZ = to[2] - from[2];
        // Elements with any size near zero are flat and add no corners, but their children are
        // still walked below.
        if (Math.Abs(sizeX) > 1e-6 && Math.Abs(sizeY) > 1e-6 && Math.Abs(sizeZ) > 1e-6)
        {
            // Example: From (2,0,2) To (14,8,14) with no rotation gives local corners of 0 or 0.75
            // on X and Z and 0 or 0.5 on Y. Translated, these span 0.125 to 0.875 on X and Z and 0
            // to 0.5 on Y.
            foreach (var cx in new[] { 0d, sizeX })
            foreach (var cy in new[] { 0d, sizeY })
            foreach (var cz in new[] { 0d, sizeZ })
                for (var axis = 0; axis < 3; axis++)
                {
                    var value = matrix[axis, 0] * cx + matrix[axis, 1] * cy + matrix[axis, 2] * cz + matrix[axis, 3];
                    lo[axis] = Math.Min(lo[axis], value);
                    hi[axis] = Math.Max(hi[axis], value);
                }
        }

        if (element.Children != null)
            foreach (var child in element.Children) Walk(child, matrix, skip, lo, hi);
    }

    private static double[,] Ident() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

    private static double[,] Trans(double x, double y, double z)
    {
        var m = Ident();
        m[0, 3] = x;
        m[1, 3] = y;
        m[2, 3] = z;
        return m;
    }

    private static double[,] Scale(double x, double y, double z)
    {
        var m = Ident();
        m[0, 0] = x;
        m[1, 1] = y;
        m[2, 2] = z;
        return m;
    }

    /// <summary>
    /// Right-handed rotation about one axis; any other axis character leaves the identity.
    /// </summary>
    private static double[,] Rot(char axis, double deg)
    {
        var rad = deg * Math.PI / 180d;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var m = Ident();
        if (axis == 'x') { m[1, 1] = cos; m[1, 2] = -sin; m[2, 1] = sin; m[2, 2] = cos; }
        if (axis == 'y') { m[0, 0] = cos; m[0, 2] = sin; m[2, 0] = -sin; m[2, 2] = cos; }
        if (axis == 'z') { m[0, 0] = cos; m[0, 1] = -sin; m[1, 0] = sin; m[1, 1] = cos; }
        return m;
    }

    /// <summary>
    /// Plain 4×4 product a·b, so in Walk the right-most factor acts on a point first.
    /// </summary>
    private static double[,] Mul(double[,] a, double[,] b)
    {
        var c = new double[4, 4];
        for (var row = 0; row < 4; row++)
            for (var col = 0; col < 4; col++)
                c[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
        return c;
    }
}
