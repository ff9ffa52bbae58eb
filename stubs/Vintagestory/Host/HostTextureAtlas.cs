// Stand-in for the game: a texture atlas (ITextureAtlasAPI). No pixels are packed: each texture inserted gets the next
// 32x32 cell (inset by a pixel) of a 2048x2048 page, a new page (LoadedTexture) starting when one is full. Sub-id 0 is
// the unknown texture. A texture is inserted when its png asset (every layer of a composite) exists.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial class HostTextureAtlas : ITextureAtlasAPI
    {
        const int Cell = 32, Cells = 64;
        readonly ClientApi capi;
        readonly List<TextureAtlasPosition> positions = new List<TextureAtlasPosition>();
        readonly Dictionary<AssetLocation, int> subIds = new Dictionary<AssetLocation, int>();
        TextureAtlasPosition[] positionsArray;

        public List<LoadedTexture> AtlasTextures { get; } = new List<LoadedTexture>();
        public Size2i Size { get; } = new Size2i(Cell * Cells, Cell * Cells);
        public TextureAtlasPosition UnknownTexturePosition { get; }
        public TextureAtlasPosition[] Positions => positionsArray ??= positions.ToArray();

        public HostTextureAtlas(ClientApi capi)
        {
            this.capi = capi;
            UnknownTexturePosition = positions[Insert(new AssetLocation("unknown"))];
        }

        public TextureAtlasPosition this[AssetLocation textureLocation]
            => textureLocation != null && subIds.TryGetValue(textureLocation, out int id) ? positions[id] : null;

        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0f)
        {
            if (!subIds.TryGetValue(path, out textureSubId))
            {
                // A bitmap from onCreate is only checked for null and then disposed, so its pixels
                // never reach a page; the game puts that bitmap into the atlas.
                var bmp = onCreate?.Invoke();
                (bmp as IDisposable)?.Dispose();
                if (onCreate != null ? bmp == null : !Layers(path).All(l => capi.Assets.Exists(PngOf(l))))
                {
                    texPos = null;
                    return false;
                }
                textureSubId = Insert(path);
            }
            texPos = positions[textureSubId];
            return true;
        }

        public bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f)
        {
            textureSubId = 0;
            texPos = null;
            if (ct.Baked == null || !GetOrInsertTexture(ct.Baked.BakedName, out textureSubId, out texPos)) return false;
            ct.Baked.TextureSubId = textureSubId;
            return true;
        }

        // The base png with each overlay layer drawn over it (alpha blended).
        public IBitmap LoadCompositeBitmap(AssetLocationAndSource path)
        {
            BitmapExternal bmp = null;
            foreach (var layer in Layers(path))
            {
                var data = capi.Assets.TryGet(PngOf(layer), true)?.Data;
                if (data == null) return null;
                var img = new BitmapExternal(data);
                if (bmp == null) { bmp = img; continue; }
                if (img.Width != bmp.Width || img.Height != bmp.Height) continue;
                for (int i = 0; i < bmp.Pixels.Length; i++) bmp.Pixels[i] = Over(img.Pixels[i], bmp.Pixels[i]);
            }
            return bmp;
        }

        int Insert(AssetLocation path)
        {
            int id = positions.Count, page = id / (Cells * Cells), cell = id % (Cells * Cells);
            if (page >= AtlasTextures.Count) AtlasTextures.Add(new LoadedTexture(capi, capi.NewTextureId(), Size.Width, Size.Height));
            float x = cell % Cells * Cell, y = cell / Cells * Cell, size = Size.Width;
            positions.Add(new TextureAtlasPosition
            {
                atlasTextureId = AtlasTextures[page].TextureId,
                x1 = (x + 1) / size, y1 = (y + 1) / size, x2 = (x + Cell - 1) / size, y2 = (y + Cell - 1) / size,
            });
            subIds[path.Clone()] = id;
            positionsArray = null;
            return id;
        }

        // A baked composite name is "base++0~domain:overlay++0~...".
        static IEnumerable<AssetLocation> Layers(AssetLocation path)
        {
            var parts = path.Path.Split("++0~");
            yield return new AssetLocation(path.Domain, parts[0]);
            foreach (var overlay in parts.Skip(1)) yield return new AssetLocation(overlay);
        }

        static AssetLocation PngOf(AssetLocation texture) => texture.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");

        static int Over(int top, int bottom)
        {
            int a = (top >> 24) & 0xFF, ba = (bottom >> 24) & 0xFF, outA = a + ba * (255 - a) / 255;
            if (outA == 0) return 0;
            int Mix(int shift) => (((top >> shift) & 0xFF) * a + ((bottom >> shift) & 0xFF) * ba * (255 - a) / 255) / outA;
            return outA << 24 | Mix(16) << 16 | Mix(8) << 8 | Mix(0);
        }
    }
}
