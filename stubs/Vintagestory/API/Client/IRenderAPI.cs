// Stand-in for the game's Vintagestory.API.Client.IRenderAPI: only what the mod calls.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public partial interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        MeshRef UploadMesh(MeshData data);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        void GlToggleBlend(bool blend);
        void GLDepthMask(bool on);
        void GlDisableCullFace();
        void GlEnableCullFace();
        BitmapExternal BitmapCreateFromPng(byte[] pngdata);
        void LoadTexture(IBitmap bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false);
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null);
    }
}
