/*
 * Lets items be stored and displayed inside chiselled blocks, by patching the game's
 * chiselled-block and chisel methods with Harmony and routing each patch to the display that a
 * chiselled block's behaviour holds. Every hook finds that display through the shared resolver,
 * which reads the BEBehaviorChiselShelf of the block entity at the position. Selection and
 * collision boxes are merged from the block's own boxes and the stored items' boxes, and the
 * merged arrays are cached per array instance so repeated queries return the same array. The
 * chisel, break, interact, soil, light, particle, pick and turned-paste hooks keep the carving and
 * the stored items consistent. Patch state is static and shared by every copy of the system, so
 * Start installs it once and Dispose removes it when the last active copy goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays;

/// <summary>
/// Lets chiselled blocks hold displayed items: registers the block entity behaviour and patches
/// the chiselled blocks' selection, collision, chiselling, light and particles around it.
/// </summary>
public sealed class ChiselShelfSystem : ModSystem
{
    /// <summary>
    /// Harmony id that every patch below is installed under; Dispose removes all patches carrying
    /// this id in one call.
    /// </summary>
    private const string PatchId = "chiseledblockdisplay.embedded";
    // One patch set is shared by every copy of this system: the first copy to start installs it
    // and the last copy to dispose removes it
    private static Harmony harmony;
    /// <summary>
    /// Number of active copies of this system, raised in Start and lowered in Dispose; the patches
    /// and the registered resolver exist while it is above zero.
    /// </summary>
    private static int users;
    /// <summary>
    /// Static so the once-only warning holds across every copy; Dispose resets it with the rest of
    /// the session state.
    /// </summary>
    private static bool loggedFailure;
    /// <summary>
    /// Remembers whether Start went past the feature check, so that AssetsFinalize and Dispose do
    /// nothing for a copy that never counted itself in users.
    /// </summary>
    private bool active;
    private bool chiseled;

    /// <summary>
    /// Runs on both sides. Behaviour registration happens for every active copy, while patches,
    /// resolver and room check are added only by the copy that takes users from 0 to 1, so the
    /// feature flags of that first copy decide which patch groups exist.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        active = DisplayFeatures.Any(api);
        chiseled = DisplayFeatures.Chiseled(api);
        if (!active) return;
        if (chiseled) api.RegisterBlockEntityBehaviorClass("ChiseledBlockDisplay", typeof(BEBehaviorChiselShelf));
        // All patch groups apply once per process (users 0→1); every further copy only counts itself
        if (users++ != 0) return;
        // The resolver and the ground-room check are shared hooks of the display code; Dispose
        // removes these same two instances, so they must not be re-created per call.
        BEUniversalDisplay.DisplayResolvers.Add(resolver);
        BEUniversalDisplay.PlacementRoomChecks.Add(BEBehaviorChiselShelf.FitsGround);
        harmony = new Harmony(PatchId);
        var system = typeof(ChiselShelfSystem);
        if (chiseled)
        {
            // Light propagation patches are only wanted when chiselled storage is on;
            // EmbeddedLightPropagation.Clear in Dispose undoes what this sets up.
            EmbeddedLightPropagation.Apply(harmony, api.Logger);
        }
        // The boolean results of the first three groups are kept because storage depends on all of
        // them; each group is given a name and a sentence describing what is lost if it cannot be
        // applied.
        bool boxes = SafePatch.Group(harmony, api.Logger,
            "items stored in chiselled blocks",
            "stored items there cannot be aimed at or bumped into",
            SafePatch.After(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.GetCollisionBoxes)), system, nameof(Collision)),
            SafePatch.After(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.GetSelectionBoxes)), system, nameof(Selection)));
        bool chisel = SafePatch.Group(harmony, api.Logger, "the chisel guard",
            "a chiselled block holding items can be chiselled",
            SafePatch.Before(SafePatch.On(typeof(BlockEntityChisel), nameof(BlockEntityChisel.UpdateVoxel)), system, nameof(Chisel)));
        // Without chiselled storage only the box and chisel patches are installed and
        // StorageBlocked stays false.
        if (!chiseled) return;
        // Interaction, breaking, partial selection, picking and soil removal of chiselled blocks
        var storage = SafePatch.Group(harmony, api.Logger,
            "storage inside chiselled blocks", "new items cannot be put into chiselled blocks (items already there drop when the block is broken)",
            SafePatch.Before(SafePatch.On(typeof(BlockChisel), nameof(BlockChisel.OnBlockInteractStart)), system, nameof(Interact)),
            SafePatch.Before(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.OnBlockBroken)), system, nameof(Break)),
            SafePatch.After(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.DoPartialSelection)), system, nameof(Partial)),
            SafePatch.After(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.OnPickBlock)), system, nameof(Pick)),
            SafePatch.Before(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.TryToRemoveSoilFirst)), system, nameof(Soil)));
        // Placing is switched off when any of the box, chisel-guard or interaction groups failed;
        // the light, particle and paste groups below are treated as optional and their results are
        // ignored.
        StorageBlocked = !(boxes && chisel && storage);
        if (StorageBlocked) api.Logger.Warning("[UniversalDisplayLib] Chiseled Block Display: placing items into chiselled blocks is switched off.");
        SafePatch.Group(harmony, api.Logger, "light from items in chiselled blocks",
            "lamps stored in chiselled blocks give no light",
            SafePatch.After(SafePatch.On(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.GetLightHsv)), system, nameof(EntityLight)),
            SafePatch.After(SafePatch.On(typeof(BlockMicroBlock), nameof(BlockMicroBlock.GetLightHsv)), system, nameof(Light)));
        // The particle tick gets a prefix (NativeParticleTick) and a postfix (Particles) on the
        // same method; Harmony runs the postfix even when the prefix skips the original, so
        // stored-item particles still spawn.
        SafePatch.Group(harmony, api.Logger, "particles from items in chiselled blocks",
            "candles and lamps stored in chiselled blocks show no flame or smoke",
            SafePatch.After(SafePatch.On(typeof(Block), nameof(Block.ShouldReceiveClientParticleTicks)), system, nameof(ParticleGate)),
            SafePatch.After(SafePatch.Before(SafePatch.On(typeof(Block), nameof(Block.OnAsyncClientParticleTick)), system, nameof(NativeParticleTick)), system, nameof(Particles)));
        // Without this patch only the carving turns on a rotated paste, because the stored items'
        // trees are not rewritten.
        SafePatch.Group(harmony, api.Logger, "turning items in chiselled blocks with a turned WorldEdit paste",
            "items in a chiselled block pasted turned keep their old spots while the carving turns",
            SafePatch.After(SafePatch.On(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.OnTransformed)), system, nameof(Transformed)));
    }

    /// <summary>
    /// A turned paste turns the carving; the stored items' trees are turned along with it.
    /// </summary>
    static void Transformed(object[] __args)
    {
        // Argument 1 must be the block entity's tree and argument 2 the turn in degrees; any other
        // shape leaves the tree untouched.
        if (__args == null || __args.Length < 3 || __args[1] is not ITreeAttribute tree || __args[2] is not int degrees) return;
        // Both attribute keys are turned the same way, so data saved under either name follows the
        // carving.
        foreach (var key in new[] { "chiseledBlockDisplay", "ugsShelf" })
        {
            // The turned tree replaces the stored one under the same key; a key that is missing or
            // not a TreeAttribute is skipped.
            if (tree.GetTreeAttribute(key) is TreeAttribute stored) tree[key] = DisplayTurn.TurnEmbedded(stored, degrees);
        }
    }

    /// <summary>
    /// Set when one of the patch groups that storage in chiselled blocks relies on failed to apply;
    /// placing items into chiselled blocks is then switched off.
    /// </summary>
    internal static bool StorageBlocked { get; private set; }

    public override void AssetsFinalize(ICoreAPI api)
    {
        // Copies that never became active add nothing to the blocks.
        if (!active) return;
        // Diagnostic: which mods' blocks have stored-item collision
        var perDomain = new SortedDictionary<string, int>();
        // Counts blocks per mod domain whose attributes set itemCollision to true; the count is
        // only written to the log at the end.
        foreach (var block in api.World.Blocks)
        {
            if (block.Attributes?["itemCollision"].AsBool(false) == true && block.Code != null)
                perDomain[block.Code.Domain] = perDomain.GetValueOrDefault(block.Code.Domain) + 1;
            // Behaviour and outline are only attached when chiselled storage is on, and only to
            // BlockMicroBlock types.
            if (!chiseled || block is not BlockMicroBlock) continue;
            // Appends the behaviour type by name once; the name check keeps repeated finalizing
            // from adding a second copy.
            if (!block.BlockEntityBehaviors.Any(b => b.Name == "ChiseledBlockDisplay"))
                block.BlockEntityBehaviors = block.BlockEntityBehaviors.Append(new BlockEntityBehaviorType { Name = "ChiseledBlockDisplay", properties = JsonObject.FromJson("{}") }).ToArray();
            // every chiselled block without an outline renderer of its own gets ours
            if (api is ICoreClientAPI client && block.GetInterface<ICustomSelectionBoxRender>(api.World, null) == null)
            {
                // One ChiselOutline instance serves as both block behaviour and collectible
                // behaviour of the same block.
                var outline = new ChiselOutline(block, client);
                block.BlockBehaviors = block.BlockBehaviors.Append(outline).ToArray();
                block.CollectibleBehaviors = block.CollectibleBehaviors.Append(outline).ToArray();
            }
        }
        // Example: three blocks from one domain and one from another log as two entries,
        // "domainA=3, domainB=1", in sorted domain order.
        if (perDomain.Count > 0) api.Logger.Notification("[Display collision] Blocks with stored-item collision: {0}", string.Join(", ", perDomain.Select(kv => kv.Key + "=" + kv.Value)));
    }

    /// <summary>
    /// Registers the chiselledblockdisplay command with a test and a revert subcommand; the root
    /// and test require the controlserver privilege.
    /// </summary>
    public static void RegisterCommands(ICoreServerAPI api)
    {
        api.ChatCommands.Create("chiseledblockdisplay").WithDescription(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay"))
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("test").WithDescription(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test")).RequiresPrivilege(Privilege.controlserver)
                // Places the held item on the aimed floor of a chiselled block as a live place would,
                // and reports whether anything was placed
                .HandleWith(a =>
                {
                    var player = a.Caller.Player;
                    var sel = player?.CurrentBlockSelection;
                    // The aim must hit the top face of a block, since only an upward face gives a
                    // floor to place on.
                    if (sel?.Position == null || sel.Face != BlockFacing.UP || sel.HitPosition == null) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-aim"));
                    // The check is against the distance between the player's position and the
                    // corner of the aimed block, with a limit of 8.
                    if (player.Entity.Pos.XYZ.DistanceTo(sel.Position.ToVec3d()) > 8) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-toofar"));
                    // Uses the same claim check as a normal use interaction, so the command cannot
                    // place into a claimed block that the player could not use.
                    if (!api.World.Claims.TryAccess(player, sel.Position, EnumBlockAccessFlags.Use)) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-noaccess"));
                    var be = api.World.BlockAccessor.GetBlockEntity(sel.Position);
                    var shelf = be?.GetBehavior<BEBehaviorChiselShelf>();
                    if (shelf == null) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-notchiselled"));
                    // Ensure returns the block's display, and null stops the command with an
                    // error.
                    var display = shelf.Ensure();
                    if (display == null) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-nodisplay"));
                    // The floor the aimed point says it is on
                    var floor = (float)sel.HitPosition.Y * 16f;
                    var surface = display.EmbeddedSurfaceForFloor(floor);
                    if (surface < 0) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-nofloor"));
                    var stack = player.InventoryManager.ActiveHotbarSlot;
                    var attrs = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(stack, "windowdisplay");
                    // Picks the placement pad under the aimed point on that surface; together with
                    // the held item's display attributes it is required before anything is tried.
                    var chosen = display.PadSelectionAt(sel.HitPosition, surface);
                    if (attrs == null || chosen == null) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-noitem"));
                    // The pad's selection box id is decoded into the slot the fit check works on.
                    var slot = DisplaySlotId.Decode(chosen.SelectionBoxId);
                    // Turned by the player's own rotation, as a live place would be
                    if (!display.EmbeddedPlacementFits(slot, attrs, PlacementRotation.For(api, player), player)) return TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-nofit"));
                    // Success is judged only by whether the held stack shrank, because TryPutAt's
                    // own result is not used.
                    var before = stack.StackSize;
                    display.TryPutAt(player, sel.HitPosition, surface);
                    return stack.StackSize < before ? TextCommandResult.Success(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-placed")) : TextCommandResult.Error(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-test-nothing"));
                }).EndSubCommand()
            .BeginSubCommand("revert").WithDescription(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-revert"))
                .HandleWith(_ =>
                {
                    // Snapshot first: dropping the items changes what the loaded list holds
                    var shelves = BEBehaviorChiselShelf.LoadedOnServer.Where(s => s.Display?.Inventory.Empty == false).ToArray();
                    // The snapshot array is walked, so shelves whose inventories empty during the
                    // loop are still each visited exactly once.
                    foreach (var shelf in shelves)
                    {
                        shelf.DropStored();
                    }
                    // The reported count is the number of shelves that held items, not the number
                    // of items dropped.
                    return TextCommandResult.Success(Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-reverted", shelves.Length));
                }).EndSubCommand();
    }

    /// <summary>
    /// Takes a null world from hooks that have only a block accessor; in that case nothing is
    /// logged, but the once-only flag is still set.
    /// </summary>
    static void Failure(IWorldAccessor world, Exception error)
    {
        // Once only: these hooks run every frame or tick, so logging each failure would flood the log
        if (!loggedFailure) world?.Logger.Warning("[Display Placement] Embedded chisel interaction failed: {0}", error);
        // Set even when nothing was logged, so any failure silences all later warnings until
        // Dispose.
        loggedFailure = true;
    }

    /// <summary>
    /// The aimed selection when it is a placed item of a chiselled block's display, otherwise null.
    /// </summary>
    internal static BlockSelection EmbeddedAim(IWorldAccessor world, BlockSelection selection)
    {
        // WindowSelection maps the raw selection to the display box it stands for; the result is
        // then kept only when a chiselled block's display sits at its position and its box id
        // decodes to a placed item.
        if (selection?.Position == null) return null;
        var native = BEUniversalDisplay.WindowSelection(world.BlockAccessor, selection);
        if (resolver(world.BlockAccessor, native.Position) == null || DisplaySlotId.Decode(native.SelectionBoxId) is not { IsPlacedItem: true }) return null;
        return native;
    }

    static void Selection(IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
    {
        // Postfix on GetSelectionBoxes that adds stored-item boxes to the native result; a null
        // position leaves the native result alone.
        if (pos == null) return;
        try
        {
            // Every display whose footprint reaches this block, plus the one this block holds itself
            foreach (var display in BEUniversalDisplay.StorageGuestsAt(blockAccessor, pos)
                .Append(resolver(blockAccessor, pos)).Where(be => be != null).Distinct())
            {
                // While chiselling, the block keeps its own boxes only
                if (display.Api is ICoreClientAPI capi && GroundStorageHook.IsChiselling(capi.World.Player?.InventoryManager?.ActiveHotbarSlot, capi.World.Player)) return;
                // A display at this position gives its own boxes; one reaching in from elsewhere
                // gives the boxes that fall into this block
                var offset = new Vec3i(display.Pos.X - pos.X, display.Pos.Y - pos.Y, display.Pos.Z - pos.Z);
                // A display at this very position gives its full selection boxes. One reaching in
                // from a neighbouring block gives only the boxes that AutoBoxesAt reports for this
                // position, and the offset then becomes the guest prefix in their ids.
                var boxes = offset.X == 0 && offset.Y == 0 && offset.Z == 0 ? display.GetSelectionBoxes() : display.AutoBoxesAt(pos);
                // Feeds the running result back in as the base array, so each further display is
                // appended after the boxes already gathered.
                __result = AppendDisplayReach(__result ?? Array.Empty<Cuboidf>(), boxes, offset, display.IsEmbedded);
            }
        }
        catch (Exception error) { Failure(null, error); }
    }

    /// <summary>
    /// Postfix on GetCollisionBoxes that merges stored-item collision into the native boxes.
    /// </summary>
    static void Collision(IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
    {
        if (pos == null) return;
        try
        {
            // Stored-item collision of every display extending here, plus the one this block
            // holds itself when it is not already among them
            var guests = BEUniversalDisplay.StorageGuestsAt(blockAccessor, pos);
            // A null native result is treated as empty.
            var stored = __result ?? Array.Empty<Cuboidf>();
            // Each guest contributes its ItemCollisionAt for this position, appended in guest
            // order.
            foreach (var guest in guests) stored = AppendCollision(stored, guest.ItemCollisionAt(pos));
            var display = resolver(blockAccessor, pos);
            // The reference check keeps the block's own display from adding its boxes twice when
            // it is also listed as a guest.
            if (display != null && Array.IndexOf(guests, display) < 0) stored = AppendCollision(stored, display.ItemCollisionAt(pos));
            __result = stored;
        }
        catch (Exception error) { Failure(null, error); }
    }

    // Either array empty returns the other untouched rather than a copy
    internal static Cuboidf[] AppendCollision(Cuboidf[] own, Cuboidf[] items)
    {
        // With nothing to add, the native array is returned as is, and with no native boxes the
        // items array itself is returned.
        if (items.Length == 0) return own;
        // Callers therefore may receive an array owned by someone else, and the merged arrays are
        // shared between calls, so none of them may be written to.
        if (own.Length == 0) return items;
        // One merged array per (own, items) pair: collision is asked for constantly, and a fresh
        // copy on every call would be garbage each time
        return collisionCache.GetValue(own, native => new CollisionByNative(native)).Get(items);
    }

    /// <summary>
    /// AppendItems is AppendReach with depth 0.
    /// </summary>
    internal static Cuboidf[] AppendItems(Cuboidf[] own, Cuboidf[] items) => AppendReach(own, items, 0);
    /// <summary>
    /// The depth is a downward reach: for example depth 1 becomes reach (0,-1,0), with the boxes
    /// always marked embedded.
    /// </summary>
    internal static Cuboidf[] AppendReach(Cuboidf[] own, Cuboidf[] items, int depth)
        => AppendDisplayReach(own, items, new Vec3i(0, -depth, 0), true);

    static Cuboidf[] AppendDisplayReach(Cuboidf[] own, Cuboidf[] items, Vec3i reach, bool embedded)
    {
        // One cache entry per native array, which remembers only the last items array, reach and
        // embedding it was asked for.
        var cache = selectionCache.GetValue(own, _ => new SelectionCache());
        // The lock keeps the five key fields and the result consistent with each other when the
        // method is called concurrently.
        lock (cache)
        {
            // A repeat call with the same items array instance and the same reach and embedding
            // returns the earlier array without rebuilding it.
            if (cache.Items == items && cache.DX == reach.X && cache.DY == reach.Y && cache.DZ == reach.Z && cache.Embedded == embedded) return cache.Result;
            cache.Items = items;
            cache.DX = reach.X;
            cache.DY = reach.Y;
            cache.DZ = reach.Z;
            cache.Embedded = embedded;
            // True only when the reach is zero, which is the case that gets no guest part in the
            // prefix.
            var ownCell = reach.X == 0 && reach.Y == 0 && reach.Z == 0;
            // Reach and embedding are keyed into the ids, so a box of a display reaching in from
            // another block is never taken for one of this block's own display
            string prefix = (ownCell ? "" : "guest:" + reach.X + "," + reach.Y + "," + reach.Z + ":") + (embedded ? "embedded:" : "");
            // Only placed items are added, each as a copy carrying the prefixed id
            cache.Result = own.Concat(items.OfType<CuboidfWithId>().Where(b => { var d = DisplaySlotId.Decode(b.Id); return d != null && d.IsPlacedItem; })
                                                           .Select(b => new CuboidfWithId(b) { Id = prefix + b.Id })).ToArray();
            return cache.Result;
        }
    }

    /// <summary>
    /// Prefix on the chisel block's interact start that hands a click on a stored item to the
    /// display, skipping the native handler.
    /// </summary>
    static bool Interact(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
    {
        try
        {
            var aim = EmbeddedAim(world, blockSel);
            // Returning true lets the native handler run whenever no stored item is aimed at.
            if (aim == null) return true;
            var blockEntity = resolver(world.BlockAccessor, aim.Position);
            // The display's own interaction result becomes the original method's result, and false
            // is used when the display is gone.
            __result = blockEntity?.OnBlockInteractStart(world, byPlayer, aim) ?? false;
            return false;
        }
        catch (Exception error) { Failure(world, error); __result = true; return false; }
    }

    // Refuses a chisel action that would cut into stored items: this block's own, those of
    // displays reaching in, and those of neighbouring displays that spill over into this block
    static bool Chisel(BlockEntityChisel __instance, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak)
    {
        // Prefix on UpdateVoxel. Returning false cancels the voxel change, which also happens
        // whenever gathering or checking throws.
        try
        {
            // Pairs whose first element is checked when voxels are added and whose second element
            // is checked when they are removed; either element may be null.
            var items = new List<(Cuboidf, Cuboidf)>();
            var own = __instance.GetBehavior<BEBehaviorChiselShelf>()?.Display;
            // The block's own footprints are only gathered when its inventory holds something.
            if (own != null && !own.Inventory.Empty) items.AddRange(own.EmbeddedItemFootprints());
            if (__instance.Api != null)
            {
                var blockAccessor = __instance.Api.World.BlockAccessor;
                // Displays reaching into this block contribute their boxes here as the first
                // element only.
                foreach (var guest in BEUniversalDisplay.StorageGuestsAt(blockAccessor, __instance.Pos))
                    foreach (var box in guest.AutoBoxesAt(__instance.Pos)) items.Add((box, null));
                foreach (var face in BlockFacing.ALLFACES)
                {
                    var other = BEUniversalDisplay.At(blockAccessor, __instance.Pos.AddCopy(face));
                    // Neighbours are considered only when they hold items and are embedded, follow
                    // their support, or are a pile block.
                    if (other?.Inventory is not {Empty: false} || (!other.IsEmbedded && !other.FollowSupport && !DisplayPlacementSystem.IsPile(other.Block?.Code))) continue;
                    foreach (var (_, stored) in other.EmbeddedItemFootprints())
                    {
                        if (stored == null) continue;
                        // Moves the neighbour's box into this block's frame by the face normal.
                        // For the face above, a box spanning y -0.3 to 0.2 becomes 0.7 to 1.2,
                        // which reaches into this block and is kept.
                        var relocated = stored.OffsetCopy(face.Normali.X, face.Normali.Y, face.Normali.Z);
                        // Boxes that only touch this block's faces are discarded by the small
                        // give; kept ones go in as the second element, so they can block only a
                        // removal.
                        if (Overlap(relocated, new Cuboidf(0, 0, 0, 1, 1, 1), 0.0001f)) items.Add((null, relocated));
                    }
                }
            }
            // With nothing stored nearby, the chisel proceeds untouched.
            if (items.Count == 0) return true;
            var refusal = ChiselRefusal(__instance.GetChiselModeData(byPlayer), voxelPos, facing, isBreak, items);
            if (refusal == null) return true;
            (__instance.Api as ICoreClientAPI)?.TriggerIngameError(__instance, "chiseledblockdisplayoccupied", Lang.Get(refusal));
            return false;
        }
        catch (Exception error) { Failure(__instance.Api.World, error); return false; }
    }

    // Renaming is always allowed, turning and flipping never; other modes are refused when the
    // voxels they would change overlap a stored item
    internal static string ChiselRefusal(VSSurvivalMod.Systems.ChiselModes.ChiselMode mode, Vec3i voxelPos, BlockFacing facing, bool isBreak, List<(Cuboidf, Cuboidf)> items)
    {
        // Missing mode, voxel or face is refused outright rather than allowed.
        if (mode == null || voxelPos == null || facing == null) return "universaldisplaylib:displayplacement-chisel-occupied";
        // Modes are told apart by class name, so a mode class with one of these names from
        // anywhere is treated the same way.
        var type = mode.GetType().Name;
        if (type == "RenameChiselMode") return null;
        if (type is "RotateChiselMode" or "FlipChiselMode") return "universaldisplaylib:displayplacement-chisel-turn";
        // A mode with its own Apply changes the carving in ways not modelled here, so it is refused
        var apply = mode.GetType().GetMethod(nameof(VSSurvivalMod.Systems.ChiselModes.ChiselMode.Apply));
        // Only modes that inherit the base Apply are modelled as changing a cube of ChiselSize
        // voxels; any override is refused.
        if (apply?.DeclaringType != typeof(VSSurvivalMod.Systems.ChiselModes.ChiselMode))
            return "universaldisplaylib:displayplacement-chisel-occupied";
        // A size below 1 is raised to 1, so the checked cube is never empty.
        int size = Math.Max(1, mode.ChiselSize);
        // On removal the aimed voxel itself is checked, and on adding the cell one size step out
        // along the face. For example size 2, voxel (4,6,4) and face UP give (4,8,4), so the grid
        // spans 0.25,0.5,0.25 to 0.375,0.625,0.375.
        var affected = isBreak ? voxelPos : voxelPos.Clone().Add(size * facing.Normali.X, size * facing.Normali.Y, size * facing.Normali.Z);
        var grid = new Cuboidf(affected.X / 16f, affected.Y / 16f, affected.Z / 16f,
            (affected.X + size) / 16f, (affected.Y + size) / 16f, (affected.Z + size) / 16f);
        foreach (var (host, guest) in items)
        {
            // Adding is checked against first elements with a give of 1/32, so a cube that reaches
            // less than half a voxel into a stored box is still allowed.
            if (!isBreak && host != null && Overlap(grid, host, 1/32f)) return "universaldisplaylib:displayplacement-chisel-item";
            // Removal is checked only against second elements, with a tiny give so that touching
            // faces do not count.
            if (isBreak && guest != null && Overlap(grid, guest, 0.0001f)) return "universaldisplaylib:displayplacement-chisel-item";
        }
        return null;
    }

    /// <summary>
    /// Strict overlap with box b shrunk by give on every side; boxes that only share a face never
    /// overlap, even with a give of zero.
    /// </summary>
    static bool Overlap(Cuboidf a, Cuboidf b, float give) => a.X2 > b.X1 + give && a.X1 < b.X2 - give && a.Y2 > b.Y1 + give && a.Y1 < b.Y2 - give && a.Z2 > b.Z1 + give && a.Z1 < b.Z2 - give;

    /// <summary>
    /// A picked chiselled block carries none of the stored items' data.
    /// </summary>
    static void Pick(ref ItemStack __result)
    {
        // Both keys are removed from the picked stack, so copying the block never copies stored
        // items.
        __result?.Attributes?.RemoveAttribute("chiseledBlockDisplay");
        __result?.Attributes?.RemoveAttribute("ugsShelf");
    }

    /// <summary>
    /// Keeps soil from being removed first under a chiselled block that holds items.
    /// </summary>
    static bool Soil(IWorldAccessor world, BlockPos pos, ref bool __result)
    {
        // The native soil-first logic runs when there is no chiselled display or it is empty;
        // otherwise the original is skipped and reports false.
        if (resolver(world.BlockAccessor, pos)?.Inventory.Empty ?? true) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Light arrays are read as at least three channels, with index 2 the value channel.
    /// </summary>
    internal static byte[] StrongerLight(byte[] original, byte[] stored)
        // the stored items' light wins when its value channel is the brighter one
        => stored != null && stored.Length >= 3 && stored[2] > (original == null || original.Length < 3 ? 0 : original[2])
            ? new[] { stored[0], stored[1], stored[2] } : original;

    static void Light(IBlockAccessor blockAccessor, BlockPos pos, ref byte[] __result)
    {
        if (pos == null) return;
        // Postfix on the block-level light, folding in the light the chiselled block's display has
        // cached.
        try { __result = StrongerLight(__result, resolver(blockAccessor, pos)?.CachedLightHsv); }
        catch (Exception error) { Failure(null, error); }
    }

    /// <summary>The block entity's light, with the stored items' light folded in the same way.</summary>
    static void EntityLight(BlockEntityMicroBlock __instance, ref byte[] __result)
        => __result = StrongerLight(__result,
            __instance.GetBehavior<BEBehaviorChiselShelf>()?.Display?.CachedLightHsv);

    /// <summary>
    /// A chiselled block holding an item that emits particles receives particle ticks at full rate.
    /// </summary>
    static void ParticleGate(Block __instance, IWorldAccessor world, BlockPos pos, ref bool __3, ref bool __result)
    {
        // This postfix is on Block itself, so every block type passes through it and all but
        // chiselled blocks return at once.
        if (__instance is not BlockMicroBlock) return;
        try
        {
            // Only a display that reports a particle-emitting item turns ticks on; otherwise the
            // native answer stands.
            if (resolver(world.BlockAccessor, pos)?.HasParticleEmittingItem() != true) return;
            __result = true;
            // Also sets the original's argument at index 3, which is passed by reference, to true.
            __3 = true;
        }
        catch (Exception error) { Failure(world, error); }
    }

    // Spawns the particles of the items stored in a chiselled block
    static void Particles(Block __instance, IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos)
    {
        // Postfix on the base particle tick: ignored for other block types.
        if (__instance is not BlockMicroBlock) return;
        // Stored-item particles are spawned through the async manager's own block accessor.
        try { resolver(manager.BlockAccess, pos)?.SpawnStoredItemParticles(manager, pos, windAffectednessAtPos); }
        catch (Exception error) { Failure(null, error); }
    }

    /// <summary>
    /// The native particle tick runs for a chiselled block only when it has particle properties of its own.
    /// </summary>
    static bool NativeParticleTick(Block __instance) => __instance is not BlockMicroBlock || __instance.ParticleProperties != null;

    /// <summary>
    /// Prefix on OnBlockBroken, where returning false skips the native break.
    /// </summary>
    static bool Break(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
    {
        // Breaking while aiming at a stored item of this block is refused; anywhere else the
        // block breaks as usual
        try
        {
            // Only a selection on this exact position that EmbeddedAim accepts stops the break; a
            // missing player or selection lets it go ahead.
            if (byPlayer?.CurrentBlockSelection is not {} aimed || aimed.Position?.Equals(pos) != true || EmbeddedAim(world, aimed) == null) return true;
            return false;
        }
        catch (Exception error) { Failure(world, error); return false; }
    }

    /// <summary>
    /// Chiselled blocks always use partial selection, so a single box is aimed at rather than the whole block.
    /// </summary>
    static void Partial(Block __instance, IWorldAccessor world, BlockPos pos, ref bool __result)
    {
        // Other block types keep the native result.
        if (__instance is BlockMicroBlock) __result = true;
    }

    public override void Dispose()
    {
        // Inactive copies never counted themselves, so they must not lower the shared count.
        if (!active) return;
        // Only the copy that brings the count back to zero tears down the shared state, mirroring
        // the 0 to 1 step in Start.
        if (--users == 0)
        {
            // Only the last copy to dispose removes the shared patches
            harmony?.UnpatchAll(PatchId);
            BEUniversalDisplay.DisplayResolvers.Remove(resolver);
            BEUniversalDisplay.PlacementRoomChecks.Remove(BEBehaviorChiselShelf.FitsGround);
            // Clears the merged box caches so no arrays carry over between sessions.
            selectionCache.Clear();
            collisionCache.Clear();
            EmbeddedLightPropagation.Clear();
            // Every field a session wrote goes with the session
            loggedFailure = false;
            StorageBlocked = false;
        }
        base.Dispose();
    }

    /// <summary>Keyed by the native box array itself, so entries go when the array is collected.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cuboidf[], SelectionCache> selectionCache = new();
    /// <summary>
    /// Outer table of the two-level collision cache, keyed by the native array.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cuboidf[], CollisionByNative> collisionCache = new();

    /// <summary>
    /// Boxed holder so the merged array can be stored as a ConditionalWeakTable value, which must
    /// be a class.
    /// </summary>
    sealed class CollisionMerge { public Cuboidf[] Boxes; }

    /// <summary>
    /// Per native array, maps each items array instance to its merged array of native boxes
    /// followed by item boxes.
    /// </summary>
    sealed class CollisionByNative
    {
        readonly Cuboidf[] native;
        /// <summary>
        /// The callback is created once in the constructor and reused, so GetValue does not need a
        /// new delegate on every call.
        /// </summary>
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cuboidf[], CollisionMerge>.CreateValueCallback merge;
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cuboidf[], CollisionMerge> items = new();
        public CollisionByNative(Cuboidf[] native) { this.native = native; merge = Merge; }
        CollisionMerge Merge(Cuboidf[] stored) => new() { Boxes = native.Concat(stored).ToArray() };
        /// <summary>
        /// The merge is built on first request for an items array and reused afterwards; its entry
        /// goes when that items array is collected.
        /// </summary>
        public Cuboidf[] Get(Cuboidf[] stored) => items.GetValue(stored, merge).Boxes;
    }

    /// <summary>The display a chiselled block holds at a position, if any.</summary>
    static readonly Func<IBlockAccessor, BlockPos, BEUniversalDisplay> resolver =
        (accessor, pos) => accessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorChiselShelf>()?.Display;

    /// <summary>
    /// Last key and result of AppendDisplayReach for one native array; written only while its lock
    /// is held.
    /// </summary>
    sealed class SelectionCache
    {
        public Cuboidf[] Items;
        public Cuboidf[] Result;
        public int DX;
        public int DY;
        public int DZ;
        public bool Embedded;
    }

    /// <summary>
    /// Draws the selection outline of a chiselled block: a stored item's own outline when one is
    /// aimed at, the placement target while placing, and otherwise the block's own boxes.
    /// </summary>
    sealed class ChiselOutline : BlockBehavior, ICustomSelectionBoxRender
    {
        /// <summary>
        /// Looked up by name at load; when it is null, no box is excluded as a decor box.
        /// </summary>
        static readonly Type decorBoxType = AccessTools.TypeByName("Vintagestory.API.Common.DecorSelectionBox");
        readonly ICoreClientAPI client;
        public ChiselOutline(Block block, ICoreClientAPI api) : base(block) => client = api;

        public void RenderSelectionBoxes(BlockSelection selection, RenderBoxDelegate draw)
        {
            // The aimed box can belong to a display at another position than the selected block,
            // such as a guest reaching in.
            var aimed = BEUniversalDisplay.WindowSelection(client.World.BlockAccessor, selection);
            var host = aimed?.Position == null ? null : BEUniversalDisplay.At(client.World.BlockAccessor, aimed.Position);
            if (host != null && DisplaySlotId.Decode(aimed.SelectionBoxId) is {IsPlacedItem: true})
            {
                // The offset from the selected block to the display's block, which moves the drawn
                // boxes so they appear in the right place relative to the selection.
                int dx = aimed.Position.X - selection.Position.X, dy = aimed.Position.Y - selection.Position.Y, dz = aimed.Position.Z - selection.Position.Z;
                // The display's surface behaviour draws the aimed item's outline, with each box
                // moved by that offset.
                host.SurfaceBehavior?.RenderSelectionBoxesOn(host, aimed, (box, width, colour) => draw(box.OffsetCopy(dx, dy, dz), width, colour));
                return;
            }
            // While placing into a chiselled display, the outline is the placement target's
            var held = client.World.Player?.InventoryManager?.ActiveHotbarSlot;
            // Needs placing switched on, an active place, a non-empty held stack, and a ground
            // target this frame whose display is embedded; any of these failing falls through to
            // the block's own boxes.
            if (GroundSettings.IsEnabled(client.World) && GroundSettings.PlaceActive(client.World, client.World.Player, client.World.Player?.Entity?.Controls)
                && held != null && !held.Empty && GroundGhost.TargetThisFrame(client, held, selection, GroundSettings.Mode(client.World) == "Toggle", out var display, out var onTarget)
                && display.IsEmbedded)
            {
                // Draws the boxes of the chosen placement target, shifted from the display's
                // position to the selected block's.
                display.SurfaceBehavior.RenderSelectionBoxesOn(display, onTarget,
                    (box, width, colour) => draw(box.OffsetCopy(display.Pos.X - selection.Position.X, display.Pos.Y - selection.Position.Y, display.Pos.Z - selection.Position.Z), width, colour));
                return;
            }
            // Otherwise the block's own boxes: only the aimed one under partial selection, and
            // never a decor's box
            var boxes = block.GetSelectionBoxes(client.World.BlockAccessor, selection.Position);
            // Asked through the block, so the Partial patch makes this true for every chiselled
            // block.
            var partial = block.DoPartialSelection(client.World, selection.Position);
            for (int i = 0; i < (boxes?.Length ?? 0); i++)
            {
                // Width is 1.6 times the client's wireframe thickness setting; under partial
                // selection only the box at the selection index is drawn.
                if ((!partial || i == selection.SelectionBoxIndex) && decorBoxType?.IsInstanceOfType(boxes[i]) != true) draw(boxes[i], 1.6f * client.Settings.Float["wireframethickness"], block.GetSelectionColor(client, selection.Position));
            }
        }
    }
}
