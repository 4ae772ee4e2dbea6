using System;

namespace IncreaseHardMod.Skills
{
    /// <summary>Pure perk formulas shared by the skill effects.</summary>
    public static class PerkRules
    {
        internal const float FlameDamageCap = 0.3f;
        internal const float LaserDamageCap = 0.35f;
        internal const float FovPerRank = 5f;
        internal const float FovCap = 15f;
        internal const float GunAccuracyPerRank = 0.12f;
        internal const float MeleeAlignmentPerRank = 0.25f;
        internal const float WhipRadiusPerRank = 0.1f;
        internal const float GrenadeRadiusPerRank = 0.1f;
        internal const float GrenadeDamagePerRank = 0.1f;
        internal const float GrenadeStunPerRank = 0.5f;
        internal const int GrenadeUtilityDamagePerRank = 5;
        public const float RegenCapPerLevel = 0.01f;

        /// <summary>A component's default is never increased by configuration.</summary>
        internal static float CappedWeaponBonus(float configured, float cap)
            => Math.Min(Math.Max(0f, configured), cap);

        /// <summary>Five degrees per rank, up to 15.</summary>
        internal static float FovBonus(int rank) => Math.Min(FovCap, FovPerRank * Math.Clamp(rank, 0, 3));

        /// <summary>
        /// Rank is clamped to 0..3, so the result runs from 1 up to 1.25.
        /// </summary>
        internal static float FireRate(int rank) => 1f + 0.25f * Math.Clamp(rank, 0, 3) / 3f;

        /// <summary>20%, 35%, then 50% from rank 3 on.</summary>
        internal static float DurationResistance(int rank)
            => rank <= 0 ? 0f : rank == 1 ? 0.2f : rank == 2 ? 0.35f : 0.5f;

        /// <summary>Levels 1..3 give factors of 0.85, 0.75 and 0.65.</summary>
        internal static float SapperFactor(int rank)
            => rank <= 0 ? 1f : rank == 1 ? 0.85f : rank == 2 ? 0.75f : 0.65f;

        internal static float LinkSpeed(int rank) => 1f + 0.1f * Math.Clamp(rank, 0, 3);
        internal static float BasketLift(int rank) => 1f + 0.1f * Math.Clamp(rank, 0, 5);

        /// <summary>Configured medic rate, bounded to 0..0.12.</summary>
        internal static float MedicRate(float configured) => Math.Clamp(configured, 0f, 0.12f);

        /// <summary>
        /// Damage over time takes priority; a monster hit with positive original damage always
        /// takes at least 1; a non-positive original returns the reduced value as it is.
        /// </summary>
        internal static int FinalMobDamage(int original, int reduced, bool monster, int dot)
            => original <= 0 ? reduced : dot > 0 ? dot : monster ? Math.Max(1, reduced) : reduced;

        /// <summary>Actual applied mob damage after all guards; never projected.</summary>
        internal static int ActualHitDamage(int before, int after)
            => Math.Max(0, Math.Max(0, before) - Math.Max(0, after));

        /// <summary>
        /// Rank 3 reaches the cap of at least 6 s; a root adds up to 0.25 s more but the total
        /// never exceeds the cap. Example: base 2 s, rank 1 gives 2 + 4/3 ≈ 3.33 s.
        /// </summary>
        internal static float FreezeSeconds(float baseSeconds, int rank, bool root, float rootSeconds)
        {
            float cap = Math.Max(baseSeconds, 6f);
            return Math.Min(cap, baseSeconds + (cap - baseSeconds) * Math.Clamp(rank, 0, 3) / 3f
                + (root ? Math.Min(0.25f, Math.Max(0f, rootSeconds)) : 0f));
        }
        /// <summary>
        /// Rank is not clamped here; each rank removes 12% of the inaccuracy.
        /// </summary>
        internal static float GunInaccuracy(int rank) => 1f - GunAccuracyPerRank * rank;
        /// <summary>
        /// Ten percent more radius per rank, with no cap; rank 3 gives 1.3.
        /// </summary>
        internal static float GrenadeRadius(int rank) => 1f + GrenadeRadiusPerRank * rank;

        /// <summary>Zero-damage grenades get five damage per rank; all others grow by
        /// 10% per rank, rounded away from zero.</summary>
        internal static int GrenadeDamage(int damage, int rank)
            => damage <= 0 ? GrenadeUtilityDamagePerRank * rank
                : (int)Math.Round(damage * (1f + GrenadeDamagePerRank * rank), MidpointRounding.AwayFromZero);

        /// <summary>
        /// Returns 0 unless desperation is active; the reduction is perLevel times level, capped at
        /// 90%.
        /// </summary>
        public static float DesperationReduction(int health, int maxHealth, int level, float perLevel, float threshold)
        {
            if (level <= 0 || maxHealth <= 0 || health <= 0
                || !DesperationActive(health, maxHealth, threshold))
            {
                return 0f;
            }
            return Math.Min(0.9f, Math.Max(0f, perLevel) * level);
        }

        /// <summary>True while health is below the threshold share of max health.</summary>
        public static bool DesperationActive(int health, int maxHealth, float threshold)
            => maxHealth > 0 && health > 0
                && health < Math.Round(maxHealth * (double)Math.Max(0f, threshold), 3);

        public static float CrouchSpeedFactor(int level, float perLevel) => 1f + Math.Max(0, level) * Math.Max(0f, perLevel);
        /// <summary>
        /// Example: level 1 gives 3 s, level 3 or more gives 5 s.
        /// </summary>
        public static float BuffSeconds(int level) => 2f + Math.Max(1, Math.Min(3, level));
        /// <summary>
        /// Levels are clamped to 1..3, giving cooldowns of 60, 45 and 30 s.
        /// </summary>
        public static float BuffCooldown(int level) => 75f - 15f * Math.Max(1, Math.Min(3, level));

