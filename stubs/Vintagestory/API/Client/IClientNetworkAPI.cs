// Stand-in for the game's Vintagestory.API.Client.IClientNetworkAPI: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }
}
