// Stand-in for the game's Vintagestory.API.MathTools.GameMath: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public static partial class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float PIHALF = PI / 2;
        public const float DEG2RAD = PI / 180f;
        public const float RAD2DEG = 180f / PI;

        public static float Clamp(float val, float min, float max) => val < min ? min : (val > max ? max : val);
        public static int Clamp(int val, int min, int max) => val < min ? min : (val > max ? max : val);

        // Remainder that is never negative: Mod(-30, 360) is 330.
        public static float Mod(float k, float n) => ((k % n) + n) % n;
        public static int Mod(int k, int n) => ((k % n) + n) % n;

        // A stable pseudo-random value in 0..mod-1 for a position (MurmurHash3 mixing of the three ints).
        public static int MurmurHash3Mod(int x, int y, int z, int mod)
        {
            uint h = 0;
            foreach (int v in new[] { x, y, z })
            {
                uint k = (uint)v * 0xcc9e2d51;
                k = (k << 15 | k >> 17) * 0x1b873593;
                h ^= k;
                h = (h << 13 | h >> 19) * 5 + 0xe6546b64;
            }
            h ^= 12;
            h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
            return Mod((int)h, mod);
        }
    }
}
