/*
 * Tests window displays: panes opening and closing in order, blocked sweeps, latching, weather
 * layers on glass, wind sounds and rocking, and haunt effects. Window starts a host, optionally
 * writes a config, stands the player north of At, places the window and lets 100 ms pass. Click
 * interacts with the north face through a selection box id naming a pane or pad. State is read
 * from the server entity's saved tree, where paneStates keeps one character per pane and '1' means
 * open, and through reflection into the display's fields, properties and static sets. The static
 * PaneChanged event is unhooked in finally blocks, because handlers outlive each host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class WindowTests
    {
        static readonly BlockPos At = new BlockPos(10, 5, 10);

        static GameHost Window(string code = "udtest:window-closed", string config = null)
        {
            var game = TestGame.Start(g => { if (config != null) ConfigTests.WriteConfig(g, config); });
            // z 8 is two blocks north of At, so the player faces the north face that Click hits.
            game.SetPlayerPos(10.5, 5, 8);
            game.PlaceBlock(code, At);
            game.Step(100);
            return game;
        }

        /// <summary>
        /// Each click hits the middle of the north face and selects its target only through boxId.
        /// </summary>
        static bool Click(GameHost game, string boxId) => game.Interact(new BlockSelection { Position = At.Copy(), Face = BlockFacing.NORTH, HitPosition = new Vec3d(0.5, 0.5, 0.5), SelectionBoxId = boxId });

        static BEUniversalDisplay Be(GameHost game, EnumAppSide side = EnumAppSide.Server) => (BEUniversalDisplay)game.BlockEntity(At, side);

        static ITreeAttribute Saved(GameHost game)
        {
            var tree = new TreeAttribute();
            Be(game).ToTreeAttributes(tree);
            return tree;
        }

        /// <summary>
        /// Null until a pane has changed, so callers compare against "00" through the ?? operator.
        /// </summary>
        static string Panes(GameHost game) => Saved(game).GetString("paneStates");

        // The display's own (internal) state, read as the renderers read it.
        static T Get<T>(BEUniversalDisplay be, string name)
        {
            // Static is included so that a null instance reads the static sets through Set below.
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var field = typeof(BEUniversalDisplay).GetField(name, all);
            // Looks for a field first and falls back to a property of the same name.
            return (T)(field != null ? field.GetValue(be) : typeof(BEUniversalDisplay).GetProperty(name, all).GetValue(be));
        }

        internal static BlockEntityAnimationUtil Anim(BEUniversalDisplay be) => Get<BlockEntityAnimationUtil>(be, "animUtil");

        [Fact]
        public void J20_clicking_a_pane_opens_and_shuts_it_with_animation_variant_event_and_sound()
        {
            using var game = Window();
            var changes = new List<(int, bool)>();
            // The event is static and fires on both sides, so only server-side changes are
            // recorded.
            Action<BEUniversalDisplay, int, bool> heard = (be, pane, open) => { if (be.Api == game.Server) changes.Add((pane, open)); };
            BEUniversalDisplay.PaneChanged += heard;
            try
            {
                Assert.True(Click(game, "pane1"));          // needsOpen 0: the right pane waits for the left one
                // Clicking pane 1 while pane 0 is shut is handled but opens nothing.
                Assert.Equal("00", Panes(game) ?? "00");
                Assert.True(Click(game, "pane0"));
                game.Step(100);
                Assert.Equal("10", Panes(game));
                // The open box is the pane's held end pose, though its last key comes before the animation's last key frame.
                Assert.Equal(1.0625f, Be(game).GetSelectionBoxes().OfType<CuboidfWithId>().Single(b => b.Id == "pane0").Z2, 3);
                // Opening swaps the block to its open variant on both sides.
                Assert.Equal(("udtest:window-open", "udtest:window-open"), (game.ServerWorld.BlockAccessor.GetBlock(At).Code.ToString(), game.ClientWorld.BlockAccessor.GetBlock(At).Code.ToString()));
                Assert.Contains("openleft", Anim(Be(game, EnumAppSide.Client)).activeAnimationsByAnimCode.Keys);
                Assert.Contains(game.Sounds, s => s.Side == EnumAppSide.Client && s.Location.ToString() == "game:sounds/block/door-open");
                // Only pane 0 is reported, because the refused pane 1 click fired nothing.
                Assert.Equal(new[] { (0, true) }, changes);

                Click(game, "pane1");
                Assert.Equal("11", Panes(game));
                // After this click pane 1 is already shut ("10"), and pane 0 follows once a second
                // has passed ("00"), as the event order below shows.
                Click(game, "pane0");                        // ordered closing: the dependent shuts first, then pane 0
                Assert.Equal("10", Panes(game));
                game.Step(1000);
                Assert.Equal("00", Panes(game));
                Assert.Equal(new[] { (0, true), (1, true), (1, false), (0, false) }, changes);
                // With every pane shut, the block is back to its closed variant.
                Assert.Equal("udtest:window-closed", game.ServerWorld.BlockAccessor.GetBlock(At).Code.ToString());
                game.Step(100);
                Assert.Contains("closeleft", Anim(Be(game, EnumAppSide.Client)).activeAnimationsByAnimCode.Keys);

                Click(game, "pane0");
                Click(game, "pane1");
                // After 1.5 s both panes are still open.
                game.Step(1500);
                Assert.Equal("11", Panes(game));
                game.Step(700);                               // autoCloseSeconds 2
                // After 2.2 s pane 1 has closed by itself while pane 0 is still open.
                Assert.Equal("10", Panes(game));
            }
            finally { BEUniversalDisplay.PaneChanged -= heard; }
        }

        [Fact]
        public void J20_a_block_in_the_sweep_refuses_opening_and_closing()
        {
            using var game = Window();
            // The open pane sweeps into the block to the south (z + 1), so a shelf there blocks
            // it.
            var south = At.AddCopy(0, 0, 1);
            game.PlaceBlock("udtest:shelf", south);
            Click(game, "pane0");
            Assert.Equal("00", Panes(game) ?? "00");
            // The refusal is reported with the reach-blocked error code.
            Assert.Contains(game.IngameErrors, e => e.Code == "reach-blocked");
            game.Break(south);
            Click(game, "pane0");
            Assert.Equal("10", Panes(game));
            // With the pane open, the same shelf now blocks closing, with its own error code.
            game.PlaceBlock("udtest:shelf", south);
            Click(game, "pane0");
            Assert.Equal("10", Panes(game));
            Assert.Contains(game.IngameErrors, e => e.Code == "reach-closeblocked");
        }

        /// <summary>
        /// Holds left control only for the one click.
        /// </summary>
        static void CtrlClick(GameHost game, string boxId)
        {
            game.KeyDown(GlKeys.ControlLeft);
            Click(game, boxId);
            game.KeyUp(GlKeys.ControlLeft);
        }

        [Fact]
        public void J21_ctrl_click_latches_a_shut_window_and_only_its_owner_unlatches()
        {
            using var game = Window();
            Click(game, "pane0");
            // Latching an open window is refused, and nothing is latched.
            CtrlClick(game, "pane0");
            Assert.Contains(game.IngameErrors, e => e.Code == "latch-shutfirst");
            Assert.False(Saved(game).GetBool("latched"));
            Click(game, "pane0");
            game.Step(1000);

            CtrlClick(game, "pane0");
            var tree = Saved(game);
            Assert.True(tree.GetBool("latched"));
            // The latch records the uid of the player who set it.
            Assert.Equal(game.PlayerUid, tree.GetString("latchedBy"));
            Assert.Contains(game.Sounds, s => s.Side == EnumAppSide.Server && s.Location.ToString() == BEUniversalDisplay.LatchSound && s.Pitch == 1f);
            Click(game, "pane0");
            Assert.Single(game.IngameErrors, e => e.Code == "latched" && e.Text == "This is latched shut"); // the server's, not the client's too
            Assert.Equal("00", Panes(game));

            game.PlayerUid = "someone-else";
            // Another uid with only useblock cannot lift the latch, and the message names the
            // latching player.
            game.Privileges.Clear();
            game.Privileges.Add("useblock");
            CtrlClick(game, "pane0");
            Assert.Contains(game.IngameErrors, e => e.Code == "latched-notyours" && e.Text.Contains(game.PlayerName));
            Assert.True(Saved(game).GetBool("latched"));

            // With uid host-player-uid and the build privilege the latch comes off, and the pane
            // opens again.
            game.PlayerUid = "host-player-uid";
            game.Privileges.Add("build");
            CtrlClick(game, "pane0");
            Assert.False(Saved(game).GetBool("latched"));
            Click(game, "pane0");
            Assert.Equal("10", Panes(game));
        }

        /// <summary>
        /// Sets the weather values directly on both sides, so the client's glass layers follow
        /// without waiting for sync.
        /// </summary>
        static void Weather(GameHost game, float temperature, float precipitation, float wind = 0)
        {
            foreach (var api in new HostApiBase[] { game.Server, game.Client })
            {
                var ws = api.ModLoader.GetModSystem<WeatherSystemBase>();
                ws.Temperature = temperature;
                ws.Precipitation = precipitation;
                ws.WindStrength = wind;
            }
        }

        // The game's loop: ticks and render frames in turn.
        static void Play(GameHost game, int ms)
        {
            // Steps 50 ms at a time, each step followed by a render frame; an ms that is not a
            // multiple of 50 rounds up, so 20 ms still gets one step.
            for (int t = 0; t < ms; t += 50)
            {
                game.Step(50);
                game.RenderFrame(0.05f);
            }
        }

        // The admin saves the config: both sides re-read it.
        static void Config(GameHost game, string json)
        {
            ConfigTests.WriteConfig(game, json);
            // Sends the config-saved event to the server and then to the client, and lets 100 ms
            // pass so both apply it.
            game.PushEvent("configlib:universaldisplaylib:config-saved");
            game.PushEvent("configlib:universaldisplaylib:config-saved", null, EnumAppSide.Client);
            game.Step(100);
        }

        static int Drawn(GameHost game)
        {
            // Five frames of half a second each, to give the layer renderer time to draw.
            for (int i = 0; i < 5; i++) game.RenderFrame(0.5f);
            // Counts renders at the AfterOIT stage, which the test below expects to be 0 once
            // every layer is switched off.
            return game.Client.Render.Rendered.Count(r => r.Stage == EnumRenderStage.AfterOIT);
        }

        [Fact]
        public void J22_frost_snow_rain_and_storm_grime_build_on_exposed_glass_and_each_switch_stops_its_layer()
        {
            using var game = Window("udtest:glasswindow");
            // Marks a temporal storm as active on the client, which the grime layer needs.
            var storm = game.Client.ModLoader.GetModSystem<SystemTemporalStability>().StormData;
            storm.nowStormActive = true;
            storm.stormActiveTotalDays = 100;
            storm.stormGlitchStrength = 0.9f;
            // Frost and snow need the cold, and rain below needs the warmth.
            Weather(game, -15, 0.8f);
            game.Step(12500);
            var be = Be(game, EnumAppSide.Client);
            // Converts the level fields to int, whatever numeric type they are stored as.
            int Level(string name) => Convert.ToInt32(Get<object>(be, name));
            Assert.True(Level("FrostTarget") > 0 && Level("SnowTarget") > 0 && Level("GrimeTarget") > 0);
            Assert.NotEmpty(Get<System.Collections.IList>(be, "LayerPieces"));
            // The static Layered set lists the displays that carry weather layers.
            Assert.Contains(be, Get<HashSet<BEUniversalDisplay>>(null, "Layered"));
            Assert.True(Drawn(game) > 0);
            Assert.True(Drawn(game) > 0);                   // still on: a failing frame turns the renderer off
            Assert.DoesNotContain(game.LogLines, l => l.Contains("failed and is off"));

            // At 10 degrees with the same precipitation, rain drops build on the glass.
            Weather(game, 10, 0.8f);
            game.Step(1500);
            Assert.True(Level("DropLevel") > 0);
            Assert.True(Drawn(game) > 0);

            // Turns all four weather switches off, then brings back the frost weather.
            Config(game, "{ \"FrostOnWindows\": false, \"SnowOnWindows\": false, \"RainOnWindows\": false, \"StormGrimeOnWindows\": false }");
            Weather(game, -15, 0.8f);
            game.Step(12500);
            Drawn(game);
            // The targets drop to 0 for frost, rain and grime once their switches are off.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { "FrostTarget", "DropLevel", "GrimeTarget" }.Select(Level));
            Assert.True(Get<float>(be, "SnowShown") > 0 && Get<float>(be, "GrimeShown") > 0);   // still fading out, but not drawn
            Assert.Equal(0, Drawn(game));
        }

        /// <summary>
        /// Reads one of the display's static sets, using Get with a null instance.
        /// </summary>
        static HashSet<BEUniversalDisplay> Set(string name) => Get<HashSet<BEUniversalDisplay>>(null, name);

        // Creaks and rattles the client plays for the server's WindSoundPacket (the pane's own sway creaks carry 10 blocks, these 16 and 12).
        static int Creaks(GameHost game) => game.Sounds.Count(s => s.Location.Path.StartsWith("sounds/block/creak/") && s.Range == 16f);
        static int Rattles(GameHost game) => game.Sounds.Count(s => s.Location.Path == "sounds/block/barrel" && s.Range == 12f);

        // Plays while listening: WindSounds lets at most 6 wind sounds through per wall-clock second, and a game second
        // passes here in a few milliseconds, so once 3 were played (one window makes at most 4 a game second) the next
        // game second waits for the next wall second.
        static void Listen(GameHost game, int ms, Func<bool> enough = null)
        {
            // The per-second counter that WindSounds keeps as a private static.
            var played = typeof(WindSounds).GetField("playedThisSecond", BindingFlags.NonPublic | BindingFlags.Static);
            // Advances one game second per loop and stops early once enough returns true.
            for (int t = 0; t < ms && enough?.Invoke() != true; t += 1000)
            {
                long second = Environment.TickCount64 / 1000;
                while ((int)played.GetValue(null) > 2 && Environment.TickCount64 / 1000 == second) System.Threading.Thread.Sleep(20);
                Play(game, 1000);
            }
        }

        [Fact]
        public void J23_wind_at_an_exposed_window_creaks_rattles_and_rocks_its_panes()
        {
            // Rocking is off from the start, so the first part hears sound without sway.
            using var game = Window("udtest:glasswindow", "{ \"WindRocking\": false }");
            // Full wind with no rain and a mild temperature.
            Weather(game, 10, 0, 1f);
            Listen(game, 15000, () => Creaks(game) > 0 && Rattles(game) > 0);
            var be = Be(game, EnumAppSide.Client);
            // The sounds come from the server's WindSoundPacket, not from the client alone.
            Assert.Contains(game.LogLines, l => l.Contains("Server sends WindSoundPacket"));
            Assert.True(Creaks(game) > 0 && Rattles(game) > 0);
            Assert.DoesNotContain(be, Set("Wobbling"));          // WindRocking off
            // The window is listed as shut in the wind.
            Assert.Contains(be, Set("ShutInWind"));

            // An empty config brings back the defaults, under which the panes rock.
            Config(game, "{ }");
            Play(game, 3000);
            Assert.Contains(be, Set("Wobbling"));
            Assert.Contains(Anim(be).animator.Animations, a => a.Animation.Code == "openleft" && a.CurrentFrame > 0);   // shut, yet swaying
            Assert.Equal("00", Panes(game));
            // Latching the window moves it from the rocking set to the latched set.
            CtrlClick(game, "pane0");
            Play(game, 3000);
            Assert.DoesNotContain(be, Set("Wobbling"));
            Assert.Contains(be, Set("LatchedInWind"));
            CtrlClick(game, "pane0");

            // A frequency of 0 stops the creaks, while rocking stays off.
            Config(game, "{ \"WindWindowFrequency\": 0, \"WindRocking\": false }");
            Play(game, 1000);
            // Clears sounds only after a second has passed, so that nothing played before the
            // change is counted.
            game.Sounds.Clear();
            Listen(game, 12000);
            Assert.Equal(0, Creaks(game));
            Assert.True(Rattles(game) > 0);                      // rattles keep their own pace
        }

        [Fact]
        public void J24_haunts_slam_creak_open_slowly_and_float_props()
        {
            using var game = Window("udtest:glasswindow");
            var be = Be(game);
            // A fixed seed keeps the haunt choices the same on every run.
            var rnd = new Random(7);
            // A creak haunt runs on the server and plays a wood creak there.
            Assert.True(be.HauntCreak(rnd));
            Assert.Contains(game.Sounds, s => s.Side == EnumAppSide.Server && s.Location.Path.StartsWith("sounds/block/creak/woodcreak"));

            Assert.True(be.Haunt(rnd, 500));
            Assert.False(be.HauntRattle(rnd, 2));             // one haunt at a time
            Play(game, 300);
            // The slow haunt opens a pane, with a long creak on the client.
            Assert.Contains("1", Panes(game));
            Assert.Contains(game.Sounds, s => s.Side == EnumAppSide.Client && s.Location.Path.StartsWith("sounds/block/creak/woodcreak_long"));
            Play(game, 3000);
            // After 3 s the pane has shut again with a slam heard at range 48.
            Assert.Equal("00", Panes(game));
            Assert.Contains(game.Sounds, s => s.Location.ToString() == BEUniversalDisplay.SlamSound && s.Range == 48f);

            game.Sounds.Clear();
            var seen = new List<bool>();
            // Records the open flag of each pane change on this display only.
            Action<BEUniversalDisplay, int, bool> heard = (d, pane, open) => { if (d == be) seen.Add(open); };
            BEUniversalDisplay.PaneChanged += heard;
            try
            {
                Assert.True(be.HauntRattle(rnd, 2));
                Play(game, 2000);
            }
            finally { BEUniversalDisplay.PaneChanged -= heard; }
            // A rattle with count 2 opens and shuts a pane twice.
            Assert.Equal(new[] { true, false, true, false }, seen);
            Assert.Equal("00", Panes(game));
            // Adds up to 7 server slams, counting the earlier haunt's slam together with the
            // rattle's.
            Assert.Equal(1 + 4 + 2, game.Sounds.Count(s => s.Side == EnumAppSide.Server && s.Location.ToString() == BEUniversalDisplay.SlamSound));

            CtrlClick(game, "pane0");
            // With the window latched, every haunt is refused.
            Assert.False(be.Haunt(rnd, 500));
            Assert.False(be.HauntRattle(rnd, 2));
            Assert.False(Be(game, EnumAppSide.Client).HauntCreak(rnd));    // server only

            // A shelf two blocks east, as a display without panes.
            var shelfAt = new BlockPos(12, 5, 10);
            game.PlaceBlock("udtest:shelf", shelfAt);
            var shelf = (BEUniversalDisplay)game.BlockEntity(shelfAt);
            Assert.False(shelf.HauntCreak(rnd));               // cannot open
            Assert.False(shelf.HauntFloat(rnd, 1000));         // nothing to float
            game.GiveItem("udtest:smallbox", 2);
            foreach (var pad in new[] { "0-4-4", "0-10-10" })
                game.Interact(new BlockSelection { Position = shelfAt.Copy(), Face = BlockFacing.UP, SelectionBoxId = pad, HitPosition = new Vec3d(0.5, 0.5, 0.5) });
            // Passing true lets the float start, while the following call without it is refused.
            Assert.True(shelf.HauntFloat(rnd, 1000, true));
            Assert.False(shelf.HauntFloat(rnd, 1000));
            Play(game, 300);
            var floating = Get<System.Collections.IDictionary>((BEUniversalDisplay)game.BlockEntity(shelfAt, EnumAppSide.Client), "_floatingSlots");
            // After 300 ms the client shows both items floating.
            Assert.Equal(2, floating.Count);
            Play(game, 2000);
            // After two more seconds a thud is heard.
            Assert.Contains(game.Sounds, s => s.Location.ToString() == "game:sounds/thud");
            // Floating can then start again.
            Assert.True(shelf.HauntFloat(rnd, 1000));
        }
    }
}
