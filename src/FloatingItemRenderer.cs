/*
 * Animates one stack above its slot on the client, either as a timed rise, bob and drop or as an
 * open-ended hover that bobs and turns. TryStart and TryStartHover upload the mesh through
 * UploadSplit into a solid ref and an optional see-through ref, build the renderer and register it
 * for the Opaque stage, and also for AfterOIT when a see-through ref exists. Each Opaque frame
 * computes lift and turn, draws the solid ref and stores the pose so the AfterOIT frame redraws
 * the see-through ref at the same place. Once the slot no longer holds the same item class and id,
 * the block entity is gone, or the timed float runs out, Finish unregisters, frees both refs and
 * calls EndFloat.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

// One item riding above a slot: quick rise, a small bob, a drop back. Position
// is computed every frame from the elapsed real time.
internal sealed class FloatingItemRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// Times are in seconds and distances in blocks, so Bob 0.0375 is 0.6 voxels; SwayDeg is turned
    /// into radians in OnRenderFrame.
    /// </summary>
    const float RiseSeconds = 0.9f;
    const float DropSeconds = 0.22f;
    const float Bob = 0.0375f;
    const float BobSeconds = 1.6f;
    const float SwayDeg = 7f;

    // A hover copy that does not ease up waits this long before its bob and
    // turn start, then ramps them in over the second span.
    const float MotionSettleSeconds = 2f;
    const float MotionRampSeconds = 2f;

    readonly float Height;                   // in blocks
    readonly ICoreClientAPI capi;
    readonly BEUniversalDisplay be;
    readonly string slotId;
    readonly ItemStack stack;                // the stack animated — drops if it goes
    readonly MultiTextureMeshRef meshRef;    // depth-writing bulk (see UploadSplit)
    readonly MultiTextureMeshRef clearRef;   // see-through faces, null when none
    float drawnLift, drawnSway;              // what the clear pass redraws
    float[] slotMatrix;                       // block-local transform of the slot
    /// <summary>
    /// Pivot for the turn in both Draw and Follow; the block centre 0.5 is used when no bounds are
    /// known.
    /// </summary>
    volatile float centreX, centreZ;          // block-local piece centre
    readonly float total;
    /// <summary>
    /// For a hover copy this is capped at 3600 seconds in RenderHover.
    /// </summary>
    float elapsed;
    bool done;

    // Hover rendition: bobs and turns in place, optionally easing in from a
    // lift of -rise. Retargeted as the piece moves.
    readonly bool hover;
    readonly float easeSeconds;              // 0 when not easing up
    float rise, bob, bobSeconds;             // block units / period in seconds
    float turnSeconds;                       // full turn in seconds, 0 — no auto-turn
    readonly MeshData sourceMesh;            // for the per-frame follow transform
    float bobPhase, turnPhase;               // 0..1, advanced by real seconds
    volatile float liftNow, turnNow;          // what the last frame drew with

    // While set, the hover copy draws nothing until the piece reports a redraw
    // since this version. -1 when not holding.
    int holdForVersion = -1;

    public bool Finished => done;
    public double RenderOrder => 0.6;
    public int RenderRange => 48;

    /// <summary>
    /// Timed rendition; Height and total are set only here, so a hover copy keeps them at zero.
    /// </summary>
    FloatingItemRenderer(ICoreClientAPI capi, BEUniversalDisplay be, string slotId, ItemStack stack,
        (MultiTextureMeshRef, MultiTextureMeshRef) refs, float[] slotMatrix,
        Cuboidf drawn, int ms, float heightVoxels)
    {
        Height = heightVoxels / 16f;
        this.capi = capi;
        this.be = be;
        this.slotId = slotId;
        this.stack = stack;
        (meshRef, clearRef) = refs;
        this.slotMatrix = slotMatrix;
        centreX = drawn == null ? 0.5f : (drawn.X1 + drawn.X2) / 2f;
        centreZ = drawn == null ? 0.5f : (drawn.Z1 + drawn.Z2) / 2f;
        // Example: ms 500 gives 0.5, raised to the floor of 1.62 seconds; ms 3000 gives 3.0.
        total = Math.Max(1.62f, ms / 1000f);
    }

    FloatingItemRenderer(ICoreClientAPI capi, BEUniversalDisplay be, string slotId, ItemStack stack,
        (MultiTextureMeshRef, MultiTextureMeshRef) refs, MeshData mesh,
        float[] slotMatrix, BEUniversalDisplay.FloatMotion motion, bool easeUp)
    {
        hover = true;
        this.capi = capi;
        this.be = be;
        this.slotId = slotId;
        this.stack = stack;
        (meshRef, clearRef) = refs;
        sourceMesh = mesh;
        easeSeconds = easeUp ? motion.EaseSeconds : 0f;
        // sourceMesh must be set before this call, or Retarget returns early and the centre stays
        // at 0 rather than the piece centre.
        Retarget(slotMatrix, motion);
    }

    // Floats a stack rising to height and dropping back. False when the mesh
    // uploads to nothing.
    public static bool TryStart(ICoreClientAPI capi, BEUniversalDisplay be, string slotId, ItemStack stack,
        MeshData mesh, float[] slotMatrix, int ms, float heightVoxels)
    {
        var refs = UploadSplit(capi, mesh);
        // Both refs null means nothing was uploaded, so no renderer is registered and nothing
        // needs freeing.
        if (refs.Item1 == null && refs.Item2 == null) return false;

        var renderer = new FloatingItemRenderer(capi, be, slotId, stack, refs, slotMatrix,
            BEUniversalDisplay.MeshBounds(mesh, slotMatrix), ms, heightVoxels);
        renderer.Register("universaldisplaylib-float");
        return true;
    }

    // A hovering copy: bobs and spins at the given rates, and returns null when
    // the mesh uploads to nothing.
    public static FloatingItemRenderer TryStartHover(ICoreClientAPI capi, BEUniversalDisplay be,
        string slotId, ItemStack stack, MeshData mesh, float[] slotMatrix,
        BEUniversalDisplay.FloatMotion motion, bool easeUp)
    {
        var refs = UploadSplit(capi, mesh);
        if (refs.Item1 == null && refs.Item2 == null) return null;

        var renderer = new FloatingItemRenderer(capi, be, slotId, stack, refs, mesh, slotMatrix, motion, easeUp);
        renderer.Register("universaldisplaylib-hover");
        return renderer;
    }

    void Register(string name)
    {
        // Finish unregisters the same stages, including AfterOIT only when clearRef exists.
        capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, name);
        if (clearRef != null)
            capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, name + "-clear");
    }

    /// <summary>
    /// Only the low ten bits carry the render pass; the extra bits above them are masked off before
    /// comparing.
    /// </summary>
    static bool SeeThrough(short passAndBits) =>
        ((EnumChunkRenderPass)(passAndBits & 0b_11_1111_1111)) is EnumChunkRenderPass.Transparent or EnumChunkRenderPass.BlendNoCull;

    // A mesh with see-through faces splits by face: the solid faces draw in the
    // opaque pass and write depth, the see-through ones draw later without.
    internal static (MultiTextureMeshRef, MultiTextureMeshRef) UploadSplit(ICoreClientAPI capi, MeshData mesh)
    {
        // Drop custom vertex data the upload can't lay out.
        if (mesh != null) mesh = GhostMeshUpload.Prepare(mesh);

        var passes = mesh?.RenderPassesAndExtraBits;
        // Example: 24 vertices at 4 per face give 6 faces; Max guards against a VerticesPerFace of
        // 0.
        int faces = mesh == null ? 0 : mesh.VerticesCount / Math.Max(1, mesh.VerticesPerFace);
        bool anySeeThrough = false;
        // The split runs only when every face has a pass entry and the mesh has per-face texture
        // indices; otherwise the whole mesh uploads as one solid ref.
        if (passes != null && mesh.TextureIndices != null && passes.Length >= faces)
            for (int i = 0; i < faces && !anySeeThrough; i++) anySeeThrough = SeeThrough(passes[i]);
        if (!anySeeThrough) return (Upload(capi, mesh), null);

        try
        {
            var solid = mesh.EmptyClone();
            var clear = mesh.EmptyClone();
            // Each face goes to exactly one of the two meshes according to its pass.
            solid.AddMeshData(mesh, i => !SeeThrough(passes[i]));
            clear.AddMeshData(mesh, i => SeeThrough(passes[i]));
            // The solid part can be empty when every face is see-through, giving a null solid ref;
            // the clear part has at least one face, because the scan found one.
            return (solid.VerticesCount > 0 ? Upload(capi, solid) : null, Upload(capi, clear));
        }
        catch (Exception) { return (Upload(capi, mesh), null); }
    }

    // Upload a copy with one face texture when the mesh has no per-face
    // texture indices but not exactly one texture id.
    static MultiTextureMeshRef Upload(ICoreClientAPI capi, MeshData mesh)
    {
        try
        {
            var one = mesh;
            // Example: two texture ids and no indices leave the copy with only the first id; no
            // ids at all fall back to the block atlas's first texture.
            if ((mesh.TextureIds?.Length ?? 0) != 1 && mesh.TextureIndices == null)
            {
                one = mesh.Clone();
                one.TextureIds = new[] { mesh.TextureIds is { Length: > 0 } ? mesh.TextureIds[0] : capi.BlockTextureAtlas.AtlasTextures[0].TextureId };
            }
            // Any failure returns null, which TryStart and TryStartHover treat as nothing to draw.
            return capi.Render.UploadMultiTextureMesh(one);
        }
        catch (Exception) { return null; }
    }

    // Continue to a new resting pose. A null matrix leaves the position alone
    // and reads only the motion numbers.
    public void Retarget(float[] matrix, BEUniversalDisplay.FloatMotion motion)
    {
        rise = motion.RiseVoxels / 16f;
        // The voxel figure is halved into an amplitude: BobVoxels 2 gives 2 / 2 / 16 = 0.0625
        // blocks.
        bob = motion.BobVoxels / 2f / 16f;
        // The 0.1 floor keeps the division in RenderHover finite.
        bobSeconds = Math.Max(0.1f, motion.BobSeconds);
        turnSeconds = motion.TurnSeconds;
        // A timed renderer has no sourceMesh, so only the motion numbers change for it, and it
        // never reads them.
        if (matrix == null || sourceMesh == null) return;
        slotMatrix = matrix;
        var bounds = BEUniversalDisplay.MeshBounds(sourceMesh, matrix);
        centreX = bounds == null ? 0.5f : (bounds.X1 + bounds.X2) / 2f;
        centreZ = bounds == null ? 0.5f : (bounds.Z1 + bounds.Z2) / 2f;
    }

    // The piece's still-transform as this copy will be drawing it: the same turn
    // the render applies, about the same centre. Unchanged without a hover copy.
    internal Vec3f Follow(Vec3f still)
    {
        if (!hover || done || still == null) return still;
        float cx = centreX, cz = centreZ;
        // Same centre, lift and turn chain as Draw, without the camera offset; example: liftNow
        // 0.05 and turnNow 0 move the point up by 0.05.
        var world = new Matrixf()
            .Translate(cx, liftNow, cz).RotateY(turnNow).Translate(-cx, 0f, -cz)
            .TransformVector(new Vec4f(still.X, still.Y, still.Z, 1f));
        return new Vec3f(world.X, world.Y, world.Z);
    }

    internal float LiftNow => hover && !done ? liftNow : 0f;

    // This copy stops drawing until the piece reports a redraw since the given
    // version.
    internal void HoldUntilRedrawn(int version) => holdForVersion = version;

    public void Stop() => Finish();

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (done) return;
        if (stage == EnumRenderStage.AfterOIT)
        {
            // The see-through pass reuses the pose the Opaque pass stored this frame and stays
            // blank while a hold is pending.
            if (clearRef != null && holdForVersion < 0) Draw(clearRef, drawnLift, drawnSway, false);
            return;
        }

        if (hover) { RenderHover(dt); return; }

        elapsed += dt;
        var slot = be.StackIn(slotId);
        // Only class and id are compared, so a changed stack size of the same item keeps the float
        // going.
        bool still = elapsed < total && !be.IsGone && slot != null
            && slot.Class == stack.Class && slot.Id == stack.Id;
        if (!still) { Finish(); return; }

        float rise;
        float sinceRise = elapsed - RiseSeconds;   // bob from the rise's own end
        float dropStart = total - DropSeconds;
        if (elapsed < RiseSeconds)
        {
            float t = elapsed / RiseSeconds;
            // Quadratic ease-out: t 0.5 gives 0.75 of Height, and the speed falls to zero at the
            // top.
            rise = Height * (1f - (1f - t) * (1f - t));
        }
        else if (elapsed < dropStart)
            rise = Height + Bob * (float)Math.Sin(sinceRise / BobSeconds * Math.PI * 2);
        else
        {
            // Drop from where the bob stands when the drop begins, so it never
            // snaps to another height first.
            float peak = Height + Bob * (float)Math.Sin((dropStart - RiseSeconds) / BobSeconds * Math.PI * 2);
            float t = (elapsed - dropStart) / DropSeconds;
            // t runs from 0 to 1 over the drop, and at t 1 the lift reaches 0.
            rise = peak * (1f - t * t);
        }

        // ride climbs from 0 to 1 over the rise and falls back to 0 over the last DropSeconds, so
        // the sway starts and ends at zero; its period is 2.72 seconds.
        float ride = Math.Clamp(elapsed / RiseSeconds, 0f, 1f) * Math.Clamp((total - elapsed) / DropSeconds, 0f, 1f);
        float sway = SwayDeg * (float)(Math.PI / 180f) * ride * (float)Math.Sin(elapsed / 2.72f * Math.PI * 2);

        Move(Math.Max(0f, rise), sway);
    }

    void RenderHover(float dt)
    {
        var held = be.StackIn(slotId);
        bool still = !be.IsGone && held != null && held.Class == stack.Class && held.Id == stack.Id;
        if (!still) { Finish(); return; }

        // While holding, draw nothing until the piece shows a redraw.
        if (holdForVersion >= 0)
        {
            // The previous pose and phases are kept while waiting.
            if (!be.RedrawnSince(holdForVersion)) return;
            holdForVersion = -1;
        }

        elapsed = Math.Min(elapsed + dt, 3600f);   // bound the sine arguments over a long hold
        // An easing copy moves at full rate at once; any other copy waits 2 s and then ramps in,
        // for example elapsed 3 gives 0.5 before smoothstep.
        float motionRamp = easeSeconds > 0f ? 1f : GameMath.Clamp((elapsed - MotionSettleSeconds) / MotionRampSeconds, 0f, 1f);
        motionRamp = motionRamp * motionRamp * (3f - 2f * motionRamp);   // smoothstep: the speed curve is continuous, not just the height
        // The phase advances by dt over the period instead of being computed from elapsed, so a
        // new bobSeconds from Retarget changes the speed without a jump.
        bobPhase = (bobPhase + dt * motionRamp / bobSeconds) % 1f;
        if (turnSeconds != 0f) turnPhase = GameMath.Mod(turnPhase + dt * motionRamp / turnSeconds, 1f);
        float ease = easeSeconds > 0f ? Math.Clamp(elapsed / easeSeconds, 0f, 1f) : 1f;
        float eased = 1f - (1f - ease) * (1f - ease);
        // With ease 0 the copy sits at -rise; with rise 0.5 and ease 0.5, eased is 0.75, giving
        // -0.125 plus 0.75 of the bob.
        float lift = -rise * (1f - eased) + eased * bob * (float)Math.Sin(bobPhase * Math.PI * 2);
        // Kept for Follow and LiftNow.
        liftNow = lift;
        turnNow = turnPhase * (float)(Math.PI * 2);
        Move(lift, turnNow);
    }

    void Move(float lift, float sway)
    {
        drawnLift = lift;
        drawnSway = sway;
        if (meshRef != null) Draw(meshRef, lift, sway, true);
    }

    void Draw(MultiTextureMeshRef mesh, float lift, float sway, bool writeDepth)
    {
        var rapi = capi.Render;
        var pos = be.Pos;
        var cam = capi.World.Player.Entity.CameraPos;
        IStandardShaderProgram prog = null;
        try
        {
            rapi.GlToggleBlend(true);
            rapi.GlDisableCullFace();
            // See-through faces draw late and must not write depth, or they
            // would hide what is drawn behind them afterwards.
            if (!writeDepth) rapi.GLDepthMask(false);

            prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            // The vertices take the slot transform first, then turn about the vertical line
            // through the centre, are lifted, and are placed relative to the camera.
            prog.ModelMatrix = new Matrixf()
                .Translate((float)(pos.X - cam.X), (float)(pos.Y - cam.Y), (float)(pos.Z - cam.Z))
                .Translate(centreX, lift, centreZ)
                .RotateY(sway)
                .Translate(-centreX, 0f, -centreZ)
                .Mul(slotMatrix)
                .Values;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            rapi.RenderMultiTextureMesh(mesh, "tex");
        }
        finally
        {
            // The finally block restores depth writes, culling and blending even when the draw
            // throws.
            prog?.Stop();
            if (!writeDepth) rapi.GLDepthMask(true);
            rapi.GlEnableCullFace();
            rapi.GlToggleBlend(false);
        }
    }

    void Finish()
    {
        // done makes this run once; EndFloat tells the block entity the float for this slot has
        // ended.
        if (done) return;
        done = true;
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        if (clearRef != null) capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        meshRef?.Dispose();
        clearRef?.Dispose();
        be.EndFloat(slotId);
    }

    public void Dispose()
    {
        // Frees only the refs, without unregistering or calling EndFloat, and later Finish calls
        // then return at once.
        if (done) return;
        done = true;
        meshRef?.Dispose();
        clearRef?.Dispose();
    }
}
