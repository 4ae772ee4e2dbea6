using System.Runtime.CompilerServices;
using UnityEngine;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>
    /// "Thorny Monsters": some monsters hit back. Every hit a player lands on an enemy already
    /// runs through <c>EnemyHealth.Hurt</c>, and <c>HurtOther</c> is the game's own player-damage door.
    /// </summary>
    internal static class ThornyMonsters
    {
        private sealed class Thorns
        {
            internal float Share;
        }

        /// <summary>
        /// A weak table lets the roll die with its monster without keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Enemy, Thorns> Rolled = new ConditionalWeakTable<Enemy, Thorns>();

        /// <summary>
        /// Rolled once per monster: the same monster gives the same answer every time, so
        /// a player can tell a thorny one apart from a plain one and stop swinging at it.
        /// </summary>
        internal static float Share(Enemy enemy)
        {
            if (enemy == null) return 0f;
            return Rolled.GetValue(enemy, _ =>
            {
                // The reflected share is capped at half the damage dealt whatever the config says.
                float cap = Mathf.Clamp(ModConfig.ThornyMonstersMaxReflect.Value, 0f, 0.5f);
                bool thorny = Random.value < Mathf.Clamp01(ModConfig.ThornyMonstersChance.Value);
                // A thorny monster reflects between a third of the cap and the cap; example with
                // cap 0.3: between 0.1 and 0.3.
                return new Thorns { Share = thorny ? Random.Range(cap / 3f, cap) : 0f };
            }).Share;
        }

        /// <summary>
        /// Deals <paramref name="enemy"/>'s share of <paramref name="dealt"/> damage back at
        /// <paramref name="wielder"/>. Runs only on the master client or in singleplayer.
        /// </summary>
        internal static void Reflect(PlayerAvatar wielder, Enemy enemy, int dealt)
        {
            // The first checks stop clients from reflecting too, which would hurt the wielder once
            // per machine.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!ModifierManager.Current.Has(ModifierType.ThornyMonsters)) return;
            if (wielder == null || wielder.playerHealth == null || wielder.deadSet || dealt <= 0) return;

            float share = Share(enemy);
            if (share <= 0f) return;

            // Any thorny hit reflects at least 1 damage, even when the share rounds to 0.
            int thorns = Mathf.Max(1, Mathf.RoundToInt(dealt * share));
            Vector3 at = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
            // Centre transform is preferred for where the hit appears to come from, with the root
            // transform as fallback.
            wielder.playerHealth.HurtOther(thorns, at, true, SemiFunc.EnemyGetIndex(enemy), false);
        }
    }
}
