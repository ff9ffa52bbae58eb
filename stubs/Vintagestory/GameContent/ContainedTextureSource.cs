// Stand-in for the game's Vintagestory.GameContent.ContainedTextureSource: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // Maps a shape's texture codes to atlas positions, inserting each texture into the atlas on first use.
    public partial class ContainedTextureSource : ITexPositionSource
    {
        readonly ITextureAtlasAPI targetAtlas;
        public Dictionary<string, AssetLocation> Textures;

        public ContainedTextureSource(ICoreClientAPI capi, ITextureAtlasAPI targetAtlas, Dictionary<string, AssetLocation> textures, string forContents)
        {
            this.targetAtlas = targetAtlas;
            Textures = textures;
        }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                if (textureCode == null || !Textures.TryGetValue(textureCode, out var location) || location == null) return targetAtlas.UnknownTexturePosition;
                return targetAtlas.GetOrInsertTexture(location, out _, out var position) ? position : targetAtlas.UnknownTexturePosition;
            }
        }
    }
}
