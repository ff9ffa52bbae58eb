/*
 * Drives the wind's effects on displays from both sides. On the server, a two-second Tick keeps
 * per-player timers for creaks and rattles, and a quarter-second GustTick watches for gust onsets,
 * firing Burst, which also pushes those timers back. On the client, BreezeTick picks the nearest
 * displays from the shared ShutInWind and LatchedInWind sets and eases three WindLoop sounds
 * toward volumes derived from them. The weather systems captured at start are kept in statics, so
 * StrengthAt, LevelAt and PrecipitationAt can serve other code, and Dispose clears them along with
 * the shared display sets.
 */
namespace UniversalDisplayLib;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

// The wind doing things to the displays: under an organized wind pattern the
// exposed displays near a player creak and rattle now and then, latched ones
// creak more, and a gust rolling in sets off a short burst of both. On the
// client, looping wind sounds follow the nearest displays caught in the wind.
public class WindWeather : ModSystem {
    private const float StrongPattern = 0.5f; // the avg wind strength that means organized wind
    private const float StrongBreeze = 0.6f; // where the strength scale starts
    private const float Storm = 1f;
    // Where a light breeze begins, for LevelAt and as the floor of the storm grime.
    private const float LightBreeze = 0.15f;
    /// <summary>
    /// Radius handed to ServerWindowsNear for every creak, rattle and burst.
    /// </summary>
    private const int RangeBlocks = 12;
    // A creak's wait: about 20 seconds apart at a strong breeze, give or take a
    // third, shortening to about 2.5 in a storm.
    private const float CreakAtStrong = 20;
    private const float CreakAtStorm = 2.5f;
    private const float LatchedExtraPace = 0.5f; // latched displays get extra creaks at half the pace
    /// <summary>
    /// Rattles wait about 30 s at a strong breeze and 3.5 s in a storm, on the same curve as the
    /// creaks.
    /// </summary>
    private const float RattleAtStrong = 30;
    private const float RattleAtStorm = 3.5f;
    // After a burst, how long the regular creaks and rattles hold off at least.
    private const int LullMs = 3000;
    // The last stretch of a storm, in days, when the grime is already gone.
    private const double StormWaningDays = 0.02;
    /// <summary>
    /// Hearing range of the loops, used both as the sound's own range and for the head fade.
    /// Nearest's limit of 100 square blocks is the same ten blocks.
    /// </summary>
    private const float BreezeRange = 10f;
    private const float BreezeVolume = 0.13f;
    private const float BreezeGustSwell = 0.35f;
    private const float RumbleVolume = 0.1f;
    private const float RumbleGustSwell = 0.35f;
    private const float RumbleShare = 0.8f;
    private const float WhooshShare = 2.04f;

    private ICoreServerAPI? sapi;
    private ICoreClientAPI? capi;
    // Per-player next-allowed times, keyed by player UID.
    private readonly Dictionary<string, long> nextCreakAt = [];
    private readonly Dictionary<string, long> nextRattleAt = [];
    private readonly Dictionary<string, long> nextLatchedCreakAt = [];
    /// <summary>
    /// World seconds up to which gust onsets have been checked. It is NaN until the first GustTick,
    /// which only sets it.
    /// </summary>
    private double gustCheckedTo = double.NaN;
    /// <summary>
    /// One generator for timer jitter, burst sizes and display picks, used only from the
    /// server-side ticks.
    /// </summary>
    private readonly Random rnd = new();

    private WobbleRenderer? wobbleRenderer;
    private GlassLayerRenderer? layerRenderer;
    /// <summary>
    /// Id of the client's loop listener; 0 means none is registered.
    /// </summary>
    private long breezeListener;
    private readonly WindLoop breeze = new("universaldisplaylib:sounds/wind/draught", 1f);
    private readonly WindLoop rumble = new("universaldisplaylib:sounds/wind/rumble", 1f);
    /// <summary>
    /// The whoosh is the game's own wind sound, muffled by a 0.3 low-pass filter.
    /// </summary>
    private readonly WindLoop whoosh = new("game:sounds/environment/wind", 0.3f);

