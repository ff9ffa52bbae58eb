/*
 * Drives a started game host through config edits and checks what the server reloads, sends and
 * keeps. Each case writes universaldisplaylib.json into the host's config folder and raises the
 * config-saved event, carrying the player's uid, on the server or client side. It then steps the
 * host and reads the log for reload notices and PlacementLimitsPacket sends, together with the
 * static rule holders those sends fill. A send count of one means only the send made when the
 * player joined.
 */
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// The exact event name the mod reacts to on both sides; Saved raises it, and J3 also
        /// raises a lookalike under another prefix.
        /// </summary>
        const string SavedEvent = "configlib:universaldisplaylib:config-saved";

        /// <summary>
        /// Replaces the whole file each time, so it works both as TestGame.Start's setup callback
        /// before the world runs and in the middle of a case.
        /// </summary>
        internal static void WriteConfig(GameHost game, string json) => File.WriteAllText(Path.Combine(game.ConfigFolder, "universaldisplaylib.json"), json);

        /// <summary>
        /// Counts matching lines over the host's whole log, so within one case the count only grows
        /// and each assertion compares against a running total.
        /// </summary>
        static int Pushes(GameHost game) => game.LogLines.Count(l => l.Contains("Server VerboseDebug] [net] Server sends PlacementLimitsPacket"));

        /// <summary>
        /// The payload holds only the player's uid under "player"; the server turns it into the
        /// saver's name in its notification, which J3 checks as "Admin".
        /// </summary>
        static void Saved(GameHost game, EnumAppSide side = EnumAppSide.Server)
        {
            var tree = new TreeAttribute();
            tree.SetString("player", game.PlayerUid);
            game.PushEvent(SavedEvent, tree, side);
        }

        [Fact]
        public void J2_server_rules_are_pushed_to_the_joining_player()
        {
            using var game = TestGame.Start(g => WriteConfig(g,
                "{ \"HeightLimitVoxels\": 20, \"PrecisePlacement\": false, \"AllowItemOverlap\": true, \"RoomSafeOpening\": true, " +
                "\"SizeMinPercent\": 5, \"SizeMaxPercent\": 300, \"CoveredWindowsWeather\": true }"));
            // Exactly one send at join; no reload has happened yet.
            Assert.Equal(1, Pushes(game));
            // The file asks for 20 but the limit arrives as 16, so the height is capped before it
            // is sent; likewise SizeMinPercent 5 arrives as 10 while 300 passes unchanged.
            Assert.Equal<float?>(16f, PlacementHeight.ServerLimit);
            Assert.Equal<(bool?, bool?, bool?, bool?)>((true, true, false, true), (ServerRules.AllowOverlap, ServerRules.RoomSafe, ServerRules.Precise, ServerRules.CoveredWeather));
            Assert.Equal<(int?, int?)>((10, 300), (PlacementScale.ServerMinPercent, PlacementScale.ServerMaxPercent));
        }

        [Fact]
        public void J3_saved_config_is_reread_once_and_changed_rules_pushed()
        {
            using var game = TestGame.Start(g => g.PlayerName = "Admin");
            WriteConfig(game, "{ \"SizeMaxPercent\": 300, \"PrecisePlacement\": false }");
            // A lookalike event name under another prefix; the single reload asserted below shows
            // it does not start a second one.
            game.PushEvent("configkit:universaldisplaylib:config-saved");
            Saved(game);
            // The reload is delayed: nothing after 40 steps, then exactly one notice naming the
            // saver after 80.
            game.Step(40);
            Assert.DoesNotContain(game.LogLines, l => l.Contains("settings reloaded"));
            game.Step(40);
            Assert.Single(game.LogLines, l => l.Contains("Server Notification] [UniversalDisplayLib] Server: settings reloaded (saved by Admin)"));
            // The changed rules cause the second send.
            Assert.Equal(2, Pushes(game));
            Assert.Equal<int?>(300, PlacementScale.ServerMaxPercent);
            Assert.False(ServerRules.Precise);
            Assert.Contains(game.LogLines, l => l.Contains("Placement grid changed; rebuilt"));

            // Saving again without a change re-reads but pushes nothing.
            PlacementScale.ServerMaxPercent = null;
            // ServerMaxPercent was just cleared, so a new send would set it back to 300; finding
            // it still null after stepping shows nothing was sent.
            Saved(game);
            game.Step(100);
            Assert.Equal(2, Pushes(game));
            Assert.Null(PlacementScale.ServerMaxPercent);

            // The client re-reads at once, with no saver name.
            WriteConfig(game, "{ \"SizeMaxPercent\": 300, \"PrecisePlacement\": false, \"AnimationSpeed\": 3 }");
            // On the client side there is no Step and no delay, and a client-only value such as
            // AnimationSpeed takes effect.
            Saved(game, EnumAppSide.Client);
            Assert.Equal(3f, UniversalDisplayLibConfig.Current.AnimationSpeed);
            Assert.Contains(game.LogLines, l => l.Contains("Client: settings reloaded. Server rules"));
        }

        [Fact]
        public void Unreadable_config_keeps_the_old_settings()
        {
            using var game = TestGame.Start(g => WriteConfig(g, "{ \"SizeMaxPercent\": 300 }"));
            // Cut-off json that cannot parse, replacing a readable file.
            WriteConfig(game, "{ \"SizeMaxPercent\": 350, ");
            Saved(game);
            game.Step(100);
            Saved(game, EnumAppSide.Client);
            Assert.Equal(300, UniversalDisplayLibConfig.Current.SizeMaxPercent);
            // One failure line from the server save and one from the client save, and 300 is still
            // the current value.
            Assert.Equal(2, game.LogLines.Count(l => l.Contains("could not be re-read, settings kept")));
            Assert.DoesNotContain(game.LogLines, l => l.Contains("settings reloaded"));
            // Still only the join send.
            Assert.Equal(1, Pushes(game));
        }
    }
}
