// Plays the game's part: starts the stand-in game with the mod and this example's cabinet, places it,
// puts two items, turns one with the wheel, opens the pane, takes an item and prints what is held.
using System;
using System.Linq;
using UniversalDisplayLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

using var game = new GameHost { LogToConsole = Environment.GetEnvironmentVariable("EXAMPLE_LOG") != null };
game.AddMod(AppContext.BaseDirectory, typeof(UniversalDisplayLibMod).Assembly).Start();

var pos = new BlockPos(0, 1, 0);
game.SetPlayerPos(0.5, 1, 2.5);
game.PlaceBlock("udexample:wallcabinet-closed", pos);

// The box of the client's display whose id is asked for, as the player would aim at it.
BlockSelection Aim(string id)
{
    var boxes = game.ClientWorld.BlockAccessor.GetBlock(pos).GetSelectionBoxes(game.ClientWorld.BlockAccessor, pos);
    int i = Array.FindIndex(boxes, b => (b as CuboidfWithId)?.Id == id);
    var box = boxes[i];
    return new BlockSelection { Position = pos.Copy(), SelectionBoxIndex = i, SelectionBoxId = id, Face = BlockFacing.UP,
        HitPosition = new Vec3d((box.X1 + box.X2) / 2, box.Y2, (box.Z1 + box.Z2) / 2) };
}

var display = (BEUniversalDisplay)game.BlockEntity(pos);
foreach (var (item, pad) in new[] { ("udexample:cup", "0-1.5-2.5"), ("udexample:vase", "0-4.5-2.5") })
{
    game.GiveItem(item);
    game.Interact(Aim(pad));
    Console.WriteLine($"Put {display.SlotById(pad)?.Itemstack.GetName()} on pad {pad}");
}

// Hold the turn key (Ctrl) and turn the wheel over the vase.
game.Aim = Aim("p-0-4.5-2.5");
game.KeyDown(GlKeys.ControlLeft);
game.Wheel(1);
game.KeyUp(GlKeys.ControlLeft);
Console.WriteLine($"Turned the vase to {display.customRotationDegBySlot["0-4.5-2.5"]}°");

game.Interact(Aim("pane0"));
game.Step(1000);
Console.WriteLine($"Opened the pane: the block is now {game.ServerWorld.BlockAccessor.GetBlock(pos).Code}");

// Take the cup back with an empty hand.
game.Interact(Aim("p-0-1.5-2.5"));
Console.WriteLine($"Took back {game.Player.InventoryManager.ActiveHotbarSlot.Itemstack}");

Console.WriteLine("The display now holds:");
foreach (var (slotId, slot) in ((InventoryInfinite)display.Inventory).SlotsByslotId.Where(p => !p.Value.Empty))
{
    display.customRotationDegBySlot.TryGetValue(slotId, out float turn);
    Console.WriteLine($"  slot {slotId}: {slot.Itemstack.StackSize}x {slot.Itemstack.GetName()}, turned {turn}°");
}
