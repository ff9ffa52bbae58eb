/*
 * Bundles the tuning of a floating display item. Through Clamped it yields a copy in which each
 * value is first made finite and then clamped into its range, wrapped to a signed angle, or taken
 * modulo 360 for Rot. For example, Spin 100 becomes 60 and Rot -30 becomes 330.
 */
using System;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>How a floating display item rises, leans, turns, spins and bobs, and where it sits off centre.</summary>
public sealed record FloatTuning(float Rise, float Tilt, float Rot, float Spin, float Bob, float BobSeconds, float TiltForward, float OffsetX = 0f, float OffsetZ = 0f)
{
    /// <summary>A copy with every value finite and inside its allowed range.</summary>
    public FloatTuning Clamped() => new (
        Math.Clamp(Finite(Rise), 0f, 12f),
        WrapDegrees(Tilt),
        GameMath.Mod(Finite(Rot), 360f),
        Math.Clamp(Finite(Spin), -60f, 60f),
        Math.Clamp(Finite(Bob), 0f, 8f),
        Math.Clamp(Finite(BobSeconds), 0.2f, 30f),
        WrapDegrees(TiltForward),
        Math.Clamp(Finite(OffsetX), -8f, 8f),
        Math.Clamp(Finite(OffsetZ), -8f, 8f));

    /// <summary>Wraps an angle into [-180°, 180°); a value that is not finite counts as zero.</summary>
    public static float WrapDegrees(float v) => GameMath.Mod(Finite(v) + 180f, 360f) - 180f;

    /// <summary>
    /// Math.Clamp passes NaN straight through, so NaN and infinities are zeroed before clamping.
    /// </summary>
    private static float Finite(float v) => float.IsFinite(v) ? v : 0f;
}