    /// <summary>
    /// Static so the static helpers can reach them. Each side fills its own in its start method,
    /// and the helpers choose between them by api.Side.
    /// </summary>
    private static WeatherSystemBase? serverWeather, clientWeather;
    // Only needed on the client, for the storm's grime.
    private static SystemTemporalStability? clientTemporal;

    // How thick the storm's grime is, from LightBreeze to 1 with the storm's
    // strength, or 0 when no storm is active or it is in its last stretch.
    public static float StormGrimeThickness(ICoreAPI api) {
        // Reads only the client's stability system, so the result is 0 wherever StartClientSide
        // has not run.
        TemporalStormRunTimeData? storm = clientTemporal?.StormData;
        if (storm is null || !storm.nowStormActive) return 0;
        // Days left until the storm ends. Under StormWaningDays, the grime is already gone.
        double waningFor = storm.stormActiveTotalDays - api.World.Calendar.TotalDays;
        if (waningFor < StormWaningDays) return 0;
        // A glitch strength of 0.45 or below clamps up to LightBreeze, 0.725 gives 0.5, and 1
        // gives 1.
        return Math.Clamp((storm.stormGlitchStrength - 0.45f) / 0.55f, LightBreeze, 1f);
    }

    public override void StartServerSide(ICoreServerAPI api) {
        sapi = api;
        serverWeather = api.ModLoader.GetModSystem<WeatherSystemServer>();
        // Creak and rattle timers are checked every two seconds. Their waits are much longer, so
        // this only sets how finely they land.
        api.Event.RegisterGameTickListener(Tick, 2000, 2000);
        // Fast enough that a gust is heard as it rolls in.
        api.Event.RegisterGameTickListener(GustTick, 250, 250);
        // Drops the leaver's timers so the dictionaries do not keep every UID that ever joined.
        api.Event.PlayerDisconnect += player => {
            nextCreakAt.Remove(player.PlayerUID);
            nextRattleAt.Remove(player.PlayerUID);
            nextLatchedCreakAt.Remove(player.PlayerUID);
        };
    }

    public override void StartClientSide(ICoreClientAPI api) {
        capi = api;
        clientWeather = api.ModLoader.GetModSystem<WeatherSystemClient>();
        clientTemporal = api.ModLoader.GetModSystem<SystemTemporalStability>();
        // Client statics outlive a rejoin or a second single-player world; a
        // display flagged for the last one must not still be shuddering or
        // voiced in this one.
        BEUniversalDisplay.Wobbling.Clear();
        BEUniversalDisplay.LatchedInWind.Clear();
        BEUniversalDisplay.ShutInWind.Clear();
        BEUniversalDisplay.ForgetAllGlass();
        wobbleRenderer = new WobbleRenderer();
        api.Event.RegisterRenderer(wobbleRenderer, EnumRenderStage.Before, "universaldisplaylib-wobble");
        BEUniversalDisplay.Layered.Clear();
        layerRenderer = new GlassLayerRenderer(api);
        api.Event.RegisterRenderer(layerRenderer, EnumRenderStage.AfterOIT, "universaldisplaylib-glasslayer");
        // The client paces its wind loops itself, four times a second.
        breezeListener = api.Event.RegisterGameTickListener(BreezeTick, 250, 250);
    }

    private void BreezeTick(float dt) {
        if (capi?.World?.Player?.Entity == null) return;
        float cfgVol = UniversalDisplayLibConfig.Current?.WindLoopSoundVolumeValue ?? 1f;
        BlockPos there = capi.World.Player.Entity.Pos.AsBlockPos;
        float s = StrengthAt(capi, there);
        // GustNow is shared with WindSounds. It stays 0 where the player stands outside an
        // organized wind, since StrengthAt is then -1.
        WindSounds.GustNow = s >= 0 ? WindGusts.At(capi.World, s) : 0;
        // The breeze follows the nearest unlatched display shut in the wind; the
        // rumble and the whoosh follow whichever is closer, the nearest latched
        // display or the nearest shut one without a wind strength of its own.
        BEUniversalDisplay? shut = Nearest(BEUniversalDisplay.ShutInWind, be => !be.Latched && be.LoopStrength >= 0);
        BEUniversalDisplay? latch = Closer(Nearest(BEUniversalDisplay.LatchedInWind, be => be.Latched),
                                           Nearest(BEUniversalDisplay.ShutInWind, be => !be.Latched && be.LoopStrength < 0));
        // Each loop eases toward its own goal, so a nearer source taking over
        // fades in rather than cutting.
        breeze.Tick(capi, cfgVol > 0 ? LoopGoal(shut, BreezeVolume, BreezeGustSwell) * cfgVol : 0, dt);
        float raking = cfgVol > 0 ? LoopGoal(latch, RumbleVolume, RumbleGustSwell) * cfgVol : 0;
        // The rumble and the whoosh fade together.
        rumble.Tick(capi, raking * RumbleShare, dt);
        whoosh.Tick(capi, raking * WhooshShare, dt);
    }

