// Stand-in for the game's Vintagestory.API.Client.ITextureAtlasAPI: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public delegate IBitmap CreateTextureDelegate();

    public partial interface ITextureAtlasAPI
    {
        List<LoadedTexture> AtlasTextures { get; }
        TextureAtlasPosition[] Positions { get; }
        Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0f);
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f);
        IBitmap LoadCompositeBitmap(AssetLocationAndSource path);
    }
}
