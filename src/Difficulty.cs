using UnityEngine;

namespace IncreaseHardMod
{
    // Shared level-scaling formulas.
    public static class Difficulty
    {
        // Levels completed = floor levels finished, directly from the game's RunManager.
        public static int LevelsCompleted => RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;

        // Number of enabled scaling steps: one step every ModConfig.RampLevelsPerStep levels, from ModConfig.RampStartLevel onwards.
        public static int Steps
        {
            get
            {
                // Zero or negative means the run has not passed RampStartLevel yet, so no step
                // applies.
                int over = LevelsCompleted - ModConfig.RampStartLevel.Value;
                if (over <= 0)
                {
                    return 0;
                }

                int per = ModConfig.RampLevelsPerStep.Value;
                // A step size below 1 would divide by zero or flip the sign; treat it as one level
                // per step.
                if (per < 1)
                {
                    per = 1;
                }

                // Ceiling division: any partial step counts. Start 2, per 3, 6 completed gives
                // over 4, so (4+2)/3 = 2 steps.
                return (over + per - 1) / per;
            }
        }

        // Increasing factor, e.g. enemy damage. Never below 1x, capped at max.
        public static float Multiplier(float perLevel, float max) => Mathf.Clamp(1f + (perLevel * Steps), 1f, max);

        // Decreasing factor, e.g. monster respawn timers. Never above 1x, never below minFactor.
        public static float ReduceMultiplier(float perLevel, float minFactor) => Mathf.Clamp(1f - (perLevel * Steps), minFactor, 1f);
    }
}
