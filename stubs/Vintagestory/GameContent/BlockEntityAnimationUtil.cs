// Stand-in for the game's Vintagestory.GameContent.BlockEntityAnimationUtil: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    // Ticks the block entity's animator once a frame (as a renderer of its own) and owns the renderer that draws the animated mesh.
    public partial class BlockEntityAnimationUtil : IRenderer
    {
        public AnimatorBase animator;
        public AnimatableRenderer renderer;
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new Dictionary<string, AnimationMetaData>();
        protected ICoreAPI api;
        protected BlockEntity be;
        EnumRenderStage renderStage = EnumRenderStage.Opaque;

        public double RenderOrder => 1;

        public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be)
        {
            this.api = api;
            this.be = be;
            (api as ICoreClientAPI)?.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "beanimutil");
        }

        // Tesselates the shape once per joint (only that joint's elements keep their faces) and joins the parts; CustomInts then
        // holds one joint id per vertex: the element's own joint, else its nearest jointed parent's, else 0.
        public MeshData CreateMesh(string nameForLogging, Shape shape, out Shape resultingShape, ITexPositionSource texSource, TesselationMetaData meta = null)
        {
            resultingShape = shape;
            shape.ResolveAndFindJoints();
            meta ??= new TesselationMetaData();
            meta.TexSource ??= texSource;
            var tesselator = ((ICoreClientAPI)api).Tesselator;
            MeshData result = null;
            var joints = new List<int>();
            foreach (int joint in new[] { 0 }.Concat(shape.JointsById.Keys.OrderBy(k => k)))
            {
                var part = shape.Clone();
                foreach (var e in part.Elements ?? Array.Empty<ShapeElement>()) KeepFacesOf(e, 0, joint);
                tesselator.TesselateShape(meta, part, out var mesh);
                if (mesh == null || mesh.VerticesCount == 0) continue;
                joints.AddRange(Enumerable.Repeat(joint, mesh.VerticesCount));
                if (result == null) result = mesh; else result.AddMeshData(mesh);
            }
            if (result == null) return null;
            result.CustomInts = new CustomMeshDataPartInt(joints.Count);
            result.CustomInts.SetInterleave(1);
            result.CustomInts.Add(joints.ToArray());
            return result;
        }

        static void KeepFacesOf(ShapeElement e, int inherited, int joint)
        {
            if (e == null) return;
            int own = e.JointId > 0 ? e.JointId : inherited;
            if (own != joint)
            {
                e.FacesResolved = new ShapeElementFace[6];
                e.Faces = new Dictionary<string, ShapeElementFace>();
            }
            foreach (var c in e.Children ?? Array.Empty<ShapeElement>()) KeepFacesOf(c, own, joint);
        }

        public void InitializeAnimator(string cacheDictKey, MeshData mesh, Shape shape, Vec3f rotationDeg, EnumRenderStage renderStage = EnumRenderStage.Opaque)
        {
            animator = new AnimatorBase(shape);
            this.renderStage = renderStage;
            if (api is not ICoreClientAPI capi) return;
            renderer = new AnimatableRenderer(capi, be.Pos.ToVec3d(), rotationDeg, animator, activeAnimationsByAnimCode, mesh == null ? null : capi.Render.UploadMultiTextureMesh(mesh), renderStage);
            capi.Event.RegisterRenderer(renderer, renderStage, "beanimutil-" + cacheDictKey);
        }

        public bool StartAnimation(AnimationMetaData meta)
        {
            if (activeAnimationsByAnimCode.ContainsKey(meta.Code)) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            return true;
        }

        public void StopAnimation(string code) => activeAnimationsByAnimCode.Remove(code);

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => animator?.OnFrame(activeAnimationsByAnimCode, deltaTime);

        public void Dispose()
        {
            if (api is ICoreClientAPI capi)
            {
                capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
                if (renderer != null) capi.Event.UnregisterRenderer(renderer, renderStage);
            }
            renderer?.Dispose();
            renderer = null;
        }
    }
}
