// Stand-in for the game's Vintagestory.API.Client.ICoreClientAPI: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        IRenderAPI Render { get; }
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ISettings Settings { get; }
        long ElapsedMilliseconds { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}
