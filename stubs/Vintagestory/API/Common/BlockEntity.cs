// Stand-in for the game's Vintagestory.API.Common.BlockEntity: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new();
        protected List<long> TickHandlers = new();
        protected List<long> CallbackHandlers = new();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var behavior in Behaviors) behavior.Initialize(api, behavior.properties);
        }

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            TickHandlers.Remove(listenerId);
        }

        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
            CallbackHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterAllTickListeners()
        {
            if (Api == null) return;
            foreach (long id in TickHandlers) Api.Event.UnregisterGameTickListener(id);
            foreach (long id in CallbackHandlers) Api.Event.UnregisterCallback(id);
            TickHandlers.Clear();
            CallbackHandlers.Clear();
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null)
        {
            foreach (var behavior in Behaviors) behavior.OnBlockPlaced(byItemStack);
        }

        public virtual void OnBlockRemoved()
        {
            UnregisterAllTickListeners();
            foreach (var behavior in Behaviors) behavior.OnBlockRemoved();
        }

        public virtual void OnBlockUnloaded()
        {
            UnregisterAllTickListeners();
            foreach (var behavior in Behaviors) behavior.OnBlockUnloaded();
        }

        public virtual void OnBlockBroken(IPlayer byPlayer = null)
        {
            foreach (var behavior in Behaviors) behavior.OnBlockBroken(byPlayer);
        }

        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            if (Api == null) return;
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos, skipPlayer);
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            tree.SetInt("posdim", Pos.dimension);
            if (Block != null) tree.SetString("blockCode", Block.Code.ToShortString());
            foreach (var behavior in Behaviors) behavior.ToTreeAttributes(tree);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            if (tree.HasAttribute("posx")) Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"), tree.GetInt("posdim"));
            foreach (var behavior in Behaviors) behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var behavior in Behaviors) behavior.GetBlockInfo(forPlayer, dsc);
        }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            bool skipDefault = false;
            foreach (var behavior in Behaviors) skipDefault |= behavior.OnTesselation(mesher, tessThreadTesselator);
            return skipDefault;
        }

        public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
        {
            foreach (var behavior in Behaviors) behavior.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        }

        public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
        {
            foreach (var behavior in Behaviors) behavior.OnLoadCollectibleMappings(worldForNewMappings, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        }
    }

    public partial class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }
}
