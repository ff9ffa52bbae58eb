/*
 * Lets a held item be set down as a display instead of going into the game's ground storage, and
 * adds a hotkey toggle whose placements the server performs. GroundStorageHook puts a Harmony
 * prefix on the ground-storable Interact; the prefix runs Handle, which checks the player, chisel
 * tools, settings and the active mode, then calls Place, which runs PlaceCore and records the time
 * of each success. GroundToggle is the second path: the client flips ClientOn with a hotkey and
 * sends it, then sends a PlaceAtPacket on right-click, and the server keeps its own per-player
 * on-set and calls Place with anyDisplayable set. SafePatch resolves and applies hooks as one
 * group and undoes any partial patching on failure. RegisterChannel must run on both sides before
 * StartServer or StartClient fetch the channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.OptionalDisplays
{
    // Patches the game's ground storage interact so that, while a placement mode is active, the held item is
    // put on a display instead of being stored by the game.
    public static class GroundStorageHook
    {
        /// <summary>
        /// The same id creates the Harmony instance and limits UnpatchAll in Remove to this
        /// library's patches.
        /// </summary>
        private const string HarmonyId = "displayplacement.groundstorable";
        private static HarmonyLib.Harmony harmony;
        /// <summary>
        /// Count of Apply calls not yet matched by Remove, so several users share one patch.
        /// </summary>
        private static int users;

        public static void Apply(ICoreAPI api)
        {
            // Post-increment: the first caller sees 0 and goes on, and every later caller returns,
            // so the patch is installed once.
            if(users++ > 0) return;
            System.Reflection.MethodInfo target = null;
            try
            {
                // Only a public static Interact is looked up; if several overloads match, the
                // exception is swallowed and target stays null, which Group reports as not found.
                target = typeof(CollectibleBehaviorGroundStorable).GetMethod("Interact",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            }
            catch(System.Reflection.AmbiguousMatchException)
            {
            }
            harmony = new HarmonyLib.Harmony(HarmonyId);
            var hooks = new[]
            {
                SafePatch.On(target, "CollectibleBehaviorGroundStorable.Interact")
                    .Before(typeof(GroundStorageHook), nameof(Prefix))
            };
            // Group logs a warning and returns false instead of throwing, so a missing or rejected
            // hook leaves only ground storage unhooked.
            SafePatch.Group(harmony, api.Logger, "the game's ground storage",
                "the Shift and Ctrl place-key modes leave ground storage to the game (the G toggle still works)", hooks);
        }

        public static void Remove()
        {
            // Pre-decrement: unpatching happens only once the count drops to zero, when the last
            // user leaves.
            if(--users > 0) return;
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }

        /// <summary>
        /// Harmony binds these parameters by name to the patched method's parameters; returning
        /// false skips the game's Interact.
        /// </summary>
        static bool Prefix(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel,
            ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            try
            {
                if(Handle(itemslot, byEntity, blockSel))
                {
                    // Both handling values are set so the click counts as consumed and no later
                    // behavior handles it.
                    handHandling = EnumHandHandling.PreventDefault;
                    handling = EnumHandling.PreventSubsequent;
                    return false;
                }
            }
            catch(Exception ex)
            {
                // After an exception control falls through to return true, so the game's own
                // ground storage still gets the click.
                byEntity?.World?.Logger.Error("[Display Placement] ground storage hook failed, left to the game: {0}", ex);
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the game's interact should be skipped; every early false leaves
        /// the click to the game.
        /// </summary>
        static bool Handle(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel)
        {
            var world = byEntity?.World;
            if(blockSel == null || world == null || itemslot?.Itemstack == null) return false;
            var player = byEntity as EntityPlayer;
            if(player == null) return false;
            var ipl = world.PlayerByUid(player.PlayerUID);
            if(ipl == null) return false;
            if(IsChiselling(itemslot, ipl)) return false;
            if(!GroundSettings.IsEnabled(world)) return false;
            if(!GroundSettings.PlaceActive(world, ipl, byEntity.Controls)) return false;
            // A repeat inside the window reports handled without placing, so the game does not
            // store the item on that second interact either.
            if(JustPlaced(world, ipl)) return true;
            return Place(world, ipl, itemslot, blockSel);
        }

        // An interact arriving within 150 ms of a placement is answered as handled, so one click does not place twice.
        public static bool JustPlaced(IWorldAccessor world, IPlayer player) =>
            lastPlaced.TryGetValue(world.Side + player.PlayerUID, out var last)
            && Environment.TickCount64 - last < 150;

        static void Stamp(IWorldAccessor world, IPlayer player) =>
            lastPlaced[world.Side + player.PlayerUID] = Environment.TickCount64;

        /// <summary>
        /// Keyed by side plus player UID, so client and server stamps stay apart even when both run
        /// in one process.
        /// </summary>
        static readonly ConcurrentDictionary<string, long> lastPlaced = new ConcurrentDictionary<string, long>();

        // Places the held item on whatever display is aimed at, or on a new pile on the ground, and remembers
        // when it succeeded.
        public static bool Place(IWorldAccessor world, IPlayer player, ItemSlot itemslot, BlockSelection blockSel,
            bool anyDisplayable = false)
        {
            // Place is also called from GroundToggle.PlaceAt, so the null and chisel checks are
            // repeated here.
            if(blockSel == null || itemslot?.Itemstack == null || IsChiselling(itemslot, player)) return false;
            var done = PlaceCore(world, player, itemslot, blockSel, anyDisplayable);
            // Only a success is stamped, so a declined attempt does not swallow the next click.
            if(done) Stamp(world, player);
            return done;
        }

        /// <summary>
        /// Tries targets in priority order and returns true when the click is consumed; on the
        /// client several branches return true without changing the world, leaving the change to
        /// the server.
        /// </summary>
        static bool PlaceCore(IWorldAccessor world, IPlayer player, ItemSlot itemslot, BlockSelection blockSel, bool anyDisplayable)
        {
            var ba = world.BlockAccessor;

            // Aimed at a display embedded in a block: that display handles the interaction.
            var holder = ChiselShelfSystem.EmbeddedAim(world, blockSel);
            if(holder != null)
            {
                var behind = BEUniversalDisplay.At(ba, holder.Position);
                // An embedded display outranks every other target, including the block face behind
                // it.
                if(behind != null && behind.IsEmbedded) return behind.OnBlockInteractStart(world, player, holder);
            }

            // Shelf faces are taken only from the top face, unless anyDisplayable allows every
            // face.
            if(blockSel.Face == BlockFacing.UP || anyDisplayable)
            {
                if(BEBehaviorChiselShelf.TryFace(world, blockSel, out var shelf, out var side, out var vert) && TakesOver(itemslot, anyDisplayable))
                {
                    // The client only reports success; the shelf is filled on the server.
                    if(world.Side == EnumAppSide.Server) shelf.PlaceOnFace(player, blockSel, side, vert);
                    return true;
                }
            }

            // With the ground feature off, everything below is left to the game.
            if(!DisplayFeatures.Ground(world.Api)) return false;

            var pile = world.GetBlock(DisplayPlacementSystem.PileCode);
            if(pile == null) return false;

            var window = BEUniversalDisplay.WindowSelection(ba, blockSel);
            // When WindowSelection points at a block other than the aimed one, only a pile there
            // may take the click; anything else declines.
            if(window?.Position != null && !window.Position.Equals(blockSel.Position))
            {
                if(!DisplayPlacementSystem.IsPile(ba.GetBlock(window.Position).Code)) return false;
                return ba.GetBlock(window.Position).OnBlockInteractStart(world, player, window);
            }

            if(DisplayPlacementSystem.IsPile(ba.GetBlock(blockSel.Position).Code)
                && ba.GetBlockEntity(blockSel.Position) is BEUniversalDisplay here) return here.OnBlockInteractStart(world, player, blockSel);

            var above = blockSel.Position.UpCopy(1);
            // Aiming at the top of the block under an existing pile adds to that pile, with the
            // hit passed at Y 0 since the hit lies on the block below.
            if(blockSel.Face == BlockFacing.UP && DisplayPlacementSystem.IsPile(ba.GetBlock(above).Code)
                && ba.GetBlockEntity(above) is BEUniversalDisplay over)
            {
                return over.TryPutAt(player, new Vec3d(blockSel.HitPosition.X, 0, blockSel.HitPosition.Z), 0);
            }

            // Aimed at a side: only a wall display placement, and only when any displayable may be placed.
            if(WallDisplay.Handles(blockSel.Face)) return anyDisplayable && WallDisplay.Place(world, player, itemslot, blockSel, anyDisplayable);

            // From here only a new pile remains, so items TakesOver rejects stay with the game.
            if(!TakesOver(itemslot, anyDisplayable)) return false;

            // A display already on the ground.
            if(ba.GetBlockEntity(blockSel.Position) is BEUniversalDisplay) return false;

            // A new pile only goes on top of a block.
            if(blockSel.Face != BlockFacing.UP) return false;

            // Existing ground storage stays the game's.
            if(ba.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage || ba.GetBlockEntity(above) is BlockEntityGroundStorage) return false;
            // The player needs build rights at the aimed block, not at the space above where the
            // pile goes.
            if(!world.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return false;

            var belowBlock = ba.GetBlock(blockSel.Position);
            // Either the block below accepts the pile on its top, or the aim lands on the top of
            // one of its collision boxes, as with a block lower than full height.
            if (!belowBlock.CanAttachBlockAt(ba, pile, blockSel.Position, BlockFacing.UP, null) && !TopUnderAim(ba, belowBlock, blockSel)) return false;
            // An above block with Replaceable under 6000 stops the pile unless DisplayHelpersOnly
            // returns something for it; that result is passed to Remeasure after the pile is set
            // and again after it is removed.
            var helpers = ba.GetBlock(above).Replaceable < 6000 ? WallDisplay.DisplayHelpersOnly(ba, above) : null;
            if (ba.GetBlock(above).Replaceable < 6000 && helpers == null) return false;
            // The client reports success and leaves the block change to the server.
            if (world.Side != EnumAppSide.Server) return true;
            ba.SetBlock(pile.Id, above);
            WallDisplay.Remeasure(helpers);
            // The new pile is kept only when the put succeeds and it then holds the item.
            if(ba.GetBlockEntity(above) is BEUniversalDisplay placed && placed.TryPutAt(player, new Vec3d(blockSel.HitPosition.X, 0, blockSel.HitPosition.Z), 0) && !placed.Inventory.Empty)
            {
                return true;
            }
            // Otherwise the empty pile is taken off again and the helpers remeasured.
            ba.SetBlock(0, above);
            WallDisplay.Remeasure(helpers);
            return true;
        }

        // Whether the aim hits the top face of one of the block's collision boxes.
        public static bool TopUnderAim(IBlockAccessor ba, Block onBlock, BlockSelection sel)
        {
            var boxes = onBlock.GetCollisionBoxes(ba, sel.Position);
            if (boxes == null) return false;
            var hit = sel.HitPosition;
            foreach (var b in boxes)
            {
                if (b == null) continue;
                // The X/Z bounds are inclusive, so a hit exactly on a box edge still counts.
                if (hit.X < b.X1 || hit.X > b.X2 || hit.Z < b.Z1 || hit.Z > b.Z2) continue;
                // Example: a box with Y2 0.5 matches a hit at Y 0.5 but not at 0.49, since the gap
                // of 0.01 is not below the tolerance.
                if (Math.Abs(hit.Y - b.Y2) >= 0.01) continue;
                return true;
            }
            return false;
        }

        public static bool IsChiselling(ItemSlot slot, IPlayer player = null) => BEUniversalDisplay.ChisellingToolsHeld(slot, player);

        /// <summary>
        /// With anyDisplayable any item with windowdisplay attributes qualifies; otherwise it must
        /// also be ground-storable with a SingleCenter, Halves or Quadrants layout, and any other
        /// layout stays with the game.
        /// </summary>
        public static bool TakesOver(ItemSlot slot, bool anyDisplayable = false)
        {
            if(slot?.Itemstack?.Collectible == null) return false;
            if(anyDisplayable) return BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, "windowdisplay") != null;
            var gsb = slot.Itemstack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>();
            if(gsb?.StorageProps == null) return false;
            switch(gsb.StorageProps.Layout)
            {
                case EnumGroundStorageLayout.SingleCenter:
                case EnumGroundStorageLayout.Halves:
                case EnumGroundStorageLayout.Quadrants:
                    break;
                default:
                    return false;
            }
            return BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, "windowdisplay") != null;
        }
    }

    /// <summary>
    /// Holds the hotkey toggle state on both sides and the channel that carries toggle and
    /// placement packets.
    /// </summary>
    public static class GroundToggle
    {
        public const string HotKeyCode = "displayplacement-place";
        /// <summary>
        /// A player counts as on while present here; entries go on an off packet or a disconnect.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> serverOn = new ConcurrentDictionary<string, bool>();

        [ProtoContract]
        public class PlaceTogglePacket
        {
            [ProtoMember(1)] public bool On;
        }

        private const string Channel = "displayplacement";
        private static IClientNetworkChannel clientChannel;

        /// <summary>
        /// The client's own toggle state, reset in StartClient.
        /// </summary>
        public static bool ClientOn;

        /// <summary>
        /// Called on both client and server so the channel knows both packet types on each side.
        /// </summary>
        public static void RegisterChannel(ICoreAPI api)
        {
            api.Network.RegisterChannel(Channel)
                .RegisterMessageType<PlaceTogglePacket>()
                .RegisterMessageType<PlaceAtPacket>();
        }

        public static void StartServer(ICoreServerAPI sapi)
        {
            sapi.Network.GetChannel(Channel).SetMessageHandler<PlaceTogglePacket>((player, p) =>
            {
                if(p.On) serverOn[player.PlayerUID] = true;
                else serverOn.TryRemove(player.PlayerUID, out _);
            });
            sapi.Network.GetChannel(Channel).SetMessageHandler<PlaceAtPacket>((player, p) => PlaceAt(sapi, player, p));
            // Dropping the entry on disconnect makes a returning player start off, matching
            // ClientOn reset to false on the client.
            sapi.Event.PlayerDisconnect += player => serverOn.TryRemove(player.PlayerUID, out _);
        }

        [ProtoContract]
        public class PlaceAtPacket
        {
            [ProtoMember(1)] public int X;
            [ProtoMember(2)] public int Y;
            [ProtoMember(3)] public int Z;
            [ProtoMember(4)] public double HitX;
            [ProtoMember(5)] public double HitY;
            [ProtoMember(6)] public double HitZ;
            /// <summary>
            /// The face index is shifted by one so the default 0 can mean no face.
            /// </summary>
            [ProtoMember(7)] public int FacePlusOne; // 0 = none
        }

        // The client sends where it aimed; the server checks it and places through GroundStorageHook,
        // and sends nothing back when it declines.
        static void PlaceAt(ICoreServerAPI sapi, IServerPlayer player, PlaceAtPacket p)
        {
            var world = sapi.World;
            // Only the "Toggle" mode accepts these packets, and the server checks its own record
            // rather than trusting the client's state.
            if(!GroundSettings.IsEnabled(world) || GroundSettings.Mode(world) != "Toggle") return;
            if(!IsOn(world, player)) return;
            if(player.Entity == null) return;
            var pos = new BlockPos(p.X, p.Y, p.Z, player.Entity.Pos.Dimension);
            // Example: a player at (10, 64, 10) aiming at block (15, 64, 10) is 5.5 from its
            // centre and accepted; any block centre farther than 8 is ignored.
            if(player.Entity.Pos.XYZ.DistanceTo(new Vec3d(p.X + 0.5, p.Y + 0.5, p.Z + 0.5)) > 8) return;
            // FacePlusOne 1 picks ALLFACES[0]; 0 or anything out of range falls back to UP.
            var face = (p.FacePlusOne > 0 && p.FacePlusOne <= BlockFacing.ALLFACES.Length) ? BlockFacing.ALLFACES[p.FacePlusOne - 1] : BlockFacing.UP;
            var sel = new BlockSelection { Position = pos, Face = face, HitPosition = new Vec3d(p.HitX, p.HitY, p.HitZ) };
            // The slot comes from the player's own hotbar, not the packet; anyDisplayable opens
            // side faces and wall displays.
            GroundStorageHook.Place(world, player, player.InventoryManager?.ActiveHotbarSlot, sel, anyDisplayable: true);
        }

        public static void StartClient(ICoreClientAPI capi)
        {
            // Starts off, matching a server that holds no entry for a newly joined player.
            ClientOn = false;
            clientChannel = capi.Network.GetChannel(Channel);
            RegisterHotKey(capi);

            capi.Input.SetHotKeyHandler(HotKeyCode, _ =>
            {
                // The flip happens locally first, and the server follows when the packet arrives.
                ClientOn = !ClientOn;
                clientChannel?.SendPacket(new PlaceTogglePacket { On = ClientOn });
                capi.TriggerIngameError(capi, Channel, Lang.Get(ClientOn
                    ? "universaldisplaylib:displayplacement-place-on"
                    : "universaldisplaylib:displayplacement-place-off"));
                return true;
            });

            // While the toggle is on, a right-click at a valid target is sent to the server to place.
            capi.Event.MouseDown += e =>
            {
                if(e.Handled || e.Button != EnumMouseButton.Right || !ClientOn) return;
                // Only while the mouse is grabbed, so clicks in open dialogs are left alone.
                if(!capi.Input.MouseGrabbed || GroundSettings.Mode(capi.World) != "Toggle") return;
                if(!GroundSettings.IsEnabled(capi.World)) return;
                var player = capi.World.Player;
                var sel = player?.CurrentBlockSelection;
                var slot = player?.InventoryManager?.ActiveHotbarSlot;
                if(sel == null || slot?.Itemstack == null) return;
                // Only aims that GroundGhost.Target accepts are sent, so other right-clicks keep
                // their normal use.
                if(!GroundGhost.Target(capi, slot, sel, true, out _, out _)) return;
                clientChannel?.SendPacket(new PlaceAtPacket
                {
                    X = sel.Position.X, Y = sel.Position.Y, Z = sel.Position.Z,
                    HitX = sel.HitPosition.X, HitY = sel.HitPosition.Y, HitZ = sel.HitPosition.Z,
                    FacePlusOne = sel.Face == null ? 0 : sel.Face.Index + 1
                });
                // Marked handled so the game's own right-click does not also act; the server does
                // the placement.
                e.Handled = true;
            };
        }

        public static void RegisterHotKey(ICoreClientAPI capi)
        {
            // Returns early when the code is already registered, so a second call is harmless.
            if(capi.Input.GetHotKeyByCode(HotKeyCode) != null) return;
            capi.Input.RegisterHotKey(HotKeyCode, Lang.Get("universaldisplaylib:displayplacement-hotkey-place"),
                GlKeys.G, HotkeyType.CharacterControls);
        }

        /// <summary>
        /// The server answers from serverOn and the client from ClientOn; a null world or player
        /// reads as off.
        /// </summary>
        public static bool IsOn(IWorldAccessor world, IPlayer player) => world == null || player == null ? false :
            world.Side == EnumAppSide.Server ? serverOn.ContainsKey(player.PlayerUID) : ClientOn;
    }

    // Builds Harmony hooks that resolve their targets by reflection and are applied all together or not at all.
    internal static class SafePatch
    {
        /// <summary>
        /// Target stays null when its lookup failed, and Group then applies none of the set.
        /// </summary>
        internal sealed class Hook
        {
            public System.Reflection.MethodBase Target;
            public string Name;
            public HarmonyLib.HarmonyMethod Prefix;
            public HarmonyLib.HarmonyMethod Postfix;
        }

        internal static Hook On(Type type, string method)
        {
            System.Reflection.MethodBase target = null;
            try
            {
                // An ambiguous name is swallowed like a missing one, leaving Target null.
                target = type == null ? null : HarmonyLib.AccessTools.Method(type, method);
            }
            catch(System.Reflection.AmbiguousMatchException)
            {
            }
            return new Hook
            {
                Target = target,
                Name = (type?.Name ?? "?") + "." + method
            };
        }

        internal static Hook On(System.Reflection.MethodBase target, string name) => new Hook { Target = target, Name = name };

        internal static Hook Before(this Hook hook, Type owner, string handler)
        {
            hook.Prefix = new HarmonyLib.HarmonyMethod(owner, handler);
            return hook;
        }

        internal static Hook After(this Hook hook, Type owner, string handler)
        {
            hook.Postfix = new HarmonyLib.HarmonyMethod(owner, handler);
            return hook;
        }

        // All of a patch's methods, or none of them: one that cannot resolve first, then one rejected mid-way
        // — the hooks placed before it are removed too.
        internal static bool Group(HarmonyLib.Harmony harmony, ILogger logger, string what, string withoutIt, params Hook[] hooks)
        {
            var applied = new List<System.Reflection.MethodBase>();
            try
            {
                // Every target is checked before any patch, so one missing method means nothing is
                // applied.
                foreach(var h in hooks) if(h.Target == null) throw new MissingMethodException(h.Name + " not found");
                foreach(var h in hooks)
                {
                    // The target is listed before patching, so one whose Patch throws is also
                    // unpatched during the undo.
                    applied.Add(h.Target);
                    harmony.Patch(h.Target, prefix: h.Prefix, postfix: h.Postfix);
                }
                return true;
            }
            catch(Exception ex)
            {
                // Each undo is limited to this Harmony id, and its errors are ignored so the
                // remaining hooks still come off.
                foreach(var m in applied) { try { harmony.Unpatch(m, HarmonyLib.HarmonyPatchType.All, harmony.Id); } catch { } }
                logger?.Warning("[UniversalDisplayLib] Could not hook the game for {0}, so {1}. Everything else works. ({2}: {3})",
                    what, withoutIt, ex.GetType().Name, ex.Message);
                return false;
            }
        }
    }
}
