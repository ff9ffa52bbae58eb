/*
 * Decides on the client where a held item would go, supplies that as a placement preview, and
 * keeps the server's place-key setting. GroundGhost's Source checks the world setting and the
 * place key, then asks TargetThisFrame. TargetThisFrame reuses an answer computed at the same
 * elapsed millisecond for the same aim, or else calls Target. Target tries, in order, a chiselled
 * face, a wall, a chiselled floor, an existing pile above, and finally a phantom pile where a new
 * one would go. GroundSettings reads the config on the server, publishes it into the world
 * configuration, and answers client queries from there.
 */
using System;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using HarmonyLib;

namespace UniversalDisplayLib.OptionalDisplays;

/// <summary>
/// Placement preview source for ground, chiselled block and wall displays.
/// </summary>
public static class GroundGhost
{
    /// <summary>
    /// Register and Unregister must be paired. Unregister also drops the cached phantom and the
    /// last answer so that neither outlives the registration.
    /// </summary>
    public static void Register() => PlacementGhostRenderer.BareGhostSources.Add(Source);

    public static void Unregister()
    {
        PlacementGhostRenderer.BareGhostSources.Remove(Source);
        phantom = null;
        lastAsk = default;
        lastAnswer = default;
    }

    // One aim may be asked about several times in the same frame; the answer
    // is cached by the game time and the aim's own fields.
    static (long Ms, ItemStack Stack, BlockPos Pos, double X, double Y, double Z,
            BlockFacing Face, bool AnyDisplayable) lastAsk;
    static (bool Result, BEUniversalDisplay Target, BlockSelection OnTarget) lastAnswer;

    // A stand-in display previewing a ground pile that does not exist yet;
    // rebuilt when the cell changes or after a second.
    static BEUniversalDisplay phantom;
    /// <summary>
    /// This holds the world's elapsed milliseconds at the moment phantom was built.
    /// </summary>
    static long phantomMade;

    static bool Source(ICoreClientAPI capi, ItemSlot held, BlockSelection aimed,
                       out BEUniversalDisplay target, out BlockSelection onTarget)
    {
        target = null;
        onTarget = null;
        if (!GroundSettings.IsEnabled(capi.World)) return false;
        var controls = capi.World.Player?.Entity?.Controls;
        if (controls == null) return false;
        // In Toggle mode any displayable item qualifies and the client toggle gates placement. In
        // Shift or Ctrl mode, the key the world names must be held, as placement asks.
        bool anyDisplayable = GroundSettings.Mode(capi.World) == "Toggle";
        if (anyDisplayable ? !GroundToggle.ClientOn : !GroundSettings.PlaceActive(capi.World, capi.World.Player, controls))
            return false;
        return TargetThisFrame(capi, held, aimed, anyDisplayable, out target, out onTarget);
    }

