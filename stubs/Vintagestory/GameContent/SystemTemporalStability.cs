// Stand-in for the game's Vintagestory.GameContent.SystemTemporalStability: only what the mod calls.
namespace Vintagestory.GameContent
{
    // A run starts a storm by setting StormData (nowStormActive, stormActiveTotalDays = the day it ends, stormGlitchStrength).
    public partial class SystemTemporalStability : Vintagestory.API.Common.ModSystem
    {
        public TemporalStormRunTimeData StormData = new TemporalStormRunTimeData();
    }

    public partial class TemporalStormRunTimeData
    {
        public bool nowStormActive;
        public double stormActiveTotalDays;
        public float stormGlitchStrength;
    }
}
