// Stand-in for the game: the client's tesselator (ITesselatorAPI, ITesselatorManager). A shape's elements become quads:
// each enabled face a quad at its real corners (the element box moved by its own and its parents' origin, rotation and
// scale) with the texture source's atlas UVs. A block without a shape is a unit cube, an item without one (or a
// voxelized one) a 1/16-thick plate of its first texture. Shapes load from assets on first ask and are shared.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial class HostTesselator : ITesselatorAPI, ITesselatorManager
    {
        // Box corners (x*4 + y*2 + z) of each face (north, east, south, west, up, down): top-left, top-right,
        // bottom-right, bottom-left as seen from outside, matching the face's uv corners (u1,v1) (u2,v1) (u2,v2) (u1,v2).
        static readonly int[][] FaceCorners = { new[] { 6, 2, 0, 4 }, new[] { 7, 6, 4, 5 }, new[] { 3, 7, 5, 1 }, new[] { 2, 3, 1, 0 }, new[] { 2, 6, 7, 3 }, new[] { 1, 5, 4, 0 } };
        readonly ClientApi capi;
        readonly Dictionary<AssetLocation, Shape> shapes = new Dictionary<AssetLocation, Shape>();
        readonly Dictionary<Block, MeshData> blockMeshes = new Dictionary<Block, MeshData>();

        public HostTesselator(ClientApi capi) { this.capi = capi; }

        public Shape GetCachedShape(AssetLocation location)
        {
            if (location == null) return null;
            var path = location.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            if (!shapes.TryGetValue(path, out var shape)) shapes[path] = shape = Shape.TryGet(capi, path);
            return shape;
        }

        public MeshData GetDefaultBlockMesh(Block block)
        {
            if (blockMeshes.TryGetValue(block, out var mesh)) return mesh;
            var cs = block.Shape;
            var shape = cs?.Base == null ? null : GetCachedShape(cs.Base);
            TesselateShape(new TesselationMetaData { TexSource = GetTextureSource(block), IgnoreElements = cs?.IgnoreElements }, shape ?? Box(ShapeElement.FaceNames, 0, 16, null), out mesh);
            return blockMeshes[block] = Rotated(mesh, cs);
        }

        public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false)
            => new HostTexSource(capi.BlockTextureAtlas, block.Textures, block.Shape?.Base == null ? null : GetCachedShape(block.Shape.Base)?.Textures, returnNullWhenMissing);

        public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource = null)
        {
            var cs = item.Shape;
            var shape = cs?.Base == null || cs.VoxelizeTexture ? null : GetCachedShape(cs.Base);
            texSource ??= new HostTexSource(capi.ItemTextureAtlas, item.Textures, shape?.Textures, false);
            var plate = Box(new[] { "north", "south" }, 7.5, 8.5, item.Textures.Keys.FirstOrDefault() ?? "all");
            TesselateShape(new TesselationMetaData { TexSource = texSource, IgnoreElements = cs?.IgnoreElements }, shape ?? plate, out modeldata);
            if (shape != null) Rotated(modeldata, cs);
        }

        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource)
            => TesselateShape(new TesselationMetaData { TexSource = texSource }, shapeBase, out modeldata);

        // IgnoreElements names elements (by name or path) left out with their children; SelectiveElements lists paths
        // from the root ("a/b"), "a/b/*" taking the element and everything below it, "*" everything.
        public void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata)
        {
            modeldata = new MeshData(24, 36);
            var texSource = meta.TexSource ?? new HostTexSource(capi.BlockTextureAtlas, null, shapeBase.Textures, false);
            AddElements(modeldata, shapeBase, shapeBase.Elements, ShapeElement.Mat.Identity(), "", meta, texSource, meta.SelectiveElements == null);
        }

        void AddElements(MeshData mesh, Shape shape, ShapeElement[] elements, double[] parent, string parentPath, TesselationMetaData meta, ITexPositionSource texSource, bool selected)
        {
            foreach (var e in elements ?? Array.Empty<ShapeElement>())
            {
                if (e == null) continue;
                string path = parentPath.Length == 0 ? e.Name : parentPath + "/" + e.Name;
                if (meta.IgnoreElements != null && (meta.IgnoreElements.Contains(e.Name) || meta.IgnoreElements.Contains(path))) continue;
                bool withChildren = selected || meta.SelectiveElements.Any(s => s == "*" || s == path + "/*");
                var m = ShapeElement.Mat.Mul(parent, e.LocalMatrix());
                if (withChildren || meta.SelectiveElements.Contains(path)) AddFaces(mesh, shape, e, m, texSource);
                AddElements(mesh, shape, e.Children, m, path, meta, texSource, withChildren);
            }
        }

        void AddFaces(MeshData mesh, Shape shape, ShapeElement e, double[] m, ITexPositionSource texSource)
        {
            double[] from = e.From ?? new double[3], to = e.To ?? new double[3];
            double[] size = { (to[0] - from[0]) / 16, (to[1] - from[1]) / 16, (to[2] - from[2]) / 16 };
            if (e.FacesResolved == null) e.ResolveFaces();
            for (int f = 0; f < 6; f++)
            {
                var face = e.FacesResolved[f];
                if (face == null || !face.Enabled || face.Texture == null) continue;
                var tp = texSource[face.Texture.TrimStart('#')] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
                float[] uv = face.Uv ?? new[] { 0f, 0f, (float)(16 * size[f is 1 or 3 ? 2 : 0]), (float)(16 * size[f >= 4 ? 2 : 1]) };
                float du = (tp.x2 - tp.x1) / shape.TextureWidth, dv = (tp.y2 - tp.y1) / shape.TextureHeight;
                int rot = ((int)Math.Round(face.Rotation / 90) % 4 + 4) % 4, v0 = mesh.VerticesCount;
                for (int k = 0; k < 4; k++)
                {
                    int c = FaceCorners[f][k], corner = (k + rot) % 4;
                    double x = (c >> 2 & 1) * size[0], y = (c >> 1 & 1) * size[1], z = (c & 1) * size[2];
                    float u = corner is 1 or 2 ? uv[2] : uv[0], v = corner >= 2 ? uv[3] : uv[1];
                    mesh.AddVertexWithFlags((float)(m[0] * x + m[4] * y + m[8] * z + m[12]), (float)(m[1] * x + m[5] * y + m[9] * z + m[13]),
                        (float)(m[2] * x + m[6] * y + m[10] * z + m[14]), tp.x1 + u * du, tp.y1 + v * dv, -1, 0);
                }
                mesh.AddIndices(v0, v0 + 1, v0 + 2, v0, v0 + 2, v0 + 3);
                mesh.AddRenderPass(0);
                mesh.AddTextureId(tp.atlasTextureId);
            }
        }

        static MeshData Rotated(MeshData mesh, CompositeShape cs)
            => cs == null || cs.rotateX == 0 && cs.rotateY == 0 && cs.rotateZ == 0 ? mesh : mesh.Rotate(cs.rotateX * GameMath.DEG2RAD, cs.rotateY * GameMath.DEG2RAD, cs.rotateZ * GameMath.DEG2RAD);

        // One element from (0, 0, z1) to (16, 16, z2) pixels with the given faces, each using its own name as texture
        // code, or the given one.
        static Shape Box(string[] faces, double z1, double z2, string texture)
        {
            var e = new ShapeElement
            {
                Name = "box", From = new[] { 0, 0, z1 }, To = new[] { 16, 16, z2 },
                Faces = faces.ToDictionary(f => f, f => new ShapeElementFace { Texture = "#" + (texture ?? f), Uv = new float[] { 0, 0, 16, 16 } }),
            };
            e.ResolveFaces();
            return new Shape { Elements = new[] { e } };
        }
    }

    // Texture codes resolved through an atlas: the object's own textures (a cube face falling back to horizontals or
    // verticals, sides, then all), then the shape's; a texture not yet in the atlas is inserted.
    public partial class HostTexSource : ITexPositionSource
    {
        readonly HostTextureAtlas atlas;
        readonly IDictionary<string, CompositeTexture> textures;
        readonly IDictionary<string, AssetLocation> shapeTextures;
        readonly bool nullWhenMissing;

        public HostTexSource(HostTextureAtlas atlas, IDictionary<string, CompositeTexture> textures, IDictionary<string, AssetLocation> shapeTextures, bool nullWhenMissing)
        {
            this.atlas = atlas; this.textures = textures; this.shapeTextures = shapeTextures; this.nullWhenMissing = nullWhenMissing;
        }


        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                TextureAtlasPosition pos = null;
                var ct = textures == null ? null : Fallbacks(textureCode).Select(c => textures.TryGetValue(c, out var t) ? t : null).FirstOrDefault(t => t != null);
                if (ct != null) atlas.GetOrInsertTexture(ct, out _, out pos);
                else if (shapeTextures != null && shapeTextures.TryGetValue(textureCode, out var loc) && loc != null) atlas.GetOrInsertTexture(loc, out _, out pos);
                return pos ?? (nullWhenMissing ? null : atlas.UnknownTexturePosition);
            }
        }

        static IEnumerable<string> Fallbacks(string code)
        {
            yield return code;
            int face = Array.IndexOf(ShapeElement.FaceNames, code);
            if (face >= 0) { yield return face < 4 ? "horizontals" : "verticals"; yield return "sides"; }
            yield return "all";
        }
    }
}
