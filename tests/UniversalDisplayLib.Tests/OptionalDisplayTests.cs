/*
 * Tests placing held items as displays through the optional placement feature, both as ground
 * piles from a companion ground display mod and as items embedded in chiselled blocks through a
 * shelf behaviour. Each test builds a fresh host with Start, which enables the companion mods by
 * id, writes the optional config before the mods load and stands the player near Floor. Helpers
 * build top-face selections, look up a pile above a block, read the surfaces a display offers and
 * read the held stack size. Tests drive input by key, mouse and Interact calls, or by server
 * commands, then check server blocks, client config, spawned drops and command replies.
 */
using System;
using System.IO;
using System.Linq;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class OptionalDisplayTests
    {
        /// <summary>
        /// Folder under the test output directory that serves as the asset folder for the companion
        /// mods.
        /// </summary>
        static readonly string Others = Path.Combine(AppContext.BaseDirectory, "othermods");
        /// <summary>
        /// Every test builds on this block; the player stands at z 12.5, so Floor is within reach,
        /// and its south neighbour is nearer still.
        /// </summary>
        static readonly BlockPos Floor = new BlockPos(10, 5, 10);

        // The game with the companion mods enabled by id (their assets from the OtherMods stand-in) and an optional displayplacement.json.
        static GameHost Start(string config = null, bool ground = true, bool chiseled = false, bool pileAssets = true)
        {
            // TestGame.Start runs this callback before the host starts, so the config file and the
            // extra mods are in place when the mod systems load.
            var game = TestGame.Start(g =>
            {
                g.PlayerUid = Guid.NewGuid().ToString(); // the placement debounce and toggle state are kept per player uid for the process
                // When no config is given, nothing is written here; the toggle test then finds the
                // file present after start, with the default place key.
                if (config != null) File.WriteAllText(Path.Combine(g.ConfigFolder, "displayplacement.json"), config);
                // With pileAssets false the ground mod gets no asset folder, which the revert test
                // uses to reach the no-pile error reply.
                if (ground) g.AddMod(new HostMod { Id = "grounddisplay", Assembly = typeof(GroundDisplay.GroundDisplayModSystem).Assembly, Namespace = "GroundDisplay", Folder = pileAssets ? Others : null });
                if (chiseled) g.AddMod(new HostMod { Id = "chiseledblockdisplay", Assembly = typeof(ChiseledBlockDisplay.ChiseledBlockDisplayModSystem).Assembly, Namespace = "ChiseledBlockDisplay", Folder = Others });
            });
            // The chiselled command test moves the player to (30, 6, 30) to get the too-far reply,
            // then back to this spot.
            game.SetPlayerPos(10.5, 6, 12.5);
            return game;
        }

        // A chiselled block at pos filled with stone below height (in voxels), as the chisel leaves it; the client gets its tree.
        internal static BlockEntityChisel Chiseled(GameHost game, BlockPos pos, int height)
        {
            // Places the chisel block first, because the cast on the next line needs its block
            // entity to exist.
            game.PlaceBlock("udtest:chiseled", pos);
            var be = (BlockEntityChisel)game.BlockEntity(pos);
            // Adds the cube's block id to the material list, so that material index 0, used by
            // SetVoxel below, refers to it.
            be.BlockIds.Add(game.Block("udtest:cube").Id);
            // Fills the lowest height layers over the full 16 by 16 footprint; height 8 gives a
            // half-high top at y 0.5, and 16 a full block.
            for (int x = 0; x < 16; x++) for (int y = 0; y < height; y++) for (int z = 0; z < 16; z++) be.SetVoxel(x, y, z, 0);
            // Marks the block dirty and then pumps, so the client has the updated tree before the
            // helper returns.
            be.MarkDirty(true);
            game.Pump();
            return be;
        }

        /// <summary>
        /// A hit at the centre of the top face; y defaults to 1 for a full block, and tests pass
        /// 0.5 for the top of an 8-voxel chiselled block.
        /// </summary>
        static BlockSelection Top(BlockPos pos, double y = 1) => new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, y, 0.5) };

        /// <summary>
        /// Yields null unless the block at pos has a pile code, so Assert.Null(Pile(...)) means
        /// that no pile stands there.
        /// </summary>
        static BEUniversalDisplay Pile(GameHost game, BlockPos pos) =>
            DisplayPlacementSystem.IsPile(game.ServerWorld.BlockAccessor.GetBlock(pos).Code) ? game.BlockEntity(pos) as BEUniversalDisplay : null;

        // The surfaces of the placed items a display offers for selection.
        static int[] Surfaces(BEUniversalDisplay display) => display.GetSelectionBoxes().OfType<CuboidfWithId>()
            .Select(b => DisplaySlotId.Decode(b.Id)).Where(d => d?.IsPlacedItem == true).Select(d => d.SurfaceIndex).ToArray();

        /// <summary>
        /// Size of the stack in the server player's active hotbar slot, used to check how many
        /// items a placement took.
        /// </summary>
        static int Held(GameHost game) => game.ServerPlayer.InventoryManager.ActiveHotbarSlot.StackSize;

        [Fact]
        public void J25_shift_right_click_places_a_ground_display_holding_the_item()
        {
            // The place key is given with spaces and in upper case; the client config reads back
            // "Shift", so the value is trimmed and normalised.
            using var game = Start("{ \"Enabled\": true, \"PlaceKey\": \" SHIFT \" }");
            Assert.True(game.ServerWorld.Config.GetBool("displayplacement-enabled"));
            Assert.Equal("Shift", game.ClientWorld.Config.GetString("displayplacement-placekey"));
            game.PlaceBlock("udtest:cube", Floor);
            game.GiveItem("udtest:jar", 3);
            game.KeyDown(GlKeys.ShiftLeft);
            // Interact returns true only when the click was handled, here by placing a pile on the
            // block above Floor.
            Assert.True(game.Interact(Top(Floor)));
            Assert.Equal("jar", Pile(game, Floor.UpCopy()).Inventory.First(s => !s.Empty).Itemstack.Collectible.Code.Path);
            // One of the three jars went into the pile.
            Assert.Equal(2, Held(game));
        }

        [Fact]
        public void J25_toggle_hotkey_G_and_right_click_place_on_the_aimed_face_a_side_face_giving_a_wall_display()
        {
            using var game = Start();
            // Without a config file the place key defaults to Toggle, and the file is written out.
            Assert.Equal("Toggle", game.ServerWorld.Config.GetString("displayplacement-placekey"));
            Assert.True(File.Exists(Path.Combine(game.ConfigFolder, "displayplacement.json")));
            game.PlaceBlock("udtest:cube", Floor);
            game.GiveItem("udtest:jar", 3);
            // Aims at the south face, so a placement goes into the neighbouring block at z 11.
            game.Aim = new BlockSelection { Position = Floor.Copy(), Face = BlockFacing.SOUTH, HitPosition = new Vec3d(0.5, 0.5, 1) };
            // Before the toggle is on, a right click is not handled.
            Assert.False(game.MouseDown(EnumMouseButton.Right));
            Assert.True(game.KeyDown(GlKeys.G));
            game.KeyUp(GlKeys.G);
            Assert.Equal(Lang.Get("universaldisplaylib:displayplacement-place-on"), game.IngameErrors.Last().Text);
            Assert.True(game.MouseDown(EnumMouseButton.Right));
            // A pile on a side face offers one surface with an index above 0, the wall surface,
            // while a top placement below gives surface 0.
            Assert.True(Surfaces(Pile(game, Floor.AddCopy(BlockFacing.SOUTH))).Single() > 0);
            Assert.Equal(2, Held(game));
            game.Aim = Top(Floor);
            Assert.True(game.MouseDown(EnumMouseButton.Right));
            Assert.Equal(0, Surfaces(Pile(game, Floor.UpCopy())).Single());
            Assert.True(game.KeyDown(GlKeys.G));
            game.KeyUp(GlKeys.G);
            Assert.Equal(Lang.Get("universaldisplaylib:displayplacement-place-off"), game.IngameErrors.Last().Text);
            // Once the toggle is off, the click is not handled, so two of the three jars remain
            // spent.
            Assert.False(game.MouseDown(EnumMouseButton.Right));
            Assert.Equal(1, Held(game));
        }

        [Fact]
        public void J25_enabled_false_places_nothing()
        {
            // Enabled false reaches the client config and turns placement off, even with a place
            // key set.
            using var game = Start("{ \"Enabled\": false, \"PlaceKey\": \"Shift\" }");
            Assert.False(game.ClientWorld.Config.GetBool("displayplacement-enabled"));
            game.PlaceBlock("udtest:cube", Floor);
            game.GiveItem("udtest:jar", 3);
            game.KeyDown(GlKeys.ShiftLeft);
            game.Interact(Top(Floor));
            Assert.Null(Pile(game, Floor.UpCopy()));
            // Nothing was taken from the hand.
            Assert.Equal(3, Held(game));
        }

        [Fact]
        public void J26_grounddisplay_revert_breaks_every_loaded_pile_and_counts_them()
        {
            // The config sets only the place key, and placement still works, so Enabled is on when
            // left out.
            using var game = Start("{ \"PlaceKey\": \"Shift\" }");
            game.GiveItem("udtest:jar", 3);
            game.KeyDown(GlKeys.ShiftLeft);
            foreach (var pos in new[] { Floor, Floor.AddCopy(1, 0, 0) })
            {
                game.PlaceBlock("udtest:cube", pos);
                game.Interact(Top(pos));
                System.Threading.Thread.Sleep(160); // a second click within 150 ms (real time) counts as the same one
            }
            // The revert command runs on the server and replaces every loaded pile, reporting how
            // many it broke.
            var result = game.Command("/grounddisplay revert", EnumAppSide.Server);
            Assert.Equal(Lang.Get("universaldisplaylib:cmd-grounddisplay-reverted", 2), result.StatusMessage);
            Assert.Null(Pile(game, Floor.UpCopy()));
            Assert.Null(Pile(game, Floor.AddCopy(1, 1, 0)));
            // Each pile drops the one jar it held, giving two server-side jar drops.
            Assert.Equal(2, game.SpawnedItems.Count(i => i.Side == EnumAppSide.Server && i.Stack.Collectible.Code.Path == "jar"));
            Assert.All(game.SpawnedItems, i => Assert.Equal("jar", i.Stack.Collectible.Code.Path)); // only what the piles held

            // A second host whose ground mod has no pile assets, so revert has no pile block to
            // act on and replies with an error.
            using var bare = Start(pileAssets: false);
            result = bare.Command("/grounddisplay revert", EnumAppSide.Server);
            Assert.Equal(EnumCommandStatus.Error, result.Status);
            Assert.Equal(Lang.Get("universaldisplaylib:cmd-grounddisplay-nopile"), result.StatusMessage);
        }

        [Fact]
        public void J27_item_on_a_chiselled_top_is_stored_in_its_behaviour_meshed_boxed_guarded_and_dropped_on_break()
        {
            // Enables both companion mods and builds a half-high chiselled block.
            using var game = Start("{ \"PlaceKey\": \"Shift\" }", chiseled: true);
            var server = Chiseled(game, Floor, 8);
            // Lets the client mesh the chisel block, so ownMeshes counts only the block's own
            // meshes before an item is added.
            game.Step(100);
            int ownMeshes = game.BlockMeshes[Floor].Meshes.Count;
            game.GiveItem("udtest:jar", 3);
            game.KeyDown(GlKeys.ShiftLeft);
            // Aims at the half-high top; the item is then stored in the chisel block itself, and
            // no pile appears above it.
            Assert.True(game.Interact(Top(Floor, 0.5)));
            game.KeyUp(GlKeys.ShiftLeft);
            game.Step(100);
            Assert.Null(Pile(game, Floor.UpCopy()));
            Assert.Equal(2, Held(game));
            var tree = new TreeAttribute();
            server.ToTreeAttributes(tree);
            // The server's saved tree carries the stored item under its own sub-tree.
            Assert.NotNull(tree.GetTreeAttribute("chiseledBlockDisplay"));
            var client = (BlockEntityChisel)game.BlockEntity(Floor, EnumAppSide.Client);
            Assert.False(client.GetBehavior<BEBehaviorChiselShelf>().Display.Inventory.Empty);
            // The client adds at least one mesh for the embedded item on top of the block's own.
            Assert.True(game.BlockMeshes[Floor].Meshes.Count > ownMeshes);
            var boxes = game.ClientWorld.BlockAccessor.GetBlock(Floor).GetSelectionBoxes(game.ClientWorld.BlockAccessor, Floor);
            // The item's selection box starts at y 0.5, the top of the 8 filled layers.
            var item = boxes.OfType<CuboidfWithId>().Single(b => b.Id?.StartsWith("embedded:") == true);
            Assert.Equal(0.5f, item.Y1, 3);

            // Layer 7 is the top filled layer; chiselling the voxel under the item at the centre
            // is refused with a message, and the voxel stays filled.
            client.UpdateVoxel(game.Player, game.Player.InventoryManager.ActiveHotbarSlot, new Vec3i(8, 7, 8), BlockFacing.UP, true);
            Assert.Equal(Lang.Get("universaldisplaylib:displayplacement-chisel-item"), game.IngameErrors.Last().Text);
            Assert.NotEqual(0, client.Voxels[8, 7, 8]);
            // The same edit at a corner, away from the item, goes through and leaves the voxel
            // empty.
            client.UpdateVoxel(game.Player, game.Player.InventoryManager.ActiveHotbarSlot, new Vec3i(0, 7, 0), BlockFacing.UP, true);
            Assert.Equal(0, client.Voxels[0, 7, 0]);

            // In someone else's claim, a height edit on the embedded item is refused, as a turn is.
            var display = server.GetBehavior<BEBehaviorChiselShelf>().Display;
            // Finds the slot id under which the item is stored, which the height calls take as a
            // key.
            string stored = ((InventoryInfinite)display.Inventory).SlotsByslotId.Single(e => !e.Value.Empty).Key;
            // A claim by another player around Floor, with the privileges cut down to useblock
            // only.
            game.Claims.Add(Floor.AddCopy(-2, -2, -2), Floor.AddCopy(2, 2, 2), "someone-else");
            game.Privileges.Remove("*");
            game.Privileges.Add("useblock");
            // The height change is refused, and the chosen height keeps its value of 0.
            Assert.False(display.AdjustStoredItemHeight(stored, false, 0f, game.ServerPlayer));
            Assert.Equal(0f, display.ChosenHeightVoxels(stored));
            // Clears the claim and restores all privileges so that the break below is allowed.
            game.Claims.All.Clear();
            game.Privileges.Add("*");

            game.Aim = null;
            game.Break(Floor);
            // Breaking the chisel block drops the one jar it stored.
            Assert.Equal(1, game.SpawnedItems.Count(i => i.Side == EnumAppSide.Server && i.Stack.Collectible.Code.Path == "jar"));
        }

        [Fact]
        public void J27_a_ground_pile_on_a_chiselled_top_stays_selectable_through_it()
        {
            using var game = Start("{ \"PlaceKey\": \"Shift\" }");
            // A full-height chiselled block with only the ground mod enabled, so the item goes
            // into a pile on the block above.
            Chiseled(game, Floor, 16);
            game.GiveItem("udtest:jar", 3);
            game.KeyDown(GlKeys.ShiftLeft);
            game.Interact(Top(Floor));
            game.KeyUp(GlKeys.ShiftLeft);
            Assert.NotNull(Pile(game, Floor.UpCopy()));
            var ba = game.ClientWorld.BlockAccessor;
            // The chisel block offers a guest box for the pile above it; the id carries the 0,1,0
            // offset, and its bottom sits at y 1.
            var guest = ba.GetBlock(Floor).GetSelectionBoxes(ba, Floor).OfType<CuboidfWithId>().Single(b => b.Id?.StartsWith("guest:0,1,0:") == true);
            Assert.Equal(1f, guest.Y1, 3);
            // Slot 1 is separate from the slot the jars were given in, and the interaction below
            // puts the jar back into the hotbar.
            game.SelectHotbarSlot(1);
            // Clicking through the guest box reaches the pile and takes its jar back.
            Assert.True(game.Interact(new BlockSelection { Position = Floor.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1.1, 0.5), SelectionBoxId = guest.Id }));
            Assert.True(Pile(game, Floor.UpCopy())?.Inventory.Empty ?? true);
            // All three jars are back in the hotbar, in whatever slots they landed.
            Assert.Equal(3, game.ServerPlayer.InventoryManager.Hotbar.Sum(s => s.Itemstack?.Collectible.Code.Path == "jar" ? s.StackSize : 0));
        }

        [Fact]
        public void J28_chiseledblockdisplay_test_places_the_held_item_and_revert_drops_what_is_stored()
        {
            // Only the chiselled display mod, so the commands act on chisel blocks alone.
            using var game = Start(ground: false, chiseled: true);
            var shelf = Chiseled(game, Floor, 8).GetBehavior<BEBehaviorChiselShelf>();
            game.PlaceBlock("udtest:cube", Floor.AddCopy(1, 0, 0));
            game.GiveItem("udtest:jar", 3);
            // Local helpers: Reply runs a server command and returns its status text; Text builds
            // a localised reply for the chiselled display command.
            string Reply(string line) => game.Command(line, EnumAppSide.Server).StatusMessage;
            string Text(string key) => Lang.Get("universaldisplaylib:cmd-chiseledblockdisplay-" + key);

            game.Aim = Top(Floor, 0.5);
            // The test command places the held item on the aimed chisel top, as a click would, and
            // takes one jar.
            Assert.Equal(Text("test-placed"), Reply("/chiseledblockdisplay test"));
            Assert.Equal(2, Held(game));
            Assert.False(shelf.Display.Inventory.Empty);
            game.SetPlayerPos(30, 6, 30);
            Assert.Equal(Lang.Get("universaldisplaylib:cmd-toofar"), Reply("/chiseledblockdisplay test"));
            game.SetPlayerPos(10.5, 6, 12.5);
            game.Aim = Top(Floor.AddCopy(1, 0, 0));
            // A plain cube is not a chisel block, so the command refuses it.
            Assert.Equal(Text("test-notchiselled"), Reply("/chiseledblockdisplay test"));
            game.Aim = new BlockSelection { Position = Floor.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.2, 0.5, 0.2) };
            game.SelectHotbarSlot(1);
            // Slot 1 holds nothing, so there is no item to place.
            Assert.Equal(Text("test-noitem"), Reply("/chiseledblockdisplay test"));

            // Lang.Get is called here without arguments, so the placeholder is filled by hand;
            // revert drops the one stored jar.
            Assert.Equal(Text("reverted").Replace("{0}", "1"), Reply("/chiseledblockdisplay revert"));
            Assert.True(shelf.Display.Inventory.Empty);
            Assert.Equal(1, game.SpawnedItems.Count(i => i.Stack.Collectible.Code.Path == "jar"));
            // A second revert finds nothing stored and reports 0.
            Assert.Equal(Text("reverted").Replace("{0}", "0"), Reply("/chiseledblockdisplay revert"));
        }
    }
}
