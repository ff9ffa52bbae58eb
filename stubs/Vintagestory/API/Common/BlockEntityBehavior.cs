// Stand-in for the game's Vintagestory.API.Common.BlockEntityBehavior: only what the mod calls.
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class BlockEntityBehavior
    {
        public ICoreAPI Api;
        public BlockEntity Blockentity;
        public JsonObject properties;

        protected BlockEntityBehavior(BlockEntity blockentity)
        {
            Blockentity = blockentity;
        }

        public BlockPos Pos => Blockentity.Pos;

        public virtual void Initialize(ICoreAPI api, JsonObject properties)
        {
            Api = api;
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }

        public virtual void OnBlockRemoved() { }

        public virtual void OnBlockUnloaded() { }

        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }

        public virtual void ToTreeAttributes(ITreeAttribute tree) { }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;

        public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }

        public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
    }
}
