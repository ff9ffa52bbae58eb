// Stand-in for the game's Vintagestory.API.Client.EnumRenderStage: only what the mod calls.
namespace Vintagestory.API.Client
{
    public enum EnumRenderStage
    {
        Before = 0,
        Opaque = 1,
        AfterOIT = 3,
    }
}
