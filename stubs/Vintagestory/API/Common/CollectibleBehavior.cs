// Stand-in for the game's Vintagestory.API.Common.CollectibleBehavior: only what the mod calls.
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public abstract partial class CollectibleBehavior
    {
        /// <summary>
        /// Discards collObj; the game's class stores it.
        /// </summary>
        protected CollectibleBehavior(CollectibleObject collObj) { }

        public virtual void Initialize(JsonObject properties) { }

        public virtual void OnLoaded(ICoreAPI api) { }

        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
    }
}
