/*
 * Turns points spent on a skill page into native stat levels for that page's stats. Every five
 * points give one level, capped at 5 or 3 depending on the stat. Delta gives how many levels to
 * add or remove, ToNext how many points are left until the next level, and StatName a label in
 * English or Russian.
 */
using System;

namespace IncreaseHardMod.Skills
{
    /// <summary>Native stat levels earned by points spent on each skill page.</summary>
    internal static class SectionBonusRules
    {
        internal const int PointsPerLevel = 5;

        internal const string Strength = "Strength";
        internal const string Health = "Health";
        internal const string Speed = "Speed";
        internal const string Stamina = "Stamina";
        internal const string Launch = "Launch";
        internal const string Range = "Range";
        internal const string DeathHeadBattery = "DeathHeadBattery";
        internal const string CrouchRest = "CrouchRest";

        /// <summary>
        /// Any stat not listed, unknown names included, caps at 3.
        /// </summary>
        internal static int MaxLevel(string stat)
            => stat == Strength || stat == Health || stat == Stamina || stat == DeathHeadBattery ? 5 : 3;

        /// <summary>Floor, never round: every fifth spent point gives one native level.</summary>
        internal static int Levels(string stat, int pageSpent) => Math.Min(MaxLevel(stat), Math.Max(0, pageSpent) / PointsPerLevel);

        /// <summary>
        /// The highest cap among the page's stats, or 0 for a page with none.
        /// </summary>
        internal static int PageMax(SkillPage page)
        {
            int max = 0;
            foreach (var stat in Stats(page))
            {
                max = Math.Max(max, MaxLevel(stat));
            }
            return max;
        }

        /// <summary>
        /// Seven points on Combat have earned 1 level, so 10 - 7 = 3 more are needed. From 25
        /// points on, the result is 0. Courier uses its highest cap, 5, even though Crouch Rest
        /// stops at 3.
        /// </summary>
        internal static int ToNext(SkillPage page, int pageSpent)
        {
            int spent = Math.Max(0, pageSpent), earned = spent / PointsPerLevel;
            return earned >= PageMax(page) ? 0 : (earned + 1) * PointsPerLevel - spent;
        }

        /// <summary>
        /// Pages not listed get the empty array.
        /// </summary>
        internal static string[] Stats(SkillPage page) => page switch
        {
            SkillPage.Combat => CombatStats,
            SkillPage.Survival => SurvivalStats,
            SkillPage.Recon => ReconStats,
            SkillPage.Courier => CourierStats,
            SkillPage.Arsenal => ArsenalStats,
            SkillPage.Utility => UtilityStats,
            _ => None,
        };

        /// <summary>Levels still to grant (or take back) to match the points spent.</summary>
        internal static int Delta(string stat, int granted, int pageSpent)
            => Levels(stat, pageSpent) - Math.Max(0, granted);

        /// <summary>
        /// An unknown stat key is returned as its own label.
        /// </summary>
        internal static string StatName(string stat, bool russian) => stat switch
        {
            Strength => russian ? "Сила" : "Power",
            Health => russian ? "Здоровье" : "Health",
            Speed => russian ? "Скорость бега" : "Sprint Speed",
            Stamina => russian ? "Выносливость" : "Stamina",
            Launch => russian ? "Бросок кувырком" : "Tumble Launch",
            Range => russian ? "Дальность захвата" : "Range",
            DeathHeadBattery => russian ? "Батарея головы" : "Death Head Battery",
            CrouchRest => russian ? "Отдых сидя" : "Crouch Rest",
            _ => stat,
        };

        /// <summary>
        /// These arrays are shared and returned directly by Stats.
        /// </summary>
        private static readonly string[] None = Array.Empty<string>(), CombatStats = { Strength };
        private static readonly string[] SurvivalStats = { Health }, ReconStats = { Speed };
        private static readonly string[] CourierStats = { Stamina, CrouchRest }, ArsenalStats = { Launch };
        private static readonly string[] UtilityStats = { Range, DeathHeadBattery };
    }
}
