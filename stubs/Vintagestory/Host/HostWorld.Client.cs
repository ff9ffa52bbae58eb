// Stand-in for the game: the client-only part of the host's world (IClientWorldAccessor): the player and sound loading.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class HostWorld
    {
        GameHost HostGame => ((HostApiBase)((IWorldAccessor)this).Api).Game;

        IClientPlayer IClientWorldAccessor.Player => HostGame.Player as IClientPlayer;

        public ILoadedSound LoadSound(SoundParams param) => new HostLoadedSound(HostGame, param);
    }
}
