// Stand-in for the game's Vintagestory.API.MathTools.NatFloat: only what the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public partial class NatFloat
    {
        public float avg;
        public float var;
        static readonly Random rand = new Random();

        public NatFloat(float averagevalue, float variance)
        {
            avg = averagevalue;
            var = variance;
        }

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);

        public float nextFloat() => avg + var * (2 * (float)rand.NextDouble() - 1);
    }
}
