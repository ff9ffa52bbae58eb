// Stand-in for the game's Vintagestory.API.Common.ActionConsumable delegates: a handler that says whether it consumed the event.
namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t1);
}
