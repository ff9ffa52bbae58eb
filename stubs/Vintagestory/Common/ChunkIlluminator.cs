// Stand-in for the game's Vintagestory.Common.ChunkIlluminator: only what the mod calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    // Block light by flood fill: a source of value V lights its own cell V - absorption there, and each step out
    // loses 1 + the absorption of the cell entered. BlockLight holds the brightest value any source gives a cell.
    public partial class ChunkIlluminator
    {
        public IBlockAccessor readBlockAccess;
        public readonly Dictionary<(int, int, int), int> BlockLight = new Dictionary<(int, int, int), int>();
        public readonly Dictionary<(int, int, int), int> Sources = new Dictionary<(int, int, int), int>();
        BlockPos tmpPos = new BlockPos(0, 0, 0);
        static readonly (int, int, int)[] Steps = { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };

        public ChunkIlluminator(IBlockAccessor readBlockAccess)
        {
            this.readBlockAccess = readBlockAccess;
        }

        int GetLightAbsorptionAt(BlockPos pos) => readBlockAccess.GetBlock(pos)?.LightAbsorption ?? 0;

        public int GetBlockLight(int x, int y, int z) => BlockLight.TryGetValue((x, y, z), out var v) ? v : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectLightValuesForLightSource(int posX, int posY, int posZ, int lightValue)
        {
            Sources[(posX, posY, posZ)] = lightValue;
            tmpPos.X = posX; tmpPos.Y = posY; tmpPos.Z = posZ;
            int start = lightValue - GetLightAbsorptionAt(tmpPos);
            var queue = new Queue<(int x, int y, int z, int v)>();
            queue.Enqueue((posX, posY, posZ, start));
            while (queue.Count > 0)
            {
                var (x, y, z, v) = queue.Dequeue();
                if (v <= 0 || GetBlockLight(x, y, z) >= v) continue;
                BlockLight[(x, y, z)] = v;
                foreach (var (dx, dy, dz) in Steps)
                {
                    tmpPos.X = x + dx; tmpPos.Y = y + dy; tmpPos.Z = z + dz;
                    int next = v - 1 - GetLightAbsorptionAt(tmpPos);
                    if (next > GetBlockLight(x + dx, y + dy, z + dz)) queue.Enqueue((x + dx, y + dy, z + dz, next));
                }
            }
        }

        // Clears every cell the source could have reached, then lets the remaining sources light the world again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveBlockLight(byte[] oldLightHsv, int posX, int posY, int posZ)
        {
            Sources.Remove((posX, posY, posZ));
            // Only the value byte, oldLightHsv[2], is read here; this stub ignores the hue and
            // saturation bytes. The game's block light also carries hue and saturation.
            int value = oldLightHsv[2];
            tmpPos.X = posX; tmpPos.Y = posY; tmpPos.Z = posZ;
            var reach = new Dictionary<(int, int, int), int>();
            var queue = new Queue<(int x, int y, int z, int v)>();
            queue.Enqueue((posX, posY, posZ, value - GetLightAbsorptionAt(tmpPos)));
            while (queue.Count > 0)
            {
                var (x, y, z, v) = queue.Dequeue();
                if (v <= 0 || reach.TryGetValue((x, y, z), out var seen) && seen >= v) continue;
                reach[(x, y, z)] = v;
                BlockLight.Remove((x, y, z));
                foreach (var (dx, dy, dz) in Steps)
                {
                    tmpPos.X = x + dx; tmpPos.Y = y + dy; tmpPos.Z = z + dz;
                    queue.Enqueue((x + dx, y + dy, z + dz, v - 1 - GetLightAbsorptionAt(tmpPos)));
                }
            }
            foreach (var (source, light) in new Dictionary<(int, int, int), int>(Sources))
                CollectLightValuesForLightSource(source.Item1, source.Item2, source.Item3, light);
        }
    }
}
