/*
 * Each frame this copies the displays registered in BEUniversalDisplay.Layered, sorts them
 * farthest from the camera first, and eases each one's shown frost, frost thickness, snow, grime,
 * grime thickness, rain and damp amounts towards their targets. It then draws every piece of every
 * display with one standard shader. A fractional amount is drawn as a crossfade between the two
 * whole-step textures around it. PaneArt builds those textures on first use, and they are uploaded
 * and cached until Dispose. The fade field is shared state: the caller sets it to a facing weight,
 * DrawWith multiplies it into the alpha, and the caller resets it to 1.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Draws frost, snow, storm grime, damp and rain on the glass panes of displays, crossfading
/// between cached textures as each pane's shown amounts move towards their targets.
/// </summary>
public sealed class GlassLayerRenderer : IRenderer
{
    /// <summary>
    /// Alpha of a full rain layer.
    /// </summary>
    private const float RainOpacity = 0.3f;

    private const float FrostOpacity = 1f;

    /// <summary>
    /// Number of frost patterns a display's FrostPattern is clamped into, and the number of damp
    /// and rain meshes looped over per piece face.
    /// </summary>
    private const int FrostPatterns = 3;

    /// <summary>
    /// Pane patterns cycle through six, from (pattern * 2 + pane index) % 6. For example, pattern 2
    /// on a display's third pane gives (4 + 2) % 6 = 0.
    /// </summary>
    private const int PanePatterns = 6;

    private readonly ICoreClientAPI capi;
    private readonly List<BEUniversalDisplay> frameList = [];
    private readonly Matrixf model = new();
    private readonly Vec4f tint = new(1, 1, 1, 1);

    /// <summary>
    /// Set at the start of LoadTextures, so the game textures are handed to PaneArt at most once.
    /// </summary>
    private bool gameTexturesRead;

    /// <summary>Damp textures by step and pattern, built on demand.</summary>
    private readonly LoadedTexture[,] dampFrames = new LoadedTexture[16, 3];

    private const float DampOpacity = 1f;

    /// <summary>
    /// Indexed by rain level (one less than the shown step), pattern and animation frame 0 to 31.
    /// </summary>
    private readonly LoadedTexture[,,] rainFrames = new LoadedTexture[3, 3, 32];

    /// <summary>
    /// At 0.02 per second, a thickness crosses its whole 0 to 1 range in 50 seconds. Grime
    /// thickness uses the same rate.
    /// </summary>
    private const float FrostThickPerSecond = 0.02f;

    /// <summary>
    /// Set by the catch in OnRenderFrame, and from then on every frame returns at once.
    /// </summary>
    private bool failed;

    /// <summary>
    /// The key holds everything that changes the generated pixels, so two panes of the same size
    /// and state share one texture.
    /// </summary>
    private readonly Dictionary<(int w, int h, PaneKind kind, int step, int pattern, bool board, int thick, bool xmas), LoadedTexture> paneTextures = [];

    /// <summary>
    /// Alpha multiplier read by DrawWith. Code that lowers it for a face must set it back to 1
    /// afterwards, or later draws would come out faded.
    /// </summary>
    private float fade = 1f;

    /// <summary>Camera position for the sort comparer.</summary>
    private Vec3d sortCam;

    /// <summary>Made once rather than per frame.</summary>
    private readonly Comparison<BEUniversalDisplay> FarthestFirst;

    /// <summary>
    /// A facing at or below <see cref="FacingFadeTo"/> takes no weather, one at or above
    /// <see cref="FacingFadeFrom"/> all of it.
    /// </summary>
    private const float FacingFadeFrom = 0f;

    /// <summary>
    /// Between the two limits the weight is eased. A facing of -0.3 gives t = 0.5, and the eased
    /// weight is 0.5.
    /// </summary>
    private const float FacingFadeTo = -0.6f;

    public double RenderOrder => 0.5;

    public int RenderRange => 64;

    public GlassLayerRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        FarthestFirst = CompareFarthestFirst;
    }

    /// <summary>Larger distance rendered first, so a near pane blends over a far one.</summary>
    private int CompareFarthestFirst(BEUniversalDisplay a, BEUniversalDisplay b) =>
        CamDist2(b).CompareTo(CamDist2(a));

    /// <summary>
    /// Squared distance from the block centre to sortCam. It orders the same as the true distance
    /// without a square root. sortCam must be set before sorting.
    /// </summary>
    private double CamDist2(BEUniversalDisplay be)
    {
        var dx = be.Pos.X + .5 - sortCam.X;
        var dy = be.Pos.Y + .5 - sortCam.Y;
        var dz = be.Pos.Z + .5 - sortCam.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>Deferred to the first frame, not at construction.</summary>
    private void LoadTextures()
    {
        gameTexturesRead = true;
        // Resolves each path in the game's asset domain and hands back its bytes, or null when the
        // asset is missing.
        PaneArt.LoadGameTextures(path =>
            capi.Assets.TryGet(new AssetLocation("game", path), true)?.Data);
    }

    /// <summary>Built and uploaded on demand then cached.</summary>
    private int RainTexture(int level, int pattern, int frame)
    {
        var tex = rainFrames[level, pattern, frame];
        // An empty slot is built and stored, so each level, pattern and frame is uploaded once.
        if (tex == null)
            rainFrames[level, pattern, frame] = tex = Upload(PaneArt.Rain(level, pattern, frame), 32, 32);
        return tex.TextureId;
    }

    private int DampTexture(int step, int pattern)
    {
        // Damp steps run from 1 to 16 and are stored at step - 1.
        var tex = dampFrames[step - 1, pattern];
        if (tex == null)
            dampFrames[step - 1, pattern] = tex = Upload(PaneArt.Damp(step, pattern), 32, 32);
        return tex.TextureId;
    }

    private LoadedTexture Upload(int[] pixels, int w, int h)
    {
        var tex = new LoadedTexture(capi);
        // The pixels are encoded to PNG by PaneArt and decoded into a bitmap. The using statement
        // disposes the bitmap once the texture holds the image.
        using var bmp = capi.Render.BitmapCreateFromPng(PaneArt.ToPng(pixels, w, h));
        capi.Render.LoadTexture(bmp, ref tex, false, 0, false);
        return tex;
    }

    /// <summary>
    /// One texture per pane size, kind, step, pattern, thickness and season, built on first use.
    /// Entries never expire.
    /// </summary>
    private int PaneTexture(int w, int h, PaneKind kind, int step, int pattern,
        bool board = false, int thick = 0)
    {
        // The Christmas state is part of the key, so when it changes, different textures are built
        // and looked up.
        var xmas = kind == PaneKind.Snow && Season.ChristmasNow;
        var key = (w, h, kind, step, pattern, board, thick, xmas);
        if (paneTextures.TryGetValue(key, out var tex))
            return tex.TextureId;

        int[] pixels;
        // ChristmasFrost can change the texture size through its out parameters, so Upload takes
        // tw and th rather than w and h.
        int tw = w, th = h;
        if (xmas)
            pixels = PaneArt.ChristmasFrost(w, h, step, pattern, thick, out tw, out th);
        else
            pixels = kind switch
            {
                PaneKind.Frost => PaneArt.Frost(w, h, step, pattern, thick),
                PaneKind.Grime => PaneArt.StormGrime(w, h, step, pattern, thick),
                _ => board
                    ? PaneArt.BoardSnow(w, h, step, pattern)
                    : PaneArt.Snow(w, h, step, pattern),
            };

        tex = Upload(pixels, tw, th);
        paneTextures[key] = tex;
        return tex.TextureId;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // With no layered displays there is nothing to ease or draw, and the later frameList[0]
        // relies on this check.
        if (failed || BEUniversalDisplay.Layered.Count == 0) return;

        var rpi = capi.Render;

        if (!gameTexturesRead) LoadTextures();
        var cam = capi.World.Player.Entity.CameraPos;

        // frameList is reused each frame and holds a sorted copy, so Layered itself keeps its
        // order.
        frameList.Clear();
        frameList.AddRange(BEUniversalDisplay.Layered);
        sortCam = cam;
        frameList.Sort(FarthestFirst);
        // At 0.35 a second, snow moves one step in about 2.9 seconds.
        var snowRate = BEUniversalDisplay.SnowCreepPerSecond * deltaTime; // ~3s per step; frost and damp have their own clocks
        foreach (var be in frameList)
        {
            be.CatchUpGlassLayer();

            // Each shown amount moves towards its target at its own rate, snapping once within a step
            var dir = be.FrostTarget - be.FrostShown;
            var maxRate = (dir > 0 ? be.FrostGrowRate : be.FrostMeltRate) * deltaTime;
            // Example: shown 3, target 5, grow rate 1 and delta 0.016 give 3.016. Once the gap is
            // within one frame's move, the value snaps exactly to the target.
            be.FrostShown = Math.Abs(dir) <= maxRate ? be.FrostTarget : be.FrostShown + Math.Sign(dir) * maxRate;

            // A negative thickness has no record yet and snaps to the target
            if (be.FrostThick < 0) be.FrostThick = be.FrostThickTarget;
            dir = be.FrostThickTarget - be.FrostThick;
            maxRate = FrostThickPerSecond * deltaTime;
            be.FrostThick = Math.Abs(dir) <= maxRate ? be.FrostThickTarget : be.FrostThick + Math.Sign(dir) * maxRate;

            dir = be.SnowTarget - be.SnowShown;
            be.SnowShown = Math.Abs(dir) <= snowRate ? be.SnowTarget : be.SnowShown + Math.Sign(dir) * snowRate;

            dir = be.GrimeTarget - be.GrimeShown;
            // Grime gathers at 0.5 a second and falls back at 0.3 a second.
            maxRate = (dir > 0 ? BEUniversalDisplay.GrimeGrowPerSecond : BEUniversalDisplay.GrimeClearPerSecond) * deltaTime;
            be.GrimeShown = Math.Abs(dir) <= maxRate ? be.GrimeTarget : be.GrimeShown + Math.Sign(dir) * maxRate;

            if (be.GrimeThick < 0) be.GrimeThick = be.GrimeThickTarget;
            dir = be.GrimeThickTarget - be.GrimeThick;
            maxRate = FrostThickPerSecond * deltaTime;
            be.GrimeThick = Math.Abs(dir) <= maxRate ? be.GrimeThickTarget : be.GrimeThick + Math.Sign(dir) * maxRate;

            dir = be.DropLevel - be.RainShown;
            maxRate = (dir > 0 ? BEUniversalDisplay.RainBuildPerSecond : BEUniversalDisplay.RainDryPerSecond) * deltaTime; // falls back quicker than it gathers
            be.RainShown = Math.Abs(dir) <= maxRate ? be.DropLevel : be.RainShown + Math.Sign(dir) * maxRate;

            // Condensation builds quicker than it dries back
            dir = be.DampTarget - be.DampShown;
            // Damp grows at 0.18 a second. It dries at 0.5 a second when DampSheltered, otherwise
            // at 0.053.
            maxRate = (dir > 0 ? BEUniversalDisplay.DampSoakPerSecond : be.DampSheltered ? BEUniversalDisplay.DampShelteredDryPerSecond : BEUniversalDisplay.DampDryPerSecond) * deltaTime;
            be.DampShown = Math.Abs(dir) <= maxRate ? be.DampTarget : be.DampShown + Math.Sign(dir) * maxRate;

            // Heavier rain runs faster
            var pace = BEUniversalDisplay.RainSlowest + (BEUniversalDisplay.RainFastest - BEUniversalDisplay.RainSlowest) * Math.Clamp(be.RainShown / BEUniversalDisplay.DropLevels, 0, 1);
            // At pace 1 the clock advances about 11.1 frames a second and wraps at the 32 rain
            // frames.
            be.RainClock = (be.RainClock + deltaTime * (1000f / BEUniversalDisplay.DropFrameMs) * pace) % BEUniversalDisplay.DropFrames;
        }

        // Declared outside the try, so the finally block can stop a shader that was started.
        IStandardShaderProgram? prog = null;
        try
        {
            // Blending is on and depth writes are off, so the translucent layers mix by the
            // farthest-first order rather than hiding each other. Cull face is off so back faces
            // draw too. The finally block restores all three.
            rpi.GlToggleBlend(true);
            rpi.GLDepthMask(false);
            rpi.GlDisableCullFace();

            // The shader is prepared once, at the first display's position. Each model matrix
            // below is camera-relative on its own.
            var be0 = frameList[0];
            var (px, py, pz) = (be0.Pos.X, be0.Pos.Y, be0.Pos.Z);
            var cfg = UniversalDisplayLibConfig.Current;
            // With no config loaded, every weather layer is on.
            var frostOn = cfg?.FrostOnWindows ?? true;
            var snowOn = cfg?.SnowOnWindows ?? true;
            var rainOn = cfg?.RainOnWindows ?? true;
            var stormOn = cfg?.StormGrimeOnWindows ?? true;
            // With rain off, rain and damp already shown are cleared
            if (!rainOn)
                foreach (var be in frameList)
                {
                    be.RainShown = 0;
                    be.DampShown = 0;
                }

            // One shader is started for every display this frame and stopped only in the finally
            // block.
            prog = rpi.PreparedStandardShader(px, py, pz);
            prog.NormalShaded = 0;
            prog.ExtraGodray = 0f;
            prog.SsaoAttn = 0;
            prog.ViewMatrix = rpi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

            foreach (var be in frameList)
            {
                if (be.LayerPieces.Count == 0) continue;
                var bp = be.Pos;

                // Lit from the display's light cell
                prog.RgbaLightIn = capi.World.BlockAccessor.GetLightRGBs(bp.X + be.LightCell.X, bp.Y + be.LightCell.Y,
                    bp.Z + be.LightCell.Z);

                // Clamped to 0 to 2, so an out-of-range stored pattern still indexes the cached
                // textures.
                var pattern = Math.Clamp(be.FrostPattern, 0, FrostPatterns - 1);
                // Counts panes across all of one display's pieces, so neighbouring panes get
                // different patterns.
                var pane = 0;
                var showFrost = frostOn ? be.FrostShown : 0;
                var showSnow = snowOn ? be.SnowShown : 0;
                // Board-snow displays never show grime.
                var showGrime = stormOn && !be.BoardSnow ? be.GrimeShown : 0;
                foreach (var piece in be.LayerPieces)
                {
                    // Moves to the block's corner relative to the camera, then turns about the
                    // block's vertical centre line by the display's mesh angle.
                    model.Identity().Translate((float)(bp.X - cam.X), (float)(bp.Y - cam.Y), (float)(bp.Z - cam.Z))
                        .Translate(.5f, 0, .5f)
                        .RotateY(be.MeshAngleRad).Translate(-.5f, 0, -.5f); // camera-relative

                    // The piece's joint transform, when it moves with an animation
                    var rel = be.LayerJointMatrix(piece.Joint);
                    // A null matrix means the piece has no joint, and the display's own transform
                    // stands.
                    if (rel != null) model.Mul(rel);

                    prog.ModelMatrix = model.Values;

                    var side = be.LayerSideNormal;
                    // Damp is drawn before the panes, on front and back faces, each weighted by
                    // how far it faces the weather side.
                    if (be.DampShown > 0.01f)
                    {
                        var wF = FacingWeight(piece.FrontFacing, side);
                        var wB = FacingWeight(piece.BackFacing, side);
                        for (var i = 0; i < FrostPatterns; i++)
                        {
                            fade = wF;
                            if (fade > 0.01f && piece.DampFront[i] != null)
                                DrawDamp(prog, rpi, piece.DampFront[i]!, be.DampShown, i);
                            fade = wB;
                            if (fade > 0.01f && piece.DampBack[i] != null)
                                DrawDamp(prog, rpi, piece.DampBack[i]!, be.DampShown, i);
                        }

                        fade = 1;
                    }

                    for (var index = 0; index < piece.Panes.Count; index++)
                    {
                        // The fourth tuple field is not used here. The fifth marks an upper pane,
                        // which takes half the snow.
                        var (mesh, w, h, _, upper) = piece.Panes[index];
                        // Each pane takes its own pattern, counted across the display's pieces
                        var colPattern = be.BoardSnow ? pattern : (pattern * 2 + pane++) % PanePatterns;
                        // A pane facing away from the weather side fades out
                        fade = FacingWeight(index < piece.Facing.Count ? piece.Facing[index] : null, side);
                        // A pane turned fully away is skipped, and fade is reset before moving on.
                        if (fade <= .01f)
                        {
                            fade = 1;
                            continue;
                        }

                        // Frost and grime each use 16 amount steps and 8 thickness levels.
                        DrawThick(prog, rpi, mesh, w, h, PaneKind.Frost, showFrost, 16, be.FrostThick, 8, colPattern);
                        DrawThick(prog, rpi, mesh, w, h, PaneKind.Grime, showGrime, 16, be.GrimeThick, 8, colPattern);
                        DrawCreeping(prog, rpi, mesh, w, h, PaneKind.Snow, upper ? showSnow * BEUniversalDisplay.UpperSnowShare : showSnow, 16,
                            colPattern, 1f, be.BoardSnow);
                        fade = 1;
                    }

                    // Three rain layers, each offset in time
                    if (be.RainShown > 0.01f && rainOn)
                    {
                        // Front rain is weighted by facing only on board-snow displays; otherwise
                        // the front face always takes full rain.
                        var frontW = be.BoardSnow ? FacingWeight(piece.FrontFacing, side) : 1f;
                        var backW = FacingWeight(piece.BackFacing, side);
                        for (var i = 0; i < 3; i++)
                        {
                            // The three layers start 11 frames apart. For example, clock 30.4,
                            // DropPhase 5 and layer 2 give (30 + 5 + 22) % 32 = 25.
                            var startAt = ((int)be.RainClock + be.DropPhase + i * 11) % BEUniversalDisplay.DropFrames;
                            fade = frontW;
                            if (fade > 0.01f && piece.Rain[i] != null)
                                DrawRain(prog, rpi, piece.Rain[i]!, be.RainShown, i, startAt);
                            fade = backW;
                            if (fade > 0.01f && piece.RainBack[i] != null)
                                DrawRain(prog, rpi, piece.RainBack[i]!, be.RainShown, i, startAt);
                        }

                        fade = 1;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Turning the renderer off stops the same failure from repeating and logging every
            // frame.
            failed = true;
            capi.Logger.Warning(
                "[UniversalDisplayLib] Rain / frost on window glass failed and is off for this session: {0}", ex);
        }
        finally
        {
            // Runs even after a failure, so the game's own rendering keeps its GL state.
            prog?.Stop();
            rpi.GlEnableCullFace();
            rpi.GLDepthMask(true);
            rpi.GlToggleBlend(false);
        }
    }

    /// <summary>
    /// How much of the weather a face takes: its normal turned by the current model matrix,
    /// measured against the weather side and eased between the fade limits.
    /// </summary>
    private float FacingWeight(Vec3f? facing, Vec3i side)
    {
        // A face without a normal always takes the full weather.
        if (facing == null) return 1f; // no normal, full weight

        // Column-major layout. Only the X and Z of the turned normal are used, so tilt does not
        // change the weight.
        var m = model.Values; // 0, 4, 8 X; 1, 5, 9 Y; 2, 6, 10 Z
        var x = m[0] * facing.X + m[4] * facing.Y + m[8] * facing.Z;
        var z = m[2] * facing.X + m[6] * facing.Y + m[10] * facing.Z;
        // The dot product with the weather side is mapped from -0.6 to 0 onto 0 to 1 and clamped.
        var t = Math.Clamp((x * side.X + z * side.Z - FacingFadeTo) / (FacingFadeFrom - FacingFadeTo), 0f, 1f);
        // Eased rather than a straight line
        return t * t * (3 - 2 * t);
    }

    /// <summary>Two damp steps bracketing the shown amount, crossfaded.</summary>
    private void DrawDamp(IStandardShaderProgram prog, IRenderAPI rpi, MeshRef mesh, float shown, int pattern)
    {
        // Example: shown 2.3 draws step 2 at 0.7 and step 3 at 0.3. Shown 16 or more draws step 16
        // at full strength. Shown below 1 draws only step 1, at the fraction.
        var under = (int)Math.Floor(shown);
        var t = shown - under;
        if (under >= 1)
            DrawWith(prog, rpi, mesh, DampTexture(Math.Min(under, 16), pattern),
                (under >= 16 ? 1f : 1f - t) * DampOpacity);
        if (under < 16 && t > .01f)
            DrawWith(prog, rpi, mesh, DampTexture(under + 1, pattern), t * DampOpacity);
    }

    /// <summary>Two rain levels bracketing the shown amount, crossfaded, at the given frame.</summary>
    private void DrawRain(IStandardShaderProgram prog, IRenderAPI rpi, MeshRef mesh, float shown, int pattern, int frame)
    {
        // Shown runs up to 3 and maps onto level indices 0 to 2. Example: 1.4 draws index 0 at 0.6
        // × 0.3 and index 1 at 0.4 × 0.3. Shown 0.5 draws only index 0, at 0.5 × 0.3.
        var under = (int)Math.Floor((double)shown);
        var t = shown - under;
        if (under >= 1)
            DrawWith(prog, rpi, mesh, RainTexture(Math.Min(under, 3) - 1, pattern, frame),
                (under >= 3 ? 1f : 1f - t) * RainOpacity);
        if (under < 3 && t > .01f)
            DrawWith(prog, rpi, mesh, RainTexture(under, pattern, frame), t * RainOpacity);
    }

    /// <summary>
    /// Two steps of one series bracket the shown amount with their alphas summing to the given
    /// opacity, and two thickness levels bracket <paramref name="thick"/> the same way.
    /// </summary>
    private void DrawThick(IStandardShaderProgram prog, IRenderAPI rpi, MeshRef mesh, int w, int h,
        PaneKind kind, float shown, int steps, float thick, int thickLevels, int pattern, float opacity = 1)
    {
        if (shown <= .01f) return;
        var under = (int)Math.Floor((double)shown);
        var t = shown - under;
        // Thickness is clamped to 0 to 1 and scaled onto levels 0 to 7. For example, 0.5 gives
        // 3.5, which draws levels 3 and 4 at half each.
        var last = Math.Clamp(thick, 0, 1) * (thickLevels - 1);
        var under2 = (int)Math.Floor((double)last);
        var t2 = last - under2;
        for (var i = 0; i < 2; i++)
        for (var j = 0; j < 2; j++)
        {
            var step = under + i;
            float aStep = i == 0 ? 1 - t : t;
            // Steps run from 1 to 16. For example, shown 0.4 skips step 0 and draws step 1 at 0.4.
            if (step < 1 || step > steps || aStep <= .01f) continue;
            var th = under2 + j;
            float aTh = j == 0 ? 1 - t2 : t2;
            if (th >= thickLevels || aTh <= .01f) continue;
            // The four alphas are products of the two crossfades, so they sum to the opacity, less
            // any skipped near-zero terms.
            DrawWith(prog, rpi, mesh, PaneTexture(w, h, kind, step, pattern + 1, thick: th), aStep * aTh * opacity);
        }
    }

    /// <summary>Two snow steps bracketing the shown amount, crossfaded.</summary>
    private void DrawCreeping(IStandardShaderProgram prog, IRenderAPI rpi, MeshRef mesh, int w, int h,
        PaneKind kind, float shown, int steps, int pattern, float opacity = 1, bool board = false)
    {
        if (shown <= .01f) return;
        var under = (int)Math.Floor((double)shown);
        var t = shown - under;
        // Below 1 only the upper step draws. At exactly 16 the lower step draws at full strength.
        if (under >= 1 && under <= steps)
            DrawWith(prog, rpi, mesh, PaneTexture(w, h, kind, under, pattern + 1, board), (1 - t) * opacity);
        if (under + 1 <= steps && t > .01f)
            DrawWith(prog, rpi, mesh, PaneTexture(w, h, kind, under + 1, pattern + 1, board), t * opacity);
    }

    /// <summary>Sets and binds a texture, skipping the draw if it is missing.</summary>
    private void DrawWith(IStandardShaderProgram prog, IRenderAPI rpi, MeshRef mesh, int texture, float alpha)
    {
        // A texture id of 0 or less means there is no usable texture, so nothing is drawn.
        if (texture <= 0) return;
        // The facing weight set by the caller scales every layer's alpha.
        tint.A = alpha * fade;
        prog.RgbaTint = tint;
        prog.Tex2D = texture;
        rpi.RenderMesh(mesh);
    }

    public void Dispose()
    {
        // Frees every cached texture. The rain and damp arrays hold null where a texture was never
        // built.
        foreach (var tex in paneTextures.Values) tex.Dispose();
        paneTextures.Clear();
        foreach (var tex in rainFrames!) tex?.Dispose();
        Array.Clear(rainFrames!);
        foreach (var tex in dampFrames!) tex?.Dispose();
        Array.Clear(dampFrames!);
    }
}
