// Stand-in for the game's Vintagestory.API.Common.INetworkAPI and INetworkChannel: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public partial interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }
}
