// Stand-in for the game's Vintagestory.API.Common.CompositeTexture: only what the mod calls.
using System.Linq;

namespace Vintagestory.API.Common
{
    public partial class CompositeTexture
    {
        public AssetLocation Base;
        public BlendedOverlayTexture[] BlendedOverlays;
        BakedCompositeTexture baked;

        public CompositeTexture() { }

        public CompositeTexture(AssetLocation Base)
        {
            this.Base = Base;
        }

        public BakedCompositeTexture Baked
        {
            // Baked on first read here; in the game Baked stays null until the texture's Bake
            // method runs.
            get => baked ??= Base == null ? null : new BakedCompositeTexture
            {
                BakedName = new AssetLocation(Base.Domain, Base.Path + string.Concat((BlendedOverlays ?? new BlendedOverlayTexture[0]).Select(o => "++0~" + o.Base)))
            };
            set => baked = value;
        }
    }

    public partial class BlendedOverlayTexture
    {
        public AssetLocation Base;
    }

    public partial class BakedCompositeTexture
    {
        public AssetLocation BakedName;
        public int TextureSubId;
        public BakedCompositeTexture[] BakedVariants;
    }
}
