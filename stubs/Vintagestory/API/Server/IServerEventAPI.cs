// Stand-in for the game's Vintagestory.API.Server.IServerEventAPI: only what the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public partial interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event Action SaveGameLoaded;
    }
}
