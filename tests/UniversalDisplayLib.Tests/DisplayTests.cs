/*
 * Plays a player through putting, taking, stacking, aiming and clicking on display blocks, and
 * reads back the server inventory, client selection boxes, collision boxes, ghost state, ingame
 * errors and log lines. Helpers find a box by its id among the client block's selection boxes, aim
 * the player at it and interact, while the server's slots are read by id through
 * InventoryInfinite. Pad ids follow the "0-x-z" form, upper slots of a column append -1 and -2,
 * and an item's own box is its slot id prefixed with "p-". Refused actions shown here still return
 * true from Interact and leave their reason as an ingame error code.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// The main display's spot in every case; other blocks are placed relative to it.
        /// </summary>
        static readonly BlockPos At = new BlockPos(10, 5, 10);

        /// <summary>
        /// Box ids in selection order at pos (At when null); a box that is not a CuboidfWithId
        /// gives null in its place.
        /// </summary>
        static string[] Ids(GameHost game, BlockPos pos = null)
            => game.ClientWorld.BlockAccessor.GetBlock(pos ?? At).GetSelectionBoxes(game.ClientWorld.BlockAccessor, pos ?? At).Select(b => (b as CuboidfWithId)?.Id).ToArray();

        // The player's aim on the client's box with this id (pad "0-x-z", item "p-...", a filler's "guest:..."), hitting its top centre.
        internal static BlockSelection Sel(GameHost game, string id, BlockPos pos = null)
        {
            pos ??= At;
            var boxes = game.ClientWorld.BlockAccessor.GetBlock(pos).GetSelectionBoxes(game.ClientWorld.BlockAccessor, pos);
            // The index is found so that the BlockSelection carries both the box id and its
            // matching position in the list.
            int i = Array.FindIndex(boxes, b => (b as CuboidfWithId)?.Id == id);
            Assert.True(i >= 0, "no box " + id);
            var b = boxes[i];
            // The same object is stored as game.Aim and returned, so later wheel, key and render
            // input use this aim, and a caller who edits its HitPosition moves the aim too.
            return game.Aim = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP, SelectionBoxId = id, SelectionBoxIndex = i, HitPosition = new Vec3d((b.X1 + b.X2) / 2, b.Y2, (b.Z1 + b.Z2) / 2) };
        }

        // A click on a box that is not in the list (a pane of a block whose shape gives no pane boxes).
        static bool Click(GameHost game, BlockPos pos, string id) => game.Interact(new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5), SelectionBoxId = id });

        /// <summary>
        /// The cast throws if the block entity at that spot is some other type.
        /// </summary>
        static BEUniversalDisplay Be(GameHost game, BlockPos pos = null) => (BEUniversalDisplay)game.BlockEntity(pos ?? At);

        /// <summary>
        /// Reads only the display at At; slots are looked up by their id string through
        /// InventoryInfinite's indexer.
        /// </summary>
        static ItemSlot Slot(GameHost game, string id) => ((InventoryInfinite)Be(game).Inventory)[id];

        /// <summary>
        /// The server player's active hotbar slot: puts draw from it and taken items return to it.
        /// </summary>
        static ItemSlot Held(GameHost game) => game.ServerPlayer.InventoryManager.ActiveHotbarSlot;

        /// <summary>
        /// Block code on the chosen side, so server and client worlds can be compared.
        /// </summary>
        static string Code(GameHost game, BlockPos pos, EnumAppSide side = EnumAppSide.Server) => game.WorldOf(side).BlockAccessor.GetBlock(pos).Code?.ToString();

        // One wheel notch while holding a key, with the aim on a pad.
        static void Wheel(GameHost game, string pad, GlKeys key)
        {
            Sel(game, pad);
            game.KeyDown(key);
            Assert.True(game.Wheel(1));
            game.KeyUp(key);
        }

        [Fact]
        public void J4_put_stores_one_item_in_the_pad_slot_with_sound_and_audit_line()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            // Three given, so one put should leave two in hand.
            game.GiveItem("udtest:smallbox", 3);
            Assert.True(game.Interact(Sel(game, "0-4-4")));   // the pending turn it carries: AdjustTests.J7
            Assert.Equal("udtest:smallbox", Slot(game, "0-4-4").Itemstack?.Collectible.Code.ToString());
            Assert.Equal((1, 2), (Slot(game, "0-4-4").StackSize, Held(game).StackSize));
            // The put's sound is played on the server side.
            Assert.Contains(game.Sounds, s => s.Side == EnumAppSide.Server);
            Assert.Contains(game.LogLines, l => l.Contains("[Server Audit] Player put 1xudtest:smallbox into window storage at 10, 5, 10, slot 0-4-4."));
        }

        [Fact]
        public void J4_put_refuses_too_large_items_out_of_bounds_spots_and_full_pads()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            game.GiveItem("udtest:crate");
            // The crate is refused as too large, yet Interact still reports the click as handled.
            Assert.True(game.Interact(Sel(game, "0-7-7")));
            game.GiveItem("udtest:smallbox", 2);
            // Pad 0-0-0 is refused as out of bounds.
            Assert.True(game.Interact(Sel(game, "0-0-0")));
            // The first put here succeeds; the second is refused because the pad is full, leaving
            // one of the two boxes in hand.
            game.Interact(Sel(game, "0-4-4"));
            Assert.True(game.Interact(Sel(game, "0-4-4")));
            Assert.Equal(1, Held(game).StackSize);
            Assert.Equal(new[] { "0-4-4" }, ((InventoryInfinite)Be(game).Inventory).SlotsByslotId.Where(p => !p.Value.Empty).Select(p => p.Key));
            // Error codes appear in the order of the three refusals.
            Assert.Equal(new[] { "toolarge", "outofbounds", "shelffull" }, game.IngameErrors.Select(e => e.Code));

            // Beside a box at 0-8-12 (6 to 10): overlaps on either side are refused, a flush neighbour fits, and the ghost agrees.
            game.GiveItem("udtest:smallbox", 4);
            // With the 4-voxel box centred on its pad, pad 11 spans 9 to 13 and pad 5 spans 3 to
            // 7, both cutting into 6 to 10; pad 4 spans 2 to 6 and only touches it.
            game.Interact(Sel(game, "0-8-12"));
            // A rendered frame lets the ghost renderer evaluate the new aim before Allowed is
            // read.
            bool GhostAllows(string pad) { Sel(game, pad); game.RenderFrame(); return PlacementGhostRenderer.Active.Allowed; }
            Assert.Equal((false, false, true), (GhostAllows("0-11-12"), GhostAllows("0-5-12"), GhostAllows("0-4-12")));
            foreach (var pad in new[] { "0-11-12", "0-5-12", "0-4-12" }) game.Interact(Sel(game, pad));
            // Order() sorts the keys, so the check does not depend on dictionary order; only the
            // flush neighbour joined the first box.
            Assert.Equal(new[] { "0-4-12", "0-8-12" }, ((InventoryInfinite)Be(game).Inventory).SlotsByslotId.Where(p => p.Key.EndsWith("-12") && !p.Value.Empty).Select(p => p.Key).Order());
            // Both overlaps are refused with the same shelffull code as a full pad.
            Assert.Equal(new[] { "shelffull", "shelffull" }, game.IngameErrors.Skip(3).Select(e => e.Code));
        }

        [Fact]
        public void J5_J6_take_gives_one_item_back_unscaled_and_untilted_the_column_moves_down_and_removeWhenEmpty_goes()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            game.GiveItem("udtest:plate", 3);
            // A scale notch and a tilt notch on the still-empty pad; the items put afterwards
            // carry them as udScale and udTiltX.
            Wheel(game, "0-4-4", GlKeys.AltLeft);
            Wheel(game, "0-4-4", GlKeys.Y);
            // Three puts on one pad fill its column in order: 0-4-4, then 0-4-4-1, then 0-4-4-2.
            for (int i = 0; i < 3; i++) game.Interact(Sel(game, "0-4-4"));
            Assert.False(Slot(game, "0-4-4-2").Empty); // J6: a stackable item goes on top of its column
            var bottom = Slot(game, "0-4-4").Itemstack.Attributes;
            Assert.True(bottom.HasAttribute("udScale") && bottom.HasAttribute("udTiltX"));
            // Taking through the bottom item's box.
            Assert.True(game.Interact(Sel(game, "p-0-4-4")));
            var back = Held(game).Itemstack;
            Assert.Equal(1, back.StackSize);
            // The returned stack has the scale and both tilt attributes removed, so it stacks like
            // a fresh item again.
            Assert.False(back.Attributes.HasAttribute("udScale") || back.Attributes.HasAttribute("udTiltX") || back.Attributes.HasAttribute("udTiltZ"));
            // The column drops: the bottom and -1 stay filled and -2 empties, so the items above
            // moved down a place.
            Assert.Equal((false, false, true), (Slot(game, "0-4-4").Empty, Slot(game, "0-4-4-1").Empty, Slot(game, "0-4-4-2").Empty));
            game.SelectHotbarSlot(1);
            // The selection boxes follow the column: -1's item box remains and -2's is gone.
            Assert.Contains("p-0-4-4-1", Ids(game));
            Assert.DoesNotContain("p-0-4-4-2", Ids(game));

            var other = At.AddCopy(2, 0, 0);
            // shelfremove is removed once its only item is taken.
            game.PlaceBlock("udtest:shelfremove", other);
            game.GiveItem("udtest:smallbox");
            game.Interact(Sel(game, "0-4-4", other));
            Assert.True(game.Interact(Sel(game, "p-0-4-4", other)));
            // Block id 0 in both worlds once the single box is taken.
            Assert.Equal((0, 0), (game.ServerWorld.BlockAccessor.GetBlock(other).Id, game.ClientWorld.BlockAccessor.GetBlock(other).Id));
        }

        [Fact]
        public void J6_free_stacking_on_a_placed_item_needs_space_and_the_top_goes_first()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:freeshelf", At);
            game.GiveItem("udtest:smallbox", 4);
            game.Interact(Sel(game, "0-4-4"));
            // Putting on the item's own box stacks freely on top of it, into 0-4-4-1.
            Assert.True(game.Interact(Sel(game, "p-0-4-4")));
            Assert.False(Slot(game, "0-4-4-1").Empty);
            // A second free stack on the bottom item is refused (freestackfit), so two of the four
            // stay in hand.
            Assert.True(game.Interact(Sel(game, "p-0-4-4")));
            Assert.Equal(2, Held(game).StackSize);
            game.SelectHotbarSlot(1);
            // Taking the bottom item while another rests on it is refused (freestackoccupied), and
            // the bottom slot stays filled.
            Assert.True(game.Interact(Sel(game, "p-0-4-4")));
            Assert.False(Slot(game, "0-4-4").Empty);
            Assert.Equal(new[] { "freestackfit", "freestackoccupied" }, game.IngameErrors.Select(e => e.Code));
            // The top comes off first, emptying 0-4-4-1.
            Assert.True(game.Interact(Sel(game, "p-0-4-4-1")));
            Assert.True(Slot(game, "0-4-4-1").Empty);
        }

        [Fact]
        public void J6_stack_snap_hotkey_reaches_the_server_and_centres_a_free_stack_on_its_support()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:freeshelf", At);
            game.GiveItem("udtest:smallbox", 4);
            game.Interact(Sel(game, "0-4-4"));
            // U turns snapping on for this player on the server, reached through a StackSnapPacket
            // on the udstacksnap channel as the log shows.
            Assert.True(game.KeyDown(GlKeys.U));
            game.KeyUp(GlKeys.U);
            Assert.True(StackSnap.IsOn(game.ServerWorld, game.ServerPlayer));
            Assert.Contains(game.LogLines, l => l.Contains("StackSnapPacket on udstacksnap"));
            var sel = Sel(game, "p-0-4-4");
            sel.HitPosition.X += 0.05;                   // unsnapped this lands at x 5
            // 0.05 is 0.8 of a voxel off the box's centre; with snap on, the item still stacks
            // into 0-4-4-1.
            Assert.True(game.Interact(sel));
            Assert.False(Slot(game, "0-4-4-1").Empty);
            // The registered hotkey turns snapping back off.
            game.PressHotKey(StackSnap.HotKeyCode);
            Assert.False(StackSnap.IsOn(game.ServerWorld, game.ServerPlayer));
        }

        [Fact]
        public void J9_selection_has_pads_and_item_boxes_and_collision_follows_the_open_group()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            game.GiveItem("udtest:smallbox");
            game.Interact(Sel(game, "0-4-4"));
            // After a put, both the pad and the item's own box stay selectable.
            Assert.Contains("0-4-4", Ids(game));
            Assert.Contains("p-0-4-4", Ids(game));

            var win = At.UpCopy(2);
            game.PlaceBlock("udtest:collidewindow", win);
            // Each collision box becomes "Z1-Z2", joined with spaces in list order.
            string Collision() => string.Join(" ", game.ServerWorld.BlockAccessor.GetBlock(win).GetCollisionBoxes(game.ServerWorld.BlockAccessor, win).Select(b => b.Z1 + "-" + b.Z2));
            // One full-depth box, plus a 1/16-thick box from 0.5 to 0.5625 while the pane is shut.
            Assert.Equal("0-1 0.5-0.5625", Collision());
            Assert.True(Click(game, win, "pane0"));
            // Opening takes time; after stepping, the second box spans 0 to 0.5 instead.
            game.Step(1000);
            Assert.Equal("0-1 0-0.5", Collision());
        }

        [Fact]
        public void J9_a_display_taller_than_its_cell_places_fillers_that_reach_the_owner_and_go_with_it()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:tallshelf", At);
            // Fillers appear only after the host is stepped, then on both sides.
            game.Step(200);
            var above = At.UpCopy();
            Assert.Equal((AutoBoxes.FillerCode, AutoBoxes.FillerCode), (Code(game, above), Code(game, above, EnumAppSide.Client)));
            game.GiveItem("udtest:smallbox");
            // The filler's box id is "guest:", the offset 0,-1,0 from the filler down to its
            // owner, then the owner's pad 1-4-4; the put lands in the owner's slot of that id.
            Assert.True(game.Interact(Sel(game, "guest:0,-1,0:1-4-4", above)));
            Assert.False(Slot(game, "1-4-4").Empty);
            game.Break(At);
            game.Step(200);
            // Breaking the owner clears the filler in both worlds.
            Assert.Equal((0, 0), (game.ServerWorld.BlockAccessor.GetBlock(above).Id, game.ClientWorld.BlockAccessor.GetBlock(above).Id));
        }

        [Fact]
        public void J10_block_info_names_the_aimed_item_with_its_size_and_the_pane_state()
        {
            using var game = TestGame.Start();
            string Info(BlockPos pos) => game.ClientWorld.BlockAccessor.GetBlock(pos).GetPlacedBlockInfo(game.ClientWorld, pos, game.Player);
            game.PlaceBlock("udtest:shelf", At);
            game.GiveItem("udtest:smallbox");
            // One scale notch before the put makes the stored item report 105%.
            Wheel(game, "0-4-4", GlKeys.AltLeft);
            game.Interact(Sel(game, "0-4-4"));
            // Block info names whichever item the aim rests on, so the item box is aimed first.
            Sel(game, "p-0-4-4");
            Assert.Contains("Small box", Info(At));
            Assert.Contains("Size: 105%", Info(At));

            var win = At.UpCopy(2);
            game.PlaceBlock("udtest:collidewindow", win);
            Assert.StartsWith("Closed", Info(win));
            Click(game, win, "pane0");
            Assert.StartsWith("Open", Info(win));
        }

        [Fact]
        public void J13_losing_the_block_below_breaks_a_needsSupport_display_and_empties_a_supportPerSurface_one()
        {
            using var game = TestGame.Start(g => ConfigTests.WriteConfig(g, "{ \"PrecisePlacement\": false }"));
            // Pads follow the highest box under their whole width: the step's top reaches 5.6 voxels, under pad 6 (5.5 to 6.5) but not its middle.
            var step = At.AddCopy(4, 0, 0);
            game.PlaceBlock("udtest:step", step.DownCopy());
            game.PlaceBlock("udtest:supportshelf", step);
            game.Step(100);
            // Keyed by box id; a repeated id would make ToDictionary throw.
            var pads = game.ClientWorld.BlockAccessor.GetBlock(step).GetSelectionBoxes(game.ClientWorld.BlockAccessor, step).OfType<CuboidfWithId>().ToDictionary(b => b.Id);
            Assert.Equal(pads["0-5-0"].Y1, pads["0-6-0"].Y1);
            Assert.True(pads["0-6-0"].Y1 > pads["0-7-0"].Y1);

            var other = At.AddCopy(2, 0, 0);
            game.PlaceBlock("udtest:candle", At.DownCopy());
            game.PlaceBlock("udtest:candle", other.DownCopy());
            game.PlaceBlock("udtest:supportshelf", At);
            game.PlaceBlock("udtest:surfaceshelf", other);
            game.GiveItem("udtest:smallbox", 2);
            game.Interact(Sel(game, "0-4-4"));
            Assert.True(Be(game, other).TryPutAt(game.ServerPlayer, new Vec3d(0.5, 0, 0.5), 0)); // as a wall-display mod puts
            // With a candle below each, neither display breaks and nothing is dropped.
            game.Step(1100);
            Assert.Equal(("udtest:supportshelf", 0), (Code(game, At), game.SpawnedItems.Count));
            // Both supports are removed.
            game.Break(At.DownCopy());
            game.Break(other.DownCopy());
            game.Step(1100);
            // The needsSupport display is gone on both sides.
            Assert.Equal(("game:air", "game:air"), (Code(game, At), Code(game, At, EnumAppSide.Client)));
            Assert.Equal("udtest:surfaceshelf", Code(game, other));
            Assert.True(Be(game, other).Inventory.Empty);
            // One box was dropped from each display.
            Assert.Equal(2, game.SpawnedItems.Count(i => i.Stack.Collectible.Code.ToString() == "udtest:smallbox"));
        }

        [Fact]
        public void J14_a_chiselled_item_on_a_locking_surface_cannot_be_taken()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:lockshelf", At);
            game.GiveItem("udtest:microblock");
            Assert.True(game.Interact(Sel(game, "0-4-4")));
            // The take is handled, but the item stays on the display and the hand stays empty.
            Assert.True(game.Interact(Sel(game, "p-0-4-4")));
            Assert.False(Slot(game, "0-4-4").Empty);
            Assert.True(Held(game).Empty);
            var error = Assert.Single(game.IngameErrors);
            Assert.Equal(("displaylocked", Lang.Get("universaldisplaylib:item-locked")), (error.Code, error.Text));
        }
    }
}
