using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace IncreaseHardMod.Localization
{
    /// <summary>
    /// Enemy names shown in Russian go through one place: fixed names for Monsters and
    /// Cleanup Crew, then the monster's own localization entry when it has one, then English.
    /// </summary>
    internal static class EnemyText
    {
        /// <param name="english">The name the monster is keyed on and compares against.</param>
        /// <summary>
        /// <paramref name="english"/> is still the match key (a monster spawns as its real enemy),
        /// only the text shown on the warning is localized.
        /// </summary>
        internal static string Name(string english, EnemyParent enemy = null)
        {
            if (!GameLanguage.Russian || string.IsNullOrEmpty(english)) return english;

            // These two names have no per-monster entry to fall back on, so they are fixed here.
            if (english == "Cleanup Crew") return "Уборщики";
            if (english == "Monster") return "Монстр";

            // Without a given monster, the first spawned one with this English name supplies the
            // localized entry.
            if (enemy == null && EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
            {
                foreach (var spawned in EnemyDirector.instance.enemiesSpawned)
                {
                    if (spawned == null || spawned.enemyName != english) continue;
                    enemy = spawned;
                    break;
                }
            }

            // The localized entry is used only when the monster really carries that English name,
            // so a mismatched caller gets English back.
            string own = enemy != null && enemy.enemyName == english
                ? enemy.enemyNameLocalized?.GetLocalizedString()
                : null;
            if (!string.IsNullOrWhiteSpace(own)) return own;

            return english;
        }
    }
}
