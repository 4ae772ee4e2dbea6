using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace IncreaseHardMod.Economy
{
    /// <summary>
    /// Extends the moon list past the vanilla four with moons 5 to 7, which
    /// reuse the last vanilla moon's icon. Their rules are server-side: less
    /// damage taken with a hit guard, a soul drop chance, and shorter stuns
    /// that may be resisted.
    /// </summary>
    internal static class ExtendedMoons
    {
        internal static bool SelfStunning;

        /// <summary>
        /// 0 before a RunManager exists, which keeps every moon rule switched off.
        /// </summary>
        internal static int Current => RunManager.instance != null ? RunManager.instance.moonLevel : 0;

        internal static float Cooldown(float seconds) => seconds * MoonRules.CooldownFactor(Current);

        /// <summary>
        /// Stuns an enemy on the mod's own behalf; such a stun is never
        /// resisted.
        /// </summary>
        internal static void SelfStun(EnemyStateStunned state, float seconds)
        {
            // The previous value is restored rather than set to false, so nested self-stuns keep
            // the outer flag.
            bool previous = SelfStunning;
            try { SelfStunning = true; state.Set(seconds); }
            finally { SelfStunning = previous; }
        }

        internal static bool AllowsSoul(EnemyHealth health)
        {
            if (health == null || !health.spawnValuable) return false;
            // Below moon 6 the game's own count limit decides.
            if (Current < MoonRules.RandomSouls) return health.spawnValuableCurrent < health.spawnValuableMax;
            // The roll is made once per life and cached, so repeated checks on the same death
            // agree; NewLife clears it on respawn.
            return Deaths.GetValue(health, _ => new DeathRoll
            {
                Drops = MoonRules.SoulDrops(Current, UnityEngine.Random.value),
            }).Drops;
        }

        /// <summary>
        /// Weak tables keep no enemy alive and drop entries when an enemy is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<EnemyHealth, DeathRoll> Deaths
            = new ConditionalWeakTable<EnemyHealth, DeathRoll>();
        private static readonly ConditionalWeakTable<EnemyHealth, Guard> Guards
            = new ConditionalWeakTable<EnemyHealth, Guard>();

        private sealed class DeathRoll { internal bool Drops; }
        private sealed class Guard { internal float Ready; }

        // ------------------------------------------------------ the anchors --

        // A new spawn clears the cached death roll.
        [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
        private static class NewLife
        {
            [HarmonyPostfix]
            private static void Postfix(EnemyHealth __instance) => Deaths.Remove(__instance);
        }

        // From moon 6 a dead enemy drops its soul only if its death roll
        // allows it.
        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        private static class SoulDrop
        {
            [HarmonyPrefix]
            private static void Prefix(EnemyParent __instance, out (EnemyHealth, bool, int) __state)
            {
                // A default state (null health) tells the finalizer there is nothing to restore.
                __state = default;
                if (!SemiFunc.IsMasterClientOrSingleplayer() || Current < MoonRules.RandomSouls
                    || __instance.Enemy == null || !__instance.Enemy.HasHealth) return;
                EnemyHealth health = __instance.Enemy.Health;
                if (health.healthCurrent > 0) return; // only deaths
                // The original flag and max are saved so the finalizer puts them back even if
                // Despawn throws.
                __state = (health, health.spawnValuable, health.spawnValuableMax);
                health.spawnValuable &= AllowsSoul(health);
                // A gated drop breaks the logic's count bookkeeping (it waits
                // for the max value); raising the max makes it count down for
                // real either way.
                health.spawnValuableMax = Math.Max(health.spawnValuableMax, health.spawnValuableCurrent + 1);
            }

            [HarmonyFinalizer]
            private static void Restore((EnemyHealth, bool, int) __state)
            {
                if (__state.Item1 == null) return;
                __state.Item1.spawnValuable = __state.Item2;
                __state.Item1.spawnValuableMax = __state.Item3;
            }
        }

        // From moon 5 monsters take less damage; the hit guard has a 75 s
        // cooldown.
        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        private static class Resistance
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(EnemyHealth __instance, ref int _damage)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || Current < MoonRules.First
                    || _damage <= 0 || __instance.dead || __instance.healthCurrent <= 0) return;
                Guard guard = Guards.GetValue(__instance, _ => new Guard());
                bool active = MoonRules.GuardProcs(Current, UnityEngine.Time.time, guard.Ready, UnityEngine.Random.value);
                // Ready marks the guard's next possible use, 75 s after it fires.
                if (active) guard.Ready = UnityEngine.Time.time + MoonRules.GuardCooldown;
                _damage = MoonRules.Damage(_damage, Current, active);
            }
        }

        // Moon 7: shorter stuns and a chance to resist a new stun.
        [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
        private static class Stun
        {
            [HarmonyPrefix]
            private static bool Prefix(EnemyStateStunned __instance, ref float time)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || Current < MoonRules.Resistant || time <= 0f) return true;
                // Very short stuns are left alone: they are neither shortened nor resisted.
                if (time <= 0.1f) return true;
                time *= MoonRules.StunFactor(Current);
                if (SelfStunning) return true;                 // mod's own restun
                // Compared after shortening: a stun no longer than the time left only extends it
                // and is never resisted.
                if (time <= __instance.stunTimer) return true; // extending an ongoing stun
                // Returning false skips Set, so the stun is resisted 10% of the time.
                return UnityEngine.Random.value >= MoonRules.StunResistChance;       // resists a new stun
            }
        }

        // ---------------------------------------------------- the moon list --

        [HarmonyPatch(typeof(RunManager), "CalculateMoonLevel")]
        private static class Entries
        {
            [HarmonyPrefix]
            private static void Prefix(RunManager __instance)
            {
                // Runs only on the vanilla list of four, so repeated calculations do not keep
                // adding moons.
                if (__instance.moons.Count != 4) return;
                for (int i = 5; i <= 7; i++)
                {
                    Moon moon = ScriptableObject.CreateInstance<Moon>();
                    moon.name = "IHM Moon " + i;
                    moon.moonName = "MOON " + i;
                    // Index 3 is the last vanilla moon.
                    moon.moonIcon = __instance.moons[3].moonIcon;
                    moon.moonAttributes = new List<Moon.MoonAttribute>();
                    __instance.moons.Add(moon);
                }
            }
        }

        [HarmonyPatch(typeof(RunManager), "MoonGetName")]
        private static class Name
        {
            [HarmonyPostfix]
            private static void Postfix(int _moonIndex, ref string __result)
            {
                if (_moonIndex < 5 || _moonIndex > 7) return;
                __result = Localization.GameLanguage.Russian ? "ЛУНА " + _moonIndex : "MOON " + _moonIndex;
            }
        }

        // Descriptions of the extended moons, in English or Russian.
        [HarmonyPatch(typeof(RunManager), "MoonGetAttributes")]
        private static class Description
        {
            [HarmonyPostfix]
            private static void Postfix(int _moonIndex, ref List<Moon.MoonAttribute> __result)
            {
                if (_moonIndex < 5 || _moonIndex > 7) return;
                bool ru = Localization.GameLanguage.Russian;
                var lines = new List<string>
                {
                    ru ? $"Монстры получают на {(_moonIndex >= 7 ? 10 : 5)}% меньше урона"
                       : $"Monsters take {(_moonIndex >= 7 ? 10 : 5)}% less damage",
                    ru ? "Души: урон игрокам и вещам ×2; монстрам −50%"
                       : "Souls: players and items ×2 damage; monsters −50%",
                    ru ? $"Перезарядка атак −{(_moonIndex >= 6 ? 20 : 10)}%"
                       : $"Attack cooldown −{(_moonIndex >= 6 ? 20 : 10)}%",
                };
                if (_moonIndex >= 6) lines.Add(ru ? "Душа: шанс 50%; подъём монстров: 3–7 силы"
                                                : "Soul drop: 50%; monster lifting: 3–7 Strength");
                if (_moonIndex >= 7)
                {
                    lines.Add(ru ? "15% шанс снизить урон попадания на 33%; раз в 75 с"
                               : "15% chance of −33% hit damage; once per 75s");
                    lines.Add(ru ? "Стан короче на 40%; шанс сопротивления 10%"
                               : "Stuns 40% shorter; 10% stun resistance");
                }
                __result = lines.ConvertAll(text => new Moon.MoonAttribute { text = text });
            }
        }
    }
}
