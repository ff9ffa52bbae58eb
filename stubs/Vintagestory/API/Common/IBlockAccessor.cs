// Stand-in for the game's Vintagestory.API.Common.IBlockAccessor (and IWorldChunk): only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial interface IBlockAccessor
    {
        int RegionSize { get; }
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        BlockEntity GetBlockEntity(BlockPos position);
        void SetBlock(int blockId, BlockPos pos);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);
        void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos);
        bool IsValidPos(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        int GetRainMapHeightAt(BlockPos pos);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        Vec4f GetLightRGBs(int posX, int posY, int posZ);
        Vec3d GetWindSpeedAt(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
    }

    public partial interface IWorldChunk
    {
    }
}
