// Stand-in for the game's Vintagestory.API.Client.LoadedTexture: only what the mod calls (an id and a size, no pixels).
using System;

namespace Vintagestory.API.Client
{
    public partial class LoadedTexture : IDisposable
    {
        public int TextureId;
        public int Width, Height;

        public LoadedTexture(ICoreClientAPI capi) { }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) : this(capi) { TextureId = textureId; Width = width; Height = height; }

        public virtual void Dispose() => TextureId = 0;
    }
}
