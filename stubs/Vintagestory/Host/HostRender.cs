// Stand-in for the game: the client's render api (IRenderAPI). Nothing is drawn: uploads give plain MeshRef objects
// holding a copy of the mesh, and every draw call is recorded (mesh, texture, model matrix, tint, stage) in Rendered.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial record RenderedMesh(MeshRef Mesh, int TextureId, float[] ModelMatrix, Vec4f Tint, EnumRenderStage Stage);

    public partial class HostRender : IRenderAPI
    {
        readonly ClientApi capi;
        public float[] CameraMatrixOriginf { get; set; } = Mat4f.Create();
        public float[] CurrentProjectionMatrix { get; set; } = Mat4f.Create();
        public readonly List<RenderedMesh> Rendered = new List<RenderedMesh>();
        public HostShader CurrentShader;
        public EnumRenderStage Stage;

        public HostRender(ClientApi capi) { this.capi = capi; }

        public MeshRef UploadMesh(MeshData data) => new MeshRef(data.Clone());

        // One MeshRef per texture id of the mesh, holding the faces drawn with that texture.
        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            int[] ids = data.TextureIds is { Length: > 0 } ? data.TextureIds : new[] { 0 };
            var refs = new MeshRef[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                int slot = i;
                var part = data.EmptyClone();
                part.AddMeshData(data, f => (data.TextureIndices != null && f < data.TextureIndices.Length ? data.TextureIndices[f] : 0) == slot);
                refs[i] = new MeshRef(part);
            }
            return new MultiTextureMeshRef(refs, ids);
        }

        public void RenderMesh(MeshRef meshRef) => Record(meshRef, CurrentShader?.Tex2D ?? 0);

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            for (int i = 0; i < mmr.meshrefs.Length; i++) Record(mmr.meshrefs[i], mmr.textureids[i]);
        }

        // The model matrix is copied: callers reuse their matrix between draws.
        void Record(MeshRef meshRef, int textureId)
            => Rendered.Add(new RenderedMesh(meshRef, textureId, (float[])CurrentShader?.ModelMatrix?.Clone(), CurrentShader?.RgbaTint, Stage));

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null)
            => CurrentShader = new HostShader(this) { RgbaTint = colorMul ?? new Vec4f(1, 1, 1, 1) };

        public void GlToggleBlend(bool blend) { }
        public void GLDepthMask(bool on) { }
        public void GlDisableCullFace() { }
        public void GlEnableCullFace() { }

        public BitmapExternal BitmapCreateFromPng(byte[] pngdata) => new BitmapExternal(pngdata);

        // Gives the texture an id (kept when it has one) and the bitmap's size.
        public void LoadTexture(IBitmap bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false)
        {
            intoTexture ??= new LoadedTexture(capi);
            if (intoTexture.TextureId == 0) intoTexture.TextureId = capi.NewTextureId();
            intoTexture.Width = bmp.Width;
            intoTexture.Height = bmp.Height;
        }

        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true) { }

        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) { }
    }

    // The standard shader: its uniforms are kept so a recorded draw call can read them.
    public partial class HostShader : IStandardShaderProgram
    {
        readonly HostRender render;
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public Vec4f RgbaLightIn { get; set; }
        public Vec4f RgbaTint { get; set; }
        public int Tex2D { get; set; }
        public int NormalShaded { get; set; }
        public float ExtraGodray { get; set; }
        public float SsaoAttn { get; set; }

        public HostShader(HostRender render) { this.render = render; }

        public void Stop()
        {
            if (render.CurrentShader == this) render.CurrentShader = null;
        }
    }
}
