// Stand-in for the game's Vintagestory.GameContent.ModSystemSurvivalHandbook: only what the mod calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // Client side: builds one page per collectible (its default stack) when the handbook dialog first needs them.
    public partial class ModSystemSurvivalHandbook : ModSystem
    {
        ICoreClientAPI capi;
        public GuiDialogHandbook dialog;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            dialog = new GuiDialogHandbook(api, onCreatePagesAsync);
        }

        // Every collectible tells its handbook text through this behaviour.
        public override void AssetsFinalize(ICoreAPI api)
        {
            foreach (var c in capi.World.Collectibles.Where(c => c.GetBehavior<CollectibleBehaviorHandbookTextAndExtraInfo>() == null))
                c.CollectibleBehaviors = c.CollectibleBehaviors.Append(new CollectibleBehaviorHandbookTextAndExtraInfo(c)).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected List<GuiHandbookPage> onCreatePagesAsync()
        {
            var pages = new List<GuiHandbookPage>();
            foreach (var c in capi.World.Collectibles)
            {
                if (c?.Code == null) continue;
                var stack = c is Block block ? new ItemStack(block) : new ItemStack((Item)c);
                pages.Add(new GuiHandbookItemStackPage(capi, stack));
            }
            return pages;
        }
    }
}
