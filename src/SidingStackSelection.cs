/*
 * Patches the siding mod's wall block with Harmony so that item boxes from displays one or two
 * blocks below, reaching up into the wall's cell, can be targeted from the wall. A selection
 * postfix merges those boxes into the wall's own under ids that point back at their display.
 * Interaction, step, info and break prefixes then resolve a targeted box to the display's
 * selection through Owner and act on the display instead. On the client, an added behaviour draws
 * the outline through the display's renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Selection/interaction/info/break delegation for display slots stacked on siding.
    /// VSSiding's boxes stop at its cube, so this adds the same boxes UDL auto-derives.
    /// </summary>
    public sealed class SidingStackSelection : ModSystem
    {
        const string PatchId = "universaldisplaylib.siding-stack-selection";
        static Harmony harmony;
        static Type wallType;
        static int users;
        bool active;

        public override void Start(ICoreAPI api)
        {
            // Searched once across loaded assemblies; without the siding mod this instance stays
            // inactive.
            wallType ??= AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("VSSiding.SidingWallBlock", false)).FirstOrDefault(t => t != null);
            if (wallType == null) return;

            active = true;
            // Counted across instances, as when client and server start in one process; only the
            // first applies patches.
            if (users++ > 0) return;

            harmony = new Harmony(PatchId);
            try
            {
                Patch("GetSelectionBoxes", "Selection", false);
                Patch("OnBlockInteractStart", "Interact", true);
                Patch("OnBlockInteractStep", "Step", true);
                Patch("GetPlacedBlockInfo", "Info", true);
                Patch("OnBlockBroken", "Broken", true);
                Patch("DoPartialSelection", "Partial", false);
                api.Logger.Notification("[UniversalDisplayLib] Siding upper-stack selection enabled.");
            }
            catch (Exception ex)
            {
                // One failed patch rolls back every patch under this id and releases this
                // instance's count, so the game runs without the feature.
                harmony.UnpatchAll(PatchId);
                users--;
                active = false;
                api.Logger.Warning("[UniversalDisplayLib] Siding upper-stack selection unavailable: {0}", ex);
            }
        }

        static void Patch(string method, string handler, bool prefix)
        {
            // AccessTools may return an inherited method, and resolving again on its declaring
            // type with DeclaredOnly picks that exact overload. When the wall does not override
            // it, the patch lands on a base method shared by other blocks, so each handler first
            // checks, directly or through Owner, that a wall is involved.
            MethodInfo original = AccessTools.Method(wallType, method);
            original = original.DeclaringType.GetMethod(original.Name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, original.GetParameters().Select(p => p.ParameterType).ToArray(), null);
            // Handlers are found by name on this class; prefixes return false to skip the
            // original, and postfixes amend its result.
            HarmonyMethod patch = new HarmonyMethod(typeof(SidingStackSelection), handler);
            harmony.Patch(original, prefix ? patch : null, prefix ? null : patch);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            // Only the client draws outlines; walls that already have a custom renderer keep
            // theirs.
            if (!(api is ICoreClientAPI client) || wallType == null) return;
            foreach (Block block in api.World.Blocks)
            {
                if (!wallType.IsInstanceOfType(block)
                    || block.GetInterface<ICustomSelectionBoxRender>(api.World, null) != null) continue;
                block.BlockBehaviors = (block.BlockBehaviors ?? Array.Empty<BlockBehavior>())
                    .Append(new WallOutline(block, client)).ToArray();
            }
        }

        internal static bool RenderGuest(IWorldAccessor world, BlockSelection selection, RenderBoxDelegate draw)
        {
            BlockSelection outer = Owner(world, selection);
            if (outer == null) return false;
            ICustomSelectionBoxRender custom = world.BlockAccessor.GetBlock(outer.Position)
                .GetInterface<ICustomSelectionBoxRender>(world, outer.Position);
            if (custom == null) return false;
            // The display's boxes are relative to the display, so each is shifted by display minus
            // wall: with the display one block below, dy is -1 and a box spanning y 1.2 to 1.5 is
            // drawn at 0.2 to 0.5 around the wall.
            int dx = outer.Position.X - selection.Position.X;
            int dy = outer.Position.Y - selection.Position.Y;
            int dz = outer.Position.Z - selection.Position.Z;
            custom.RenderSelectionBoxes(outer, (box, width, colour) => draw(box.OffsetCopy(dx, dy, dz), width, colour));
            return true;
        }

        sealed class LastWall
        {
            public readonly object Gate = new object();
            public BlockPos Pos;
            public Cuboidf[] Own, Near, Far, Result;
        }

        // Called by concurrent ray casts, so the merge is a point-in-time value per wall state. Matching
        // includes SelectionBoxId because it changes without changing cuboid bounds.
        static ConditionalWeakTable<IBlockAccessor,LastWall> cache = new ConditionalWeakTable<IBlockAccessor,LastWall>();

        /// <summary>
        /// The displays below each report the boxes they extend into this cell; if neither reports
        /// any, the wall's own boxes pass through unchanged.
        /// </summary>
        static void Selection(Block __instance, IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
        {
            if (!wallType.IsInstanceOfType(__instance)) return;
            BEUniversalDisplay near = blockAccessor.GetBlockEntity(pos.DownCopy()) as BEUniversalDisplay;
            BEUniversalDisplay far = blockAccessor.GetBlockEntity(pos.DownCopy(2)) as BEUniversalDisplay;
            Cuboidf[] nearBoxes = near?.AutoBoxesAt(pos) ?? Array.Empty<Cuboidf>();
            Cuboidf[] farBoxes = far?.AutoBoxesAt(pos) ?? Array.Empty<Cuboidf>();
            if (nearBoxes.Length == 0 && farBoxes.Length == 0) return;

            LastWall state = cache.GetValue(blockAccessor,
                _ => new LastWall());
            lock (state.Gate) {
                Cuboidf[] own = __result ?? Array.Empty<Cuboidf>();
                // Own boxes are compared by value because the original may build a fresh array
                // each call. Near and far match only when the same array instances come back. A
                // hit returns the cached array itself, which every caller shares.
                if (state.Pos?.Equals(pos) == true && SameBoxes(state.Own, own) && state.Near == nearBoxes && state.Far == farBoxes) {
                    __result = state.Result;
                    return;
                }
                state.Pos = pos.Copy();
                state.Own = own;
                state.Near = nearBoxes;
                state.Far = farBoxes;
                state.Result = __result = AppendItems(own, nearBoxes, farBoxes);
            }
        }

        static bool SameBoxes(Cuboidf[] a, Cuboidf[] b)
        {
            // A null cached array, as before the first merge, never matches; b is never null
            // because the caller substitutes an empty array.
            if (a == b) return true;
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) {
                if (a[i].GetType() != b[i].GetType() || a[i].X1 != b[i].X1 || a[i].Y1 != b[i].Y1
                    || a[i].Z1 != b[i].Z1 || a[i].X2 != b[i].X2 || a[i].Y2 != b[i].Y2 || a[i].Z2 != b[i].Z2
                    || (a[i] as CuboidfWithId)?.Id != (b[i] as CuboidfWithId)?.Id) return false;
            }
            return true;
        }

        internal static Cuboidf[] AppendItems(Cuboidf[] own, Cuboidf[] near, Cuboidf[] far)
        {
            List<Cuboidf> result = new List<Cuboidf>(own);
            AddGuest(near, -1);
            AddGuest(far, -2);

            void AddGuest(Cuboidf[] source, int dy)
            {
                foreach (Cuboidf b in source) {
                    // Only boxes whose id decodes as a placed item are copied; an item box with id
                    // S from the display directly below becomes guest:0,-1,0:S.
                    if (!(b is CuboidfWithId placed) || DisplaySlotId.Decode(placed.Id)?.IsPlacedItem != true) continue;
                    result.Add(new CuboidfWithId(b) { Id = $"guest:0,{dy},0:{placed.Id}" });
                }
            }
            return result.Count == own.Length ? own : result.ToArray();
        }

        static BlockSelection Owner(IWorldAccessor world, BlockSelection selection)
        {
            if (selection?.Position == null || !wallType.IsInstanceOfType(world.BlockAccessor.GetBlock(selection.Position))) return null;
            string id = selection.SelectionBoxId;
            // Without a box id, the selected index is looked up in the wall's current, already
            // merged boxes; an out-of-range index leaves the id null.
            if (id == null) {
                Cuboidf[] boxes = world.BlockAccessor.GetBlock(selection.Position).GetSelectionBoxes(world.BlockAccessor, selection.Position);
                int i = selection.SelectionBoxIndex;
                if (boxes != null && i >= 0 && i < boxes.Length) id = (boxes[i] as CuboidfWithId)?.Id;
            }
            // This is accepted only when the owner's id names a placed item and a
            // BEUniversalDisplay still stands there, so ids left over after a display is removed
            // give null.
            return BEUniversalDisplay.GuestSelection(selection, id, out BlockSelection owner)
                && DisplaySlotId.Decode(owner.SelectionBoxId) is { IsPlacedItem: true }
                && world.BlockAccessor.GetBlockEntity(owner.Position) is BEUniversalDisplay ? owner : null;
        }

        static bool Interact(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            // A targeted guest box starts interaction on the display block with the display's
            // selection and skips the wall's handler; anything else falls through.
            BlockSelection owner = Owner(world, blockSel);
            if (owner == null) return true;
            __result = world.BlockAccessor.GetBlock(owner.Position).OnBlockInteractStart(world, byPlayer, owner);
            return false;
        }

        static bool Step(IWorldAccessor world, BlockSelection blockSel, ref bool __result)
        {
            if (Owner(world, blockSel) == null) return true;
            // Guest interactions stop after the start call, and the wall's step handler is
            // skipped.
            __result = false;
            return false;
        }

        static bool Info(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer forPlayer, ref string __result)
        {
            // Info is requested per position, but a guest can only be resolved from a selection,
            // so this acts only while the player's current selection is this wall.
            if (!wallType.IsInstanceOfType(__instance) || forPlayer?.CurrentBlockSelection?.Position?.Equals(pos) != true) return true;
            BlockSelection owner = Owner(world, forPlayer.CurrentBlockSelection);
            if (owner == null) return true;
            __result = world.BlockAccessor.GetBlock(owner.Position).GetPlacedBlockInfo(world, owner.Position, forPlayer);
            return false;
        }

        static void Partial(Block __instance, IWorldAccessor world, BlockPos pos, ref bool __result)
        {
            if (!wallType.IsInstanceOfType(__instance)) return;
            // Only the client has a local player, so on the server the result is left as it was.
            // Forcing partial selection limits the outline to the targeted guest box.
            BlockSelection selection = (world.Api as ICoreClientAPI)?.World.Player?.CurrentBlockSelection;
            if (selection?.Position?.Equals(pos) == true && Owner(world, selection) != null) __result = true;
        }

        static bool Broken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            BlockSelection sel = byPlayer?.CurrentBlockSelection;
            if (sel?.Position?.Equals(pos) != true) return true;
            BlockSelection owner = Owner(world, sel);
            if (owner == null) return true;
            // While a guest is targeted the wall is never broken: only the server, and only with
            // build-or-break access at the display, breaks the block at the display's position.
            if (world.Side == EnumAppSide.Server && world.Claims.TestAccess(byPlayer, owner.Position, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted)
                world.BlockAccessor.BreakBlock(owner.Position, byPlayer);
            return false;
        }

        sealed class WallOutline : BlockBehavior, ICustomSelectionBoxRender
        {
            readonly ICoreClientAPI client;
            public WallOutline(Block block, ICoreClientAPI client) : base(block) { this.client = client; }

            public void RenderSelectionBoxes(BlockSelection selection, RenderBoxDelegate draw)
            {
                if (RenderGuest(client.World, selection, draw)) return;
                Cuboidf[] boxes = block.GetSelectionBoxes(client.World.BlockAccessor, selection.Position);
                if (boxes == null) return;
                bool part = block.DoPartialSelection(client.World, selection.Position);
                float width = 1.6f * client.Settings.Float["wireframethickness"];
                Vec4f colour = block.GetSelectionColor(client, selection.Position);
                for (int i = 0; i < boxes.Length; i++)
                    if ((!part || i == selection.SelectionBoxIndex) && decorBoxType?.IsInstanceOfType(boxes[i]) != true) draw(boxes[i], width, colour);
            }

            static readonly Type decorBoxType = AccessTools.TypeByName("Vintagestory.API.Common.DecorSelectionBox");
        }

        public override void Dispose()
        {
            // Only the last active instance clears the shared state: wall type reset so a later
            // Start searches again, and a new cache to drop old entries.
            if (active && --users == 0) {
                harmony?.UnpatchAll(PatchId);
                harmony = null;
                wallType = null;
                cache = new ConditionalWeakTable<IBlockAccessor, LastWall>();
            }
            base.Dispose();
        }
    }
}