    // The wanted display closest to him, within ten blocks. Nearest by square
    // distance, the way everything else around here counts.
    private BEUniversalDisplay? Nearest(IEnumerable<BEUniversalDisplay> windows, Func<BEUniversalDisplay, bool> wanted) {
        var at = capi!.World.Player.Entity.Pos;
        BEUniversalDisplay? best = null;
        // Starting at 100 (ten blocks squared) means nothing further away is ever chosen. Because
        // the test is '<=', a later display at the same distance replaces an earlier one.
        double bestSq = 100;
        foreach (var be in windows) {
            // Gone displays and those with a negative LoopLevel are never voiced.
            if (be?.Pos is null || be.Gone || be.LoopLevel < 0 || !wanted(be)) continue;
            double sq = at.SquareDistanceTo(be.Pos.X + 0.5, be.Pos.Y + 0.5, be.Pos.Z + 0.5);
            if (sq <= bestSq) { best = be; bestSq = sq; }
        }
        return best;
    }

    // Of the two: the one closer to him.
    private BEUniversalDisplay? Closer(BEUniversalDisplay? a, BEUniversalDisplay? b) {
        // With one missing, the other wins. On a tie the first argument, the latched candidate, is
        // returned.
        if (a is null || b is null) return a ?? b;
        var at = capi!.World.Player.Entity.Pos;
        return at.SquareDistanceTo(a.Pos.X + .5, a.Pos.Y + .5, a.Pos.Z + .5) <=
               at.SquareDistanceTo(b.Pos.X + .5, b.Pos.Y + .5, b.Pos.Z + .5) ? a : b;
    }

    // A display's own loop: 8%-100% with the square of its level, times how far
    // it is from his head, times how hard the wind is gusting there right now.
    // null is none, and zero.
    private float LoopGoal(BEUniversalDisplay? window, float volume, float gustSwell) {
        if (window is null) return 0;
        double x = window.Pos.X + 0.5, y = window.Pos.Y + 0.5, z = window.Pos.Z + 0.5;
        // Example: level 0.5 gives 0.08 + 0.92 × 0.25 = 0.31, so the breeze at volume 0.13 starts
        // near 0.040, and a full gust with swell 0.35 raises that by 35% to about 0.054 before the
        // fade and boost factors. A negative LoopStrength is below WindGusts.From, so it never
        // swells.
        float level = Math.Clamp(window.LoopLevel, 0, 1);
        return volume * (0.08f + 0.92f * level * level)
            * (1 + gustSwell * WindGusts.At(capi!.World, window.LoopStrength))
            * WindSounds.HeadFade(capi, x, y, z, BreezeRange) * WindSounds.NearBoost(capi, x, y, z);
    }

    private void StopLoops() {
        breeze.Stop();
        rumble.Stop();
        whoosh.Stop();
    }

    public override void Dispose() {
        // Each side nulls only its own statics, so shutting one side down leaves the other's
        // weather systems in place.
        if (sapi != null) serverWeather = null;
        if (capi != null) {
            clientWeather = null;
            clientTemporal = null;
        }
        if (capi != null && wobbleRenderer != null)
            capi.Event.UnregisterRenderer(wobbleRenderer, EnumRenderStage.Before);
        if (capi != null && layerRenderer != null)
            capi.Event.UnregisterRenderer(layerRenderer, EnumRenderStage.AfterOIT);
        if (capi != null && breezeListener != 0) {
            capi.Event.UnregisterGameTickListener(breezeListener);
            breezeListener = 0;
        }
        // Stop does nothing for a loop that was never loaded, as on the server. The display sets
        // are cleared on both sides.
        StopLoops();
        BEUniversalDisplay.LatchedInWind.Clear();
        BEUniversalDisplay.ShutInWind.Clear();
        BEUniversalDisplay.Layered.Clear();
        BEUniversalDisplay.Wobbling.Clear();
    }

