// Stand-in for the game's Vintagestory.GameContent.WeatherSystemBase (server and client systems, region simulations, wind patterns): only what the mod calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    // The weather is whatever a run sets: wind strength (0 calm .. 1 storm), precipitation (0 .. 1) and temperature (°C).
    public abstract partial class WeatherSystemBase : Vintagestory.API.Common.ModSystem
    {
        readonly Dictionary<long, WeatherSimulationRegion> regions = new Dictionary<long, WeatherSimulationRegion>();
        float windStrength;
        public float Precipitation;
        public float Temperature = 15f;

        public float WindStrength
        {
            get => windStrength;
            set
            {
                windStrength = value;
                lock (regions) foreach (var r in regions.Values) r.CurWindPattern.config.Strength.avg = value;
            }
        }

        public WeatherSimulationRegion getOrCreateWeatherSimForRegion(int regionX, int regionZ)
        {
            long key = ((long)regionX << 32) | (uint)regionZ;
            lock (regions)
            {
                if (!regions.TryGetValue(key, out var sim))
                    regions[key] = sim = new WeatherSimulationRegion(this, regionX, regionZ);
                return sim;
            }
        }

        /// <summary>
        /// Ignores the position and returns the run's set value clamped to 0..1, whereas the game
        /// takes the precipitation from the weather regions around that position.
        /// </summary>
        public float GetPrecipitation(double posX, double posY, double posZ) => Math.Clamp(Precipitation, 0f, 1f);
    }

    public partial class WeatherSystemServer : WeatherSystemBase
    {
        public override bool ShouldLoad(Vintagestory.API.Common.EnumAppSide forSide) => forSide == Vintagestory.API.Common.EnumAppSide.Server;
    }

    public partial class WeatherSystemClient : WeatherSystemBase
    {
        public override bool ShouldLoad(Vintagestory.API.Common.EnumAppSide forSide) => forSide == Vintagestory.API.Common.EnumAppSide.Client;
    }

    public partial class WeatherSimulationRegion
    {
        public WindPattern CurWindPattern;

        public WeatherSimulationRegion(WeatherSystemBase ws, int regionX, int regionZ)
        {
            CurWindPattern = new WindPattern { config = new WindPatternConfig { Strength = NatFloat.createUniform(ws.WindStrength, 0) } };
        }
    }

    public partial class WindPattern
    {
        public WindPatternConfig config;
    }

    public partial class WindPatternConfig
    {
        public NatFloat Strength;
    }
}
