// Stand-in for the game's Vintagestory.API.Client.IClientWorldAccessor and IClientPlayer: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
    }

    public partial interface IClientPlayer : IPlayer
    {
    }
}
