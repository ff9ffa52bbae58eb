/*
 * The mod's settings, read from (and first written to) universaldisplaylib.json in the mod config
 * folder. Fields hold what the file says; the *Value properties give the clamped form. The server
 * rules (height limit, precise placement, overlap, room-safe opening, size range, covered-window
 * weather) are pushed to players by the server; the rest is each side's own.
 */
using System;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace UniversalDisplayLib;

public class UniversalDisplayLibConfig
{
    const string File = "universaldisplaylib.json";

    /// <summary>The settings in effect; null until Load has run.</summary>
    public static UniversalDisplayLibConfig Current;

    // Server rules (see PlacementLimitsPacket); the readers clamp them as noted.
    public float HeightLimitVoxels = 8f;        // 1..16
    public float HeightStepVoxels = 0.25f;      // 0.05..4
    public bool PrecisePlacement = true;
    public bool AllowItemOverlap = false;
    public bool RoomSafeOpening = false;
    public int SizeMinPercent = 25;             // 10..100
    public int SizeMaxPercent = 200;            // 100..400
    public int SizeStepPercent = 5;             // 1..50
    public bool CoveredWindowsWeather = false;

    // Placement and looks.
    public bool PlacementGhost = true;
    public int RotationStepDegrees = 15;        // 5..90
    public int TiltStepDegrees = 15;            // 5..90
    public bool PlacementJitter = true;
    public bool LevitatingAnimation = true;

    // Windows and panes.
    public float AnimationSpeed = 1f;           // 0.1..5
    public bool CloseThud = true;
    public bool WindRocking = true;
    public bool FrostOnWindows = true;
    public bool SnowOnWindows = true;
    public bool RainOnWindows = true;
    public bool StormGrimeOnWindows = true;
    public int WindWindowFrequency = 5;         // 0..10, 5 is 1x, 0 turns creaks off

    // Volumes, 0 silences, 2 is double.
    public float WindLoopSoundVolume = 1f;
    public float WindCreakSoundVolume = 1f;
    public float WindRattleSoundVolume = 1f;
    public float OpenCloseSoundVolume = 1f;

    // The clamped forms are not written to the file. The speed divides ease times, so it never
    // reaches 0.
    [JsonIgnore] public float AnimationSpeedValue => Math.Clamp(float.IsFinite(AnimationSpeed) ? AnimationSpeed : 1f, 0.1f, 5f);
    [JsonIgnore] public float WindLoopSoundVolumeValue => Volume(WindLoopSoundVolume);
    [JsonIgnore] public float WindCreakSoundVolumeValue => Volume(WindCreakSoundVolume);
    [JsonIgnore] public float WindRattleSoundVolumeValue => Volume(WindRattleSoundVolume);
    [JsonIgnore] public float OpenCloseSoundVolumeValue => Volume(OpenCloseSoundVolume);
    static float Volume(float v) => float.IsFinite(v) ? Math.Clamp(v, 0f, 2f) : 1f;

    /// <summary>
    /// Reads the file, or writes the defaults when there is none or it cannot be read, and makes
    /// the result Current.
    /// </summary>
    public static void Load(ICoreAPI api)
    {
        UniversalDisplayLibConfig config = null;
        try { config = api.LoadModConfig<UniversalDisplayLibConfig>(File); }
        catch (Exception e)
        {
            api.Logger.Warning("[UniversalDisplayLib] {0} could not be read, defaults used: {1}", File, e.Message);
        }
        if (config == null)
        {
            config = new UniversalDisplayLibConfig();
            api.StoreModConfig(config, File);
        }
        Current = config;
    }

    /// <summary>
    /// Re-reads the file after a config save. False when it is missing or unreadable, and then
    /// Current stays as it was.
    /// </summary>
    public static bool Reload(ICoreAPI api)
    {
        try
        {
            var config = api.LoadModConfig<UniversalDisplayLibConfig>(File);
            if (config == null) return false;
            Current = config;
            return true;
        }
        catch (Exception e)
        {
            api.Logger.Warning("[UniversalDisplayLib] {0} could not be re-read, settings kept: {1}", File, e.Message);
            return false;
        }
    }
}
