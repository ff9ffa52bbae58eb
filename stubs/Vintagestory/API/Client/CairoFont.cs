// Stand-in for the game's Vintagestory.API.Client.CairoFont: only what the mod calls (a font description, no drawing).
namespace Vintagestory.API.Client
{
    public partial class CairoFont
    {
        public double UnscaledFontsize;

        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 16 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 14 };

        public CairoFont WithOrientation(EnumTextOrientation orientation) => this;
        public CairoFont WithStroke(double[] color, double width) => this;
    }

    public enum EnumTextOrientation
    {
        Left,
        Center,
    }
}
