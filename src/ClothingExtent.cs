/*
 * Works out how large a worn item really draws when its parts hang off skeleton bones. The
 * skeleton shape is loaded once and flattened into a table that maps lowercased bone names to
 * world matrices. The item's shape is then walked with the same matrix composition, re-rooting
 * step-parented elements on their bones and collecting the eight corners of every drawn box. Those
 * corners become a vertex-only mesh and receive the display transform. Their bounding box is
 * compared with the item mesh's own box, and if the check passes it is stored against that mesh.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace UniversalDisplayLib;

/// <summary>
/// Works out the extent of a worn item's mesh by posing its shape on the Seraph skeleton.
/// Elements attached through step parents are placed on the matching skeleton bone, and the
/// resulting extent is handed to the display block when it passes the containment check.
/// </summary>
public static class ClothingExtent
{
    // The Seraph shape is used as the skeleton only.
    private const string SeraphShape = "game:shapes/entity/humanoid/seraph-faceless.json";
    /// <summary>
    /// Guards the one-time skeleton load so that concurrent first calls build the table only once.
    /// </summary>
    private static readonly object seraphLock = new object();
    /// <summary>
    /// Maps a lowercased bone name to its world matrix; stays null if the skeleton could not be
    /// loaded.
    /// </summary>
    private static Dictionary<string, double[,]> seraphBones;
    /// <summary>
    /// Set before the load is attempted, so a failed load is not retried and later calls keep
    /// returning null.
    /// </summary>
    private static bool seraphTried;
    // Tolerances in blocks for the extent comparison.
    private const float Slack = 0.125f;
    private const float Extra = 0.25f;

    /// <summary>
    /// Poses the item's shape in <paramref name="slot"/> on the Seraph skeleton, applies
    /// <paramref name="transform"/>, and records the resulting extent for <paramref name="mesh"/>.
    /// Ignored unless the item's shape uses step parents that all resolve to skeleton bones.
    /// </summary>
    public static void Register(ICoreClientAPI capi, ItemSlot slot, ModelTransform transform, MeshData mesh)
    {
        if (capi == null || mesh == null) return;
        // Only the item's base shape is posed, so a stack without an item or a shape stops here.
        AssetLocation shapeLoc = slot?.Itemstack?.Item?.Shape?.Base;
        if (shapeLoc == null) return;
        Shape shape = capi.TesselatorManager.GetCachedShape(shapeLoc);
        if (shape?.Elements == null) return;
        // Shapes with no step parents skip posing entirely.
        if (!HasStepParent(shape.Elements)) return;
        Dictionary<string, double[,]> rig = SeraphBones(capi);
        if (rig == null) return;
        var points = new List<double[]>();
        // Walk returns false as soon as a step parent names a bone the skeleton lacks, and then
        // the whole item is skipped rather than measured from a partial pose.
        if (!Walk(shape.Elements, Ident(), rig, points) || points.Count == 0) return;
        var visual = new MeshData(points.Count, 0, false, true, true, true);
        // Each corner becomes a bare vertex with no texture coordinates, because only positions
        // matter for the extent.
        foreach (double[] p in points) visual.AddVertexSkipTex((float)p[0], (float)p[1], (float)p[2], -1);
        if (transform != null)
        {
            // Default values are filled in first so that the transform has all its fields set
            // before it moves the vertices.
            transform.EnsureDefaultValues();
            visual.ModelTransform(transform);
        }
        float[] drawn = ExtentOf(visual);
        float[] own = ExtentOf(mesh);
        // When either extent is missing or the check fails, no extent is stored for this mesh.
        if (drawn == null || own == null || !IsSeraphMesh(own, drawn)) return;
        // The posed extent is what gets stored, keyed by the item's mesh.
        BEUniversalDisplay.SetMeshExtent(mesh, drawn);
    }

    /// <summary>
    /// True when <paramref name="drawn"/> lies within <paramref name="own"/> (allowing Slack)
    /// on every axis, and differs from it by more than Extra on at least one side.
    /// </summary>
    private static bool IsSeraphMesh(float[] own, float[] drawn)
    {
        // Per axis, the first array's min may exceed the second's min by at most Slack, and its
        // max may fall short of the second's max by at most Slack. So the first must enclose the
        // second to within 0.125 blocks. sticksOut turns true once the first sticks out past the second
        // by more than Extra at either end. Example on x: second 0..1 and first -0.3..1.05 pass
        // both tests and set sticksOut, because 0 - (-0.3) = 0.3 > 0.25.
        bool sticksOut = false;
        for (int i = 0; i < 3; i++)
        {
            if (own[i] > drawn[i] + Slack || own[i + 3] < drawn[i + 3] - Slack) return false;
            if (drawn[i] - own[i] > Extra || own[i + 3] - drawn[i + 3] > Extra) sticksOut = true;
        }
        return sticksOut;
    }

    /// <summary>{minX,minY,minZ,maxX,maxY,maxZ}; null when the mesh has no vertex xyz.</summary>
    private static float[] ExtentOf(MeshData m)
    {
        // A null mesh, a missing position array or zero vertices all give null, which makes
        // Register stop.
        if (m?.xyz == null || m.VerticesCount == 0) return null;
        // Mins start at float.MaxValue and maxes at float.MinValue, the most negative float, so
        // the first vertex sets every bound.
        var e = new float[]
        {
            float.MaxValue, float.MaxValue, float.MaxValue,
            float.MinValue, float.MinValue, float.MinValue,
        };
        for (int v = 0; v < m.VerticesCount; v++)
        {
            for (int i = 0; i < 3; i++)
            {
                // Positions are packed as x, y, z triples, so axis i of vertex v sits at v*3+i.
                float c = m.xyz[v * 3 + i];
                if (c < e[i]) e[i] = c;
                if (c > e[i + 3]) e[i + 3] = c;
            }
        }
        return e;
    }

    /// <summary>True when any element in the tree names a step parent.</summary>
    private static bool HasStepParent(ShapeElement[] elements)
    {
        // Null arrays and null entries are skipped, and children are searched recursively, so a
        // step parent at any depth counts.
        foreach (ShapeElement e in elements ?? System.Array.Empty<ShapeElement>())
        {
            if (e == null) continue;
            if (!string.IsNullOrEmpty(e.StepParentName) || HasStepParent(e.Children)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the bone table on the first call and returns the cached result afterwards; the result
    /// is null if the skeleton asset has no elements.
    /// </summary>
    private static Dictionary<string, double[,]> SeraphBones(ICoreClientAPI capi)
    {
        lock (seraphLock)
        {
            if (seraphTried) return seraphBones;
            seraphTried = true;
            Shape rig = Shape.TryGet(capi, new AssetLocation(SeraphShape));
            if (rig?.Elements == null) return null;
            var bones = new Dictionary<string, double[,]>();
            Record(rig.Elements, Ident(), bones);
            return seraphBones = bones;
        }
    }

    /// <summary>
    /// Flattens the skeleton depth-first. Each element's world matrix is its parent's world matrix
    /// times its own local matrix, stored under its lowercased name, so a later element with the
    /// same name overwrites an earlier one.
    /// </summary>
    private static void Record(ShapeElement[] els, double[,] parent, Dictionary<string, double[,]> bones)
    {
        foreach (ShapeElement e in els ?? System.Array.Empty<ShapeElement>())
        {
            if (e == null) continue;
            double[,] world = Mul(parent, Local(e));
            if (e.Name != null) bones[e.Name.ToLowerInvariant()] = world;
            Record(e.Children, world, bones);
        }
    }

    /// <summary>
    /// Composes matrices exactly as Record does, except that an element with a step parent starts
    /// from that bone's world matrix instead of its parent's, and its children then inherit the
    /// result.
    /// </summary>
    private static bool Walk(
        ShapeElement[] els, double[,] parent, Dictionary<string, double[,]> bones, List<double[]> points)
    {
        foreach (ShapeElement e in els ?? System.Array.Empty<ShapeElement>())
        {
            if (e == null) continue;
            double[,] world = parent;
            // The lookup is lowercased to match how Record stored the names; an element without a
            // step parent keeps the parent matrix.
            if (!string.IsNullOrEmpty(e.StepParentName) && !bones.TryGetValue(e.StepParentName.ToLowerInvariant(), out world))
                return false;
            double[,] abs = Mul(world, Local(e));
            if (Drawn(e))
            {
                // Local already moves the origin to From, so the box spans 0 to To minus From,
                // divided by 16 to turn shape units into blocks. For example, From 2 and To 10 on
                // x gives 0 to 0.5.
                double sx = (e.To[0] - e.From[0]) / 16;
                double sy = (e.To[1] - e.From[1]) / 16;
                double sz = (e.To[2] - e.From[2]) / 16;
                // The three nested loops emit the box's eight corners, each transformed by the
                // affine part of abs; the bottom row is not used.
                foreach (double x in new[] { 0.0, sx })
                foreach (double y in new[] { 0.0, sy })
                foreach (double z in new[] { 0.0, sz })
                    points.Add(new[]
                    {
                        abs[0, 0] * x + abs[0, 1] * y + abs[0, 2] * z + abs[0, 3],
                        abs[1, 0] * x + abs[1, 1] * y + abs[1, 2] * z + abs[1, 3],
                        abs[2, 0] * x + abs[2, 1] * y + abs[2, 2] * z + abs[2, 3],
                    });
            }
            // A missing bone anywhere among the descendants abandons the whole walk as well.
            if (!Walk(e.Children, abs, bones, points)) return false;
        }
        return true;
    }

    // Only elements with volume and at least one enabled face contribute vertices.
    private static bool Drawn(ShapeElement el)
    {
        if (el.From == null || el.To == null) return false;
        for (int i = 0; i < 3; i++)
            if (Math.Abs(el.To[i] - el.From[i]) < 1e-6) return false;
        // Resolved faces take precedence over the face dictionary when present; with neither, the
        // element is not counted.
        if (el.FacesResolved != null)
        {
            foreach (ShapeElementFace f in el.FacesResolved)
                if (f != null && f.Enabled) return true;
            return false;
        }
        if (el.Faces != null)
        {
            foreach (ShapeElementFace f in el.Faces.Values)
                if (f != null && f.Enabled) return true;
            return false;
        }
        return false;
    }

    // Translate to the rotation origin, rotate about x, y and z, scale, then offset to From.
    private static double[,] Local(ShapeElement e)
    {
        // A null origin or From counts as zero. Read right to left on a point, the steps are:
        // shift by From minus origin, scale, rotate about z, then y, then x, and finally shift by
        // origin. So with no rotation or scale, element-local point 0 lands at From.
        var origin = e.RotationOrigin ?? new double[3];
        var off = e.From ?? new double[3];
        double[,] m = Trans(origin[0] / 16, origin[1] / 16, origin[2] / 16);
        m = Mul(m, Rot('x', e.RotationX));
        m = Mul(m, Rot('y', e.RotationY));
        m = Mul(m, Rot('z', e.RotationZ));
        m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
        return Mul(m, Trans((off[0] - origin[0]) / 16, (off[1] - origin[1]) / 16, (off[2] - origin[2]) / 16));
    }

    private static double[,] Ident() => new[,] { { 1.0, 0, 0, 0 }, { 0, 1.0, 0, 0 }, { 0, 0, 1.0, 0 }, { 0, 0, 0, 1.0 } };

    private static double[,] Trans(double x, double y, double z)
    {
        double[,] m = Ident();
        m[0, 3] = x;
        m[1, 3] = y;
        m[2, 3] = z;
        return m;
    }

    private static double[,] Scale(double x, double y, double z)
    {
        double[,] m = Ident();
        m[0, 0] = x;
        m[1, 1] = y;
        m[2, 2] = z;
        return m;
    }

    private static double[,] Rot(char axis, double deg)
    {
        // Degrees are converted to radians; an axis other than x, y or z leaves the identity.
        double r = deg * Math.PI / 180;
        double c = Math.Cos(r), s = Math.Sin(r);
        double[,] m = Ident();
        if (axis == 'x') { m[1, 1] = c; m[1, 2] = -s; m[2, 1] = s; m[2, 2] = c; }
        if (axis == 'y') { m[0, 0] = c; m[0, 2] = s; m[2, 0] = -s; m[2, 2] = c; }
        if (axis == 'z') { m[0, 0] = c; m[0, 1] = -s; m[1, 0] = s; m[1, 1] = c; }
        return m;
    }

    /// <summary>
    /// Plain 4x4 product a times b. Applied to a point, b acts first and a second, which is why
    /// parent matrices go on the left.
    /// </summary>
    private static double[,] Mul(double[,] a, double[,] b)
    {
        var m = new double[4, 4];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }
}
