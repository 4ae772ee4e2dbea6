/*
 * Reads trade-off effects for players and applies several of them: damage factors by source and
 * target state, status lengths, a once-per-level Last Stand, Echo Ping marks and investigation,
 * Hunter's Eye vision and Oracle map reveals. Factor and Sum count a trade-off as owned when
 * SkillStore holds a level above zero for the player's steam ID, and they return the neutral 1 or
 * 0 when skill effects are off or the player has no steam ID. OracleController and the DiscoverRPC
 * prefix share the _revealed set and _revealedMap. The set is cleared whenever Map.Instance
 * changes, so IDs from an old map can't block new discoveries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    internal static class TradeOffs
    {
        // ---- The local client's own reads -----------------------------------
        internal static bool Has(PlayerAvatar player, string id)
        {
            return SkillEffects.Has(player, id);
        }

        internal enum Damage { Gun, Cart, Melee, Grenade, Tumble }

        internal static float Factor(PlayerAvatar player, Fx fx)
        {
            if (!SkillEffects.On || player == null || string.IsNullOrEmpty(player.steamID))
            {
                return 1f;
            }
            var steam = player.steamID;
            // TradeOffRules.Factor multiplies every matching effect of each owned trade-off and
            // floors the product at 0.05.
            return TradeOffRules.Factor(id => SkillStore.Level(steam, id) > 0, fx);
        }

        internal static float Sum(PlayerAvatar player, Fx fx)
        {
            if (!SkillEffects.On || player == null || string.IsNullOrEmpty(player.steamID))
            {
                return 0f;
            }
            var steam = player.steamID;
            return TradeOffRules.Sum(id => SkillStore.Level(steam, id) > 0, fx);
        }

        // Every player damage source lands in one of these five.
        internal static float DamageFactor(PlayerAvatar player, Damage kind, Enemy target = null)
        {
            if (player == null) return 1f;
            // The general DamageDealt factor is applied first, then the per-source one: 1.1 times
            // a gun factor of 0.8 gives 0.88, before the target factor.
            var send = Factor(player, Fx.DamageDealt);
            switch (kind)
            {
                case Damage.Gun:     send *= Factor(player, Fx.GunDamage); break;
                case Damage.Cart:    send *= Factor(player, Fx.CartDamage); break;
                case Damage.Melee:   send *= Factor(player, Fx.MeleeDamage); break;
                case Damage.Grenade: send *= Factor(player, Fx.GrenadeDamage); break;
                // Tumble and any other value use TumbleDamage.
                default:             send *= Factor(player, Fx.TumbleDamage); break;
            }
            return send * TargetFactor(player, target);
        }

        // Executioner: one factor against a disabled target (stunned, frozen
        // or netted), another against any other.
        internal static float TargetFactor(PlayerAvatar player, Enemy target)
        {
            // Without a target or the Executioner trade-off the factor is neutral.
            if (target == null || !Has(player, "IHM_ST_TO_Executioner")) return 1f;
            return Factor(player, Disabled(target) ? Fx.StunnedTargetDamage : Fx.OtherTargetDamage);
        }

        internal static Damage KindOf(SkillEffects.Weapon weapon)
        {
            // The cart cannon, cart laser and flame cart count as cart damage; every other weapon
            // counts as a gun.
            return weapon == SkillEffects.Weapon.CartCannon || weapon == SkillEffects.Weapon.CartLaser
                || weapon == SkillEffects.Weapon.FlameCart ? Damage.Cart : Damage.Gun;
        }

        internal static bool Disabled(Enemy enemy)
        {
            return enemy != null && (enemy.IsStunned()
                || Gear.GearEffects.IsFrozen(enemy) || Gear.GearEffects.IsNetted(enemy));
        }

        // The cap in seconds is never below 8.
        internal static float StatusSeconds(PlayerAvatar player, float seconds)
        {
            var factor = Factor(player, Fx.StatusLength);
            // The cap is the larger of the catalog cap and the summed bonus. With 6 s, a factor of
            // 1.5 and a cap of 8, the result is 8 rather than 9.
            var cap = Math.Max(SkillCatalog.StatusCapSeconds, Sum(player, Fx.StatusCapSeconds));
            return TradeOffRules.StatusSeconds(seconds, factor, cap);
        }

        // ---- Last Stand -----------------------------------------------------
        // Once per level for each player.
        private static readonly HashSet<string> _lastStandUsed = new HashSet<string>();
        /// <summary>
        /// Returns true the first time per level for a player who owns Last Stand, and false on
        /// every later call in that level.
        /// </summary>
        internal static bool SpendLastStand(PlayerAvatar player)
        {
            if (player == null || !Has(player, "IHM_ST_TO_LastStand")) return false;
            var run = RunManager.instance;
            // The stamp combines the completed count and level name, so a level name met again
            // later in the run still starts a fresh round. With no run or level, the stamp is
            // empty.
            var stamp = run != null && run.levelCurrent != null
                ? run.levelsCompleted + ":" + run.levelCurrent.name : "";
            if (stamp != _lastStandLevel)
            {
                _lastStandUsed.Clear();
                _lastStandLevel = stamp;
            }
            // HashSet.Add returns false for a steam ID already spent this level.
            if (!_lastStandUsed.Add(player.steamID)) return false;

            Hud.HudNotify.Toast(
                Localization.GameLanguage.Russian
                    ? "ПОСЛЕДНИЙ РУБЕЖ: вы выжили с 1 HP"
                    : "LAST STAND: you survive at 1 HP",
                Hud.HudStyle.Caution, 3f, "skills.laststand");
            return true;
        }
        /// <summary>
        /// Starts null, so the first call always clears the set and records a stamp.
        /// </summary>
        private static string _lastStandLevel;

        // ---- Echo Ping ------------------------------------------------------
        // Monsters near the local player's ping are marked on the map for a while.
        private const float EchoRadius = 8f;
        /// <summary>
        /// Investigation covers a wider radius than the 8 m used for markers.
        /// </summary>
        private const float EchoInvestigateRadius = 10f;

        internal static void LocalPinged(Vector3 position, float seconds)
        {
            if (!Has(SemiFunc.PlayerAvatarLocal(), "IHM_ST_TO_EchoPing")) return;
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return;

            // Marks every spawned monster within 8 m of the ping (squared distance 64 or less) and
            // counts them for the toast.
            var found = 0;
            foreach (var parent in director.enemiesSpawned)
            {
                if (parent == null || !parent.Spawned || parent.Enemy == null) continue;
                var monster = parent.Enemy.transform;
                if ((monster.position - position).sqrMagnitude > EchoRadius * EchoRadius) continue;
                EchoMarker.Show(monster, seconds);
                found++;
            }
            if (found > 0)
            {
                Hud.HudNotify.Toast(Localization.GameLanguage.Russian
                    ? "ЭХО: рядом " + found + " " + Quests.QuestText.Plural(found, "монстр", "монстра", "монстров")
                    : "ECHO: " + found + " monster" + (found == 1 ? "" : "s") + " nearby",
                    Hud.HudStyle.Caution, 2.5f, "skills.echo");
            }
        }

        // Host: monsters come to investigate the pinged spot.
        internal static void HostPinged(PlayerAvatar pinger, Vector3 position)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !Has(pinger, "IHM_ST_TO_EchoPing")) return;
            if (EnemyDirector.instance == null) return;
            // A failure in SetInvestigate is logged, not thrown, so ping handling can carry on.
            try { EnemyDirector.instance.SetInvestigate(position, EchoInvestigateRadius, false); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Skills] Echo Ping investigate failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps a network actor to a steam ID and then to an avatar; an actor with no known steam
        /// ID is ignored.
        /// </summary>
        internal static void HostPingedByActor(int actor, Vector3 position)
        {
            var steam = SkillStore.SteamIdOfActor(actor);
            if (!string.IsNullOrEmpty(steam)) HostPinged(SemiFunc.PlayerAvatarGetFromSteamID(steam), position);
        }

        // ---- Hunter's Eye ---------------------------------------------------
        // While a monster looks, a crouching or crawling bearer counts as
        // standing; the flags are restored afterwards.
        [HarmonyPatch]
        private static class HunterSeen
        {
            private static MethodBase TargetMethod()
            {
                // Vision is a coroutine, so the patch targets its MoveNext, and the prefix and
                // finalizer wrap each step of the enumerator.
                return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EnemyVision), "Vision"));
            }

            [HarmonyPrefix]
            private static void Prefix(out List<(PlayerAvatar who, bool crouching, bool crawling)> __state)
            {
                // Stays null when no flag is changed, so the finalizer has nothing to restore.
                __state = null;
                var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                if (players == null || !SkillEffects.On) return;
                foreach (var player in players)
                {
                    if (player == null || !(player.isCrouching || player.isCrawling)) continue;
                    if (!Has(player, "IHM_ST_TO_HuntersEye")) continue;
                    (__state ?? (__state = new List<(PlayerAvatar, bool, bool)>()))
                        .Add((player, player.isCrouching, player.isCrawling));
                    // Cleared for this step so the vision logic treats the bearer as standing.
                    player.isCrouching = false;
                    player.isCrawling = false;
                }
            }

            /// <summary>
            /// A finalizer runs even when MoveNext throws, so the flags are always restored.
            /// Returning __exception unchanged lets any error still propagate.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception,
                List<(PlayerAvatar who, bool crouching, bool crawling)> __state)
            {
                if (__state != null)
                {
                    foreach (var (who, crouching, crawling) in __state)
                    {
                        // Avatars destroyed during the step are skipped.
                        if (who == null) continue;
                        who.isCrouching = crouching;
                        who.isCrawling = crawling;
                    }
                }
                return __exception;
            }
        }

        // ---- Oracle ---------------------------------------------------------
        // Every two seconds, each undiscovered valuable is added to the local
        // map once.
        internal sealed class OracleController : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                if (Time.time < _next) return;
                _next = Time.time + 2f;

                var map = Map.Instance;
                // A different map means earlier reveals no longer apply, so the record is reset.
                if (map != _revealedMap)
                {
                    _revealed.Clear();
                    _revealedMap = map;
                }
                bool level;
                // If RunIsLevel throws, the scan treats it as not being in a level.
                try { level = SemiFunc.RunIsLevel(); }
                catch { level = false; }
                if (map == null || !level ||
                        !Has(SemiFunc.PlayerAvatarLocal(), "IHM_ST_TO_Oracle") ||
                        ValuableDirector.instance == null)
                    return;
                foreach (var valuable in ValuableDirector.instance.valuableList)
                {
                    if (valuable == null || valuable.discovered) continue;
                    // The ID check gives one dot per valuable per map.
                    if (!_revealed.Add(valuable.GetInstanceID())) continue;
                    try { map.AddValuable(valuable); }
                    catch { _revealed.Remove(valuable.GetInstanceID()); }
                }
            }
        }

        // A valuable Oracle already marked gets no second dot from the game's
        // discovery; it is only flagged as discovered.
        [HarmonyPatch(typeof(ValuableObject), "DiscoverRPC")]
        private static class OracleNoDoubleDot
        {
            [HarmonyPrefix]
            private static bool Prefix(ValuableObject __instance)
            {
                // The original runs unless the same map is live and Oracle already revealed this
                // valuable.
                if (__instance == null || Map.Instance != _revealedMap
                    || !_revealed.Contains(__instance.GetInstanceID())) return true;
                __instance.discovered = true;
                // Returning false skips the original DiscoverRPC, so the flag is set here.
                return false;
            }
        }

        private static readonly HashSet<int> _revealed = new HashSet<int>();
        private static Map _revealedMap;

        // A short-lived dot on a monster, following it.
        private sealed class EchoMarker : MonoBehaviour
        {
            private Transform _follow;
            private float _until;

            internal static void Show(Transform monster, float seconds)
            {
                // With no marker sprite available, no marker is made.
                var sprite = global::IncreaseHardMod.Upgrades.MapUpgrade.MarkerController.MarkerSprite();
                if (sprite == null) return;
                var go = new GameObject("IHM_EchoMarker") { transform = { position = monster.position } };
                var marker = go.AddComponent<EchoMarker>();
                marker._follow = monster;
                // Markers last at least one second.
                marker._until = Time.time + Mathf.Max(1f, seconds);
                var custom = go.AddComponent<MapCustom>();
                // Auto-add is off and Add is called inside a try, so a failure leaves a marker
                // with no map dot that Update still destroys later.
                custom.autoAdd = false;
                custom.sprite = sprite;
                custom.color = new Color(1f, 0.35f, 0.35f);
                try { custom.Add(); } catch { }
            }

            private void Update()
            {
                // The marker removes itself when the monster is gone or the time is up.
                if (_follow == null || Time.time >= _until)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                transform.position = _follow.position;
            }
        }
    }
}
