/*
 * Pure numeric helpers for valuable motion; each rejects NaN or infinite inputs by returning 0 or
 * false.
 */
using System;

namespace IncreaseHardMod.Valuables;

internal static class ValuableDynamics
{
    /// <summary>
    /// True once the up axis points clearly downward, below -0.35.
    /// </summary>
    internal static bool ShouldSpill(float upDot) => Finite(upDot) && upDot < -0.35f;
    internal static float WheelDegrees(float travelled, float radius, bool grabbed, bool grounded, bool teleport)
    {
        if (!grabbed || !grounded || teleport || radius <= 0f || !Finite(travelled) || !Finite(radius)) return 0f;
        // Arc length over radius, converted from radians to degrees: travelled .5, radius .25
        // gives 2 rad, about 114.6°.
        return travelled / radius * 57.2957795f;
    }
    /// <summary>
    /// Elapsed fraction clamped to 0..1, e.g. now 10, epoch 4, seconds 12 gives .5.
    /// </summary>
    internal static float Progress(double now, double epoch, float seconds) =>
        !Finite(now) || !Finite(epoch) || !Finite(seconds) || seconds <= 0f ? 0f :
        (float)Math.Max(0.0, Math.Min(1.0, (now - epoch) / seconds));
    internal static bool AcceptFlip(bool holderMatches, double now, double lastFlip, float cooldown) =>
        holderMatches && Finite(now) && Finite(lastFlip) && now >= lastFlip + cooldown;
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
