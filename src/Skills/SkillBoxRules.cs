/*
 * Converts a random roll in 0..1 into skill points from four weights, or into a box count within a
 * range.
 */
using System;

namespace IncreaseHardMod.Skills
{
    /// <summary>Weighted point rolls and box counts for skill boxes.</summary>
    public static class SkillBoxRules
    {
        public const int MaxBoxes = 5;
        public const int MaxPoints = 3;

        /// <summary>
        /// Weights 50, 30, 15, 5 with roll 0.85 give pick 85, then 35, then 5 &lt; 15, so 2. If the
        /// total is zero the result is 0.
        /// </summary>
        public static int RollPoints(double roll, int w0, int w1, int w2, int w3)
        {
            int[] weight = { Math.Max(0, w0), Math.Max(0, w1), Math.Max(0, w2), Math.Max(0, w3) };
            int total = weight[0] + weight[1] + weight[2] + weight[3];
            if (total <= 0)
            {
                return 0;
            }
            double pick = Math.Min(Math.Max(roll, 0d), 0.999999) * total;
            for (int i = 0; i < weight.Length; i++)
            {
                if (pick < weight[i])
                {
                    return i;
                }
                pick -= weight[i];
            }
            return MaxPoints;
        }

        /// <summary>
        /// Bounds clamp to 0..5. Range 1..3 with roll 0.5 gives 1 + 1 = 2.
        /// </summary>
        public static int Count(double roll, int min, int max)
        {
            min = Math.Min(Math.Max(min, 0), MaxBoxes);
            max = Math.Min(Math.Max(max, 0), MaxBoxes);
            if (max < min)
            {
                max = min;
            }
            int width = max - min + 1;
            int step = (int)(Math.Min(Math.Max(roll, 0d), 0.999999) * width);
            return min + step;
        }
    }
}
