/*
 * Checks that the mod starts on both server and client: on each side it looks for each type in
 * Systems among the loaded mod systems, confirms they load in ExecuteOrder order, and checks both
 * network channels. It then checks the registered block, block entity and behaviour classes, the
 * client hotkeys, the ignored stack attribute, and one load message per side.
 */
using System;
using System.Linq;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Config;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The mod's own systems, looked up by type on each side.
        /// </summary>
        static readonly Type[] Systems =
        {
            typeof(UniversalDisplayLibMod), typeof(DisplayPlacementSystem), typeof(ChiselShelfSystem), typeof(WindWeather),
            typeof(SidingStackSelection), typeof(SidingBoxCompatibility), typeof(LumosDisplayCompatibility),
        };

        [Fact]
        public void J1_mod_starts_on_both_sides_and_registers_its_parts()
        {
            using var game = TestGame.Start();
            foreach (var api in new HostApiBase[] { game.Server, game.Client })
            {
                var loaded = ((HostModLoader)api.ModLoader).Systems;
                var ours = loaded.Where(s => Systems.Contains(s.GetType())).ToList();
                Assert.Equal(Systems.Length, ours.Count);
                // OrderBy is stable, so the load order passes when it never goes against
                // ExecuteOrder.
                Assert.Equal(ours.OrderBy(s => s.ExecuteOrder()).ToList(), ours);
                Assert.NotNull(api.Network.GetChannel(UniversalDisplayLibMod.ChannelName));
                Assert.NotNull(api.Network.GetChannel("udstacksnap"));
            }
            Assert.Equal(typeof(BlockUniversalDisplay), game.Classes.Blocks["BlockWindowDisplay"]);
            Assert.Equal(typeof(BEUniversalDisplay), game.Classes.BlockEntities["BEUniversalDisplay"]);
            Assert.Equal(typeof(BlockBehaviorDisplaySurfaces), game.Classes.BlockBehaviors["WindowSurfaces"]);
            Assert.Equal(typeof(BlockAutoBoxesFiller), game.Classes.Blocks["UDAutoBoxesFiller"]);
            foreach (var code in new[] { UniversalDisplayLibMod.TurnHotKey, UniversalDisplayLibMod.AdjustModeHotKey, UniversalDisplayLibMod.SizeHotKey, "windowdisplaybox" })
                Assert.NotNull(game.Client.Input.GetHotKeyByCode(code));
            Assert.Contains("udScale", GlobalConstants.IgnoredStackAttributes);
            // One "Mod loaded successfully" line from the server and one from the client.
            Assert.Equal(2, game.LogLines.Count(l => l.Contains("Mod loaded successfully")));
        }
    }
}
