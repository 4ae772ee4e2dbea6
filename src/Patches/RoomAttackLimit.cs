/*
 * Caps how many enemies may engage players in one room at once, with extra per-type caps from
 * RoomAttackRules. Prefixes on vision triggers, chase starts and player damage all call TryEngage.
 * TryEngage keeps a time-limited list of engagements for each room and returns false, skipping the
 * original call, when the room is full. Vision and chase are limited only on the host or in
 * singleplayer; the damage check runs on the client that owns the player.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches
{
    // Limits how many enemies may engage players in one room at a time.
    // Each engagement lasts three seconds and is renewed on every new contact.
    internal static class RoomAttackLimit
    {
        const int MaxThreats = RoomAttackRules.MaxThreats;
        // Gnomes and Bangers share one engagement per pack.
        const float EngagementSeconds = 3f;

        enum Pack
        {
            None,
            Gnomes,
            Bangers
        }

        sealed class Engagement
        {
            internal EnemyParent Attacker;
            internal Pack Group;
            internal float Expires;
        }

        static readonly ConditionalWeakTable<RoomVolume, List<Engagement>> Rooms = new();

        /// <summary>
        /// When the player stands in several rooms, picks one: priority volumes first, then the
        /// higher priority, then the lower instance ID, so overlapping volumes give a stable
        /// answer.
        /// </summary>
        static RoomVolume RoomOf(PlayerAvatar player)
        {
            var check = player.RoomVolumeCheck;
            if (check == null || check.CurrentRooms == null) return null;
            RoomVolume room = null;
            foreach (var candidate in check.CurrentRooms)
            {
                if (candidate == null) continue;
                if (room == null || (candidate.priorityVolume && !room.priorityVolume)
                    || (candidate.priorityVolume == room.priorityVolume && (candidate.priority > room.priority
                        || (candidate.priority == room.priority && candidate.GetInstanceID() < room.GetInstanceID()))))
                    room = candidate;
            }
            return room;
        }

        /// <summary>
        /// Returns true to let the action go ahead. A missing enemy or player, a disabled player, a
        /// scene that is not a level, or a player outside every room is not limited.
        /// </summary>
        static bool TryEngage(Enemy enemy, PlayerAvatar player)
        {
            if (enemy == null || enemy.EnemyParent == null || player == null
                || player.isDisabled || !SemiFunc.RunIsLevel())
                return true;
            // Enemies driven by PigBrain are not limited.
            if (enemy.GetComponent<IncreaseHardMod.Monsters.PigBrain>() != null) return true;
            var room = RoomOf(player);
            if (room == null) return true;

            var attacker = enemy.EnemyParent;
            // Exact names: do not catch modded-enemy variants by substring.
            var group = attacker.enemyName switch { "Gnome" => Pack.Gnomes, "Banger" => Pack.Bangers, _ => Pack.None };
            var engagements = Rooms.GetValue(room, _ => new List<Engagement>(MaxThreats));
            float now = Time.time;
            // Expired entries are removed. A solo entry is also removed when its enemy is gone or
            // no longer spawned, while a pack entry is removed only when it expires.
            for (int i = engagements.Count - 1; i >= 0; i--)
            {
                var e = engagements[i];
                if (e.Expires <= now || (e.Group == Pack.None && (e.Attacker == null || !e.Attacker.Spawned)))
                    engagements.RemoveAt(i);
            }
            // An enemy that is already engaged, or any member of an engaged pack, renews the entry
            // for three more seconds without taking a new slot. So all Gnomes in a room share one
            // slot.
            foreach (var e in engagements)
                if (group == Pack.None ? e.Attacker == attacker : e.Group == group)
                {
                    e.Expires = now + EngagementSeconds;
                    return true;
                }
            int sameType = 0;
            foreach (var e in engagements)
                if (e.Attacker != null && e.Attacker.enemyName == attacker.enemyName)
                    sameType++;
            // Example: with four live entries no new enemy may engage, and with one Loom entry a
            // second Loom is refused even if the room has free slots.
            if (!RoomAttackRules.CanEngage(engagements.Count, sameType, attacker.enemyName))
                return false;
            engagements.Add(new Engagement { Attacker = attacker, Group = group, Expires = now + EngagementSeconds });
            return true;
        }

        /// <summary>
        /// Clients other than the host always get true.
        /// </summary>
        internal static bool CanAttack(Enemy enemy, PlayerAvatar player)
            => !SemiFunc.IsMasterClientOrSingleplayer() || TryEngage(enemy, player);

        [HarmonyPatch(typeof(EnemyVision), nameof(EnemyVision.VisionTrigger))]
        static class AcquireTarget
        {
            [HarmonyPrefix]
            static bool Prefix(EnemyVision __instance, PlayerAvatar player)
                => !SemiFunc.IsMasterClientOrSingleplayer() || TryEngage(__instance.Enemy, player);
        }

        [HarmonyPatch(typeof(Enemy), nameof(Enemy.SetChaseTarget))]
        static class StartChase
        {
            [HarmonyPrefix]
            static bool Prefix(Enemy __instance, PlayerAvatar playerAvatar)
            {
                // Preserve the vanilla guard ordering: an ineligible target never
                // consumes a room contact even when the room is already full.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || playerAvatar == null
                    || !__instance.HasVision || __instance.DisableChaseTimer > 0f
                    || __instance.Vision.DisableTimer > 0f
                    || EnemyDirector.instance.debugNoVision.Contains(playerAvatar.steamID))
                    return true;
                return TryEngage(__instance, playerAvatar);
            }
        }

        // Enemy damage to a player also needs a room engagement.
        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
        static class EnemyHit
        {
            /// <summary>
            /// Runs before other prefixes. Returning false skips Hurt, so an enemy without a room
            /// slot deals no damage. Hits that would not apply anyway, and hits on a player owned
            /// by another client, go through without taking a slot.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static bool Prefix(PlayerHealth __instance, int damage, int enemyIndex, bool hurtByHeal)
            {
                if (damage <= 0 || enemyIndex < 0 || hurtByHeal || __instance.invincibleTimer > 0f
                    || __instance.godMode
                    || (GameManager.Multiplayer()
                        && (__instance.photonView == null || !__instance.photonView.IsMine))
                    || GameDirector.instance == null
                    || GameDirector.instance.currentState != GameDirector.gameState.Main)
                    return true;
                return TryEngage(SemiFunc.EnemyGetFromIndex(enemyIndex), __instance.playerAvatar);
            }
        }
    }
}
