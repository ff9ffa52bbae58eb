// Stand-in for the game's Vintagestory.API.Client.ItemRenderInfo and the render target enum: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
    }

    public enum EnumItemRenderTarget
    {
        Gui,
    }
}
