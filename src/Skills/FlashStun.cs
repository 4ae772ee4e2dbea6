/*
 * Drives a flash ability and grenade tweaks. When the key is pressed, the local client checks the
 * skill gates and its own cooldown, starts the flashlight flare and sends the flash to the host
 * (or applies it directly when it is host). Apply re-checks the skill, keeps a second cooldown per
 * player in HostReadyAt, clamps range and angle, and stuns each monster in the cone that has a
 * clear line of sight. GrenadePerks patches stun and shockwave explosions to tag their colliders
 * with the thrower and scale them, then uses that tag to cut the thrower's own blast damage.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Hud;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    /// <summary>
    /// Flash stun ability: once the brightness skill is maxed, a key press briefly
    /// flares the local flashlight and stuns monsters in the cone in front of the
    /// player. Clients ask the host, which clamps range and angle, checks line of
    /// sight and compares monster difficulty with the skill level.
    /// </summary>
    internal sealed class FlashStun : MonoBehaviour
    {
        /// <summary>
        /// Used both to raise the request and to filter events in OnEvent, so the two must stay
        /// equal.
        /// </summary>
        internal const byte EventCode = 160;
        /// <summary>
        /// Caps on what a request may ask for; Apply clamps range to 1..30 m and half-angle to
        /// 5..60 degrees.
        /// </summary>
        private const float MaxRange = 30f;
        private const float MaxHalfAngle = 60f;
        /// <summary>
        /// Flare runs from 7x down to 1x over this span.
        /// </summary>
        private const float FlareSeconds = 0.35f;
        /// <summary>
        /// Local cooldown end in Time.time seconds; checked before any other state changes on a
        /// press.
        /// </summary>
        private static float _readyAt;
        private static float _flareUntil;
        /// <summary>
        /// Static, so the event handler is attached once even if several instances run Update.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// Brightness multiplier for the owner's light: right after a press the remaining fraction
        /// is 1, giving 7; with 0.175 s left it is 0.5, giving 4; after that, or for non-local
        /// players, it is 1.
        /// </summary>
        internal static float Flare(PlayerAvatar owner)
        {
            return owner != null && owner.isLocal && Time.time < _flareUntil
                ? Mathf.Lerp(1f, 7f, (_flareUntil - Time.time) / FlareSeconds) : 1f;
        }

        /// <summary>
        /// Needs at least one flash level and the brightness skill at its catalog maximum; if the
        /// brightness node is missing the ability is never usable. level is filled in even when the
        /// result is false.
        /// </summary>
        private static bool Usable(PlayerAvatar avatar, out int level)
        {
            level = SkillStore.Level(avatar, "IHM_ST_FlashStun");
            SkillNode brightness = SkillCatalog.Find("IHM_ST_Brightness");
            return level > 0 && brightness != null
                && SkillStore.Level(avatar, "IHM_ST_Brightness") >= brightness.MaxLevel;
        }

        private void Update()
        {
            // Subscribes lazily, once a networking client exists; the flag stops a second
            // subscription.
            if (!_subscribed && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
            }

            // Acts only on the frame the key goes down, with no text field focused, the skill
            // screen closed, and the run in a level, shop or lobby.
            if (!Input.GetKeyDown(ModConfig.FlashStunKey.Value) || !SemiFunc.NoTextInputsActive() || SkillTreeScreen.IsOpen
                || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()))
            {
                return;
            }
            var owner = PlayerAvatar.instance;
            if (owner == null || owner.isDisabled || !Usable(owner, out _))
            {
                return;
            }
            bool russian = SkillText.Russian;
            // The countdown is rounded up, so 2.1 s left shows as 3.
            if (Time.time < _readyAt)
            {
                HudNotify.Toast(russian
                    ? "Вспышка будет готова через " + Mathf.CeilToInt(_readyAt - Time.time) + " с"
                    : "Flash Stun ready in " + Mathf.CeilToInt(_readyAt - Time.time) + " s",
                    HudStyle.Bad, 1.5f, "flashstun");
                return;
            }
            // The cone comes from the real spotlight: a 50-degree spot angle gives a 25-degree
            // half-angle. Without a flashlight it falls back to 12 m and 25 degrees.
            var flashlight = owner.flashlightController != null ? owner.flashlightController.spotlight : null;
            var eye = owner.localCamera != null ? owner.localCamera.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (eye == null)
            {
                return;
            }
            float range = flashlight != null ? flashlight.range : 12f;
            float half = flashlight != null ? flashlight.spotAngle * 0.5f : 25f;
            // The cooldown is at least 5 s whatever the configuration says. It and the flare start
            // here, before the host has accepted the request.
            _readyAt = Time.time + Mathf.Max(5f, ModConfig.FlashStunCooldown.Value);
            _flareUntil = Time.time + FlareSeconds;
            HudNotify.Toast(russian ? "Вспышка!" : "Flash!", HudStyle.Good, 1.2f, "flashstun");
            // The host applies the flash at once; a client sends origin, direction, range and
            // half-angle in the order OnEvent unpacks them.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Apply(owner, eye.position, eye.forward, range, half);
                return;
            }
            PhotonNetwork.RaiseEvent(EventCode, new object[] { eye.position, eye.forward, range, half },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Runs on every client, but only the host acts, and only on this event code.
        /// </summary>
        private static void OnEvent(EventData ev)
        {
            if (ev.Code != EventCode || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            try
            {
                var body = ev.CustomData as object[];
                // Drops any payload that does not have at least four entries typed Vector3,
                // Vector3, float, float in that order.
                if (body == null || body.Length < 4 || !(body[0] is Vector3 o) || !(body[1] is Vector3 d)
                    || !(body[2] is float r) || !(body[3] is float h))
                {
                    return;
                }
                // Finds the avatar whose photon owner matches the event sender, so the host
                // applies the sender's own skill levels.
                PlayerAvatar sender = null;
                foreach (var avatar in SemiFunc.PlayerGetList())
                {
                    if (avatar != null && avatar.photonView != null && avatar.photonView.Owner != null
                        && avatar.photonView.Owner.ActorNumber == ev.Sender)
                    {
                        sender = avatar;
                        break;
                    }
                }
                if (sender == null || sender.isDisabled)
                {
                    return;
                }
                // The flash must start within 3 m of the sender's avatar.
                if ((o - sender.transform.position).sqrMagnitude <= 9f)
                {
                    Apply(sender, o, d, r, h);
                }
            }
            catch (System.Exception exception)
            {
                // Any failure while handling a request is logged as a warning and swallowed, so
                // the event callback does not throw.
                Plugin.Log.LogWarning("[FlashStun] Request failed harmlessly: " + exception.Message);
            }
        }

        /// <summary>
        /// Keyed by photon view ID; avatars without a photon view all share key 0.
        /// </summary>
        private static readonly Dictionary<int, float> HostReadyAt = new Dictionary<int, float>();

        /// <summary>
        /// Recomputes the level from the host's skill data instead of taking anything from the
        /// request beyond geometry.
        /// </summary>
        private static void Apply(PlayerAvatar who, Vector3 origin, Vector3 dir, float range, float half)
        {
            if (!Usable(who, out int level))
            {
                return;
            }
            int viewId = who.photonView != null ? who.photonView.ViewID : 0;
            // A request is allowed up to 0.5 s early: with readyAt at 10, a request at 9.6 passes
            // and one at 9.4 is dropped.
            if (HostReadyAt.TryGetValue(viewId, out float readyAt) && Time.time < readyAt - 0.5f)
            {
                return;
            }
            // The host keeps its own cooldown per player, so one player gets one
            // area stun per interval even if the client skips its own check.
            HostReadyAt[viewId] = Time.time + Mathf.Max(5f, ModConfig.FlashStunCooldown.Value);
            // A request for 50 m becomes 30 m and one for a 2-degree half-angle becomes 5; a zero
            // direction falls back to world forward.
            range = Mathf.Clamp(range, 1f, MaxRange);
            half = Mathf.Clamp(half, 5f, MaxHalfAngle);
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            var monsters = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
            if (monsters == null)
            {
                return;
            }
            // Stun length is at least 0.5 s.
            float seconds = Mathf.Max(0.5f, ModConfig.FlashStunSeconds.Value);
            int stunned = 0;
            foreach (var parent in monsters)
            {
                var enemy = parent != null && parent.Spawned ? parent.Enemy : null;
                // The difficulty value plus one must not exceed the flash level, so level 2 stuns
                // difficulties 0 and 1 but not 2.
                if (enemy == null || !enemy.HasStateStunned || enemy.StateStunned == null
                    || (int)parent.difficulty + 1 > level)
                {
                    continue;
                }
                // Aims at the monster's center transform when it has one, or at its root
                // otherwise.
                Vector3 center = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                Vector3 to = center - origin;
                float distance = to.magnitude;
                // A monster is hit only if it lies within range, within half degrees of the aim
                // and unblocked. The 0.01 m floor keeps the division in to / distance away from
                // zero.
                if (distance > range || distance < 0.01f || Vector3.Angle(dir, to) > half
                    || Blocked(origin, to / distance, distance, parent))
                {
                    continue;
                }
                enemy.StateStunned.Set(seconds);
                stunned++;
            }
            Plugin.Log.LogInfo("[FlashStun] " + SemiFunc.PlayerGetName(who) + " flashed (level "
                + level + "): " + stunned + " monster(s) stunned for " + seconds.ToString("0.#") + " s.");
        }

        // A wall between light and monster cancels it. The target itself, players
        // and grabbable objects never block.
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Casts against the game's vision-obstruction mask into the shared 16-slot buffer, so at
        /// most 16 hits are examined. Hits within 0.4 m of the target distance are ignored, so
        /// geometry right at the monster does not count.
        /// </summary>
        private static bool Blocked(Vector3 origin, Vector3 dir, float distance, EnemyParent target)
        {
            int count = Physics.RaycastNonAlloc(origin, dir, Hits, distance,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = Hits[i].collider;
                if (collider != null && collider.GetComponentInParent<EnemyParent>() != target
                    && collider.GetComponentInParent<PlayerAvatar>() == null
                    && collider.GetComponentInParent<PhysGrabObject>() == null
                    && Hits[i].distance < distance - 0.4f)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Grenade perks: blast ranks for explosive and cluster grenades, larger,
    /// stronger stun and shockwave blasts for throwers with the matching skills,
    /// and Sapper's cut of the damage a thrower takes from their own blast.
    /// </summary>
    internal static class GrenadePerks
    {
        /// <summary>
        /// Explosive grenades use the explosive skill; duct-taped and human grenades share the
        /// cluster skill; any other grenade has rank 0.
        /// </summary>
        internal static int BlastRank(ItemGrenade grenade, PlayerAvatar thrower)
        {
            if (grenade.GetComponent<ItemGrenadeExplosive>() != null)
            {
                return SkillEffects.Level(thrower, "IHM_ST_ExplosiveGrenade");
            }
            return grenade.GetComponent<ItemGrenadeDuctTaped>() != null
                   || grenade.GetComponent<ItemGrenadeHuman>() != null
                ? SkillEffects.Level(thrower, "IHM_ST_ClusterGrenade") : 0;
        }

        /// <summary>
        /// Zero or negative damage passes through unchanged. Otherwise, for example, 10 damage with
        /// a 1.2 upgrade and a 0.9 trade-off gives 10.8, which rounds to 11; the result is never
        /// below 1.
        /// </summary>
        internal static int DamageWithGeneralPerks(int damage, PlayerAvatar thrower)
        {
            if (damage <= 0)
            {
                return damage;
            }

            return Mathf.Max(1, Mathf.RoundToInt(
                damage * IncreaseHardMod.Upgrades.CombatDamageUpgrades.Multiplier(
                    "IHM_GrenadeDamage", thrower)
                * TradeOffs.DamageFactor(thrower, TradeOffs.Damage.Grenade)));
        }

        /// <summary>Adds half a second of stun per rank, capped at 8 s unless the
        /// grenade already stuns longer.</summary>
        internal static void BoostStun(HurtCollider hurt, int rank)
        {
            if (hurt == null || rank <= 0)
            {
                return;
            }
            // A collider that did not affect enemies is switched to enemy logic with killing
            // turned off, so it only stuns.
            if (!hurt.enemyLogic)
            {
                hurt.enemyLogic = true;
                hurt.enemyKill = false;
            }
            float current = hurt.enemyStun ? Mathf.Max(0f, hurt.enemyStunTime) : 0f;
            hurt.enemyStun = true;
            // From no stun, rank 3 gives 1.5 s. From 7.5 s, rank 2 stops at 8. From 10 s, the cap
            // is 10, so an existing longer stun is never shortened.
            hurt.enemyStunTime = Mathf.Min(current + PerkRules.GrenadeStunPerRank * rank, Mathf.Max(current, 8f));
            hurt.enemyDamageCooldown = Mathf.Max(0.25f, hurt.enemyDamageCooldown);
        }

        /// <summary>
        /// Applies the stun boost, then the rank damage, then the general damage perks. A
        /// zero-damage grenade at rank 2 starts from 10 damage before those perks scale it.
        /// </summary>
        private static void BoostUtility(HurtCollider hurt, PlayerAvatar thrower, int rank)
        {
            if (hurt == null || rank <= 0)
            {
                return;
            }
            BoostStun(hurt, rank);
            hurt.enemyDamage = DamageWithGeneralPerks(
                PerkRules.GrenadeDamage(hurt.enemyDamage, rank), thrower);
        }

        // Sapper: a grenade blast hurts its own thrower less, for this one hit; the collider's
        // damage is restored afterwards, as Soul Ward does.
        [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
        private static class OwnBlast
        {
            /// <summary>
            /// __state stays -1 when nothing changed. Otherwise it holds the original damage: 20
            /// damage at Sapper level 2 (factor 0.75) becomes 15 for this one call.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(HurtCollider __instance, PlayerAvatar _player, out int __state)
            {
                __state = -1;
                var blast = __instance.GetComponentInParent<Gear.GrenadeBlast>();
                if (_player == null || __instance.playerDamage <= 0 || blast == null || blast.Thrower != _player)
                    return;
                float factor = PerkRules.SapperFactor(SkillEffects.Level(_player, SkillCatalog.Sapper));
                if (factor >= 1f)
                    return;
                __state = __instance.playerDamage;
                __instance.playerDamage = Mathf.Max(1, Mathf.RoundToInt(__instance.playerDamage * factor));
            }

            [HarmonyPostfix]
            private static void Postfix(HurtCollider __instance, int __state)
            {
                // Restores the collider so later hits on other players use the full damage.
                if (__state >= 0)
                    __instance.playerDamage = __state;
            }
        }

        [HarmonyPatch]
        private static class UtilityExplosion
        {
            /// <summary>
            /// Patches both explosion methods with the same transpiler.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ItemGrenadeStun), "Explosion");
                yield return AccessTools.Method(typeof(ItemGrenadeShockwave), "Explosion");
            }

            /// <summary>
            /// Each three-argument Object.Instantiate call returning GameObject is replaced by
            /// loading this (the grenade component) and calling Spawn. The three original arguments
            /// stay on the stack, so they line up with Spawn's parameters. Labels and exception
            /// blocks move to the new first instruction so branches still land there.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var replace = AccessTools.Method(typeof(UtilityExplosion), nameof(Spawn));
                foreach (var instruction in instructions)
                {
                    if (instruction.opcode != System.Reflection.Emit.OpCodes.Call
                        || !(instruction.operand is System.Reflection.MethodInfo spawn)
                        || spawn.DeclaringType != typeof(Object) || spawn.Name != "Instantiate"
                        || spawn.ReturnType != typeof(GameObject) || spawn.GetParameters().Length != 3)
                    {
                        yield return instruction;
                        continue;
                    }
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replace);
                }
            }

            /// <summary>
            /// Every HurtCollider in the blast, inactive ones included, gets a GrenadeBlast
            /// carrying the thrower, which OwnBlast reads. The radius scale for rank 3 is 1.3: a
            /// stun grenade scales its first hurt collider, and a shockwave scales the whole blast.
            /// Only the first hurt collider gets the stun and damage boost.
            /// </summary>
            private static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation,
                Component grenade)
            {
                var blast = Object.Instantiate(prefab, position, rotation);
                var itemGrenade = grenade.GetComponent<ItemGrenade>();
                var thrower = itemGrenade != null ? itemGrenade.activatorPlayerAvatar : null;
                foreach (var hurt in blast.GetComponentsInChildren<HurtCollider>(true))
                {
                    hurt.gameObject.AddComponent<Gear.GrenadeBlast>().Thrower = thrower;
                    hurt.playerCausingHurtOverride = thrower;
                }
                bool stun = grenade is ItemGrenadeStun;
                int rank = SkillEffects.Level(thrower,
                    stun ? "IHM_ST_StunGrenade" : "IHM_ST_ShockwaveGrenade");
                if (rank > 0)
                {
                    var hurt = blast.GetComponentInChildren<HurtCollider>(true);
                    var target = stun && hurt != null ? hurt.transform : blast.transform;
                    target.localScale = target.localScale * PerkRules.GrenadeRadius(rank);
                    if (hurt != null)
                    {
                        hurt.playerCausingHurtOverride = thrower;
                    }
                    BoostUtility(hurt, thrower, rank);
                }
                return blast;
            }
        }
    }
}
