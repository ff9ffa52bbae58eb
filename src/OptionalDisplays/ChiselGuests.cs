/*
 * Lets ground displays standing on a chiselled block be targeted through it. The chiselled block's
 * selection boxes gain the display's boxes, lifted one block and tagged. Prefixes on naming, info,
 * help, interaction and breaking then recognise a tagged box and forward the call to the display
 * block above. Apply and Remove are reference counted around one shared Harmony instance.
 * PileSelection turns a tagged selection into one on the display, and LocalAim limits the text
 * redirections to the local client player's aim.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays
{
    public static class ChiselGuests
    {
        private const string HarmonyId = "grounddisplay.chisel-guests";

        private static Harmony harmony;
        /// <summary>
        /// Number of Apply calls not yet matched by a Remove.
        /// </summary>
        private static int users;
        /// <summary>
        /// Used only by the chiselling check in SelectionPostfix; it stays null where Apply never
        /// sees a client API, and then that check is skipped.
        /// </summary>
        private static ICoreClientAPI capi;

        public static void Apply(ICoreAPI api)
        {
            if (api is ICoreClientAPI client) capi = client;
            // Every call is counted and refreshes capi, but only the first one (users going from 0
            // to 1) creates the Harmony instance and patches.
            if (users++ > 0) return;
            harmony = new Harmony(HarmonyId);

            var getBoxes = typeof(BlockMicroBlock).GetMethod("GetSelectionBoxes", new[] { typeof(IBlockAccessor), typeof(BlockPos) });
            var interact = typeof(BlockChisel).GetMethod("OnBlockInteractStart", new[] { typeof(IWorldAccessor), typeof(IPlayer), typeof(BlockSelection) });
            var broken = typeof(BlockMicroBlock).GetMethod("OnBlockBroken", new[] { typeof(IWorldAccessor), typeof(BlockPos), typeof(IPlayer), typeof(float) });
            var mine = typeof(ChiselGuests);
            // If this group is not applied, the text patches are skipped too, because they only
            // react to the tagged boxes this group adds.
            if (!SafePatch.Group(harmony, api.Logger, "ground items sunk into chiselled tops", "those items can only be aimed at from above",
                SafePatch.After(SafePatch.On(getBoxes, "BlockMicroBlock.GetSelectionBoxes"), mine, nameof(SelectionPostfix)),
                SafePatch.Before(SafePatch.On(interact, "BlockChisel.OnBlockInteractStart"), mine, nameof(InteractPrefix)),
                SafePatch.Before(SafePatch.On(broken, "BlockMicroBlock.OnBlockBroken"), mine, nameof(BrokenPrefix)))) return;

            // Name, info and help of the chiselled block are answered by the
            // guest item when the local player aims at one of its boxes.
            var name = typeof(BlockMicroBlock).GetMethod("GetPlacedBlockName", new[] { typeof(IWorldAccessor), typeof(BlockPos) });
            // Taken from Block, so the patch reaches every block type, and InfoPrefix filters by
            // instance.
            var info = typeof(Block).GetMethod("GetPlacedBlockInfo", new[] { typeof(IWorldAccessor), typeof(BlockPos), typeof(IPlayer) });
            var help = typeof(BlockChisel).GetMethod("GetPlacedBlockInteractionHelp", new[] { typeof(IWorldAccessor), typeof(BlockSelection), typeof(IPlayer) });
            SafePatch.Group(harmony, api.Logger, "the name and help of ground items sunk into chiselled tops", "aiming at one shows the chiselled block's name and help instead of the item's",
                SafePatch.Before(SafePatch.On(name, "BlockMicroBlock.GetPlacedBlockName"), mine, nameof(NamePrefix)),
                SafePatch.Before(SafePatch.On(info, "Block.GetPlacedBlockInfo"), mine, nameof(InfoPrefix)),
                SafePatch.Before(SafePatch.On(help, "BlockChisel.GetPlacedBlockInteractionHelp"), mine, nameof(HelpPrefix)));
        }

        // The guest item the local player aims at in the block at pos, else null.
        private static BlockSelection LocalAim(IWorldAccessor world, BlockPos pos)
        {
            // Only the client knows its own player's aim, so server calls and a null pos keep the
            // original text.
            if (world?.Side != EnumAppSide.Client || pos == null) return null;
            var aimed = (world.Api as ICoreClientAPI)?.World.Player?.CurrentBlockSelection;
            // The aim must be on this very block, not merely on some tagged box elsewhere.
            return aimed?.Position == null || !aimed.Position.Equals(pos) ? null : PileSelection(world, aimed);
        }

        private static bool NamePrefix(IWorldAccessor world, BlockPos pos, ref string __result)
        {
            var aimed = LocalAim(world, pos);
            if (aimed == null) return true;
            // The display block one higher names itself at its own position.
            __result = world.BlockAccessor.GetBlock(aimed.Position).GetPlacedBlockName(world, aimed.Position);
            return false;
        }

        private static bool InfoPrefix(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer forPlayer, ref string __result)
        {
            // The patch sits on the base Block method, so every other block type keeps its own
            // info.
            if (!(__instance is BlockMicroBlock)) return true;
            var aimed = LocalAim(world, pos);
            if (aimed == null) return true;
            __result = world.BlockAccessor.GetBlock(aimed.Position).GetPlacedBlockInfo(world, aimed.Position, forPlayer);
            return false;
        }

        private static bool HelpPrefix(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref WorldInteraction[] __result)
        {
            // Uses the given selection rather than the local aim, so it answers for whichever
            // player is asked about.
            var aimed = PileSelection(world, selection);
            if (aimed == null) return true;
            // A null answer becomes an empty array, so the caller still receives an array.
            __result = world.BlockAccessor.GetBlock(aimed.Position).GetPlacedBlockInteractionHelp(world, aimed, forPlayer) ?? Array.Empty<WorldInteraction>();
            return false;
        }

        public static void Remove()
        {
            // Only the Remove that matches the first Apply unpatches, and the Harmony id limits
            // UnpatchAll to this class's patches.
            if (--users > 0) return;
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            capi = null;
        }

        // A chiselled block also offers the selection boxes of the ground display
        // standing on it, raised by one block and tagged with a prefix that names
        // the offset to the display.
        private static void SelectionPostfix(IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
        {
            try
            {
                // Any missing input leaves the original boxes untouched.
                if (__result == null || pos == null || blockAccessor == null) return;

                // A player who is chiselling gets the block's own shape.
                if (capi != null && GroundStorageHook.IsChiselling(capi.World.Player?.InventoryManager?.ActiveHotbarSlot, capi.World.Player)) return;
                var up = pos.UpCopy();
                var top = blockAccessor.GetBlock(up);
                if (!DisplayPlacementSystem.IsPile(top?.Code)) return;
                // The block above must both be a pile and hold a BEUniversalDisplay, or nothing is
                // added.
                if (!(blockAccessor.GetBlockEntity(up) is BEUniversalDisplay pile)) return;
                var boxes = pile.GetSelectionBoxes();
                if (boxes == null || boxes.Length == 0) return;

                // The getter is asked often: rebuild only when the source boxes change.
                if (cache.TryGetValue(__result, out var built) && built.Item1 == boxes)
                {
                    __result = built.Item2;
                    return;
                }

                // The tag PileSelection later recognises; the 0,1,0 part matches the one-block
                // lift applied below.
                const string prefix = "guest:0,1,0:";
                var list = new List<Cuboidf>(__result);
                for (int i = 0; i < boxes.Length; i++)
                {
                    // A box without an id cannot be traced back to its display, so it is not
                    // offered.
                    if (!(boxes[i] is CuboidfWithId box) || box.Id == null) continue;
                    // Example: a display box with Id "a" spanning Y 0 to 0.25 is added as Y 1 to
                    // 1.25 with Id "guest:0,1,0:a", X and Z unchanged. It comes after all the
                    // block's own boxes, so their indices stay the same.
                    list.Add(new CuboidfWithId(box.X1, box.Y1 + 1, box.Z1, box.X2, box.Y2 + 1, box.Z2)
                    {
                        Id = prefix + box.Id
                    });
                }
                var result = list.ToArray();
                // Keyed on the original array, so the entry is dropped once the game lets go of
                // that array.
                cache.AddOrUpdate(__result, Tuple.Create(boxes, result));
                // Assigned last, so an exception anywhere above leaves the original boxes in
                // place.
                __result = result;
            }
            catch (Exception)
            {
                // Untouched: a glitchy frame beats taking the server down in a patch.
            }
        }

        // The chiselled block's added boxes name their guest; the item sitting
        // there answers to an adjusted copy of that selection, so it serves its
        // own help and interactions for the block one higher.
        private static BlockSelection PileSelection(IWorldAccessor world, BlockSelection sel)
        {
            if (sel?.Position == null) return null;
            string boxId = sel.SelectionBoxId;
            // Without a box id, the index is resolved against the block's full box list, which
            // includes the appended guest boxes.
            if (boxId == null && sel.SelectionBoxIndex >= 0)
            {
                var boxes = world.BlockAccessor.GetBlock(sel.Position)?.GetSelectionBoxes(world.BlockAccessor, sel.Position);
                if (boxes != null && sel.SelectionBoxIndex < boxes.Length) boxId = (boxes[sel.SelectionBoxIndex] as CuboidfWithId)?.Id;
            }
            // Returns null unless GuestSelection accepts the box id and yields the adjusted
            // selection.
            if (!BEUniversalDisplay.GuestSelection(sel, boxId, out var forwarded)) return null;
            var top = world.BlockAccessor.GetBlock(forwarded.Position);
            // The adjusted position must still hold a pile, or the chiselled block keeps the
            // selection.
            return DisplayPlacementSystem.IsPile(top?.Code) ? forwarded : null;
        }

        private static bool InteractPrefix(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            var adjusted = PileSelection(world, blockSel);
            if (adjusted == null) return true;
            // The display's block handles the use, and the chisel's own interaction is skipped.
            __result = world.BlockAccessor.GetBlock(adjusted.Position).OnBlockInteractStart(world, byPlayer, adjusted);
            return false;
        }

        // Built boxes per served array, reused while the display's boxes stay the same array.
        private static readonly ConditionalWeakTable<Cuboidf[], Tuple<Cuboidf[], Cuboidf[]>> cache = new ConditionalWeakTable<Cuboidf[], Tuple<Cuboidf[], Cuboidf[]>>();

        // A break aimed at a guest item breaks the item's block instead of the
        // chiselled one; the server does so only where the player may build.
        private static bool BrokenPrefix(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            var sel = byPlayer?.CurrentBlockSelection;
            // Only a break at the block the player is currently aiming at is redirected.
            if (sel?.Position == null || !sel.Position.Equals(pos)) return true;
            var adjusted = PileSelection(world, sel);
            if (adjusted == null) return true;
            if (world.Side == EnumAppSide.Server && world.Claims.TestAccess(byPlayer, adjusted.Position, EnumBlockAccessFlags.BuildOrBreak) == EnumWorldAccessResponse.Granted)
            {
                // Breaks the display's block with a drop multiplier of 1.
                world.BlockAccessor.BreakBlock(adjusted.Position, byPlayer, 1);
            }
            // Skipped on both sides and even without build access, so this hit never breaks the
            // chiselled block.
            return false;
        }
    }
}
