using System;

namespace IncreaseHardMod.Monsters;

// The numbers behind the monsters' animation, kept apart so they can be tested without one.
internal static class MonsterAnimRules
{
    internal const float FlinchSeconds = 0.4f, FlinchPeak = 0.06f;
    internal const float StrikeOvershoot = 0.1f, StrikeSettle = 0.24f;

    internal static MonsterGait Gait(MonsterKind kind, bool pigLanded) => kind switch
    {
        MonsterKind.Basilisk or MonsterKind.Naga => MonsterGait.Crawl,
        MonsterKind.Witch or MonsterKind.Fairy => MonsterGait.Fly,
        MonsterKind.Pig => pigLanded ? MonsterGait.Walk : MonsterGait.Fly,
        _ => MonsterGait.Walk,
    };

    // Straining against a grip is the whole of a held monster's life, so it has to read.
    internal static float Struggle(bool dead, bool stunned, bool held) => dead || !held ? 0f : stunned ? 0.4f : 1f;
    // A wind-up is only shown while the monster is free to act.
    internal static bool AttackAnimShown(bool dead, bool stunned, bool held) => !dead && !stunned && !held;

    // The blow landed, so the recoil is unmistakable: jerked back, then settled.
    internal static float Flinch(float sinceHit) => Impulse(sinceHit, FlinchPeak, FlinchSeconds);
    // A quick rise to its peak and back to rest; zero from before it to once it has played out.
    internal static float Impulse(float since, float peak, float seconds)
    {
        // The peak argument is the time of the peak, where the value is 1. With FlinchPeak 0.06
        // and 0.4 s, the value at 0.23 s is 0.5² = 0.25.
        if (since < 0f || since >= seconds) return 0f;
        if (since < peak) return since / peak;
        // The decay is squared, so it eases into rest and reaches 0 exactly at seconds.
        var tail = 1f - (since - peak) / (seconds - peak);
        return tail * tail;
    }

    // Ease-in-out over the unit interval.
    internal static float Ease(float u)
    {
        if (u <= 0f) return 0f;
        if (u >= 1f) return 1f;
        return u * u * (3f - 2f * u);
    }

    // Drawing a weapon: most of it happens up front, the draw is eased, the settle slower.
    internal static float Draw(float st, float seconds)
    {
        if (seconds <= 0f) return 1f;
        // The weights sum to 1, so the value is 1 at seconds. The fast term alone brings it to 75%
        // by 35% of the time.
        return 0.75f * Ease(st / (seconds * 0.35f)) + 0.25f * Ease(st / seconds);
    }

    // A swing to a contact time: reared back, accelerating into the blow, snapping to a stop a
    // little past it. The contact time is the monster's own, so the blow lands where it was said
    // to; the brake past it is the overshoot.
    internal static float Strike(float st, float hitAt, float lead)
    {
        // The swing starts lead seconds before hitAt and reaches exactly 1 at hitAt. With hitAt
        // 0.5 and lead 0.2 it starts at 0.3.
        var into = st - (hitAt - lead);
        if (into <= 0f) return 0f;
        if (into < lead) { var t = into / lead; return t * t; }
        var brake = (into - lead) / StrikeSettle;
        // Past contact it bulges up to 10% beyond 1 and returns to 1 after StrikeSettle, at 0.74 s
        // in the example above.
        return brake >= 1f ? 1f : 1f + StrikeOvershoot * (float)Math.Sin(Math.PI * brake) * (1f - brake);
    }

    // Putting something down: held until the moment of letting go, gone a beat after it.
    internal static float Release(float since, float hold, float fade) => since <= hold ? 1f : fade <= 0f ? 0f : 1f - Ease((since - hold) / fade);
}
