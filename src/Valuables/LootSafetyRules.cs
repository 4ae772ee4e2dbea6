/*
 * Pure helpers that decide whether a top-up is needed, which loot counts as reachable and when
 * spawning stops, plus the money text and notice wording, including Russian plural forms.
 */
using System.Globalization;

namespace IncreaseHardMod.Valuables
{
    /// <summary>Decision logic for the final loot safety net, kept pure for unit tests.</summary>
    public static class LootSafetyRules
    {
        public static int Shortfall(int goal, int reachableValue)
        {
            // Negative reachable value counts as 0, so goal 5000 with -10 reachable leaves 5000.
            return System.Math.Max(0, goal - System.Math.Max(0, reachableValue));
        }

        public static LootTopUpReason Decide(int goal, int reachableValue, out int target)
        {
            target = Shortfall(goal, reachableValue);
            return target <= 0 ? LootTopUpReason.None : LootTopUpReason.Shortfall;
        }

        public static bool Reachable(bool outsideRooms, bool ghosted, bool justSpawned)
        {
            // Just-spawned overrides both exclusions.
            return justSpawned || (!outsideRooms && !ghosted);
        }

        public static bool KeepSpawning(int remaining, int spawned, int maxSpawns)
        {
            return remaining > 0 && spawned < maxSpawns;
        }

        public static string Money(int value)
        {
            value = System.Math.Max(0, value);
            if (value < 1000) return "$" + value.ToString(CultureInfo.InvariantCulture);
            // Truncates to one decimal: 1250 gives 12 / 10 = 1.2, "$1.2K"; 2000 gives "$2K".
            double k = System.Math.Floor(value / 100f) / 10.0;
            return "$" + k.ToString("0.#", CultureInfo.InvariantCulture) + "K";
        }

        public static string Notice(int count, int value, bool marked, bool russian = false)
        {
            if (!russian)
            {
                return string.Format("New loot appeared: {0} valuable{1} worth {2}",
                    count, count == 1 ? "" : "s", Money(value)) + (marked ? ", marked on the map" : "");
            }
            // Plural form: 1 and 21 take the first word, 2 to 4 and 22 the second, and 5 to 20, 11
            // and 111 the third.
            int one = count % 10, ten = count % 100;
            string th = one == 1 && ten != 11 ? "ценность"
                : (one >= 2 && one <= 4 && (ten < 12 || ten > 14)) ? "ценности" : "ценностей";
            return string.Format("Появилась новая добыча: {0} {1} на {2}", count, th, Money(value))
                + (marked ? ", отмечено на карте" : "");
        }
    }
}
