// The courier's rulebook as plain functions of plain numbers, so the sums that
// decide its speed, its load, and what it draws out of the gacha machine can be
// tested without a game running.

using System;

namespace IncreaseHardMod.Courier
{
    /// <summary>
    /// Every function here that takes a level first raises a negative level to 0, so it acts as
    /// level 0 rather than lowering a stat.
    /// </summary>
    public static class CourierRules
    {
        public const float WalkSpeed = 3.4f;
        public const float SpeedPerLevel = 0.15f;
        public const float FlightBonus = 0.2f;
        public const float DashFactor = 1.8f;
        public const float DashSeconds = 6f;
        public const float DashCooldown = 30f;
        public const float FollowDistance = 1.4f;
        public const float CatchUpDistance = 28f;

        public const float BaseLoad = 3f;
        public const float LoadPerLevel = 2.5f;

        public const float MaxHealth = 100f;

        public const float HealthPerLevel = 0.2f;
        public const float ArmorPerLevel = 0.1f;
        public const float RespawnSeconds = 45f;
        public const float RecoveryPerLevel = 10f;

        public const float DangerRadius = 16f;

        public const float WarnMaxRun = 14f;

        public const float WarnKeepAway = 4.5f;

        public const float WarnPointSeconds = 3f;

        public const float WarnRunSeconds = 8f;

        public const float WarnRepeatSeconds = 60f;

        public const float NoticeRadius = 14f;

        public const float NoticeChance = 0.35f;

        public const float NoticeEvery = 18f;

        public const float HitRange = 1.7f;
        public const float HitDamage = 30f;
        public const float HitCooldown = 1.6f;

        public const float AggressionPerLevel = 0.2f;

        // ---- Souls --------------------------------------------------------------------
        public const int BaseSlots = 1;
        public const int MaxSlots = 3;
        public const float SoulPickupRange = 12f;

        public const float SoulCartRange = 15f;

        public const float SoulJobSeconds = 40f;

        public const float SoulHatchSeconds = 4f;

        public const float CoinChance = 0.3f;

        // ---- Finding things ------------------------------------------------------------
        public const float BaseFindChance = 0.02f;
        public const float LuckPerLevel = 0.02f;

        public const float ChargeTimeout = 45f;

        public const float ChargeTargetRange = 8f;

        /// <summary>The look packed into one int: the animal in the low four bits, then
        /// three five-bit swatch slots. A slot outside the palette reads as the default.</summary>
        public const int Animals = 16;
        /// <summary>
        /// The 12 swatches use values 0 to 11 of a five-bit slot.
        /// </summary>
        public const int Swatches = 12;
        /// <summary>
        /// 31 is the largest five-bit value and lies outside 0 to 11, so Slot keeps it as it is,
        /// and it packs and unpacks unchanged.
        /// </summary>
        public const int DefaultSwatch = 31;

        /// <summary>Whether a soul still fits under the limit beside what is stored and
        /// what is on its way.</summary>
        public static bool SoulFits(float stored, float onTheWay, float soulValue, float limit)
        {
            // A soul of zero or less never fits, and a negative onTheWay counts as 0 so it cannot
            // free room. Reaching the limit exactly still fits: stored 5, on the way 2, soul 3,
            // limit 10 gives 10 ≤ 10.
            return soulValue > 0f && stored + Math.Max(0f, onTheWay) + soulValue <= limit;
        }

        /// <summary>The machine's weights, one per pull.</summary>
        public static readonly int[] GachaWeights =
        {
            25, 25, 20, 10, 20, 20, 20, 20, 10, 10, 10, 5, 10, 10, 5, 5
        };

        /// <summary>Which pull a roll in [0, 1) makes: the weights laid end to end and
        /// chosen by the roll where they fall.</summary>
        public static int Pull(double roll)
        {
            // The weights sum to 225.
            double total = 0;
            foreach (int w in GachaWeights)
            {
                total += w;
            }
            // Clamping keeps a roll of 1 or more inside the last bucket. For a roll of 0.5 the
            // point is 112.5, and subtracting 25, 25, 20, 10, 20, 20 takes it to −7.5, so index 5
            // is returned.
            double point = Math.Max(0, Math.Min(0.999999, roll)) * total;
            for (int i = 0; i < GachaWeights.Length; i++)
            {
                point -= GachaWeights[i];
                if (point < 0)
                {
                    return i;
                }
            }
            // Reached only if the point never goes negative, as with a NaN roll, which Math.Min
            // and Math.Max pass through.
            return GachaWeights.Length - 1;
        }

