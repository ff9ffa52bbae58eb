/*
 * The pane sounds of one display on the client. A pane's own open or close sound (FrameBoxGroup
 * openSound / closeSound: one code or several separated by commas, one picked at random) plays once
 * at the block. Panes without one get the slide sound: a loop that runs while the pane moves and is
 * shared by every display sliding at the same time, so linked panes moving together sound as one
 * rather than as a pile of copies. A shared loop eases toward its target volume: the loudest of its
 * sliding displays as heard from the player, scaled by OpenCloseSoundVolume, and silence once none
 * slides any more. Every display's Tick moves the loops on; FadeSharedSoundsToCurrentTarget does so
 * at once after a pane change. ResetShared drops every loop for a new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public sealed class DisplaySoundHandler : IDisposable
{
    const float PaneVolume = 0.6f, SlideVolume = 0.3f, Range = 16f;
    /// <summary>How long a slide sounds at animation speed 1; the configured speed shortens or stretches it.</summary>
    const float SlideSeconds = 0.6f;
    /// <summary>Glass panes (sealing) swish, solid ones (shutters, doors) rumble.</summary>
    public const string GlassSlide = "game:sounds/effect/swoosh", SolidSlide = "game:sounds/block/barrel";

    readonly BEUniversalDisplay be;
    readonly ICoreClientAPI capi;
    bool disposed;

    /// <summary>The shared loops by sound code, and the handlers alive to move them on.</summary>
    static readonly Dictionary<string, SharedLoop> shared = new();
    static readonly HashSet<DisplaySoundHandler> live = new();

    public DisplaySoundHandler(BEUniversalDisplay be, ICoreClientAPI capi)
    {
        this.be = be;
        this.capi = capi;
        live.Add(this);
    }

    static float ConfigVolume => UniversalDisplayLibConfig.Current?.OpenCloseSoundVolumeValue ?? 1f;

    /// <summary>Plays one of the pane's sound codes once at the block.</summary>
    public void PlayPaneSound(string codes)
    {
        if (disposed || be.Pos == null || string.IsNullOrWhiteSpace(codes)) return;
        float volume = PaneVolume * ConfigVolume;
        if (volume <= 0f) return;
        var options = codes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (options.Length == 0) return;
        var location = new AssetLocation(options[capi.World.Rand.Next(options.Length)]);
        // "block/door" and "sounds/block/door" name the same sound.
        if (!location.Path.StartsWith("sounds/")) location = location.WithPathPrefixOnce("sounds/");
        capi.World.PlaySoundAt(location, be.Pos.X + 0.5, be.Pos.Y + 0.5, be.Pos.Z + 0.5, null,
            0.95f + (float)capi.World.Rand.NextDouble() * 0.1f, Range, volume);
    }

    /// <summary>Joins this display to the shared slide loop for as long as a pane takes to move.</summary>
    public void PlaySlideSound(bool solid)
    {
        if (disposed || be.Pos == null || ConfigVolume <= 0f) return;
        string code = solid ? SolidSlide : GlassSlide;
        if (!shared.TryGetValue(code, out var loop)) shared[code] = loop = new SharedLoop(code, solid ? 0.8f : 0.7f);
        float speed = UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f;
        loop.Until[this] = capi.World.ElapsedMilliseconds + (long)(SlideSeconds / speed * 1000f);
        Advance(capi);
    }

    public void Tick()
    {
        if (!disposed) Advance(capi);
    }

    public void FadeSharedSoundsToCurrentTarget() => Tick();

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        live.Remove(this);
        foreach (var loop in shared.Values) loop.Until.Remove(this);
        // With no display left to move them on, the loops stop here.
        if (live.Count == 0) ResetShared();
        else Advance(capi);
    }

    /// <summary>Stops every shared loop and forgets every handler (client start, last display gone).</summary>
    public static void ResetShared()
    {
        foreach (var loop in shared.Values) loop.Release(null);
        shared.Clear();
        live.Clear();
    }

    /// <summary>Moves every shared loop toward its target; loops fallen silent are dropped.</summary>
    static void Advance(ICoreClientAPI capi)
    {
        if (capi == null || shared.Count == 0) return;
        long now = capi.World.ElapsedMilliseconds;
        foreach (var code in shared.Keys.ToArray())
        {
            var loop = shared[code];
            loop.Advance(capi, now);
            if (loop.Sound == null && loop.Until.Count == 0) shared.Remove(code);
        }
    }

    sealed class SharedLoop
    {
        readonly string code;
        readonly float pitch;
        /// <summary>The displays sliding, each until the given elapsed milliseconds.</summary>
        public readonly Dictionary<DisplaySoundHandler, long> Until = new();
        public ILoadedSound Sound;
        float volume;
        long lastMs = -1;

        public SharedLoop(string code, float pitch)
        {
            this.code = code;
            this.pitch = pitch;
        }

        /// <summary>The loudest sliding display as heard from the player, or 0 when none slides.</summary>
        float Target(ICoreClientAPI capi, long now)
        {
            float best = 0f;
            foreach (var entry in Until)
            {
                var pos = entry.Key.be.Pos;
                if (entry.Value <= now || pos == null) continue;
                double x = pos.X + 0.5, y = pos.Y + 0.5, z = pos.Z + 0.5;
                best = Math.Max(best, WindSounds.HeadFade(capi, x, y, z, Range) * WindSounds.NearBoost(capi, x, y, z));
            }
            return best * SlideVolume * ConfigVolume;
        }

        public void Advance(ICoreClientAPI capi, long now)
        {
            float dt = lastMs < 0 ? 0f : (now - lastMs) / 1000f;
            lastMs = now;
            foreach (var done in Until.Where(e => e.Value <= now).Select(e => e.Key).ToArray()) Until.Remove(done);
            float goal = Target(capi, now);
            if (goal <= 0f)
            {
                Release(capi);
                return;
            }
            if (Sound == null)
            {
                // A slide starts at full strength at once; the listener hears it where he stands,
                // its loudness standing in for the distance.
                Sound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation(code),
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    RelativePosition = true,
                    Position = new Vec3f(0, 0, 0),
                    Range = Range,
                    Pitch = pitch,
                    Volume = goal,
                });
                if (Sound == null) return;
                volume = goal;
                Sound.Start();
                return;
            }
            // About a sixth of a second to settle on a new target.
            volume += (goal - volume) * Math.Min(1f, dt * 6f);
            Sound.SetVolume(volume);
        }

        /// <summary>Fades the loop out (stops it at once without a client) and frees it shortly after.</summary>
        public void Release(ICoreClientAPI capi)
        {
            var sound = Sound;
            Sound = null;
            volume = 0f;
            if (sound == null || sound.IsDisposed) return;
            if (capi == null)
            {
                sound.Stop();
                sound.Dispose();
                return;
            }
            sound.FadeOutAndStop(0.15f);
            capi.Event.RegisterCallback(_ => { if (!sound.IsDisposed) sound.Dispose(); }, 250);
        }
    }
}