    /// <summary>
    /// The display and selection a held item would be placed on: a chiselled
    /// block's face or floor, a wall, an existing ground pile or a new one.
    /// </summary>
    public static bool Target(ICoreClientAPI capi, ItemSlot held, BlockSelection aimed,
            bool anyDisplayable, out BEUniversalDisplay target, out BlockSelection onTarget)
    {
        target = null;
        onTarget = null;
        // Having no aimed block, no hit point or no held stack means there is no target.
        if (aimed?.Position == null || aimed.HitPosition == null
            || held?.Itemstack == null) return false;
        // While chiselling, no placement is previewed.
        if (GroundStorageHook.IsChiselling(held, capi.World.Player)) return false;

        // Chiselled faces are tried only in Toggle mode and only when the hook takes over the held
        // item. The shelf then builds the preview itself.
        if (anyDisplayable && ChiselFaces.Handles(aimed.Face)
            && BEBehaviorChiselShelf.TryFace(capi.World, aimed, out var faceShelf,
                                             out var face, out var depth)
            && GroundStorageHook.TakesOver(held, anyDisplayable))
            return faceShelf.PreviewFace(capi, aimed, face, depth, out target, out onTarget);

        if (WallDisplay.Handles(aimed.Face))
        {
            var wallAccessor = capi.World.BlockAccessor;
            // Walls are handled only in Toggle mode, and an aimed block that is already a display
            // handles its own preview.
            if (!anyDisplayable || wallAccessor.GetBlockEntity(aimed.Position) is BEUniversalDisplay)
                return false;
            var behind = BEUniversalDisplay.WindowSelection(wallAccessor, aimed);
            // When the window lookup points to a different block, the aim belongs to that block
            // rather than to a new wall display.
            if (behind?.Position != null && !behind.Position.Equals(aimed.Position)) return false;
            return WallDisplay.Target(capi, held, aimed, anyDisplayable, out target, out onTarget);
        }

        // Everything below is for the top face only. Side and bottom faces that are not walls get
        // no preview.
        if (aimed.Face != BlockFacing.UP) return false;

        // Unlike the face case, the chiselled floor is tried in either mode.
        if (BEBehaviorChiselShelf.TryFloor(capi.World, aimed, out var floorShelf, out var floor)
            && GroundStorageHook.TakesOver(held, anyDisplayable))
            return floorShelf.PreviewFloor(capi, aimed, floor, out target, out onTarget);

        var accessor = capi.World.BlockAccessor;
        // A shelf display whose embedded aim is taken answers for itself.
        if (accessor.GetBlockEntity(aimed.Position)?.GetBehavior<BEBehaviorChiselShelf>()?.Display != null
            && ChiselShelfSystem.EmbeddedAim(capi.World, aimed) != null) return false;
        // A display answers for itself.
        if (accessor.GetBlockEntity(aimed.Position) is BEUniversalDisplay) return false;
        // Aim that a window display redirects to another block is not ours.
        var beneath = BEUniversalDisplay.WindowSelection(accessor, aimed);
        if (beneath?.Position != null && !beneath.Position.Equals(aimed.Position)) return false;
        // Ground piles need the ground mod to be enabled and its pile block to be registered.
        if (!DisplayFeatures.Ground(capi)) return false;
        var pileBlock = capi.World.GetBlock(DisplayPlacementSystem.PileCode);
        if (pileBlock == null) return false;

        var above = aimed.Position.UpCopy();
        // Only the horizontal hit position is kept, and Y is zeroed for the pad lookup.
        var hit = new Vec3d(aimed.HitPosition.X, 0, aimed.HitPosition.Z);
        // An existing pile above answers with its own pad.
        if (DisplayPlacementSystem.IsPile(accessor.GetBlock(above).Code)
            && accessor.GetBlockEntity(above) is BEUniversalDisplay pile)
        {
            target = pile;
            // A pile with no pad at that spot gives no target.
            onTarget = pile.PadSelectionAt(hit, 0);
            return onTarget != null;
        }
        // From here on it may place the pile on the ground.
        if (!GroundStorageHook.TakesOver(held, anyDisplayable)) return false;

        var clicked = accessor.GetBlockEntity(aimed.Position);
        // Vanilla ground storage, whether clicked or sitting above, is left to the game.
        if (clicked is BlockEntityGroundStorage) return false;
        if (accessor.GetBlockEntity(above) is BlockEntityGroundStorage) return false;

        var topBlock = accessor.GetBlock(aimed.Position);
        // The pile must be attachable on top of the aimed block, or the hook must accept the top
        // under the aim instead.
        if (!topBlock.CanAttachBlockAt(accessor, pileBlock, aimed.Position, BlockFacing.UP)
            && !GroundStorageHook.TopUnderAim(accessor, topBlock, aimed))
            return false;

        // The cell above must be replaceable or hold only display helpers.
        if (accessor.GetBlock(above).Replaceable < 6000
            && WallDisplay.DisplayHelpersOnly(accessor, above) == null) return false;

        var nowMs = capi.World.ElapsedMilliseconds;
        // The phantom is rebuilt when missing, moved to another cell, or older than 1000 ms. Built
        // at 5000 ms for the same cell, it is reused at 5800 ms and rebuilt at 6001 ms.
        if (phantom == null || !phantom.Pos.Equals(above) || nowMs - phantomMade > 1000)
        {
            phantom = BEUniversalDisplay.Phantom(capi, pileBlock, above);
            phantomMade = nowMs;
        }

        target = phantom;
        onTarget = phantom.PadSelectionAt(hit, 0);
        return onTarget != null;
    }