        public static float Speed(int speedLevel, bool dashing, bool flying)
        {
            // The factors multiply, so they stack: level 2, dashing and flying gives 3.4 × 1.3 ×
            // 1.8 × 1.2 ≈ 9.55.
            return WalkSpeed
                * (1f + SpeedPerLevel * Math.Max(0, speedLevel))
                * (dashing ? DashFactor : 1f)
                * (flying ? 1f + FlightBonus : 1f);
        }

        public static float MaxLoad(int loadLevel)
        {
            // Load grows without a cap: level 4 gives 3 + 2.5 × 4 = 13.
            return BaseLoad + LoadPerLevel * Math.Max(0, loadLevel);
        }

        public static float Respawn(int recoveryLevel)
        {
            // Each level takes 10 seconds off, floored at 10: level 3 gives 15, and level 4 would
            // give 5 but returns 10.
            return Math.Max(10f, RespawnSeconds - RecoveryPerLevel * Math.Max(0, recoveryLevel));
        }

        public static float FindChance(int luckLevel)
        {
            // Capped at 1, which needs level 49; level 3 gives 0.08.
            return Math.Min(1f, BaseFindChance + LuckPerLevel * Math.Max(0, luckLevel));
        }

        public static float DamageTaken(float damage, int armorLevel)
        {
            // The multiplier never drops below 0.6, which level 4 reaches, turning 30 damage into
            // 18. Negative damage counts as 0.
            return Math.Max(0f, damage) * Math.Max(0.6f, 1f - ArmorPerLevel * Math.Max(0, armorLevel));
        }

        public static float Health(int healthLevel)
        {
            // Capped at double MaxHealth, reached at level 5 (1 + 0.2 × 5 = 2, so 200).
            return MaxHealth * Math.Min(2f, 1f + HealthPerLevel * Math.Max(0, healthLevel));
        }

        public static float Aggression(int lowProfileLevel)
        {
            // Floored at 0.2, which level 4 already reaches.
            return Math.Max(0.2f, 1f - AggressionPerLevel * Math.Max(0, lowProfileLevel));
        }

        public static int Slots(int backpackLevel)
        {
            // Level 2 or more gives the cap of 3.
            return Math.Min(MaxSlots, BaseSlots + Math.Max(0, backpackLevel));
        }

        public static int PackLook(int animal, int main, int second, int accent)
        {
            // The animal takes bits 0–3, and the swatches take bits 4–8, 9–13 and 14–18.
            // PackLook(3, 5, 31, 0) = 3 | 80 | 15872 = 15955. Out-of-range animals are clamped
            // rather than wrapped.
            return Clamp(animal, 0, Animals - 1)
                | (Slot(main) << 4)
                | (Slot(second) << 9)
                | (Slot(accent) << 14);
        }

        public static void UnpackLook(int look, out int animal, out int main, out int second, out int accent)
        {
            // The four-bit mask already bounds the animal to 0 to 15, and Slot turns a stored 12
            // to 30 into DefaultSwatch. 15955 unpacks to 3, 5, 31, 0.
            animal = Clamp(look & 15, 0, Animals - 1);
            main = Slot((look >> 4) & 31);
            second = Slot((look >> 9) & 31);
            accent = Slot((look >> 14) & 31);
        }

        /// <summary>Steps through the swatches and the default, wrapping both ways.</summary>
        public static int NextSwatch(int slot, int step)
        {
            // Puts the default at index 12 of a 13-step cycle, and the second modulo keeps
            // negative steps in range. Slot 11 step 1 gives the default, the default step 1 gives
            // 0, and 0 step −1 gives the default. Other out-of-range slots first clamp to 0 or 11.
            int cycle = Swatches + 1;
            int index = slot == DefaultSwatch ? Swatches : Clamp(slot, 0, Swatches - 1);
            index = ((index + step) % cycle + cycle) % cycle;
            return index == Swatches ? DefaultSwatch : index;
        }

        private static int Slot(int value)
        {
            if (value < 0 || value >= Swatches)
            {
                return DefaultSwatch;
            }
            return value;
        }

        /// <summary>
        /// Expects lo ≤ hi.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo)
            {
                return lo;
            }
            return v > hi ? hi : v;
        }
    }
}
