/*
 * Derives wind gusts purely from world time, so the server and every client get the same gust at
 * the same moment without sending anything. For each nine-second slot, a hash of the slot index
 * decides whether the slot holds a gust and where in the slot it starts, and stronger wind makes a
 * gust likelier. At builds the gust curve from the current and the previous slot. Started answers
 * whether an onset fell between two polling times, and WorldSeconds supplies the clock both of
 * them use.
 */
namespace UniversalDisplayLib;

using System;
using Vintagestory.API.Common;

// Wind gusts are one kind of thing for everyone — every second is either
// windy or it isn't — so they're computed from world time, which the server
// and every client agree on, rather than shouted over to each player. A gust
// is a slot of nine seconds of world time in which the onset is hashed out of
// the slot index, and whether there is a gust at all.
// The rattle and the creak of each display are this curve, and so is the
// burst when one rolls in. It asks nothing of the forecast.
public static class WindGusts {
    private const double Slot = 9;
    /// <summary>
    /// Public so WindWeather can skip players whose wind is too weak to gust.
    /// </summary>
    public const float From = 0.4f;
    private const double Rise = 0.5;
    private const double Hold = 1;
    /// <summary>
    /// A gust lasts Rise + Hold + Fall = 4 seconds. With an onset at most 6.5 s into its slot, it
    /// can end up to 10.5 s after the slot begins, reaching 1.5 s into the next slot and never
    /// further.
    /// </summary>
    private const double Fall = 2.5;

    // World time in seconds, with the calendar's speed-up taken out, so a gust
    // lasts the same few seconds however fast the days run.
    public static double WorldSeconds(IWorldAccessor world) {
        var calendar = world.Calendar;
        // Speed is floored at 0.001 so a stopped clock cannot divide by zero. Example: 2 total
        // hours at a combined speed of 60 gives 7200 / 60 = 120 seconds.
        double speed = Math.Max(0.001, calendar.SpeedOfTime * calendar.CalendarSpeedMul);
        return calendar.TotalHours * 3600 / speed;
    }

    // How hard the wind is gusting right now, at the strength the display is
    // in — and there are no gusts under 'From' at all.
    public static float At(double t, float s) {
        if (s < From) return 0;
        long slot = (long)Math.Floor(t / Slot);
        float best = 0;
        // Only this slot and the one before can be active, because a gust ends at most 10.5 s into
        // its own slot. The stronger of the two values is kept.
        for (long i = slot - 1; i <= slot; i++) {
            if (!HasGust(i, s)) continue;
            float g = Shape(t - StartOf(i));
            if (g > best) best = g;
        }
        // A stronger wind puffs harder.
        return best * (0.6f + 0.4f * s);
    }

    public static float At(IWorldAccessor? world, float s) => world is null ? 0 : At(WorldSeconds(world), s);

    // Did a gust fall within (from, to]. The server calls this between ticks
    // to start a burst at the moment a blow rolls in. Far-apart calls (a reload,
    // a long lapse) report nothing: a burst is a moment, not a backlog.
    public static bool Started(double from, double to, float s) {
        // Windows longer than 36 s (four slots) and empty or backward windows report nothing.
        if (s < From || to <= from || to - from > 36) return false;
        // Every slot the window touches is checked. An onset counts when it lies after from and at
        // or before to, so back-to-back calls never report the same gust twice.
        for (long i = (long)Math.Floor(from / Slot); i <= (long)Math.Floor(to / Slot); i++) {
            if (!HasGust(i, s)) continue;
            double at = StartOf(i);
            if (at > from && at <= to) return true;
        }
        return false;
    }

    // A weak wind rarely gusts; the likelihood climbs with strength, up to
    // nine slots in ten at full strength.
    private static bool HasGust(long slot, float s) {
        // s = 0.4 gives 0.15, s = 0.7 gives 0.525, and s = 1 or more gives 0.9.
        float likelihood = 0.15f + 0.75f * Math.Clamp((s - From) / 0.6f, 0, 1);
        return Hash(slot, 1) < likelihood;
    }

    // When in the slot it starts: anywhere in its first six and a half seconds.
    private static double StartOf(long slot) => slot * Slot + Hash(slot, 2) * 6.5;

    // Swells, holds, then eases off back to nothing.
    private static float Shape(double since) {
        if (since < 0) return 0;
        // The rise is linear, so 0.25 s in gives 0.5.
        if (since < Rise) return (float)(since / Rise);
        if (since < Rise + Hold) return 1;
        // The fall is quadratic: 2 s in, a = 0.2 and the strength is 0.64, reaching 0 at 4 s.
        double a = (since - Rise - Hold) / Fall;
        return a >= 1 ? 0 : (float)((1 - a) * (1 - a));
    }

    // No Random, no shared state: the same slot is the same gust for the server
    // and every client, on this tick and on the next one.
    private static float Hash(long slot, int salt) {
        uint v = 2166136261u;
        // The salt goes into the top byte, so salt 1 (whether) and salt 2 (when) give unrelated
        // values for the same slot. Negative slots wrap to large unsigned values.
        ulong s = (ulong)slot ^ ((ulong)salt << 56);
        // FNV-1a over the eight bytes, lowest byte first.
        for (int i = 0; i < 8; i++) {
            v ^= (byte)(s >> (i * 8));
            v *= 16777619u;
        }
        // Dividing by 2^32 turns the 32-bit hash into a fraction of one.
        return v / 4294967296f;
    }
}
