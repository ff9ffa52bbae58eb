// Stand-in for the game: the in-process host that runs mods like singleplayer (a server side and a client side in one process) and plays the game's acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    // One mod: its ModSystems are the non-abstract ModSystem types of Assembly (within Namespace when set); Folder holds assets/<domain>/... .
    public partial class HostMod
    {
        public string Id, Name, Namespace, Folder;
        public Assembly Assembly;
    }

    public partial record HostSpawnedItem(EnumAppSide Side, ItemStack Stack, Vec3d Position);

    // Typical use: new GameHost().AddMod(folder, assembly).Start(); then Interact / Step / Command ...; Dispose.
    public partial class GameHost : IDisposable
    {
        public readonly List<HostMod> Mods = new();
        public readonly List<string> AssetFolders = new();
        public readonly string ConfigFolder;
        readonly bool ownConfigFolder;
        public bool LogToConsole;
        public int TickMs = 20;

        public readonly List<string> LogLines = new();
        public readonly List<HostSpawnedItem> SpawnedItems = new();

        public readonly HostClassRegistry Classes = new();
        public readonly HostCalendar Calendar;
        public readonly HostLandClaims Claims = new();
        public HostAssets Assets { get; private set; }
        public ServerApi Server { get; private set; }
        public ClientApi Client { get; private set; }
        public HostWorld ServerWorld => Server?.World;
        public HostWorld ClientWorld => Client?.World;
        public HostServerPlayer ServerPlayer { get; private set; }
        public HostPlayer Player { get; private set; }
        public long ElapsedMilliseconds { get; private set; }
        public bool Started { get; private set; }

        // The one player: shared by both sides' HostPlayer.
        public string PlayerUid = "host-player-uid", PlayerName = "Player";
        public readonly EntityControls Controls = new();
        public readonly HashSet<string> Privileges = new() { "*" };
        public EnumGameMode GameMode = EnumGameMode.Survival;
        public EnumClientState ConnectionState = EnumClientState.Offline;
        public int ActiveSlot;
        public BlockSelection Aim;

        readonly Queue<Action> wire = new();
        readonly HashSet<(BlockPos, string)> queued = new();
        bool pumping;

        public GameHost(string configFolder = null)
        {
            ownConfigFolder = configFolder == null;
            ConfigFolder = configFolder ?? Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Calendar = new HostCalendar(this);
            Classes.AddGameClasses(typeof(GameHost).Assembly);
            Mods.Add(new HostMod { Id = "game", Name = "Vintage Story", Assembly = typeof(GameHost).Assembly, Namespace = "Vintagestory.GameContent" });
        }

        public GameHost AddMod(HostMod mod)
        {
            Mods.Add(mod);
            if (mod.Folder != null) AssetFolders.Add(mod.Folder);
            return this;
        }

        // A mod by its folder (modinfo.json there gives id and name) and, for a code mod, its assembly.
        public GameHost AddMod(string folder, Assembly assembly = null, string ns = null)
        {
            var info = File.Exists(Path.Combine(folder, "modinfo.json")) ? JObject.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json"))) : new JObject();
            var id = (string)(info["modid"] ?? info["modID"]) ?? Path.GetFileName(Path.GetFullPath(folder).TrimEnd('/', '\\')).ToLowerInvariant();
            return AddMod(new HostMod { Id = id, Name = (string)info["name"] ?? id, Assembly = assembly, Namespace = ns, Folder = folder });
        }

        // Server first (mod systems, assets, blocks and items), then the client, then the player joins.
        public GameHost Start()
        {
            Assets = new HostAssets(AssetFolders);
            Assets.LoadLang();
            Server = new ServerApi(this);
            ServerPlayer = new HostServerPlayer(this, Server);
            Server.StartSide();
            Server.Event.FireSaveGameLoaded();
            Client = new ClientApi(this);
            Player = new HostPlayer(this, Client);
            Client.StartSide();
            Client.World.Config = (ITreeAttribute)Server.World.Config.Clone();
            ConnectionState = EnumClientState.Playing;
            Started = true;
            Server.Event.FirePlayerNowPlaying(ServerPlayer);
            Pump();
            return this;
        }

        internal void Record(string line)
        {
            lock (LogLines) LogLines.Add(line);
            if (LogToConsole) Console.WriteLine(line);
        }

        // What the network would carry to the other side; delivered in order by Pump.
        internal void Send(Action delivery) => wire.Enqueue(delivery);

        // Like Send, once per position and kind until delivered.
        internal void SendOnce(BlockPos pos, string kind, Action delivery)
        {
            var key = (pos.Copy(), kind);
            if (!queued.Add(key)) return;
            wire.Enqueue(() => { queued.Remove(key); delivery(); });
        }

        internal void Unqueue(BlockPos pos, string kind) => queued.Remove((pos, kind));

        // A client block to redraw (after its entity's tree arrived or MarkBlockDirty); the client half re-tesselates it.
        internal void ClientBlockDirty(BlockPos pos) => OnClientBlockDirty(pos);
        partial void OnClientBlockDirty(BlockPos pos);

        // Delivers packets and block updates, runs queued main-thread tasks and syncs the hotbar, until nothing is left.
        public void Pump()
        {
            if (pumping || !Started) return;
            pumping = true;
            try
            {
                for (int round = 0; round < 10000; round++)
                {
                    if (wire.Count > 0) { wire.Dequeue()(); continue; }
                    if (Server.Event.RunMainThreadTasks() | Client.Event.RunMainThreadTasks()) continue;
                    if (Player.SyncHotbarFrom(ServerPlayer) | Player.SyncWatchedFrom(ServerPlayer)) continue;
                    break;
                }
            }
            finally { pumping = false; }
        }

        // Advances both sides' clocks in ticks of TickMs, firing due tick listeners and callbacks.
        public void Step(int milliseconds)
        {
            long end = ElapsedMilliseconds + milliseconds;
            do
            {
                ElapsedMilliseconds = Math.Min(end, ElapsedMilliseconds + TickMs);
                Server.Event.Tick();
                Pump();
                Client.Event.Tick();
                Pump();
            } while (ElapsedMilliseconds < end);
        }

        public Block Block(string code, EnumAppSide side = EnumAppSide.Server) => WorldOf(side).GetBlock(new AssetLocation(code));

        public HostWorld WorldOf(EnumAppSide side) => side == EnumAppSide.Server ? ServerWorld : ClientWorld;

        public BlockEntity BlockEntity(BlockPos pos, EnumAppSide side = EnumAppSide.Server) => WorldOf(side).BlockAccessor.GetBlockEntity(pos);

        // Sets a block on the server as a placing player would (the entity gets OnBlockPlaced with the stack); the client gets it too.
        public Block PlaceBlock(string code, BlockPos pos, ItemStack byItemStack = null)
        {
            var block = ServerWorld.GetBlock(new AssetLocation(code)) ?? throw new ArgumentException("No block " + code);
            ServerWorld.BlockAccessor.SetBlock(block.Id, pos, byItemStack ?? new ItemStack(block));
            Pump();
            return block;
        }

        // A right-click on a block: the client's block first; when it handles the use, the server's block (after the claim check).
        // When no block handles it, the held item's ground storing gets its turn on both sides.
        public bool Interact(BlockSelection sel, float secondsHeld = 0)
        {
            Aim = sel;
            var access = Claims.TestAccess(Player, sel.Position, EnumBlockAccessFlags.Use);
            if (access != EnumWorldAccessResponse.Granted)
            {
                IngameErrors.Add(new IngameError(Player, "noprivilege", "No privilege: " + access));
                return false;
            }
            bool handled = ClientWorld.BlockAccessor.GetBlock(sel.Position).OnBlockInteractStart(ClientWorld, Player, sel.Clone());
            if (handled)
            {
                Pump();
                var block = ServerWorld.BlockAccessor.GetBlock(sel.Position);
                if (block.OnBlockInteractStart(ServerWorld, ServerPlayer, sel.Clone()) && secondsHeld > 0)
                {
                    ClientWorld.BlockAccessor.GetBlock(sel.Position).OnBlockInteractStep(secondsHeld, ClientWorld, Player, sel.Clone());
                    block.OnBlockInteractStep(secondsHeld, ServerWorld, ServerPlayer, sel.Clone());
                }
            }
            else handled = HeldInteract(Player, sel) | HeldInteract(ServerPlayer, sel);
            Pump();
            return handled;
        }

        static bool HeldInteract(HostPlayer player, BlockSelection sel)
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            if (slot.Itemstack?.Collectible?.GetBehavior<CollectibleBehaviorGroundStorable>() == null) return false;
            var hand = EnumHandHandling.NotHandled;
            var handling = EnumHandling.PassThrough;
            CollectibleBehaviorGroundStorable.Interact(player.Entity, slot, sel.Clone(), true, ref hand, ref handling);
            return hand != EnumHandHandling.NotHandled;
        }

        // The player breaks a block (on the server; the client follows).
        public void Break(BlockPos pos)
        {
            ServerWorld.BlockAccessor.BreakBlock(pos, ServerPlayer);
            Pump();
        }

        // Puts qty of a block or item into a hotbar slot (the active one by default) on the server; the client's copy follows.
        public ItemStack GiveItem(string code, int quantity = 1, int slot = -1)
        {
            var loc = new AssetLocation(code);
            CollectibleObject coll = (CollectibleObject)ServerWorld.GetItem(loc) ?? ServerWorld.GetBlock(loc) ?? throw new ArgumentException("No item or block " + code);
            var stack = new ItemStack(coll, quantity);
            ServerPlayer.InventoryManager.Hotbar[slot < 0 ? ActiveSlot : slot].Itemstack = stack;
            Pump();
            return stack;
        }

        public void SelectHotbarSlot(int slot)
        {
            int from = ActiveSlot;
            ActiveSlot = slot;
            Client.ClientEvents.TriggerAfterActiveSlotChanged(new ActiveSlotChangeEventArgs(from, slot));
            Pump();
        }

        public void SetPlayerPos(double x, double y, double z)
        {
            foreach (var p in new[] { ServerPlayer, Player })
            {
                p.Entity.Pos.X = x; p.Entity.Pos.Y = y; p.Entity.Pos.Z = z;
                p.Entity.CameraPos.Set(x, y + 1.6, z);
            }
        }

        // Runs a chat command ("/name sub args") on one side as the player.
        public TextCommandResult Command(string line, EnumAppSide side = EnumAppSide.Client)
        {
            var api = side == EnumAppSide.Server ? (HostApiBase)Server : Client;
            var result = api.ChatCommands.Execute(line, side == EnumAppSide.Server ? ServerPlayer : Player);
            Record("[" + side + " Chat] " + line + " -> " + result.Status + " " + result.StatusMessage);
            Pump();
            return result;
        }

        // An event-bus event on one side (as a config library's "saved" signal would be).
        public void PushEvent(string eventName, IAttribute data = null, EnumAppSide side = EnumAppSide.Server)
        {
            (side == EnumAppSide.Server ? Server.Event : Client.Event).PushEvent(eventName, data);
            Pump();
        }

        // Both sides unload: block entities, the player leaves, mod systems are disposed; a config folder the host made is deleted.
        public void Dispose()
        {
            if (Started)
            {
                Started = false;
                foreach (var be in Client.World.BlockAccessor.Entities.ToList()) be.OnBlockUnloaded();
                Server.Event.FirePlayerDisconnect(ServerPlayer);
                ConnectionState = EnumClientState.Offline;
                foreach (var be in Server.World.BlockAccessor.Entities.ToList()) be.OnBlockUnloaded();
                Client.ModLoader.DisposeAll();
                Server.ModLoader.DisposeAll();
            }
            if (ownConfigFolder && Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
