// Stand-in for the VSSiding mod's SidingModSystem: the gap shift per position that the mod reads by reflection.
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSSiding
{
    public partial class SidingModSystem : ModSystem
    {
        static readonly ConcurrentDictionary<BlockPos, (double, double)> shifts = new();

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("SidingWallBlock", typeof(SidingWallBlock));
        }

        public static (double, double) GapShiftAt(BlockPos pos, Block block) =>
            shifts.TryGetValue(pos, out var shift) ? shift : (0, 0);

        public static void SetGapShift(BlockPos pos, double x, double z)
        {
            if (x == 0 && z == 0) shifts.TryRemove(pos, out _);
            else shifts[pos.Copy()] = (x, z);
        }

        public override void Dispose() => shifts.Clear();
    }
}
