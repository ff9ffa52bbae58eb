/*
 * The display's helper objects that do work of their own: the storage reach record of a cell, the
 * mesh sink an embedded display tesselates into, the pane animation ticker that replaces the
 * animator's own renderer, the marker texture source that tells glass and wood faces apart by uv,
 * and the per-vertex data carrier used when items are baked into the animated model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay
{
    /// <summary>
    /// The displays whose storage reaches one cell. A record emptied by Remove is retired: Add then
    /// fails, so the caller drops it from the table and makes a fresh one, and no display is ever
    /// added to a record already taken out of the table.
    /// </summary>
    sealed class ReachedStorageCell
    {
        volatile BEUniversalDisplay[] owners = Array.Empty<BEUniversalDisplay>();
        bool retired;

        public BEUniversalDisplay[] Read() => owners;

        public bool Add(BEUniversalDisplay display)
        {
            lock (this)
            {
                if (retired) return false;
                if (Array.IndexOf(owners, display) < 0) owners = owners.Append(display).ToArray();
                return true;
            }
        }

        /// <summary>True when the record is empty afterwards (and so retired).</summary>
        public bool Remove(BEUniversalDisplay display)
        {
            lock (this)
            {
                if (Array.IndexOf(owners, display) >= 0) owners = owners.Where(o => o != display).ToArray();
                return retired = owners.Length == 0;
            }
        }
    }

    /// <summary>
    /// Collects what OnTesselation adds instead of drawing it: each mesh is copied (and moved by its
    /// matrix when given one), so later changes to cached item meshes don't reach the collected set.
    /// </summary>
    sealed class EmbeddedMeshSink : ITerrainMeshPool
    {
        public readonly List<EmbeddedMesh> Meshes = new();

        public void AddMeshData(MeshData data, int lodlevel = 1)
        {
            if (data != null) Meshes.Add(new EmbeddedMesh(data.Clone(), null, lodlevel));
        }

        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1)
        {
            if (data != null) Meshes.Add(new EmbeddedMesh(data.Clone(), colormapdata, lodlevel));
        }

        public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1)
        {
            if (data == null) return;
            var moved = data.Clone();
            if (tfMatrix != null) moved.MatrixTransform(tfMatrix);
            Meshes.Add(new EmbeddedMesh(moved, null, lodLevel));
        }
    }

    /// <summary>
    /// Drives the pane animator once per frame in place of the animation util's own renderer, and
    /// right after it points the model's renderer at the borrowed light cell. A removed display, or
    /// an animator already replaced by a rebuild, is not ticked.
    /// </summary>
    sealed class PaneAnimTicker : IRenderer
    {
        readonly BlockEntityAnimationUtil util;
        readonly BEUniversalDisplay owner;

        public PaneAnimTicker(BlockEntityAnimationUtil util, BEUniversalDisplay owner)
        {
            this.util = util;
            this.owner = owner;
        }

        // Early in the Opaque stage, so the pose is computed before the animated model is drawn (and
        // after the wobble frames were set in the Before stage).
        public double RenderOrder => 0;
        public int RenderRange => 99;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (owner._removed || owner.animUtil != util || util.animator == null) return;
            util.animator.OnFrame(util.activeAnimationsByAnimCode, deltaTime);
            owner.ApplyBorrowedLight();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A texture source that maps glass codes, wood codes and every other code to three marker
    /// squares far apart in uv space. A quad tesselated with it is told apart by its mean uv alone,
    /// even when its face uvs run past the texture. Only measured, never drawn.
    /// </summary>
    internal sealed class GlassMarkerSource : ITexPositionSource
    {
        const float GlassAt = 4f, WoodAt = 12f, OtherAt = 20f, Reach = 3.5f;
        readonly ICoreClientAPI capi;
        readonly HashSet<string> glass, wood;

        public GlassMarkerSource(ICoreClientAPI capi, HashSet<string> glass, HashSet<string> wood)
        {
            this.capi = capi;
            this.glass = glass;
            this.wood = wood;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        // Glass wins over wood when a code is in both.
        public TextureAtlasPosition this[string textureCode] =>
            Marker(glass?.Contains(textureCode) == true ? GlassAt : wood?.Contains(textureCode) == true ? WoodAt : OtherAt);

        static TextureAtlasPosition Marker(float at) => new() { x1 = at, y1 = at, x2 = at + 1, y2 = at + 1 };

        public static bool IsGlass(float u, float v) => Near(u, v, GlassAt);
        public static bool IsWood(float u, float v) => Near(u, v, WoodAt);

        static bool Near(float u, float v, float at) => Math.Abs(u - at - 0.5f) < Reach && Math.Abs(v - at - 0.5f) < Reach;
    }

    /// <summary>
    /// Gathers the custom per-vertex data (joint ids and the like) of a source mesh in the order
    /// vertices are added to a new mesh, then puts it on that mesh. Each custom part's values are
    /// spread evenly over the source's vertices; the first int of a vertex is its joint id.
    /// </summary>
    sealed class Extras
    {
        readonly MeshData source;
        readonly List<int> ints = new();
        readonly List<float> floats = new();
        readonly List<short> shorts = new();
        readonly List<byte> bytes = new();

        public Extras(MeshData source) => this.source = source;

        int Per(int count) => source.VerticesCount == 0 ? 0 : count / source.VerticesCount;

        static void Take<T>(T[] values, int per, int vertex, List<T> into)
        {
            for (int i = 0; i < per; i++) into.Add(values[vertex * per + i]);
        }

        /// <summary>Appends the data of one source vertex.</summary>
        public void CopyVertex(int vertex)
        {
            if (source.CustomInts is { } i) Take(i.Values, Per(i.Count), vertex, ints);
            if (source.CustomFloats is { } f) Take(f.Values, Per(f.Count), vertex, floats);
            if (source.CustomShorts is { } s) Take(s.Values, Per(s.Count), vertex, shorts);
            if (source.CustomBytes is { } b) Take(b.Values, Per(b.Count), vertex, bytes);
        }

        /// <summary>The first source vertex on the joint, or -1 when none (or no joint data).</summary>
        public int VertexOfJoint(int joint)
        {
            var part = source.CustomInts;
            int per = part == null ? 0 : Per(part.Count);
            for (int v = 0; per > 0 && v < source.VerticesCount; v++)
                if (part.Values[v * per] == joint) return v;
            return -1;
        }

        /// <summary>Gives the target copies of the source's parts holding the gathered values.</summary>
        public void PutOn(MeshData target)
        {
            if (source.CustomInts is { } i) { var p = i.Clone(); p.Values = ints.ToArray(); p.Count = ints.Count; target.CustomInts = p; }
            if (source.CustomFloats is { } f) { var p = f.Clone(); p.Values = floats.ToArray(); p.Count = floats.Count; target.CustomFloats = p; }
            if (source.CustomShorts is { } s) { var p = s.Clone(); p.Values = shorts.ToArray(); p.Count = shorts.Count; target.CustomShorts = p; }
            if (source.CustomBytes is { } b) { var p = b.Clone(); p.Values = bytes.ToArray(); p.Count = bytes.Count; target.CustomBytes = p; }
        }
    }
}
