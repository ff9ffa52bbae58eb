/*
 * xUnit tests that drive a GameHost with a shelf at (0, 1, 0) and the player standing within
 * reach. They cover the mod's placement adjustments. Held keys plus the wheel set pending
 * rotation, height, scale and tilt on both client and server, and the next put applies those
 * values and then clears them. The wheel on an already placed item changes that item in place,
 * unless it is out of reach, inside someone else's claim, or lacks room. The other checks cover
 * the placement ghost, the footprint-box hotkey, and the item tuner and transform editor, which
 * write the tuning file. The helpers share one convention: pad boxes are named like "0-7-7", and
 * the box of the item placed on that pad is "p-0-7-7".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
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
    public class AdjustTests
    {
        /// <summary>
        /// The shelf sits one block up, and Shelf() places the player at (0.5, 1, 2.5), about two
        /// blocks along Z from it.
        /// </summary>
        static readonly BlockPos At = new BlockPos(0, 1, 0);

        /// <summary>
        /// Each test starts its own game and disposes it through its using declaration, so no two
        /// tests share state through the host.
        /// </summary>
        static GameHost Shelf()
        {
            var game = TestGame.Start();
            game.PlaceBlock("udtest:shelf", At);
            game.SetPlayerPos(0.5, 1, 2.5);
            return game;
        }

        /// <summary>
        /// Later steps use game.Aim, which shows that DisplayTests.Sel also points the player at
        /// the box. A call whose result is dropped still sets the aim for the following Wheel or
        /// Interact.
        /// </summary>
        static BlockSelection Aim(GameHost game, string id) => DisplayTests.Sel(game, id, At);

        static void Put(GameHost game, string item, string pad)
        {
            game.GiveItem(item);
            // Asserting the result makes a refused put fail at this step rather than at a later
            // lookup.
            Assert.True(game.Interact(Aim(game, pad)));
        }

        // One wheel notch while holding the keys.
        static void Wheel(GameHost game, params GlKeys[] keys)
        {
            // Every listed key is pressed before the single notch and released after it, so no
            // modifier leaks into the next Wheel call. The assert requires the notch to be
            // consumed.
            foreach (var k in keys) game.KeyDown(k);
            Assert.True(game.Wheel(1));
            foreach (var k in keys) game.KeyUp(k);
        }

        /// <summary>
        /// Looks the slot up by its pad id in the InventoryInfinite's dictionary, so an id with no
        /// slot throws rather than giving null.
        /// </summary>
        static ItemStack Stored(BEUniversalDisplay be, string id) => ((InventoryInfinite)be.Inventory).SlotsByslotId[id].Itemstack;

        /// <summary>
        /// Defaults to the server's block entity. Passing Client gives the client's copy, which is
        /// how the tests check that a change reached that side.
        /// </summary>
        static BEUniversalDisplay Display(GameHost game, EnumAppSide side = EnumAppSide.Server) => (BEUniversalDisplay)game.BlockEntity(At, side);

        [Fact]
        public void J7_held_keys_and_wheel_set_pending_placement_values_on_both_sides()
        {
            // Two boxes are given, so one is still held after the put. Key to value mapping: Ctrl
            // gives rotation, Shift height, Alt scale, Y forward tilt, Z sideways tilt. Each notch
            // adds one step.
            using var game = Shelf();
            game.GiveItem("udtest:smallbox", 2);
            Aim(game, "0-7-7");
            var sp = game.ServerPlayer;

            Wheel(game, GlKeys.ControlLeft);
            // Local is the client's pending value and For(Server, player) is the server's, so each
            // pair of asserts checks that one notch reached both sides.
            Assert.Equal(PlacementRotation.Step, PlacementRotation.Local);
            Assert.Equal(PlacementRotation.Step, PlacementRotation.For(game.Server, sp));
            Assert.Contains(game.IngameErrors, e => e.Code == "windowdisplayrotate");
            Wheel(game, GlKeys.ShiftLeft);
            Assert.Equal(PlacementHeight.Step, PlacementHeight.Local);
            Assert.Equal(PlacementHeight.Step, PlacementHeight.For(game.Server, sp));
            Wheel(game, GlKeys.AltLeft);
            // Scale starts at 1, so one Alt notch gives 1 + Step. It is compared to 3 decimals
            // because it is a float.
            Assert.Equal(1f + PlacementScale.Step, PlacementScale.Local, 3);
            Assert.Equal(1f + PlacementScale.Step, PlacementScale.Pending(game.Server, sp).Value, 3);
            Wheel(game, GlKeys.Y);
            Wheel(game, GlKeys.Z);
            Wheel(game, GlKeys.Z);
            // One Y notch and two Z notches give (15, 30), so a tilt notch is 15 degrees on either
            // axis.
            Assert.Equal((15f, 30f), (PlacementTilt.LocalForward, PlacementTilt.LocalSideways));
            Assert.Equal((15f, 30f), PlacementTilt.For(game.Server, sp));

            // Adjust Mode: R and Shift+R while the turn key is held; the HUD names the axis.
            game.KeyDown(GlKeys.ControlLeft);
            // With Ctrl held, R is consumed and moves the mode from Turn to TiltForward. Step(100)
            // gives the client time to open the HUD before it is looked for.
            Assert.True(game.KeyDown(GlKeys.R));
            game.KeyUp(GlKeys.R);
            Assert.Equal(UniversalDisplayLibMod.AdjustMode.TiltForward, UniversalDisplayLibMod.Mode);
            game.Step(100);
            var hud = game.OpenDialogs.OfType<AdjustModeHud>().Single();
            Assert.Equal(UniversalDisplayLibMod.ModeName(UniversalDisplayLibMod.AdjustMode.TiltForward), hud.SingleComposer.GetDynamicText("mode").Text);
            game.KeyDown(GlKeys.ShiftLeft);
            Assert.True(game.KeyDown(GlKeys.R));
            foreach (var k in new[] { GlKeys.R, GlKeys.ShiftLeft, GlKeys.ControlLeft }) game.KeyUp(k);
            // Shift+R steps the mode back to Turn, and after another Step the HUD is closed. In
            // this test it shows only while the mode is not Turn.
            Assert.Equal(UniversalDisplayLibMod.AdjustMode.Turn, UniversalDisplayLibMod.Mode);
            game.Step(100);
            Assert.Empty(game.OpenDialogs.OfType<AdjustModeHud>());

            // The next put carries them and resets them.
            Assert.True(game.Interact(game.Aim));
            var be = Display(game);
            var stored = Stored(be, "0-7-7");
            // Rotation and height are kept per slot on the block entity, while scale and tilt are
            // read from the stored ItemStack itself.
            Assert.Equal(PlacementRotation.Step, be.customRotationDegBySlot["0-7-7"]);
            Assert.Equal(PlacementHeight.Step, be.customHeightBySlot["0-7-7"]);
            Assert.Equal(1f + PlacementScale.Step, ItemScale.Of(stored), 3);
            Assert.Equal((15f, 30f), ItemTilt.Of(stored));
            // The put zeroes the client's pending values, and the next assert shows the server's
            // copy is cleared as well.
            Assert.Equal((0, 0f, 0f), (PlacementRotation.Local, PlacementHeight.Local, PlacementScale.Local));
            Assert.False(PlacementRotation.HasPending(game.Server, sp));

            // A hotbar slot change zeroes whatever is pending, on both sides.
            Aim(game, "0-2-12");
            // One notch each of rotation, height, scale and forward tilt, so there is something
            // pending for the slot change to clear.
            foreach (var k in new[] { GlKeys.ControlLeft, GlKeys.ShiftLeft, GlKeys.AltLeft, GlKeys.Y }) Wheel(game, k);
            Assert.True(PlacementRotation.HasPending(game.Server, sp));
            game.SelectHotbarSlot(1);
            Assert.Equal((0, false, 0f, 0f, 0f), (PlacementRotation.Local, PlacementRotation.LocalPending, PlacementHeight.Local, PlacementScale.Local, PlacementTilt.LocalForward));
            // On the server, a cleared scale reads as null rather than 1, while the other values
            // read as zeros.
            Assert.Equal((0, 0f, (float?)null, (0f, 0f)), (PlacementRotation.For(game.Server, sp), PlacementHeight.For(game.Server, sp), PlacementScale.Pending(game.Server, sp), PlacementTilt.For(game.Server, sp)));
        }

        [Fact]
        public void J8_wheel_on_a_placed_item_adjusts_it_on_the_server()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-7-7");
            var be = Display(game);
            var stack = Stored(be, "0-7-7");
            // The baseline covers both a null dictionary and a missing key, because the put may or
            // may not store a rotation for the slot.
            float turned = be.customRotationDegBySlot?.GetValueOrDefault("0-7-7") ?? 0f;
            Aim(game, "p-0-7-7");
            Wheel(game, GlKeys.ControlLeft);
            Wheel(game, GlKeys.ShiftLeft);
            Wheel(game, GlKeys.AltLeft);
            Wheel(game, GlKeys.Y);
            Wheel(game, GlKeys.Z);
            // The modulo keeps the expected angle within 0 to 359 when the baseline plus one step
            // reaches 360.
            Assert.Equal((turned + PlacementRotation.Step) % 360, be.customRotationDegBySlot["0-7-7"]);
            Assert.Equal(PlacementHeight.Step, be.customHeightBySlot["0-7-7"]);
            Assert.Equal(1f + PlacementScale.Step, ItemScale.Of(stack), 3);
            // One Y and one Z notch on a placed item give (15, 15), one tilt step on each axis.
            Assert.Equal((15f, 15f), ItemTilt.Of(stack));
            // The height edit is read from the client's block entity, so the server's change has
            // reached the client.
            Assert.Equal(PlacementHeight.Step, Display(game, EnumAppSide.Client).customHeightBySlot["0-7-7"]);
            // Pending placement values stay untouched.
            Assert.Equal((0, 0f), (PlacementRotation.Local, PlacementHeight.Local));
        }

        [Fact]
        public void J8_stored_item_edits_refused_out_of_reach_in_a_claim_or_without_room()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-7-7");
            Put(game, "udtest:smallbox", "0-2-2");
            var be = Display(game);
            // Builds a canonical "slot=degrees" string sorted by slot id, with an empty dictionary
            // standing in for null. Equal strings before and after an attempt prove that no slot's
            // rotation changed.
            string Turns() => string.Join(",", (be.customRotationDegBySlot ?? new()).OrderBy(e => e.Key).Select(e => e.Key + "=" + e.Value));
            var before = Turns();

            // A turn that would push the corner item off the surface (rotate-noroom); the centre one turns (J8 above).
            Aim(game, "p-0-2-2");
            Wheel(game, GlKeys.ControlLeft);
            Assert.Equal(before, Turns());
            // The refusal is reported under the error code "norotateroom", with its text taken
            // from the lang key rotate-noroom.
            Assert.Equal(Lang.Get("universaldisplaylib:rotate-noroom"), game.IngameErrors.Single(e => e.Code == "norotateroom").Text);
            // A size that would overlap the flush neighbour at 0-11-7 stays at the last size that fits.
            Put(game, "udtest:smallbox", "0-11-7");
            Aim(game, "p-0-7-7");
            Wheel(game, GlKeys.AltLeft);
            // With a box at 0-11-7, even one scale step on 0-7-7 is refused, so its scale stays at
            // exactly 1.
            Assert.Equal(1f, ItemScale.Of(Stored(be, "0-7-7")));
            // Using the neighbour's placed box takes it back, so the later refusals can't be put
            // down to a lack of room.
            Assert.True(game.Interact(Aim(game, "p-0-11-7")));
            game.SelectHotbarSlot(1);
            // Farther than 12 blocks.
            game.SetPlayerPos(0.5, 1, 14);
            Aim(game, "p-0-7-7");
            Wheel(game, GlKeys.ControlLeft);
            Assert.Equal(before, Turns());
            // In someone else's claim, without admin rights.
            game.SetPlayerPos(0.5, 1, 2.5);
            // The claim spans the shelf's cell and belongs to another owner. With "*" removed and
            // only "useblock" left, the player keeps use rights but no admin rights, and the turn
            // is still refused although the player is back in reach.
            game.Claims.Add(new BlockPos(-2, 0, -2), new BlockPos(2, 4, 2), "someone-else");
            game.Privileges.Remove("*");
            game.Privileges.Add("useblock");
            Wheel(game, GlKeys.ControlLeft);
            Assert.Equal(before, Turns());
        }

        [Fact]
        public void J15_placement_ghost_shows_the_held_item_on_the_aimed_pad_and_B_toggles_the_footprint_box()
        {
            using var game = Shelf();
            game.GiveItem("udtest:smallbox");
            Aim(game, "0-7-7");
            // The ghost is resolved during a rendered frame, so nothing is checked before
            // RenderFrame runs.
            game.RenderFrame();
            var ghost = PlacementGhostRenderer.Active;
            Assert.Same(Display(game, EnumAppSide.Client), ghost.TargetDisplay);
            Assert.Equal("0-7-7", ghost.Target.Encoded);
            Assert.True(ghost.Allowed);
            Assert.NotNull(ghost.MeshRef);
            // The ghost's mesh must be among this frame's rendered meshes with an alpha below 1,
            // which means it is drawn see-through.
            Assert.Contains(game.Client.Render.Rendered, r => ghost.MeshRef.meshrefs.Contains(r.Mesh) && r.Tint.A < 1);

            Assert.True(game.PressHotKey("windowdisplaybox"));
            Assert.True(BlockBehaviorDisplaySurfaces.ForceFootprintBox);
            Assert.True(game.PressHotKey("windowdisplaybox"));
            Assert.False(BlockBehaviorDisplaySurfaces.ForceFootprintBox);
            // Each press also posts a message under the code "windowdisplaybox", and the two texts
            // must arrive in on-then-off order.
            Assert.Equal(new[] { "placement-box-on", "placement-box-off" }.Select(k => Lang.Get("universaldisplaylib:" + k)),
                game.IngameErrors.Where(e => e.Code == "windowdisplaybox").Select(e => e.Text));

            // Once the item is put, the ghost is gone until the aim moves.
            Assert.True(game.Interact(game.Aim));
            game.GiveItem("udtest:smallbox");
            game.RenderFrame();
            // The ghost object captured before the put is checked again here, so Active has kept
            // the same instance and only its Target was cleared.
            Assert.Null(ghost.Target);
        }

        [Fact]
        public void J16_item_tuner_and_transform_editor_edits_reach_live_displays_and_the_tuning_file()
        {
            using var game = Shelf();
            Put(game, "udtest:smallbox", "0-7-7");
            game.GiveItem("udtest:smallbox");
            var file = Path.Combine(game.ConfigFolder, TuningFiles.File);
            // Sums the widths of the placed item's selection boxes on the client, so a size edit
            // shows up as a change in this number.
            float Width() => game.ClientWorld.BlockAccessor.GetBlock(At).GetSelectionBoxes(game.ClientWorld.BlockAccessor, At)
                .OfType<CuboidfWithId>().Where(b => b.Id == "p-0-7-7").Sum(b => b.X2 - b.X1);
            // Sums the Y coordinate of every vertex in the shelf's meshes. Any vertical move of
            // the displayed item changes the total.
            float MeshY() => game.BlockMeshes[At].Meshes.Sum(m => Enumerable.Range(0, m.VerticesCount).Sum(i => m.xyz[i * 3 + 1]));
            // Re-reads the tuning file from disk on each call, so every check sees what was
            // actually written.
            JToken Tuned(string part) => JObject.Parse(File.ReadAllText(file))[part]["udtest:smallbox"];

            // /udedit opens the tuner on the held item; a size edit resizes the displayed item's box, Save writes it.
            Assert.True(game.Command("/udedit").Status == EnumCommandStatus.Success);
            var tuner = game.OpenDialogs.OfType<GuiDialogItemTuner>().Single();
            Assert.Equal("udtest:smallbox", tuner.Key);
            Assert.Contains(Lang.Get("universaldisplaylib:tuner-title"), game.GuiTexts);
            float width = Width();
            // Setting the value only takes effect after Pump processes the dialog's input. Setting
            // 8 doubles the box width measured before the edit.
            tuner.SingleComposer.GetNumberInput("width").SetValue(8f);
            game.Pump();
            Assert.Equal(width * 2, Width(), 3);
            Assert.True(TuningFiles.SizesDirty);
            // Buttons maps a label to its click handler, which is called directly, and its return
            // value is asserted. Only after the save does Sizes[0] hold 8.
            Assert.True(tuner.SingleComposer.Buttons[Lang.Get("universaldisplaylib:tuner-save")]());
            Assert.Equal(8f, (float)Tuned("Sizes")[0]);

            // A transform edit moves the displayed item and is recorded at once.
            float y = MeshY();
            tuner.SingleComposer.GetNumberInput("ty").SetValue(0.25f);
            game.Pump();
            Assert.NotEqual(y, MeshY());
            // The transform reaches the file without pressing Save, unlike the size edit above.
            Assert.Equal(0.25f, (float)Tuned("Transforms")["Translation"]["Y"]);

            // The game's transform editor: its Universal Display tab reads and sets the same transform through the bus.
            Assert.Contains(Vintagestory.Client.NoObf.GuiDialogTransformEditor.extraTransforms, t => t.AttributeName == "onUniversalDisplayTransform");
            var get = new TreeAttribute();
            get.SetString("target", "onUniversalDisplayTransform");
            // The event handler writes its answer into the same tree under "json", which is then
            // read back from get.
            game.PushEvent("ongettransform", get, EnumAppSide.Client);
            var json = JObject.Parse(get.GetString("json"));
            Assert.Equal(0.25f, (float)json["Translation"]["Y"]);
            json["Translation"]["Y"] = 0.5f;
            var set = new TreeAttribute();
            set.SetString("target", "onUniversalDisplayTransform");
            set.SetString("json", json.ToString());
            y = MeshY();
            // The set event carries the edited JSON back. It must both move the live mesh and
            // update the file.
            game.PushEvent("onsettransform", set, EnumAppSide.Client);
            Assert.NotEqual(y, MeshY());
            Assert.Equal(0.5f, (float)Tuned("Transforms")["Translation"]["Y"]);
        }
    }
}
