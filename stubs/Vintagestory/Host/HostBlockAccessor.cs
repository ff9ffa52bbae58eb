// Stand-in for the game: one side's blocks by position (solid layer), block entities, and light, rain height, wind and climate read off them.
// Blocks set on the server reach the client world, and a server block entity's dirty tree reaches the client's entity.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public partial class HostChunk : IWorldChunk
    {
    }

    public partial class HostBlockAccessor : IBlockAccessor
    {
        readonly HostWorld world;
        readonly Dictionary<BlockPos, int> solid = new();
        readonly Dictionary<BlockPos, BlockEntity> entities = new();
        readonly Dictionary<(int, int, int, int), HostChunk> chunks = new();
        public int MapSizeY = 256;

        public HostBlockAccessor(HostWorld world)
        {
            this.world = world;
        }

        GameHost Game => world.HostApi.Game;
        bool Server => world.Side == EnumAppSide.Server;
        public IEnumerable<BlockEntity> Entities => entities.Values;
        public int RegionSize => 512;

        public Block GetBlock(BlockPos pos) => GetBlock(pos, BlockLayersAccess.Default);

        // The solid block (the fluid layer is empty).
        public Block GetBlock(BlockPos pos, int layer)
        {
            int id = 0;
            if (layer != BlockLayersAccess.Fluid) solid.TryGetValue(pos, out id);
            return world.GetBlock(id);
        }

        public BlockEntity GetBlockEntity(BlockPos position) => position != null && entities.TryGetValue(position, out var be) ? be : null;

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        // The old entity is removed, the new block's entity (its EntityClass) created, initialized and told it was placed.
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemStack)
        {
            pos = pos.Copy();
            if (Server)
            {
                Game.Unqueue(pos, "be");
                Game.Send(() => Game.ClientWorld.BlockAccessor.SetBlock(blockId, pos));
            }
            if (entities.Remove(pos, out var old)) old.OnBlockRemoved();
            var block = world.GetBlock(blockId);
            if (blockId == 0) solid.Remove(pos);
            else solid[pos] = blockId;
            if (!Server) Game.ClientBlockDirty(pos);
            if (block?.EntityClass == null) return;
            CreateEntity(block, pos)?.OnBlockPlaced(byItemStack);
            MarkBlockEntityDirty(pos);
        }

        BlockEntity CreateEntity(Block block, BlockPos pos)
        {
            var type = Game.Classes.Find(Game.Classes.BlockEntities, block.EntityClass);
            if (type == null)
            {
                world.Logger.Error("No block entity class {0} for {1}", block.EntityClass, block.Code);
                return null;
            }
            var be = (BlockEntity)Activator.CreateInstance(type);
            be.Pos = pos.Copy();
            be.Block = block;
            foreach (var bt in block.BlockEntityBehaviors)
            {
                var btype = Game.Classes.Find(Game.Classes.BlockEntityBehaviors, bt.Name);
                if (btype == null) { world.Logger.Warning("No block entity behavior class {0} for {1}", bt.Name, block.Code); continue; }
                var behavior = (BlockEntityBehavior)Activator.CreateInstance(btype, be);
                behavior.properties = bt.properties;
                be.Behaviors.Add(behavior);
            }
            entities[be.Pos] = be;
            be.Initialize(world.Api);
            return be;
        }

        // The block id changes, the entity stays (and learns its new block).
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            if (Server) Game.Send(() => Game.ClientWorld.BlockAccessor.ExchangeBlock(blockId, pos));
            if (blockId == 0) solid.Remove(pos);
            else solid[pos] = blockId;
            if (entities.TryGetValue(pos, out var be)) be.Block = world.GetBlock(blockId);
            MarkBlockDirty(pos);
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => GetBlock(pos).OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

        // Server: the client redraws the block. Client: the block is redrawn (GameHost.ClientBlockDirty).
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null)
        {
            pos = pos.Copy();
            if (Server)
            {
                Game.SendOnce(pos, "redraw", () => Game.ClientWorld.BlockAccessor.MarkBlockDirty(pos));
                return;
            }
            Game.ClientBlockDirty(pos);
        }

        // Server: the entity's tree (ToTreeAttributes) goes to the client's entity (FromTreeAttributes), which is then redrawn.
        public void MarkBlockEntityDirty(BlockPos pos)
        {
            if (!Server || !entities.TryGetValue(pos, out var be)) return;
            Game.SendOnce(pos, "be", () =>
            {
                if (GetBlockEntity(be.Pos) != be) return;
                var tree = new TreeAttribute();
                be.ToTreeAttributes(tree);
                var client = Game.ClientWorld;
                var target = client.BlockAccessor.GetBlockEntity(be.Pos);
                if (target == null) return;
                var copy = tree.Clone();
                HostPlayer.Resolve(copy, client);
                target.FromTreeAttributes(copy, client);
                client.BlockAccessor.MarkBlockDirty(be.Pos);
            });
        }

        // Light is worked out on demand from the blocks, so a removed source needs nothing here.
        public void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos) { }

        public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;

        // Every valid position is loaded (in 32-block chunks).
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos)
        {
            if (!IsValidPos(pos)) return null;
            var key = (pos.X >> 5, pos.Y >> 5, pos.Z >> 5, pos.dimension);
            if (!chunks.TryGetValue(key, out var chunk)) chunks[key] = chunk = new HostChunk();
            return chunk;
        }

        // The height of the topmost block in the column, 0 for an empty one.
        public int GetRainMapHeightAt(BlockPos pos)
        {
            int top = 0;
            foreach (var p in solid.Keys) if (p.X == pos.X && p.Z == pos.Z && p.dimension == pos.dimension && p.Y > top) top = p.Y;
            return top;
        }

        bool OpenToSky(int x, int y, int z, int dim) => GetRainMapHeightAt(new BlockPos(x, y, z, dim)) <= y;

        // Sun: 24 under open sky, 23 beside an open column, else 0. Blocks: each source's brightness less one per block of distance.
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type)
        {
            int sun = SunLight(pos.X, pos.Y, pos.Z, pos.dimension), block = BlockLight(pos.X, pos.Y, pos.Z, out _);
            return type == EnumLightLevelType.OnlySunLight ? sun : type == EnumLightLevelType.OnlyBlockLight ? block : Math.Max(sun, block);
        }

        int SunLight(int x, int y, int z, int dim)
        {
            if (OpenToSky(x, y, z, dim)) return 24;
            foreach (var face in BlockFacing.HORIZONTALS) if (OpenToSky(x + face.Normali.X, y, z + face.Normali.Z, dim)) return 23;
            return 0;
        }

        int BlockLight(int x, int y, int z, out byte[] brightest)
        {
            int best = 0;
            brightest = null;
            foreach (var (p, id) in solid.ToList())
            {
                var hsv = world.GetBlock(id)?.GetLightHsv(this, p);
                if (hsv == null || hsv.Length < 3 || hsv[2] == 0) continue;
                int level = hsv[2] - Math.Abs(p.X - x) - Math.Abs(p.Y - y) - Math.Abs(p.Z - z);
                if (level > best) { best = level; brightest = hsv; }
            }
            return best;
        }

        // R, G, B: block light in its source's colour (hue and saturation of 0..63 and 0..7), A: sun light, all 0..1.
        public Vec4f GetLightRGBs(int posX, int posY, int posZ)
        {
            float v = BlockLight(posX, posY, posZ, out var hsv) / 24f, sun = SunLight(posX, posY, posZ, 0) / 24f;
            if (hsv == null) return new Vec4f(0, 0, 0, sun);
            float h = hsv[0] / 64f * 6f, s = hsv[1] / 7f;
            float r = Math.Clamp(Math.Abs(h - 3) - 1, 0, 1), g = Math.Clamp(2 - Math.Abs(h - 2), 0, 1), b = Math.Clamp(2 - Math.Abs(h - 4), 0, 1);
            return new Vec4f(v * (1 - s + s * r), v * (1 - s + s * g), v * (1 - s + s * b), sun);
        }

        WeatherSystemBase Weather => world.HostApi.ModLoader.GetModSystem<WeatherSystemBase>();

        // The weather system's wind strength, blowing along +X.
        public Vec3d GetWindSpeedAt(BlockPos pos) => new Vec3d(Weather?.WindStrength ?? 0, 0, 0);

        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
            => new ClimateCondition { Temperature = Weather?.Temperature ?? 15f };
    }
}