        /// <summary>Increases by five percentage points per adrenaline level.</summary>
        public static float SurgeShare(int level) => 0.05f * Math.Max(1, Math.Min(3, level));

        /// <summary>Deterministic split of Cannibalism's configured cap.</summary>
        public static float VampireShare(int level, int maxLevel, float cap)
        {
            // Example: cap 0.3, level 2 of 3 gives a 0.2 share; the cap is bounded to 0..1 and
            // levels above the max count as the max.
            return level <= 0 || maxLevel <= 0
                ? 0f : Math.Max(0f, Math.Min(1f, cap)) * Math.Min(level, maxLevel) / maxLevel;
        }

        /// <summary>Carry keeps fractional healing for later hits.</summary>
        public static int VampireHeal(int damage, float share, ref float carry)
        {
            if (damage <= 0 || share <= 0f)
            {
                return 0;
            }
            carry += damage * share;
            // The small epsilon keeps float error from losing a whole point, for example when
            // carry reaches 0.99999 instead of 1.
            int whole = (int)Math.Floor(carry + 0.0001f);
            carry = Math.Max(0f, carry - whole);
            return whole;
        }

        public static int Reduce(int damage, float fraction)
        {
            if (damage <= 0 || fraction <= 0f)
            {
                return damage;
            }
            // Floors the result but never goes below 1, so positive damage is never fully removed
            // even at a 100% fraction.
            int reduced = (int)Math.Floor(damage * (1f - Math.Min(1f, fraction)));
            return Math.Max(1, reduced);
        }

        public static float MeleeStun(float baseSeconds, int level, float perLevel, float cap)
        {
            if (level <= 0 || baseSeconds <= 0f)
            {
                return baseSeconds;
            }
            float boosted = baseSeconds + Math.Max(0f, perLevel) * level;
            // The result never drops below the base duration, and a cap below the base leaves it
            // unchanged.
            return Math.Max(baseSeconds, Math.Min(boosted, Math.Max(baseSeconds, cap)));
        }

        /// <summary>2%, 4%, then 7% from level 3 on.</summary>
        public static float FreeUseChance(int level)
            => level <= 0 ? 0f : level == 1 ? 0.02f : level == 2 ? 0.04f : 0.07f;
        /// <summary>
        /// 2%, 3.5%, then 5% from level 3 on.
        /// </summary>
        public static float CartFreeShotChance(int level)
            => level <= 0 ? 0f : level == 1 ? 0.02f : level == 2 ? 0.035f : 0.05f;

        /// <summary>0.97, 0.95, then 0.93 from level 3 on.</summary>
        public static float DroneThriftFactor(int level)
            => level <= 0 ? 1f : level == 1 ? 0.97f : level == 2 ? 0.95f : 0.93f;

        /// <summary>+1% per level, up to five levels.</summary>
        public static float RegenCap(float baseCap, int level)
            => Math.Min(1f, Math.Max(0f, baseCap) + RegenCapPerLevel * Math.Max(0, Math.Min(5, level)));

        /// <summary>Multiplier for the native battery drain, never below 0.25.</summary>
        public static float BatteryDrainMultiplier(int level, float perLevel)
        {
            if (level <= 0)
            {
                return 1f;
            }
            // The floor is 0.25.
            return Math.Max(0.25f, 1f - Math.Max(0f, perLevel) * level);
        }

        /// <summary>Self-heal bonus is applied to the already native-reduced heal.</summary>
        public static int MedicSelfHeal(int baseHeal, int level, float perLevel)
        {
            // Rounds half away from zero; for example, 5 heal at +10% gives 5.5, which becomes 6.
            return level <= 0 || baseHeal <= 0
                ? baseHeal
                : (int)Math.Round(baseHeal * (1f + Math.Max(0f, perLevel) * level), MidpointRounding.AwayFromZero);
        }

        /// <summary>At least one point goes to the healed recipient.</summary>
        public static int MedicShare(int baseHeal, int level, float perLevel)
        {
            return level <= 0 || baseHeal <= 0 ? 0
                : Math.Max(1, (int)Math.Round(baseHeal * Math.Max(0f, perLevel) * level, MidpointRounding.AwayFromZero));
        }

        /// <summary>Moves weight out of the first bucket: half to the second, 30% to
        /// the third, the rest to the fourth. No weight goes negative.</summary>
        public static int[] LuckyWeights(int w0, int w1, int w2, int w3, int level, int shiftPerLevel)
        {
            w0 = Math.Max(0, w0); w1 = Math.Max(0, w1); w2 = Math.Max(0, w2); w3 = Math.Max(0, w3);
            if (level <= 0 || shiftPerLevel <= 0)
            {
                return new[] { w0, w1, w2, w3 };
            }
            // The shift cannot exceed the first bucket. Example: 10 moved gives 5, 3 and 2 to the
            // other buckets; integer division leaves any remainder with the fourth.
            int amount = Math.Min(w0, shiftPerLevel * level);
            int toGood = amount * 5 / 10, toSheet = amount * 3 / 10, toRadar = amount - toGood - toSheet;
            return new[] { w0 - amount, w1 + toGood, w2 + toSheet, w3 + toRadar };
        }

        public static float LuckyCrystalCharge(float basePercent, int level, float bonusPerLevel)
            => basePercent + (level > 0 ? Math.Max(0f, bonusPerLevel) * level : 0f);
    }
}
