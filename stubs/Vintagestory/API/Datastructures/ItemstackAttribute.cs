// Stand-in for the game's Vintagestory.API.Datastructures.ItemstackAttribute: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public partial class ItemstackAttribute : IAttribute
    {
        public ItemStack value;

        public ItemstackAttribute() { }
        public ItemstackAttribute(ItemStack value) { this.value = value; }

        public object GetValue() => value;
        public IAttribute Clone() => new ItemstackAttribute(value?.Clone());
        public string ToJsonToken() => value == null ? "null" : "{ \"code\": \"" + value.Collectible?.Code + "\", \"stacksize\": " + value.StackSize + ", \"attributes\": " + (value.Attributes?.ToJsonToken() ?? "{}") + " }";

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr)
        {
            if (attr is not ItemstackAttribute other) return false;
            if (value == null || other.value == null) return value == other.value;
            return value.Collectible == other.value.Collectible && value.StackSize == other.value.StackSize
                && (value.Attributes == null ? other.value.Attributes == null : value.Attributes.Equals(worldForResolve, other.value.Attributes));
        }
    }
}
