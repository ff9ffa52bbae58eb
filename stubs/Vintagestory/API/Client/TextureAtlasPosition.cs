// Stand-in for the game's Vintagestory.API.Client.TextureAtlasPosition: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;

        public bool ContainsUV(float u, float v) => u >= x1 && u <= x2 && v >= y1 && v <= y2;
    }
}
