/*
 * Places items on a shelf beside a positioned player and measures what the client draws and
 * reports: mesh bounds, render matrices, selection boxes, light, particles and spoilage rates. Put
 * and Adjust step the host after each change so the client has rebuilt the block before ItemBounds
 * reads the item's mesh. Other cases read the server entity's saved tree through ToTreeAttributes,
 * the stored measured sizes through a private static field, or a drawer's animated renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class MeshTests
    {
        static readonly BlockPos At = new BlockPos(10, 5, 10);

        /// <summary>
        /// The player stands beside the shelf; the caller owns and disposes the returned host.
        /// </summary>
        static GameHost Shelf()
        {
            var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            game.SetPlayerPos(10.5, 5, 12.5);
            return game;
        }

        /// <summary>
        /// The hit is always the block centre; the named box decides what is used.
        /// </summary>
        static BlockSelection Sel(string id) => new BlockSelection { Position = At, HitPosition = new Vec3d(0.5, 0.5, 0.5), Face = BlockFacing.UP, SelectionBoxId = id };

        static void Put(GameHost game, string code, string pad)
        {
            game.GiveItem(code);
            Assert.True(game.Interact(Sel(pad)));
            // Stepping lets the client rebuild the block's meshes before they are read.
            game.Step(100);
        }

        static BEUniversalDisplay Display(GameHost game, EnumAppSide side = EnumAppSide.Server) => (BEUniversalDisplay)game.BlockEntity(At, side);

        // Min x, y, z then max x, y, z of the first mesh of the block's last tesselation (the item's).
        static float[] ItemBounds(GameHost game)
        {
            var m = game.BlockMeshes[At].Meshes[0];
            // Bounds start at ±9, beyond any block-local vertex, so the first vertex sets each
            // one.
            var b = new float[] { 9, 9, 9, -9, -9, -9 };
            for (int i = 0; i < m.VerticesCount; i++)
                for (int a = 0; a < 3; a++) { b[a] = Math.Min(b[a], m.xyz[i * 3 + a]); b[a + 3] = Math.Max(b[a + 3], m.xyz[i * 3 + a]); }
            return b;
        }

        static ITreeAttribute Tree(GameHost game)
        {
            var tree = new TreeAttribute();
            // A fresh tree filled from the server entity's current state.
            Display(game).ToTreeAttributes(tree);
            return tree;
        }

        static float[] Adjust(GameHost game, GlKeys key)
        {
            game.KeyDown(key);
            // One notch with the key held, then 100 steps so the client redraws; each call builds
            // on all earlier changes.
            Assert.True(game.Wheel(1));
            game.KeyUp(key);
            game.Step(100);
            return ItemBounds(game);
        }

        [Fact]
        public void J11_item_mesh_follows_turn_height_scale_and_tilt_and_its_size_is_measured()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-4-4");
            // Two meshes, one for the shelf and one for the item.
            Assert.Equal(2, game.BlockMeshes[At].Meshes.Count);
            var b = ItemBounds(game);
            // A 4-voxel cube, 3/16 to 7/16 across and 0.5 to 0.75 high, so it rests 8 voxels up.
            Assert.Equal(new[] { 3 / 16f, 0.5f, 3 / 16f, 7 / 16f, 0.75f, 7 / 16f }, b.Select(f => MathF.Round(f, 4)));
            // The client measured the item at 4 voxels each way and sent the size to the server.
            Assert.True(MeasuredItemSizes.TryGet(Display(game).Inventory.First(s => !s.Empty), "shelf", out var size));
            Assert.Equal((4f, 4f, 4f), (size.Width, size.Height, size.Length));
            Assert.Contains(game.LogLines, l => l.Contains("Client sends MeasuredItemSizePacket"));

            // The following adjustments act on the aimed item's box.
            game.Aim = Sel("p-0-4-4");
            // Each result is compared with the one just before it; 0.25 × (0.966 + 0.259) ≈ 0.306
            // for the turned width.
            var turned = Adjust(game, GlKeys.ControlLeft);
            Assert.InRange(turned[3] - turned[0], 0.3f, 0.31f); // 15 degrees: 0.25 * (cos + sin)
            var raised = Adjust(game, GlKeys.ShiftLeft);
            // One raise notch lifts the item's bottom by a quarter voxel.
            Assert.Equal(turned[1] + 0.25f / 16, raised[1], 4);
            var scaled = Adjust(game, GlKeys.AltLeft);
            // Scaling grows the height by more than 0.005.
            Assert.True(scaled[4] - scaled[1] > raised[4] - raised[1] + 0.005f);
            var tilted = Adjust(game, GlKeys.Y);
            // Tilting widens the z extent by more than 0.02.
            Assert.True(tilted[5] - tilted[2] > scaled[5] - scaled[2] + 0.02f);
        }

        [Fact]
        public void J11_measured_sizes_from_clients_are_checked_and_limited_per_player()
        {
            using var game = Shelf();
            // Packets go straight out on the mod's client channel, so the reports are made up
            // rather than measured.
            var channel = (IClientNetworkChannel)game.Client.Network.GetChannel(UniversalDisplayLibMod.ChannelName);
            void Report(string key, float w = 4) => channel.SendPacket(new MeasuredItemSizePacket { Key = key, Width = w, Height = 4, Length = 4 });

            // An unknown item code is not stored.
            Report("udtest:nosuchitem|x|shelf");
            Report("udtest:crate||shelf|");
            // A width of 99 is not stored.
            Report("udtest:crate|x|shelf", 99);
            // 1500 distinct keys sent in one burst.
            for (int i = 0; i < 1500; i++) Report("udtest:crate|k" + i + "|shelf");
            game.Pump();
            // The private static store is read by reflection, as a dictionary.
            var stored = (System.Collections.IDictionary)typeof(MeasuredItemSizes).GetField("sizes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // A burst of 1000 passes (plus the tokens refilled meanwhile at 50 a second); the rest are refused.
            Assert.InRange(Enumerable.Range(0, 1500).Count(i => stored.Contains("udtest:crate|k" + i + "|shelf")), 1000, 1499);
            Assert.False(stored.Contains("udtest:nosuchitem|x|shelf"));
            Assert.False(stored.Contains("udtest:crate|x|shelf"));
        }

        [Fact]
        public void J11_custom_display_shape_and_worn_shape_are_used()
        {
            using var game = Shelf();
            // A block whose shape is given in its attributes alone draws that shape as the shelf draws its own.
            game.Step(100);
            // Vertex count of the plain shelf's single mesh.
            int body = game.BlockMeshes[At].Meshes.Single().VerticesCount;
            game.PlaceBlock("udtest:attrshelf", At.AddCopy(2, 0, 0));
            game.Step(100);
            // The shelf whose shape comes from attributes yields the same count.
            Assert.Equal(body, game.BlockMeshes[At.AddCopy(2, 0, 0)].Meshes.Single().VerticesCount);

            Put(game, "udtest:figurine", "0-4-4");
            var b = ItemBounds(game);
            Assert.Equal(1 / 16f, b[4] - b[1], 3); // the plate shape, not the item's 4-voxel cube

            game.Break(At);
            game.PlaceBlock("udtest:shelf", At);
            // The hat's worn shape is logged with its vertex count and drawn as the second mesh.
            Put(game, "udtest:hat", "0-7-7");
            Assert.Contains(game.LogLines, l => l.Contains("worn shape for udtest:hat") && l.Contains("vertices"));
            Assert.Equal(2, game.BlockMeshes[At].Meshes.Count);

            float PickHeight(string code)
            {
                // Each measure starts from a fresh shelf with the item on pad 0-4-4.
                game.Break(At);
                game.PlaceBlock("udtest:shelf", At);
                Put(game, code, "0-4-4");
                var pick = game.ClientWorld.BlockAccessor.GetBlock(At).GetSelectionBoxes(game.ClientWorld.BlockAccessor, At).OfType<CuboidfWithId>().Single(c => c.Id == "p-0-4-4");
                return pick.Y2 - pick.Y1;
            }
            Assert.Equal(0.25f, PickHeight("udtest:halfclear"), 3); // the visible lower half of its 8-voxel plate (VisibleExtent)
            Assert.Equal(0.25f, PickHeight("udtest:scarf"), 3); // posed on the wearer's Head (ClothingExtent), not its 16-voxel mesh
        }

        sealed class Particles : IAsyncParticleManager
        {
            public IBlockAccessor BlockAccess { get; set; }
            public readonly List<Vec3d> Spawned = new();
            public int Spawn(AdvancedParticleProperties p) { Spawned.Add(p.basePos.Clone()); return 1; }
        }

        [Fact]
        public void J12_glowing_items_light_the_display_particles_spawn_at_the_item_and_spoilage_follows_the_room()
        {
            using var game = Shelf();
            var block = game.Block("udtest:shelf");
            Put(game, "udtest:glowstone", "0-4-4");
            // While the glowstone is shown, the block gives off exactly these light values.
            Assert.Equal(new byte[] { 7, 4, 14 }, block.GetLightHsv(game.ServerWorld.BlockAccessor, At));
            game.SelectHotbarSlot(2);
            // After it is taken back, the light is null or all zeros.
            Assert.True(game.Interact(Sel("p-0-4-4")));
            Assert.True(block.GetLightHsv(game.ServerWorld.BlockAccessor, At)?.Any(v => v != 0) != true);

            Put(game, "udtest:candle", "0-6-6");
            var cblock = game.Block("udtest:shelf", EnumAppSide.Client);
            // The client asks for particle ticks once the candle is shown.
            Assert.True(cblock.ShouldReceiveClientParticleTicks(game.ClientWorld, game.Player, At, out _));
            var particles = new Particles { BlockAccess = game.ClientWorld.BlockAccessor };
            cblock.OnAsyncClientParticleTick(particles, At, 0, 0.1f);
            var p = Assert.Single(particles.Spawned);
            Assert.Equal(At.Y + (8 + 5 + 5) / 16.0, p.Y, 3); // the item's top, then its particle offset
            // The x position falls near the pad rather than the block edge.
            Assert.InRange(p.X - At.X, 0.3, 0.6);

            // A shelf has no panes: stored food spoils at the container's rate. A wall window spoils at the inside room's
            // rate, open; shut in full sun (24) it adds the sun bump of 1.2.
            float Rate() => Display(game).Inventory.GetTransitionSpeedMul(EnumTransitionType.Perish, new ItemStack(game.ServerWorld.GetItem(new AssetLocation("udtest:smallbox"))));
            float shelf = Rate();
            game.Break(At);
            game.PlaceBlock("udtest:window-closed", At);
            game.SelectHotbarSlot(3);
            Assert.True(game.Interact(Sel("pane0")));
            game.Step(3000);
            // Pad ids are read from the window's own boxes, and the middle one is used.
            var pad = Display(game).GetSelectionBoxes().OfType<CuboidfWithId>().Select(c => c.Id).Where(id => id.StartsWith("0-")).ToList();
            Put(game, "udtest:smallbox", pad[pad.Count / 2]);
            // With the pane open, the window's rate matches the shelf's.
            Assert.Equal(shelf, Rate(), 0.001f);
            game.SelectHotbarSlot(4);
            Assert.True(game.Interact(Sel("pane0")));
            game.Step(3000);
            Assert.Equal(shelf * 1.2f, Rate(), 0.001f);
        }

        [Fact]
        public void J17_levitating_item_hovers_and_its_float_tuning_is_set_clamped_and_reset()
        {
            using var game = Shelf();
            Put(game, "udtest:orb", "0-6-6");
            Put(game, "udtest:smallbox", "p-0-6-6");
            // The box above the orb floats: at rest plus the orb's levitateRiseVoxels (3), later bobbing and turning. Checked 2 s in,
            // a whole bob period, where it sits there whether it eased up (placed over 1.5 s of real time after the display's first tick) or not.
            float[] Hover(float dt = 0.7f) { game.RenderFrame(dt); return Assert.Single(game.Client.Render.Rendered, r => r.Stage == EnumRenderStage.Opaque).ModelMatrix.ToArray(); }
            Assert.Equal(At.Y - 6.6f + (8 + 4 + 3) / 16f, Hover(2f)[13], 0.001f);
            for (int i = 0; i < 5; i++) Hover();
            // After more frames, element 0 is no longer 1, so the floating box has turned.
            Assert.NotEqual(1f, Hover()[0], 3);

            game.SelectHotbarSlot(2);
            game.KeyDown(GlKeys.ShiftLeft);
            // Shift-use on the floating item opens the float tuner dialog.
            Assert.True(game.Interact(Sel("p-0-6-6")));
            game.KeyUp(GlKeys.ShiftLeft);
            var tuner = Assert.Single(game.OpenDialogs.OfType<GuiDialogFloatTuner>());
            // Asking for a rise of 99 stores 12.
            tuner.SingleComposer.GetNumberInput("rise").SetValue("99");
            game.Pump();
            var tuning = Tree(game).GetTreeAttribute("floatTuning");
            // floatTuning holds one entry, and its rise is 12.
            Assert.Equal(12f, ((ITreeAttribute)((TreeAttribute)tuning).Single().Value).GetFloat("rise"));

            // Reset removes the whole floatTuning tree.
            tuner.SingleComposer.Buttons[Lang.Get("universaldisplaylib:levitatemenu-reset")]();
            game.Pump();
            Assert.Null(Tree(game).GetTreeAttribute("floatTuning"));

            // On an open drawer, a box that stops floating when the player walks away is drawn in the drawer's animated model.
            var drawer = At.AddCopy(2, 0, 0);
            game.PlaceBlock("udtest:drawer", drawer);
            BlockSelection OnDrawer(string id) => new BlockSelection { Position = drawer, HitPosition = new Vec3d(0.5, 0.5, 0.5), Face = BlockFacing.UP, SelectionBoxId = id };
            // Opens the drawer and waits for it to finish opening.
            Assert.True(game.Interact(OnDrawer("pane0")));
            game.Step(1500);
            foreach (var (code, id) in new[] { ("udtest:orb", "0-6-6"), ("udtest:smallbox", "p-0-6-6") })
            {
                game.GiveItem(code);
                Assert.True(game.Interact(OnDrawer(id)));
                game.Step(100);
            }
            var animated = WindowTests.Anim((BEUniversalDisplay)game.BlockEntity(drawer, EnumAppSide.Client)).renderer;
            // Vertices in the drawer's animated model while the box floats.
            int floating = animated.mtmeshrefOpaque.meshrefs.Sum(m => m.Data.VerticesCount);
            game.SetPlayerPos(10.5, 5, 40);
            game.Step(500);
            Assert.Equal(floating + 24, animated.mtmeshrefOpaque.meshrefs.Sum(m => m.Data.VerticesCount)); // the box's six faces
        }

        [Fact]
        public void J18_ctrl_and_wrench_on_the_swap_point_swaps_the_block_keeping_its_items()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-4-4");
            game.SelectHotbarSlot(1);
            game.GiveItem("udtest:wrench");
            game.KeyDown(GlKeys.ControlLeft);
            Assert.True(game.Interact(Sel("part0")));
            game.KeyUp(GlKeys.ControlLeft);
            Assert.Equal("udtest:shelfalt", game.ServerWorld.BlockAccessor.GetBlock(At).Code.ToString());
            Assert.Equal("udtest:smallbox", Display(game).Inventory.Single(s => !s.Empty).Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void J19_a_legacy_tall_display_without_its_filler_gets_it_on_load()
        {
            using var game = TestGame.Start();
            game.PlaceBlock("udtest:tallshelf", At);
            game.Step(200);
            var above = At.UpCopy();
            // Set to air directly; after 200 steps it is still air, so nothing restores it on its
            // own.
            game.ServerWorld.BlockAccessor.SetBlock(0, above);
            game.Step(200);
            Assert.Equal(0, game.ServerWorld.BlockAccessor.GetBlock(above).Id);
            Display(game).Initialize(game.Server); // loaded from a save made before fillers
            // Re-initialised, it does not restore at once: still air after 1000 steps, the filler
            // back after 2000.
            game.Step(1000);
            Assert.Equal(0, game.ServerWorld.BlockAccessor.GetBlock(above).Id);
            game.Step(1000);
            Assert.Equal(AutoBoxes.FillerCode, game.ServerWorld.BlockAccessor.GetBlock(above).Code.ToString());
        }

        [Fact]
        public void J19_quarter_turn_turns_the_stored_layout()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-4-4");
            var tree = Tree(game);
            // A 90° transform leaves the stored angle at 1.5π.
            Display(game).OnTransformed(game.ServerWorld, tree, 90, null, null, null);
            Assert.Equal(1.5f * MathF.PI, tree.GetFloat("meshAngleRad"), 4);
            // Pasted back (as a schematic would), the box sits at the turned spot.
            Display(game).FromTreeAttributes(tree, game.ServerWorld);
            Display(game).MarkDirty(true);
            game.Step(100);
            var b = ItemBounds(game);
            // Before the turn, the box spanned 3/16 to 7/16 on both x and z; after it, one axis
            // reads 9/16 to 13/16 (16 − 7 = 9), so the smaller of the two minima is 3/16 and the
            // larger is 9/16.
            Assert.Equal(new[] { 3 / 16f, 9 / 16f }, new[] { Math.Min(b[0], b[2]), Math.Max(b[0], b[2]) }.Select(f => MathF.Round(f, 4)));
        }
    }
}
