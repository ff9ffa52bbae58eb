// Stand-in for the game's Vintagestory.API.Server.ICoreServerAPI: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public partial interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
    }
}
