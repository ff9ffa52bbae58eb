// Stand-in for the game: the one player, one instance per side (entity, hotbar, controls, privileges); the client's hotbar follows the server's.
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public partial class HostPlayer : IClientPlayer
    {
        readonly GameHost game;
        public EntityPlayer Entity { get; }
        public HostInventoryManager InventoryManager { get; }
        public IWorldPlayerData WorldData { get; }

        public HostPlayer(GameHost game, HostApiBase api)
        {
            this.game = game;
            Entity = new EntityPlayer { World = api.World, PlayerUID = game.PlayerUid, Controls = game.Controls };
            InventoryManager = new HostInventoryManager(game, this, api);
            WorldData = new HostWorldPlayerData(game);
        }

        public string PlayerUID => game.PlayerUid;
        public string PlayerName => game.PlayerName;
        IPlayerInventoryManager IPlayer.InventoryManager => InventoryManager;
        public BlockSelection CurrentBlockSelection => game.Aim;
        public EnumClientState ConnectionState => game.ConnectionState;

        public bool HasPrivilege(string privilegeCode) => game.Privileges.Contains("*") || game.Privileges.Contains(privilegeCode);

        // Shown on the client over the hotbar; recorded in GameHost.IngameErrors.
        public void SendIngameError(string code, string message = null, params object[] langparams)
        {
            var text = message == null ? Lang.Get("ingameerror-" + code, langparams) : langparams?.Length > 0 ? string.Format(message, langparams) : message;
            game.IngameErrors.Add(new IngameError(this, code, text));
            game.Record("[Server ingame error] " + code + ": " + text);
        }

        // Copies each server hotbar stack that differs into this (client) hotbar, resolved against this side's blocks and items.
        // The server entity's watched attributes marked dirty reach this (client) entity.
        internal bool SyncWatchedFrom(HostPlayer server)
        {
            var dirty = server.Entity.WatchedAttributes.DirtyPaths;
            if (dirty.Count == 0) return false;
            foreach (var path in dirty) Entity.WatchedAttributes[path] = server.Entity.WatchedAttributes[path]?.Clone();
            dirty.Clear();
            return true;
        }

        internal bool SyncHotbarFrom(HostPlayer server)
        {
            bool changed = false;
            var world = (HostWorld)Entity.World;
            for (int i = 0; i < HostHotbar.Size; i++)
            {
                var from = server.InventoryManager.Hotbar[i].Itemstack;
                var slot = InventoryManager.Hotbar[i];
                if (Same(from, slot.Itemstack)) continue;
                slot.Itemstack = ToSide(from, world);
                changed = true;
            }
            return changed;
        }

        static bool Same(ItemStack a, ItemStack b) => a == null ? b == null
            : b != null && a.Class == b.Class && a.Id == b.Id && a.StackSize == b.StackSize && a.Attributes.Equals(null, b.Attributes);

        // A copy of a stack for the other side's world.
        public static ItemStack ToSide(ItemStack stack, HostWorld world)
        {
            if (stack == null) return null;
            var copy = stack.Clone();
            copy.ResolveBlockOrItem(world);
            Resolve(copy.Attributes, world);
            return copy;
        }

        // Stacks in a copied tree refer to the other side's blocks and items until resolved against this one's.
        public static void Resolve(ITreeAttribute tree, IWorldAccessor world)
        {
            if (tree == null) return;
            foreach (var (_, value) in tree.ToList())
            {
                if (value is ITreeAttribute sub) Resolve(sub, world);
                else if (value is ItemstackAttribute { value: { } stack })
                {
                    stack.ResolveBlockOrItem(world);
                    Resolve(stack.Attributes, world);
                }
            }
        }
    }

    // The server side's player; the client's is no server player, as in the game.
    public partial class HostServerPlayer : HostPlayer, IServerPlayer
    {
        public HostServerPlayer(GameHost game, HostApiBase api) : base(game, api) { }
    }

    public partial class HostWorldPlayerData : IWorldPlayerData
    {
        readonly GameHost game;
        public HostWorldPlayerData(GameHost game) { this.game = game; }
        public EntityControls EntityControls => game.Controls;
        public EnumGameMode CurrentGameMode => game.GameMode;
    }

    public partial class HostInventoryManager : IPlayerInventoryManager
    {
        readonly GameHost game;
        public readonly HostHotbar Hotbar;

        public HostInventoryManager(GameHost game, HostPlayer player, HostApiBase api)
        {
            this.game = game;
            Hotbar = new HostHotbar(player.PlayerUID, api);
        }

        public ItemSlot ActiveHotbarSlot => Hotbar[game.ActiveSlot];
        public ItemSlot OffhandHotbarSlot => Hotbar[HostHotbar.Size - 1];

        // Merges into matching stacks, then fills empty hotbar slots (active first); the stack keeps what did not fit.
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            var source = new HostHotbar.Slot(null) { Itemstack = itemstack.Clone() };
            // Only hotbar slots 0 to 9 are filled here, never the offhand slot, and
            // slotNotifyEffect is not used; the game also places items in the backpack and flashes
            // the receiving slot when asked.
            var order = Hotbar.Take(HostHotbar.Size - 1).OrderBy(s => s == ActiveHotbarSlot ? 0 : 1).ToList();
            foreach (var slot in order.Where(s => !s.Empty).Concat(order.Where(s => s.Empty)))
            {
                if (source.Empty) break;
                source.TryPutInto(Hotbar.Api.World, slot, itemstack.StackSize);
            }
            itemstack.StackSize = source.StackSize;
            return source.Empty;
        }
    }

    // Ten hotbar slots and the offhand slot (index 10).
    public partial class HostHotbar : InventoryBasePlayer
    {
        public const int Size = 11;
        readonly ItemSlot[] slots;

        public partial class Slot : ItemSlot
        {
            public Slot(InventoryBase inventory) : base(inventory) { }
        }

        public HostHotbar(string playerUid, ICoreAPI api) : base("hotbar", playerUid, api)
        {
            slots = Enumerable.Range(0, Size).Select(_ => (ItemSlot)new Slot(this)).ToArray();
        }

        public override int Count => Size;

        public override ItemSlot this[int slotId]
        {
            get => slots[slotId];
            set => slots[slotId] = value;
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            for (int i = 0; i < Size; i++) slots[i].Itemstack = (tree.GetTreeAttribute("slots")?[i.ToString()] as ItemstackAttribute)?.value;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            var t = tree.GetOrAddTreeAttribute("slots");
            for (int i = 0; i < Size; i++) if (!slots[i].Empty) t[i.ToString()] = new ItemstackAttribute(slots[i].Itemstack.Clone());
        }
    }
}
