using System;

namespace IncreaseHardMod.Economy;

/// <summary>Pure Black Market odds rules, independent of UnityEngine.</summary>
public static class BlackMarketRules
{
    public const int MinLevel = -3;
    public const int MaxLevel = 3;

    // Rarer levels quarter and halve the chance down to never; more frequent
    // levels add half the normal chance per step.
    public static float Multiplier(int level)
    {
        // Clamped so that any value maps into the table; the <= -3 arm then only ever sees -3.
        level = Math.Max(MinLevel, Math.Min(MaxLevel, level));
        return level switch
        {
            <= MinLevel => 0f,
            -2 => 0.25f,
            -1 => 0.5f,
            0 => 1f,
            _ => 1f + 0.5f * level,
        };
    }

    // A step costs more the more it shifts the run toward the side the
    // surprise harms.
    public static float StepFactor(int harm, bool down)
    {
        // harm is the EconomyTier cast to int; clamped to 0..4 so the index always fits factors.
        harm = Math.Max(0, Math.Min(4, harm));
        // Example: harm 3 going down uses index 3 and costs 0.4*1.5=0.6; going up uses index 1 and
        // costs 0.28.
        var index = down ? harm : 4 - harm;
        float[] factors = { 0.5f, 0.7f, 1f, 1.5f, 2f };
        return 0.4f * factors[index];
    }

    /// <summary>
    /// At level 0 a step either way is paid.
    /// </summary>
    public static bool StepIsPaid(int level, bool down) => down ? level <= 0 : level >= 0;

    public static bool CanStep(int level, bool down) => down ? level > MinLevel : level < MaxLevel;
}
