// Stand-in for the game's Vintagestory.API.MathTools.NatFloat: only what the mod calls.
namespace Vintagestory.API.MathTools
{
    public partial class NatFloat
    {
        public float avg;

        public NatFloat(float averagevalue, float variance)
        {
            avg = averagevalue;
        }

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);
    }
}
