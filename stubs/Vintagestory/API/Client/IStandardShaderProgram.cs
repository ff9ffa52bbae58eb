// Stand-in for the game's Vintagestory.API.Client.IStandardShaderProgram: only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public partial interface IStandardShaderProgram
    {
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
        Vec4f RgbaLightIn { set; }
        Vec4f RgbaTint { set; }
        int Tex2D { set; }
        int NormalShaded { set; }
        float ExtraGodray { set; }
        float SsaoAttn { set; }
        void Stop();
    }
}
