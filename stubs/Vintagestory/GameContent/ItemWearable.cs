// Stand-in for the game's Vintagestory.GameContent.ItemWearable: only what the mod calls (a wearable whose worn look comes from its shape).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public partial class ItemWearable : Item, IWearableShapeSupplier
    {
    }
}
