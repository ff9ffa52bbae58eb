// Stand-in for the game's Vintagestory.API.Datastructures.IAttribute: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public partial interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
        string ToJsonToken();
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr);
    }
}
