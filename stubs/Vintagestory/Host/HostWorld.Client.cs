// Stand-in for the game: the client-only part of the host's world (IClientWorldAccessor): the player and sound loading.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class HostWorld
    {
        IClientPlayer IClientWorldAccessor.Player => Game.Player;

        public ILoadedSound LoadSound(SoundParams param) => new HostLoadedSound(Game, param);
    }
}