    /// <summary>
    /// This has the same contract as Target, memoized on the last question only.
    /// </summary>
    public static bool TargetThisFrame(ICoreClientAPI capi, ItemSlot held, BlockSelection aimed,
            bool anyDisplayable, out BEUniversalDisplay target, out BlockSelection onTarget)
    {
        var hitAt = aimed?.HitPosition;
        var ask = (Ms: capi.World.ElapsedMilliseconds, Stack: held?.Itemstack, Pos: aimed?.Position,
                   X: hitAt?.X ?? double.NaN, Y: hitAt?.Y ?? double.NaN, Z: hitAt?.Z ?? double.NaN,
                   Face: aimed?.Face, AnyDisplayable: anyDisplayable);
        // A cache hit needs a stack and a position, the same millisecond, the very same stack and
        // face instances, equal hit coordinates and the same mode. A missing hit point gives NaN
        // coordinates, which never compare equal, so such an aim is never served from the cache.
        if (ask.Stack != null && ask.Pos != null && ask.Ms == lastAsk.Ms
            && ReferenceEquals(ask.Stack, lastAsk.Stack) && ask.Pos.Equals(lastAsk.Pos)
            && ask.X == lastAsk.X && ask.Y == lastAsk.Y && ask.Z == lastAsk.Z
            && ReferenceEquals(ask.Face, lastAsk.Face)
            && ask.AnyDisplayable == lastAsk.AnyDisplayable)
        {
            target = lastAnswer.Target;
            onTarget = lastAnswer.OnTarget;
            return lastAnswer.Result;
        }
        bool result = Target(capi, held, aimed, anyDisplayable, out target, out onTarget);
        lastAsk = ask;
        // Only the latest question is kept, so alternating between two aims recomputes every time.
        lastAnswer = (result, target, onTarget);
        return result;
    }
}

/// <summary>
/// The server end of the Display Placement setting.  Loading reads the
/// config file, falling back to the older file or to defaults and saving the
/// file when none was read, and publishes the state into the world
/// configuration, which the clients read.
/// </summary>
public class GroundSettings
{
    /// <summary>
    /// Reading happens immediately so that file problems are logged at startup, and the handler
    /// captures the resulting object.
    /// </summary>
    public static void LoadServer(ICoreServerAPI api)
    {
        var settings = Read(api);
        // Published only once the save game is loaded, when the world
        // configuration is in place.
        api.Event.SaveGameLoaded += () => Publish(api, settings);
    }

    const string File = "displayplacement.json";
    const string EnabledKey = "displayplacement-enabled";
    const string PlaceKeyKey = "displayplacement-placekey";

    /// <summary>
    /// Clients read these two keys through IsEnabled and Mode.
    /// </summary>
    static void Publish(ICoreAPI api, GroundSettings s)
    {
        api.World.Config.SetBool(EnabledKey, s.Enabled);
        api.World.Config.SetString(PlaceKeyKey, s.PlaceKey);
        api.Logger.Notification("[Display Placement] {0}, place key {1}",
            s.Enabled ? "on" : "OFF", s.PlaceKey);
    }

    static GroundSettings Read(ICoreAPI api)
    {
        GroundSettings settings = null;
        // A read error is logged and treated like a missing file, which leads to the fallback and
        // the rewrite below.
        try { settings = api.LoadModConfig<GroundSettings>(File); }
        catch (Exception exception)
        {
            api.Logger.Warning(
                "[Display Placement] {0} could not be read, defaults used: {1}",
                File, exception.Message);
        }
        // The pre-rename configuration of Universal Ground Storage is adopted
        // on first run, so enabling/placekey settings are preserved.
        if (settings is null)
        {
            // The legacy file is optional, so errors while reading it are ignored.
            try { settings = api.LoadModConfig<GroundSettings>("universalgroundstorage.json"); }
            catch (Exception) { }
            settings ??= new GroundSettings();
            // The settings are written whenever the first read gave nothing, so the next start
            // reads displayplacement.json directly.
            api.StoreModConfig(settings, File);
        }
        var key = settings.PlaceKey?.Trim().ToLowerInvariant();
        // Any casing or padding of ctrl or shift is normalized, so " SHIFT " becomes "Shift",
        // while null or any other text becomes "Toggle".
        settings.PlaceKey = key == "ctrl" ? "Ctrl" : key == "shift" ? "Shift" : "Toggle";
        return settings;
    }

    /// <summary>
    /// These are the defaults used when no file is read, and they are stored in the new file.
    /// </summary>
    public bool Enabled = true;
    public string PlaceKey = "Toggle";

    /// <summary>
    /// A missing world, config or key all count as enabled, so a client that has not yet received
    /// the published values still treats placement as on.
    /// </summary>
    public static bool IsEnabled(IWorldAccessor world) =>
        world?.Config?.GetBool(EnabledKey, true) ?? true;

    /// <summary>
    /// The world's place key: "Toggle", "Shift" or "Ctrl".
    /// </summary>
    public static string Mode(IWorldAccessor world) =>
        world?.Config?.GetString(PlaceKeyKey, "Toggle") ?? "Toggle";

    /// <summary>Whether placing is active under the world's place key.</summary>
    public static bool PlaceActive(IWorldAccessor world, IPlayer player,
        EntityControls controls) => Mode(world) switch
    {
        "Shift" => controls?.ShiftKey == true,
        "Ctrl" => controls?.CtrlKey == true,
        _ => GroundToggle.IsOn(world, player)
    };
}
