/*
 * Maps each LootMap to its reward key and display name, in English or Russian. Keys lists all
 * eight reward keys, and IsReward scans it. Both Coffin and Character clamp the variant into 0 to
 * 4, so a key and its name always agree: variant 9 gives ritual_reward_coffin_4 and The Ranger.
 */
using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Valuables
{
    /// <summary>Pure completion and naming rules for signature rewards.</summary>
    internal static class RitualRewardRules
    {
        internal const int Value = 250000;
        internal const int Variants = 5;
        internal const string Quantum = "ritual_reward_quantum";
        internal const string Painting = "ritual_reward_painting";
        internal const string Sun = "ritual_reward_sun";
        /// <summary>
        /// Out-of-range variants clamp rather than fail: -1 gives coffin_0 and 7 gives coffin_4.
        /// </summary>
        internal static string Coffin(int variant) => "ritual_reward_coffin_" + Math.Clamp(variant, 0, Variants - 1);

        internal static string For(LootMap map, int variant)
        {
            switch (map)
            {
                case LootMap.McJannek: return Quantum;
                case LootMap.Manor: return Coffin(variant);
                case LootMap.Museum: return Painting;
                case LootMap.Sunstone: return Sun;
                default: return null;
            }
        }

        internal static IEnumerable<string> Keys
        {
            get
            {
                yield return Quantum; yield return Painting; yield return Sun;
                for (int i = 0; i < Variants; i++) yield return Coffin(i);
            }
        }

        /// <summary>
        /// This is a linear ordinal scan over the eight keys. A null key matches none of them and
        /// returns false.
        /// </summary>
        internal static bool IsReward(string key)
        {
            foreach (string rewardKey in Keys)
                if (string.Equals(key, rewardKey, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Unlisted maps get a generic name here, while For returns null for them.
        /// </summary>
        internal static string Name(LootMap map, int variant, bool russian)
        {
            switch (map)
            {
                case LootMap.McJannek: return russian ? "Квантовый компьютер" : "Quantum Computer";
                case LootMap.Museum: return russian ? "Живая картина" : "Living Portrait";
                case LootMap.Sunstone: return russian ? "Вечное солнце" : "Eternal Sun";
                case LootMap.Manor: return (russian ? "Хрустальный гроб: " : "Crystal Coffin: ") + Character(variant, russian);
                default: return russian ? "Награда ритуала" : "Ritual Reward";
            }
        }

        private static string Character(int variant, bool ru)
        {
            switch (Math.Clamp(variant, 0, Variants - 1))
            {
                case 0: return ru ? "Охотник" : "The Hunter";
                case 1: return ru ? "Графиня" : "The Countess";
                case 2: return ru ? "Дворецкий" : "The Butler";
                case 3: return ru ? "Учёный" : "The Scholar";
                default: return ru ? "Следопыт" : "The Ranger";
            }
        }
    }
}
