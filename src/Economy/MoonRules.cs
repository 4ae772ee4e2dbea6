/*
 * Moon thresholds and pure formulas for damage, cooldown, stun, soul-drop and guard rolls, shared
 * by the moon patches.
 */
using System;

namespace IncreaseHardMod.Economy;

internal static class MoonRules
{
    internal const int First = 5, RandomSouls = 6, Resistant = 7;
    internal const float SoulDanger = 2f, SoulChance = .5f;
    internal const float GuardChance = .15f, GuardCooldown = 75f;
    internal const float GuardDamage = .67f, StunResistChance = .10f;

    internal static float DamageFactor(int moon) => moon >= Resistant ? .9f : moon >= First ? .95f : 1f;
    internal static float CooldownFactor(int moon) => moon >= RandomSouls ? .8f : moon >= First ? .9f : 1f;
    internal static float StunFactor(int moon) => moon >= Resistant ? .6f : 1f;
    /// <summary>
    /// Divides the observed tick by the factor. At moon 6, a drop from 1 to .98 becomes 1 - .025 =
    /// .975.
    /// </summary>
    internal static float CooldownRemaining(float before, float after, int moon) =>
        before > 0f && after > 0f && after < before
            ? Math.Max(0f, before - (before - after) / CooldownFactor(moon))
            : after;

    internal static bool SoulDrops(int moon, float roll) => moon < RandomSouls || roll < SoulChance;
    internal static bool GuardProcs(int moon, float now, float ready, float roll) =>
        moon >= Resistant && now >= ready && roll < GuardChance;

    /// <summary>
    /// Example: 10 damage at moon 7 with guard is 10 * .9 * .67 = 6.03, which rounds to 6. Positive
    /// damage never drops below 1.
    /// </summary>
    internal static int Damage(int damage, int moon, bool guard) => damage > 0
        ? Math.Max(1, (int)Math.Round(damage * DamageFactor(moon) * (guard ? GuardDamage : 1f), MidpointRounding.AwayFromZero))
        : damage;

    internal static int Strength(int tier) => tier switch { <= 1 => 3, 2 => 5, _ => 7 };

    /// <summary>
    /// Tier 1 gives 6.4, tier 2 gives 8, and tier 3 and above give 9.6.
    /// </summary>
    internal static float GrabForce(int tier) => 4f * (1f + .2f * Strength(tier));
}
