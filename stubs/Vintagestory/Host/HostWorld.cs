// Stand-in for the game: one side's world (IWorldAccessor) in the host: its own blocks and items by id and code, block accessor, player, sounds, item drops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial class HostWorld : IWorldAccessor, IClientWorldAccessor
    {
        public readonly HostApiBase HostApi;
        public readonly HostBlockAccessor BlockAccessor;
        public readonly List<Block> BlockList = new();
        public readonly List<Item> ItemList = new();
        readonly Dictionary<AssetLocation, Block> blocksByCode = new();
        readonly Dictionary<AssetLocation, Item> itemsByCode = new();
        readonly Dictionary<AssetLocation, EntityProperties> entityTypes = new();

        public HostWorld(HostApiBase api)
        {
            HostApi = api;
            BlockAccessor = new HostBlockAccessor(this);
        }

        GameHost Game => HostApi.Game;
        public ICoreAPI Api => HostApi;
        public EnumAppSide Side => HostApi.Side;
        public ILogger Logger => HostApi.Logger;
        IBlockAccessor IWorldAccessor.BlockAccessor => BlockAccessor;
        public ILandClaimAPI Claims => Game.Claims;
        public IGameCalendar Calendar => Game.Calendar;
        public ITreeAttribute Config { get; set; } = new TreeAttribute();
        public Random Rand { get; } = new Random(1);
        public long ElapsedMilliseconds => Game.ElapsedMilliseconds;
        public HostPlayer HostPlayer => Side == EnumAppSide.Server ? Game.ServerPlayer : Game.Player;
        public IPlayer[] AllOnlinePlayers => Game.ConnectionState == EnumClientState.Playing && HostPlayer != null ? new IPlayer[] { HostPlayer } : Array.Empty<IPlayer>();
        public IList<Block> Blocks => BlockList;
        public IList<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList.Where(i => i != null)).ToList();
        public List<GridRecipe> GridRecipes { get; } = new();

        internal void Add(CollectibleObject c)
        {
            if (c is Block block)
            {
                block.Id = BlockList.Count;
                BlockList.Add(block);
                blocksByCode[block.Code] = block;
            }
            else if (c is Item item)
            {
                if (ItemList.Count == 0) ItemList.Add(null);
                item.Id = ItemList.Count;
                ItemList.Add(item);
                itemsByCode[item.Code] = item;
            }
        }

        public IPlayer PlayerByUid(string playerUid) => playerUid != null && playerUid == HostPlayer?.PlayerUID ? HostPlayer : null;
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation blockCode) => blockCode != null && blocksByCode.TryGetValue(blockCode, out var b) ? b : null;
        public Item GetItem(int itemId) => itemId > 0 && itemId < ItemList.Count ? ItemList[itemId] : null;
        public Item GetItem(AssetLocation itemCode) => itemCode != null && itemsByCode.TryGetValue(itemCode, out var i) ? i : null;

        // entities/**/<path>.json of the code's domain; the client gets the shape its "client.shape.base" names.
        public EntityProperties GetEntityType(AssetLocation entityCode)
        {
            if (entityTypes.TryGetValue(entityCode, out var known)) return known;
            var asset = Game.Assets.GetMany("entities/", entityCode.Domain).FirstOrDefault(a => Path.GetFileNameWithoutExtension(a.Location.Path) == entityCode.Path);
            EntityProperties props = null;
            if (asset != null)
            {
                var json = HostAssets.Parse(asset.Data);
                var shapeBase = (string)json.SelectToken("client.shape.base");
                props = new EntityProperties { Client = new EntityClientProperties() };
                if (shapeBase != null)
                {
                    var loc = shapeBase.Contains(':') ? new AssetLocation(shapeBase) : new AssetLocation(entityCode.Domain, shapeBase);
                    props.Client.LoadedShape = Shape.TryGet(HostApi, loc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
                }
            }
            return entityTypes[entityCode] = props;
        }

        /// <summary>
        /// All four flags are ignored and the one shared accessor is returned. The game builds a
        /// separate accessor whose behaviour follows these flags.
        /// </summary>
        public IBlockAccessor GetBlockAccessor(bool synchronize, bool relight, bool strict, bool debug = false) => BlockAccessor;

        // No item entities exist here: a dropped stack is recorded in GameHost.SpawnedItems.
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            Game.SpawnedItems.Add(new HostSpawnedItem(Side, itemstack, position));
            Logger.Notification("[drop] {0} at {1}", itemstack, position);
            var entity = new Entity { World = this };
            entity.Pos.X = position.X; entity.Pos.Y = position.Y; entity.Pos.Z = position.Z;
            return entity;
        }

        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5), velocity);

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => PlaySoundAt(location, posx, posy, posz, dualCallByPlayer, randomizePitch ? 0.75f + (float)Rand.NextDouble() * 0.5f : 1f, range, volume);

        /// <summary>
        /// Sound is only recorded through GameHost.RecordSound with this side; nothing is played,
        /// and dualCallByPlayer is ignored. In the game the sound is played or sent on to players.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1)
            => Game.RecordSound(Side, location, new Vec3d(posx, posy, posz), volume, pitch, range);

        public void PlaySoundAt(SoundAttributes sound, Entity atEntity, IPlayer dualCallByPlayer = null, float pitch = 1)
            => Game.RecordSound(Side, sound.Location, atEntity?.Pos.XYZ, 1f, pitch, 32f);
    }
}