    // The config scale is 0..10 with 5 at exactly 1x; 0 turns the creaks off.
    public static float Pace {
        // A missing config counts as 5. For example, 10 gives 2 (waits halved) and 2 gives 0.4.
        get => Math.Clamp(UniversalDisplayLibConfig.Current?.WindWindowFrequency ?? 5, 0, 10) / 5f;
    }

    private void Tick(float dt) {
        float pace = Pace;
        // With creaks off, their timers are dropped, so switching them back on starts a fresh wait
        // instead of firing stale ones.
        if (pace <= 0) {
            nextCreakAt.Clear();
            nextLatchedCreakAt.Clear();
        }
        long now = sapi!.World.ElapsedMilliseconds;
        foreach (var player in sapi.World.AllOnlinePlayers) {
            // Only players fully in the game and with an entity are considered.
            if (player is not IServerPlayer sp || sp.ConnectionState != EnumClientState.Playing || player.Entity == null) continue;
            float s = StrengthAt(sapi, player.Entity.Pos.AsBlockPos);
            // No organized wind near him: let his whole backlog go, so he starts
            // afresh when he walks back into the wind.
            if (s < 0) {
                nextCreakAt.Remove(player.PlayerUID);
                nextRattleAt.Remove(player.PlayerUID);
                nextLatchedCreakAt.Remove(player.PlayerUID);
                continue;
            }
            // Rattles keep their own pace, not the config's, so they go on when
            // the creaks are turned off.
            if (!nextRattleAt.TryGetValue(player.PlayerUID, out var next)) nextRattleAt[player.PlayerUID] = now + Paced(s, 1, RattleAtStrong, RattleAtStorm);
            else if (now >= next) {
                nextRattleAt[player.PlayerUID] = now + Paced(s, 1, RattleAtStrong, RattleAtStorm);
                Rattle(player);
            }
            if (pace <= 0) continue;
            if (!nextCreakAt.TryGetValue(player.PlayerUID, out var nextC)) nextCreakAt[player.PlayerUID] = now + Paced(s, pace);
            else if (now >= nextC) {
                nextCreakAt[player.PlayerUID] = now + Paced(s, pace);
                Creak(player, false);
            }
            // Latched creaks run at half the pace, so their waits are twice as long, and they come
            // on top of the ordinary creaks.
            if (!nextLatchedCreakAt.TryGetValue(player.PlayerUID, out var nextL)) nextLatchedCreakAt[player.PlayerUID] = now + Paced(s, pace * LatchedExtraPace);
            else if (now >= nextL) {
                nextLatchedCreakAt[player.PlayerUID] = now + Paced(s, pace * LatchedExtraPace);
                Creak(player, true);
            }
        }
    }

    // A gust rolling in near a player sets off a burst at the displays around him.
    private void GustTick(float dt) {
        double to = WindGusts.WorldSeconds(sapi!.World);
        double from = gustCheckedTo;
        gustCheckedTo = to;
        // The very first call has no earlier time to measure from and only records one.
        if (double.IsNaN(from)) return;
        long now = sapi.World.ElapsedMilliseconds;
        foreach (var player in sapi.World.AllOnlinePlayers) {
            if (player is not IServerPlayer sp || sp.ConnectionState != EnumClientState.Playing || player.Entity == null) continue;
            float s = StrengthAt(sapi, player.Entity.Pos.AsBlockPos);
            // Players in wind below WindGusts.From, or with no organized wind (-1), get no bursts.
            if (s < WindGusts.From || !WindGusts.Started(from, to, s)) continue;
            Burst(player, s, now);
        }
    }

