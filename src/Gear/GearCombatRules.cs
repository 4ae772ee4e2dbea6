using System;

namespace IncreaseHardMod.Gear
{
    // Pure policies for gear hits, kept separate from Unity objects.
    internal static class GearCombatRules
    {
        /// <summary>
        /// Extends the freeze end to whichever is later; returns 20 only when the previous freeze
        /// had already ended by now, else 0.
        /// </summary>
        internal static int RefreshFreeze(float now, float previousEnd, float duration, out float end)
        {
            end = Math.Max(previousEnd, now + duration);
            return previousEnd <= now ? 20 : 0;
        }

        internal static float PulledLootLoss(float loss)
        {
            return loss <= 0f ? loss : loss * 0.2f;
        }
    }
}
