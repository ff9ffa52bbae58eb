// Stand-in for the game's Vintagestory.API.Common.IWorldAccessor: only what the mod calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        IGameCalendar Calendar { get; }
        ITreeAttribute Config { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IList<Block> Blocks { get; }
        IList<CollectibleObject> Collectibles { get; }
        List<GridRecipe> GridRecipes { get; }
        IPlayer PlayerByUid(string playerUid);
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation itemCode);
        EntityProperties GetEntityType(AssetLocation entityCode);
        IBlockAccessor GetBlockAccessor(bool synchronize, bool relight, bool strict, bool debug = false);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1);
        void PlaySoundAt(SoundAttributes sound, Entity atEntity, IPlayer dualCallByPlayer = null, float pitch = 1);
    }
}