    // Two to four of the nearest displays rattle or creak within a second or so
    // of each other, and the regular ones hold off for a little while after.
    private void Burst(IPlayer p, float strength, long now) {
        bool creaks = Pace > 0;
        // Two displays always, plus one more with chance equal to strength and another with half
        // that chance: at s = 1 that is three or four, at s = 0 always two.
        int count = 2 + (rnd.NextDouble() < strength ? 1 : 0) + (rnd.NextDouble() < strength * 0.5 ? 1 : 0);
        // Only exposed displays whose own spot still has organized wind qualify. When fewer than
        // count are found, fewer sound.
        var windows = NearestFirst(p, BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks).Where(be => be.ExposedToWeather(out _, false, false) && StrengthAt(sapi!, be.Pos) >= 0)).Take(count).ToList();
        foreach (var window in windows) {
            // Each display fires after its own random delay of 0 to 1199 ms and reads the wind
            // again then, skipping if it has died down.
            sapi!.Event.RegisterCallback(_ => {
                float s = StrengthAt(sapi, window.Pos);
                if (s < 0) return;
                // A rattle is tried with 60% chance. If none happens, a creak is tried, but only
                // when creaks were enabled at burst time.
                bool rattled = rnd.NextDouble() < 0.6 && window.WindRattle(rnd, s);
                if (!rattled && creaks) window.WindCreak(rnd, s);
            }, rnd.Next(0, 1200));
        }
        // The lull ends 3 to 4.5 s from now. Existing timers are only moved later, never earlier;
        // missing ones are left for Tick to create, and the latched creak timer is not touched.
        long lull = now + LullMs + rnd.Next(1500);
        if (nextCreakAt.TryGetValue(p.PlayerUID, out var nextC) && nextC < lull) nextCreakAt[p.PlayerUID] = lull;
        if (nextRattleAt.TryGetValue(p.PlayerUID, out var nextR) && nextR < lull) nextRattleAt[p.PlayerUID] = lull;
    }

    // How strong an organized wind pattern is near a pos, from 0 at a strong
    // breeze to 1 in a storm, or -1 when the pattern is weaker than
    // StrongPattern or there is no weather system.
    public static float StrengthAt(ICoreAPI api, BlockPos pos) {
        var weather = api.Side == EnumAppSide.Server ? serverWeather : clientWeather;
        if (weather == null) return -1;
        // The region is found by integer division of block X and Z by the region size.
        int regionSize = api.World.BlockAccessor.RegionSize;
        float k = weather.getOrCreateWeatherSimForRegion(pos.X / regionSize, pos.Z / regionSize)?.CurWindPattern?.config?.Strength?.avg ?? 0;
        // Missing pattern data reads as 0 and so gives -1. Averages from 0.5 count but map to 0 up
        // to 0.6; for example, 0.8 gives (0.8 - 0.6) / 0.4 = 0.5.
        if (k < StrongPattern) return -1;
        return Math.Clamp((k - StrongBreeze) / (Storm - StrongBreeze), 0, 1);
    }

    // Wind strength above a light breeze — light wind counts, so only calm air
    // stays quiet at the glass — or -1 when there is no wind there.
    public static float LevelAt(ICoreAPI api, BlockPos pos) {
        var weather = api.Side == EnumAppSide.Server ? serverWeather : clientWeather;
        if (weather == null) return -1;
        int regionSize = api.World.BlockAccessor.RegionSize;
        float k = weather.getOrCreateWeatherSimForRegion(pos.X / regionSize, pos.Z / regionSize)?.CurWindPattern?.config?.Strength?.avg ?? 0;
        // Averages from 0.10 count as wind, and those up to 0.15 map to 0; for example, 0.575
        // gives 0.5. Missing pattern data reads as 0, hence -1.
        if (k < LightBreeze - 0.05f) return -1;
        return Math.Clamp((k - LightBreeze) / (Storm - LightBreeze), 0, 1);
    }

    // How much rain or snow is falling at a pos.
    public static float PrecipitationAt(ICoreAPI api, BlockPos pos) {
        var weather = api.Side == EnumAppSide.Server ? serverWeather : clientWeather;
        // Sampled at the block's centre. The result is 0 when this side has no weather system.
        return weather?.GetPrecipitation(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5) ?? 0;
    }

    private long Paced(float s, float pace) => Paced(s, pace, CreakAtStrong, CreakAtStorm);
    private long Paced(float s, float pace, float atStrong, float atStorm) {
        // For creaks, s = 0 gives 20 s, s = 0.5 gives 20 - 17.5 × 0.25 ≈ 15.6 s, and s = 1 gives
        // 2.5 s.
        float baseSeconds = atStrong + (atStorm - atStrong) * s * s; // the stronger the wind, the quicker
        // The wait is divided by pace, so pace 2 halves it, then jittered by a factor between 0.67
        // and 1.33. Example: 15.6 s at pace 1 lands between about 10.5 and 20.8 s.
        return (long)(baseSeconds * 1000f / pace * (0.67f + (float)rnd.NextDouble() * 0.66f));
    }

    private void Rattle(IPlayer p) {
        // Displays are tried nearest first until one actually rattles. Strength is re-read per
        // display because displays can sit in different weather regions.
        foreach (var be in NearestFirst(p, BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks).Where(be => be.ExposedToWeather(out _, false, false) && StrengthAt(sapi!, be.Pos) >= 0))) {
            if (be.WindRattle(rnd, StrengthAt(sapi!, be.Pos))) return;
        }
    }

    private void Creak(IPlayer p, bool latchedOnly) {
        // With latchedOnly set, only latched displays are candidates; otherwise any exposed
        // display qualifies, latched or not.
        foreach (var be in NearestFirst(p, BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks).Where(be => (!latchedOnly || be.Latched) && be.ExposedToWeather(out _, false, false) && StrengthAt(sapi!, be.Pos) >= 0))) {
            if (be.WindCreak(rnd, StrengthAt(sapi!, be.Pos))) return;
        }
    }

    // Nearest first, but loosely: each distance is scaled by a random half to
    // one and a half, so it is not always the same display that goes.
    private IEnumerable<BEUniversalDisplay> NearestFirst(IPlayer p, IEnumerable<BEUniversalDisplay> windows) {
        var at = p.Entity.Pos;
        // OrderBy computes each key once, so a display's random factor stays fixed during one
        // sort, and a display at 2 blocks can sort after one at 3. The sort runs lazily, when the
        // caller enumerates.
        return windows.OrderBy(be => Math.Sqrt(at.SquareDistanceTo(be.Pos.X + 0.5, be.Pos.Y + 0.5, be.Pos.Z + 0.5)) * (0.5 + rnd.NextDouble()));
    }

    // One looping sound at the listener, easing toward a goal volume; it is
    // loaded when there is something to play and let go once it has faded out.
    private sealed class WindLoop {
        private readonly string location;
        private readonly float lowPass;
        private ILoadedSound? sound;
        private float volume;

        public WindLoop(string location, float lowPass = 1f) {
            this.location = location;
            this.lowPass = lowPass;
        }

        public void Tick(ICoreClientAPI capi, float goal, float dt) {
            // Each tick moves a share of the remaining gap: at dt 0.25 that is 37.5%, so about 85%
            // of a change is done within a second.
            volume += (goal - volume) * Math.Min(1f, dt * 1.5f);
            // Once the goal is zero and the volume nearly silent, the sound is released.
            if (goal <= 0 && volume < 0.005f) {
                Stop();
                return;
            }
            if (sound == null) {
                // Nothing is loaded just to stay silent.
                if (goal <= 0) return;
                // A relative position at the origin keeps the sound at the listener. It loads at
                // volume 0 and takes the eased volume just below.
                sound = capi.World.LoadSound(new SoundParams {
                    Location = new AssetLocation(location),
                    LowPassFilter = lowPass,
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    RelativePosition = true,
                    Position = new Vec3f(0, 0, 0),
                    Range = BreezeRange,
                    Volume = 0
                });
                // If loading fails, the next tick tries again.
                if (sound == null) return;
                sound.Start();
            }
            sound.SetVolume(volume);
        }

        public void Stop() {
            if (sound != null) {
                sound.Stop();
                sound.Dispose();
                sound = null;
            }
            // Resetting the volume makes the next load fade in from silence.
            volume = 0;
        }
    }
}
