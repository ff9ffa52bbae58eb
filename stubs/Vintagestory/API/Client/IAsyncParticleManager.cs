// Stand-in for the game's Vintagestory.API.Client.IAsyncParticleManager: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface IAsyncParticleManager
    {
        IBlockAccessor BlockAccess { get; }
        int Spawn(AdvancedParticleProperties particleProperties);
    }
}
