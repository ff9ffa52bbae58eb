// Stand-in for the Lumos mod's Lumos.Core illuminator: walks light rays cell by cell, each cell absorbing some of the light.
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Lumos.Core
{
    public partial class LumosRay
    {
        public float OriginX, OriginY, OriginZ;
        public float DirX, DirY, DirZ;
        public float Strength;
        public int BounceCount;
    }

    public partial class LumosChunkIlluminator
    {
        IBlockAccessor readBlockAccess;
        BlockPos tmpPos = new BlockPos();

        // Light left in each cell a ray reached, the strongest ray kept.
        public readonly ConcurrentDictionary<BlockPos, float> Lit = new();

        public LumosChunkIlluminator(IBlockAccessor readBlockAccess) { this.readBlockAccess = readBlockAccess; }

        // The first cell is the ray's origin cell; every cell, that one included, costs one step
        // plus what its block absorbs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessRay(LumosRay ray)
        {
            float strength = ray.Strength, x = ray.OriginX, y = ray.OriginY, z = ray.OriginZ;
            while (true)
            {
                tmpPos.Set((int)MathF.Floor(x), (int)MathF.Floor(y), (int)MathF.Floor(z));
                strength -= 1 + GetEffectiveAbsorption(readBlockAccess.GetBlock(tmpPos));
                if (strength <= 0) return;
                Lit.AddOrUpdate(tmpPos.Copy(), strength, (_, old) => Math.Max(old, strength));
                x += ray.DirX;
                y += ray.DirY;
                z += ray.DirZ;
            }
        }

        float GetEffectiveAbsorption(Block block) => block?.LightAbsorption ?? 0;
    }
}
