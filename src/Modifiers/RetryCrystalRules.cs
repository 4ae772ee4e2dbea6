using System;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>The crystal rules, kept outside Unity so the arithmetic is testable.</summary>
    public static class RetryCrystalRules
    {
        /// <summary>A new level's waiting record carries crystals over only when it is a retry.</summary>
        public static bool IsRetry(string previousRunStep, string runStep) =>
            !string.IsNullOrEmpty(runStep) && runStep == previousRunStep;

        /// <summary>Play-through identity: the save file plus the levels it holds.</summary>
        public static string RunStep(string saveFile, int levelsCompleted) =>
            saveFile + ":" + levelsCompleted;

        public const int MaxCrystals = 30;

        /// <summary>
        /// One level's crystal reward, given a roll in [0, 1]: an even draw across the configured
        /// band, whose edges count as possible. Clamped first so a bad saved config cannot run
        /// away no matter how lucky the roll.
        /// </summary>
        public static int Count(double roll, int min, int max)
        {
            // Both bounds are pulled into 0..MaxCrystals before use; an inverted band collapses to
            // min.
            min = Math.Min(Math.Max(min, 0), MaxCrystals);
            max = Math.Min(Math.Max(max, 0), MaxCrystals);
            if (max < min) max = min;
            // Roll is capped just below 1 so the product never reaches max + 1. Example: min 2,
            // max 5, roll 0.5 gives 2 + (int)(0.5 * 4) = 4.
            return min + (int)(Math.Min(Math.Max(roll, 0d), 0.999999d) * (max - min + 1));
        }

        /// <summary>
        /// Which slot a new crystal lands in: the most worn one that is still charging, so the
        /// machine's slots empty one after another instead of advancing together. -1 when every
        /// slot is already ready.
        /// </summary>
        public static int Emptiest(float[] charges)
        {
            int pick = -1;
            for (int i = 0; i < charges.Length; i++)
            {
                // 99.5 counts as full so a slot a float rounding short of 100 is not picked again.
                if (charges[i] >= 99.5f) continue; // already completed
                // Strict less-than keeps the lowest index on ties, so slots fill in order.
                if (pick < 0 || charges[i] < charges[pick]) pick = i;
            }
            return pick;
        }

        /// <summary>
        /// A top-up: <paramref name="percent"/> more on the charge, never past full. Negative
        /// readings are guarded so a stale wire value cannot refund or overcharge a slot.
        /// </summary>
        public static float Charge(float current, float percent) =>
            Math.Min(100f, Math.Max(0f, current) + Math.Max(0f, percent));
    }
}
