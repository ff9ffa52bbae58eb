// Stand-in for the game's Vintagestory.API.Server.IServerPlayer: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public partial interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        void SendIngameError(string code, string message = null, params object[] langparams);
    }
}
