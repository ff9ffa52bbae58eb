using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Lumos.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;
using VSSiding;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class CompatibilityTests
    {
        /// <summary>
        /// The wall is placed directly above the shelf, so an item lifted on the shelf reaches up
        /// into the wall's cell.
        /// </summary>
        static readonly BlockPos Shelf = new BlockPos(10, 5, 10), Wall = new BlockPos(10, 6, 10);
        /// <summary>
        /// Folder next to the test binaries that holds the other mods' assets.
        /// </summary>
        static readonly string Others = Path.Combine(AppContext.BaseDirectory, "othermods");

        // Another mod enabled by id: the ModSystems of its stand-in's namespace, its assets from the OtherMods output.
        static HostMod Mod(string id, Type system, string folder = null) => new HostMod { Id = id, Assembly = system.Assembly, Namespace = system.Namespace, Folder = folder };

        // A small box put on the shelf's middle pad lifted 8 voxels (32 Shift+wheel notches): its top reaches 4 voxels into the wall's cell.
        static void PutLifted(GameHost game)
        {
            game.GiveItem("udtest:smallbox");
            // The returned selection is dropped; the call is made only to aim at the pad for the
            // Interact below.
            DisplayTests.Sel(game, "0-7-7", Shelf);
            game.KeyDown(GlKeys.ShiftLeft);
            for (int n = 0; n < 32; n++) game.Wheel(1);
            game.KeyUp(GlKeys.ShiftLeft);
            Assert.True(game.Interact(game.Aim));
        }

        [Fact]
        public void J29_an_item_reaching_into_a_siding_wall_is_selected_used_shown_and_broken_through_it_and_wall_boxes_are_cached()
        {
            // Only VSSiding is added; its assets come from the othermods folder.
            using var game = TestGame.Start(g => g.AddMod(Mod("vssiding", typeof(SidingModSystem), Others)));
            game.PlaceBlock("udtest:shelf", Shelf);
            game.PlaceBlock("vssiding:sidingwall", Wall);
            game.SetPlayerPos(10.5, 5, 12.5);
            PutLifted(game);
            var ba = game.ClientWorld.BlockAccessor;
            var wall = ba.GetBlock(Wall);
            // The wall exposes a guest box for the shelf's item. Its id carries the offset from
            // the wall to the shelf (0,-1,0) and the item's own box id. Its Y range 0 to 0.25 is
            // the 4 of 16 voxels that reach into the wall's cell.
            var guest = wall.GetSelectionBoxes(ba, Wall).OfType<CuboidfWithId>().Single(b => b.Id == "guest:0,-1,0:p-0-7-7");
            Assert.Equal((0f, 0.25f), (guest.Y1, guest.Y2));

            var sel = DisplayTests.Sel(game, guest.Id, Wall);
            var info = wall.GetPlacedBlockInfo(game.ClientWorld, Wall, game.Player);
            Assert.Contains("Small box", info);
            // Looking at the wall gives exactly the shelf's description, so the text is forwarded
            // rather than built separately.
            Assert.Equal(ba.GetBlock(Shelf).GetPlacedBlockInfo(game.ClientWorld, Shelf, game.Player), info);
            // Using the guest box acts on the shelf: the box returns to the player's hand and the
            // shelf's inventory is left empty.
            Assert.True(game.Interact(sel));
            Assert.Equal("smallbox", game.ServerPlayer.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.Path);
            Assert.True(((BEUniversalDisplay)game.BlockEntity(Shelf)).Inventory.Empty);

            PutLifted(game);
            DisplayTests.Sel(game, guest.Id, Wall);
            // Breaking the wall while aimed at the guest box breaks the shelf instead. The wall
            // stays, the shelf's cell holds block id 0, and the box is recorded as a drop.
            game.Break(Wall);
            Assert.Equal("sidingwall", game.ServerWorld.BlockAccessor.GetBlock(Wall).Code.Path);
            Assert.Equal(0, game.ServerWorld.BlockAccessor.GetBlock(Shelf).Id);
            Assert.Contains(game.SpawnedItems, i => i.Stack.Collectible.Code.Path == "smallbox");

            // A gap-shifted wall collides with its own box plus the shifted panel, merged once.
            SidingModSystem.SetGapShift(Wall, 0.25, 0);
            var boxes = wall.GetCollisionBoxes(ba, Wall);
            // A second call returns the same array instance, so the merged boxes are cached rather
            // than rebuilt.
            Assert.Same(boxes, wall.GetCollisionBoxes(ba, Wall));
            // The X1 values 0 and 0.25 are the wall's own box followed by the panel shifted by the
            // 0.25 gap.
            Assert.Equal(new[] { 0f, 0.25f }, boxes.Select(b => b.X1));
        }

        [Fact]
        public void J30_an_embedded_lamp_is_not_dimmed_by_its_chiselled_block_in_either_illuminator_and_clutter_unloads_with_empty_meshes()
        {
            // Both mods are loaded into one game. ChiseledBlockDisplay takes its assets from
            // othermods, while Lumos is given no folder.
            using var game = TestGame.Start(g => g.AddMod(Mod("chiseledblockdisplay", typeof(ChiseledBlockDisplay.ChiseledBlockDisplayModSystem), Others)).AddMod(Mod("lumos", typeof(LumosModSystem))));
            game.SetPlayerPos(10.5, 6, 12.5);
            game.Block("udtest:chiseled").LightAbsorption = 3; // chiselled from a material that absorbs light
            BlockPos lamp = Shelf, plain = Shelf.AddCopy(4, 0, 0);
            foreach (var pos in new[] { lamp, plain }) OptionalDisplayTests.Chiseled(game, pos, 8);
            game.GiveItem("udtest:glowstone");
            // The lamp is aimed at from above while glowstone is held, and the server command then
            // acts on that aimed block.
            game.Aim = new BlockSelection { Position = lamp.Copy(), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5) };
            Assert.Equal(EnumCommandStatus.Success, game.Command("/chiseledblockdisplay test", EnumAppSide.Server).Status);

            var light = new ChunkIlluminator(game.ServerWorld.BlockAccessor);
            var lumos = game.Server.ModLoader.GetModSystem<LumosModSystem>().Illuminator;
            // Worked numbers: a source of 14 gives 14 at the lamp and 11 at the plain block, which
            // absorbs 3. A Lumos ray of strength 10 lights the lamp to 9 and the plain block to 6.
            foreach (var (pos, absorbed) in new[] { (lamp, 0), (plain, 3) })
            {
                light.CollectLightValuesForLightSource(pos.X, pos.InternalY, pos.Z, 14);
                Assert.Equal(14 - absorbed, light.GetBlockLight(pos.X, pos.InternalY, pos.Z));
                lumos.ProcessRay(new LumosRay { OriginX = pos.X + 0.5f, OriginY = pos.Y + 0.5f, OriginZ = pos.Z + 0.5f, DirY = 1, Strength = 10 });
                Assert.Equal(9 - absorbed, lumos.Lit[pos]);
            }

            // Leaving the world: a clutter block whose mesh cache holds an empty entry still releases its meshes.
            var clutter = new BlockShapeFromAttributes();
            var mesh = new MeshData(4, 6);
            // The cache dictionary is read by reflection through the guard's first field, so the
            // test can seed an entry whose value is null.
            var cache = (Dictionary<string, MeshData>)ShapeCacheExitGuard.CacheFields[0].GetValue(clutter);
            cache["full"] = mesh;
            cache["empty"] = null;
            clutter.OnUnloaded(game.Client);
            // The mesh's vertex array is cleared, showing the null entry did not stop the full
            // mesh from being released.
            Assert.Null(mesh.xyz);
        }

        // A loaded assembly stays loaded, so "without the other mods" is a game in a process of its own (AbsentMods.Main below).
        [Fact]
        public void Without_VSSiding_and_Lumos_their_compatibility_systems_start_and_do_nothing()
        {
            // The child process runs this assembly with dotnet, which enters AbsentMods.Main. All
            // output is read before WaitForExit so a full pipe can't stall the child.
            var run = Process.Start(new ProcessStartInfo("dotnet", "\"" + typeof(CompatibilityTests).Assembly.Location + "\"") { RedirectStandardOutput = true });
            var lines = run.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("other mods loaded: False", lines);
            // The "Mod systems:" line appears twice, and each time it names all three
            // compatibility systems.
            Assert.Equal(2, lines.Count(l => l.Contains("Mod systems:") && new[] { "SidingStackSelection", "SidingBoxCompatibility", "LumosDisplayCompatibility" }.All(l.Contains)));
            // Fails on any error log line, any reported patch, or any mention of Siding or Lumos
            // outside a "Mod systems:" line; since && binds tighter than ||, the exception applies
            // only to that last check.
            Assert.DoesNotContain(lines, l => l.Contains(" Error]") || l.Contains("patched: True") || (l.Contains("Siding") || l.Contains("Lumos")) && !l.Contains("Mod systems:"));
        }
    }

    // The test assembly's entry point: a game started and left with no other mod loaded, printing its log and what got patched.
    static class AbsentMods
    {
        /// <summary>
        /// Disposes the game before printing, so the log lines printed include those written during
        /// shutdown.
        /// </summary>
        static void Main()
        {
            var game = TestGame.Start();
            game.Dispose();
            foreach (var line in game.LogLines) Console.WriteLine(line);
            foreach (var id in new[] { "universaldisplaylib.siding-stack-selection", "universaldisplaylib.siding-combined-boxes", "universaldisplaylib.lumos-display-light" })
                Console.WriteLine(id + " patched: " + Harmony.HasAnyPatches(id));
            // Types are looked up by name with throwOnError false, so the check reports False
            // instead of failing when neither assembly is loaded.
            Console.WriteLine("other mods loaded: " + AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetType("VSSiding.SidingWallBlock", false) != null || a.GetType("Lumos.Core.LumosChunkIlluminator", false) != null));
        }
    }
}
