// Stand-in for the game's Vintagestory.API.Client.TextTextureUtil: only what the mod calls. Makes a text texture
// the size the text would take (half the font size per character, 1.25 lines high); nothing is rasterised.
using System;

namespace Vintagestory.API.Client
{
    public partial class TextTextureUtil
    {
        readonly ICoreClientAPI capi;

        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }

        public LoadedTexture GenTextTexture(string text, CairoFont font)
        {
            double size = GuiElement.scaled(font.UnscaledFontsize);
            return new LoadedTexture(capi, 0, (int)Math.Ceiling((text?.Length ?? 0) * size * 0.5), (int)Math.Ceiling(size * 1.25));
        }
    }
}
