// Stand-in for the game's Vintagestory.API.Client.AnimatableRenderer: only what the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    // Holds what the game would draw each frame: the animated mesh, its place, turn, scale and an optional custom transform.
    public partial class AnimatableRenderer : IRenderer
    {
        public MultiTextureMeshRef mtmeshrefOpaque;
        public Vec3f rotationDeg;
        public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public float[] CustomTransform;
        public bool ShouldRender = true;
        public int FramesRendered;
        protected Vec3d pos;

        public double RenderOrder => 0.5;

        public AnimatableRenderer(ICoreClientAPI capi, Vec3d pos, Vec3f rotationDeg, AnimatorBase animator, Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode, MultiTextureMeshRef meshref, EnumRenderStage renderStage = EnumRenderStage.Opaque)
        {
            this.pos = pos;
            this.rotationDeg = rotationDeg ?? new Vec3f();
            mtmeshrefOpaque = meshref;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (ShouldRender && mtmeshrefOpaque != null) FramesRendered++;
        }

        public void Dispose()
        {
            mtmeshrefOpaque?.Dispose();
            mtmeshrefOpaque = null;
        }
    }
}
