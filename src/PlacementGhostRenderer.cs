/*
 * Draws the held item, see-through, where it would land on the aimed display (client, Opaque stage).
 * Each frame Find resolves the aim the same way the wheel does: a display's own pad or item through
 * its surface behaviour's TryGetGhostOn, else the first bare-ghost source (a ground pile, a wall or
 * a chiselled block that would take the item) whose preview lands. The display builds mesh and
 * matrix with the builder its placed items use (TryBuildGhost); the mesh is uploaded again only when
 * it changes or MarkStale was called. A placement the server did not allow is tinted red. Once a
 * display accepted the item (PlacementCommitted), the ghost is dropped and stays hidden until the
 * aim moves, so it does not flash over the item just placed.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public sealed class PlacementGhostRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// A preview on something that is not yet (or not itself) a display: the display standing in for
    /// it and the selection on that display. False when the source has nothing to preview.
    /// </summary>
    public delegate bool BareGhostSource(ICoreClientAPI capi, ItemSlot held, BlockSelection aimed,
        out BEUniversalDisplay target, out BlockSelection onTarget);

    /// <summary>Tried in order after the aimed block's own display; the first whose ghost lands wins.</summary>
    public static readonly List<BareGhostSource> BareGhostSources = new();

    /// <summary>The renderer of the running client, null while none exists.</summary>
    public static PlacementGhostRenderer Active { get; private set; }

    static volatile bool stale;

    static readonly Vec4f AllowedTint = new Vec4f(1f, 1f, 1f, 0.55f);
    static readonly Vec4f BlockedTint = new Vec4f(1f, 0.3f, 0.3f, 0.55f);

    readonly ICoreClientAPI capi;
    MeshData uploadedFrom;
    MultiTextureMeshRef solidRef, clearRef;
    // The aim at the last frame, and the aim the last committed placement was made with.
    (BlockPos Pos, string BoxId) aim, committed;

    /// <summary>The display and slot the ghost was drawn at in the last frame; null when none was drawn.</summary>
    public BEUniversalDisplay TargetDisplay { get; private set; }
    public DisplaySlotId Target { get; private set; }
    /// <summary>Whether the last drawn ghost stands where the item may be placed.</summary>
    public bool Allowed { get; private set; }
    /// <summary>The uploaded ghost mesh (its solid part, else its see-through part).</summary>
    public MultiTextureMeshRef MeshRef => solidRef ?? clearRef;

    public double RenderOrder => 0.5;
    public int RenderRange => 24;

    public PlacementGhostRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        Active = this;
    }

    /// <summary>Something the ghost is built from changed (a transform or size edit): the next frame uploads it anew.</summary>
    public static void MarkStale() => stale = true;

    /// <summary>
    /// A display took the item at this block and slot: the ghost is dropped and hidden until the aim
    /// moves. Without a block only the ghost is dropped.
    /// </summary>
    public static void PlacementCommitted(BlockPos pos, string slotId)
    {
        var renderer = Active;
        if (renderer == null) return;
        renderer.Forget();
        renderer.committed = pos != null && slotId != null && renderer.aim.Pos != null
            ? (renderer.aim.Pos.Copy(), renderer.aim.BoxId)
            : default;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage != EnumRenderStage.Opaque) return;
        var held = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
        if (!Find(held, out var host, out var target, out var dattr, out var forward, out var allowed))
        {
            Hide();
            return;
        }
        // Still aiming where the last placement went: nothing to show until the aim moves.
        if (committed.Pos != null)
        {
            if (committed.Pos.Equals(aim.Pos) && committed.BoxId == aim.BoxId) { Hide(); return; }
            committed = default;
        }
        if (!host.TryBuildGhost(target.Encoded, held, dattr, forward, out var mesh, out var matrix) || mesh == null || matrix == null)
        {
            Hide();
            return;
        }
        if (stale || !ReferenceEquals(mesh, uploadedFrom))
        {
            stale = false;
            FreeRefs();
            (solidRef, clearRef) = FloatingItemRenderer.UploadSplit(capi, mesh);
            uploadedFrom = mesh;
        }
        TargetDisplay = host;
        Target = target;
        Allowed = allowed;
        if (solidRef != null || clearRef != null) Draw(host.Pos, matrix, allowed);
    }

    /// <summary>Where the held item would land for the current aim, as in UniversalDisplayLibMod.AdjustTargetUnderAim.</summary>
    bool Find(ItemSlot held, out BEUniversalDisplay host, out DisplaySlotId target, out DisplayableAttributes dattr,
        out float forward, out bool allowed)
    {
        host = null; target = null; dattr = null; forward = 0f; allowed = false;
        var player = capi.World.Player;
        var accessor = capi.World.BlockAccessor;
        var sel = BEUniversalDisplay.WindowSelection(accessor, player?.CurrentBlockSelection);
        aim = (sel?.Position, sel?.SelectionBoxId);
        if (held?.Empty != false || sel?.Position == null || player.Entity == null) return false;
        if (BEUniversalDisplay.ChisellingToolsHeld(held, player)) return false;

        var own = BEUniversalDisplay.At(accessor, sel.Position);
        if (own?.SurfaceBehavior != null)
        {
            if (!own.SurfaceBehavior.TryGetGhostOn(own, sel, held, out target, out dattr, out forward, out allowed) || target == null) return false;
            host = own;
            return true;
        }
        foreach (var source in BareGhostSources.ToArray())
        {
            if (!source(capi, held, sel, out var display, out var onDisplay) || display?.SurfaceBehavior == null) continue;
            if (!display.SurfaceBehavior.TryGetGhostOn(display, onDisplay, held, out target, out dattr, out forward, out allowed) || target == null) continue;
            host = display;
            return true;
        }
        return false;
    }

    void Draw(BlockPos pos, float[] matrix, bool allowed)
    {
        var rapi = capi.Render;
        var cam = capi.World.Player.Entity.CameraPos;
        IStandardShaderProgram prog = null;
        try
        {
            // See-through: blended, both sides, and writing no depth so the display stays visible.
            rapi.GlToggleBlend(true);
            rapi.GlDisableCullFace();
            rapi.GLDepthMask(false);
            prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.RgbaTint = allowed ? AllowedTint : BlockedTint;
            // The slot matrix is block-local; the block is placed relative to the camera.
            prog.ModelMatrix = new Matrixf()
                .Translate((float)(pos.X - cam.X), (float)(pos.Y - cam.Y), (float)(pos.Z - cam.Z))
                .Mul(matrix)
                .Values;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            if (solidRef != null) rapi.RenderMultiTextureMesh(solidRef, "tex");
            if (clearRef != null) rapi.RenderMultiTextureMesh(clearRef, "tex");
        }
        finally
        {
            prog?.Stop();
            rapi.GLDepthMask(true);
            rapi.GlEnableCullFace();
            rapi.GlToggleBlend(false);
        }
    }

    /// <summary>Nothing drawn this frame; the upload is kept for when the ghost comes back.</summary>
    void Hide()
    {
        TargetDisplay = null;
        Target = null;
        Allowed = false;
    }

    void Forget()
    {
        Hide();
        FreeRefs();
    }

    void FreeRefs()
    {
        solidRef?.Dispose();
        clearRef?.Dispose();
        solidRef = clearRef = null;
        uploadedFrom = null;
    }

    public void Dispose()
    {
        Forget();
        committed = default;
        if (Active == this) Active = null;
    }
}
