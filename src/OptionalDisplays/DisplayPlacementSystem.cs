/*
 * Starts the optional placement features only when at least one of the two display mods is
 * enabled. Start installs the ground storage hook on both sides, adds chisel guests only when
 * ground display is on, and registers the toggle channel. The server side then loads and publishes
 * settings, starts the toggle and registers admin commands. The client side adds the ghost preview
 * source and starts the toggle. Every later stage returns early when Start found neither mod, so
 * nothing is registered or removed then.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays;

/// <summary>
/// The placement sub-features, side by side on the same host block entity:
/// placing items on the ground (Display Placement) and as a shelf inside a
/// chiseled block (Chiseled Block Display).  Each runs only while its mod is
/// enabled; the revert command breaks every loaded ground pile.
/// </summary>
public class DisplayPlacementSystem : ModSystem
{
    public const string Category = "windowdisplay";

    /// <summary>The block code of a ground pile; <see cref="IsPile"/> also
    /// accepts the older universalgroundstorage domain.</summary>
    public static readonly AssetLocation PileCode = new("grounddisplay", "groundpile");
    public static bool IsPile(AssetLocation code) =>
        code != null && code.Path == "groundpile" &&
        (code.Domain == "grounddisplay" || code.Domain == "universalgroundstorage");

    /// <summary>
    /// These are remembered from Start so that the server, client and dispose stages skip or undo
    /// exactly what Start set up.
    /// </summary>
    bool active, groundGuests;

    public override double ExecuteOrder() => 0.11;

    public override void Start(ICoreAPI api)
    {
        active = DisplayFeatures.Any(api);
        if (!active) return;
        GroundStorageHook.Apply(api);
        groundGuests = DisplayFeatures.Ground(api);
        if (groundGuests) ChiselGuests.Apply(api);
        GroundToggle.RegisterChannel(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        if (!active) return;
        GroundSettings.LoadServer(api);
        GroundToggle.StartServer(api);
        if (DisplayFeatures.Ground(api))
            api.ChatCommands.Create("grounddisplay")
                .WithDescription(Lang.Get("universaldisplaylib:cmd-grounddisplay"))
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("revert")
                .WithDescription(Lang.Get("universaldisplaylib:cmd-grounddisplay-revert"))
                .HandleWith(_ =>
                {
                    var pileBlock = api.World.GetBlock(PileCode);
                    if (pileBlock == null)
                        return TextCommandResult.Error(
                            Lang.Get("universaldisplaylib:cmd-grounddisplay-nopile"), "");
                    // Snapshot the positions first, then break: a BE found during
                    // enumeration must not be mutated while it is being walked.
                    List<BlockPos> pilePositions = (from be in BEUniversalDisplay.LoadedOnServer
                                           where IsPile(be.Block?.Code)
                                           select be.Pos.Copy()).ToList();
                    // Each position is broken with no player as the breaker, and the reported
                    // count is the size of the snapshot rather than a count of confirmed breaks.
                    foreach (var pos in pilePositions)
                        api.World.BlockAccessor.BreakBlock(pos, null);
                    return TextCommandResult.Success(
                        Lang.Get("universaldisplaylib:cmd-grounddisplay-reverted", pilePositions.Count));
                }).EndSubCommand();
        if (DisplayFeatures.Chiseled(api)) ChiselShelfSystem.RegisterCommands(api);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        if (!active) return;
        GroundGhost.Register();
        GroundToggle.StartClient(api);
    }

    public override void Dispose()
    {
        // This is the same guard as in Start. With neither mod enabled nothing was applied, so
        // nothing is removed here. Chisel guests are removed only when they were applied.
        if (!active) return;
        GroundStorageHook.Remove();
        if (groundGuests) ChiselGuests.Remove();
        GroundGhost.Unregister();
        WallDisplay.Forget();
    }
}
