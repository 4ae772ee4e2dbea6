/*
 * Applies three player perks and drives per-frame movement changes. Desperation cuts incoming
 * damage while wounded, Vampirism heals the wielder from damage dealt to enemies, and Field Medic
 * enlarges a health pack's own heal and passes a share to nearby teammates. The host-only paths,
 * Vampire and Field Medic, check IsMasterClientOrSingleplayer, while the HUD banners and speed
 * changes act on the local avatar. StatusController.Update calls CrouchSpeedPerk.Tick every frame
 * before its own early returns, so movement factors are kept in step even outside a level.
 * Leftover fractional Vampirism healing is kept per steam ID in a static dictionary between hits.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    internal static class SupportPerks
    {
        /// <summary>
        /// Keys passed to HudNotify.Status so the Hunted and Desperation banners can be told apart;
        /// each frame that applies passes the same key with a 0.5 second duration.
        /// </summary>
        private const string HuntedKey = "ihm.hunted";
        private const string DesperationKey = "ihm.desperation";

        /// <summary>
        /// True only when the player owns Desperation and PerkRules.DesperationActive accepts
        /// current health against maxHealth and the configured threshold. Only the HUD banner uses
        /// it; the damage prefix asks PerkRules.DesperationReduction directly.
        /// </summary>
        internal static bool DesperationOn(PlayerHealth health)
        {
            return health != null
                && SkillEffects.Has(health.playerAvatar, "IHM_ST_Desperation")
                && PerkRules.DesperationActive(
                    health.health, health.maxHealth, ModConfig.SkillDesperationThreshold.Value);
        }

        // ---- Vampirism -------------------------------------------------------
        private static readonly Dictionary<string, float> VampireCarry =
            new Dictionary<string, float>();

        // ---- Desperation: less damage taken when wounded --------------------
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static class DesperationHurt
        {
            /// <summary>
            /// Harmony runs higher priorities first, and 199 is below the Normal and Low levels, so
            /// this prefix usually sees damage after other prefixes on Hurt have adjusted it.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(199)]
            private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal)
            {
                // Zero or negative hits and hurt-by-heal calls pass through unchanged.
                if (damage <= 0 || hurtByHeal) return;
                // While Monsters.MonsterAfflictions.DotDamage is positive, the hit is left at full
                // strength.
                if (Monsters.MonsterAfflictions.DotDamage > 0) return;
                var avatar = __instance.playerAvatar;
                if (avatar == null) return;
                var level = SkillEffects.Level(avatar, "IHM_ST_Desperation");
                // The reduction is judged from health before this hit lands.
                var drop = PerkRules.DesperationReduction(
                    __instance.health, __instance.maxHealth, level,
                    ModConfig.SkillDesperationPerLevel.Value,
                    ModConfig.SkillDesperationThreshold.Value);
                if (drop > 0)
                {
                    // Because damage is a ref parameter, the original Hurt receives the reduced
                    // value.
                    damage = PerkRules.Reduce(damage, drop);
                }
            }
        }

        /// <summary>
        /// Host-side: heals the wielder by a share of the damage dealt to target. The steamID check
        /// is needed because it keys VampireCarry.
        /// </summary>
        internal static void Vampire(PlayerAvatar wielder, Enemy target, int damage)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (wielder == null || wielder.isDisabled || string.IsNullOrEmpty(wielder.steamID)) return;
            var level = SkillEffects.Level(wielder, "IHM_ST_Vampirism");
            if (level <= 0 || damage <= 0 || wielder.playerHealth == null) return;

            // The share grows with the skill level against the catalog's MaxLevel and is bounded
            // by the configured maximum.
            var share = PerkRules.VampireShare(
                level, SkillCatalog.Find("IHM_ST_Vampirism").MaxLevel,
                ModConfig.SkillVampireMax.Value);
            float carry;
            // TryGetValue leaves carry at 0 for a wielder with no entry yet.
            VampireCarry.TryGetValue(wielder.steamID, out carry);
            // VampireHeal returns the heal to apply and updates carry by ref. The new carry is
            // stored even when no heal follows, so small hits can add up over several calls.
            var amount = PerkRules.VampireHeal(damage, share, ref carry);
            VampireCarry[wielder.steamID] = carry;
            var health = wielder.playerHealth;
            // Dead or full-health wielders get nothing this hit, though their carry is still
            // updated.
            if (amount > 0 && health.health > 0 && health.health < health.maxHealth)
            {
                // The heal is capped at missing health: at 95 of 100 with amount 8, only 5 is
                // healed.
                health.HealOther(Mathf.Min(amount, health.maxHealth - health.health), false);
            }
        }

        internal sealed class StatusController : MonoBehaviour
        {
            /// <summary>
            /// _nextScan limits IsHunted to one scan per 0.2 s; _hunted holds the last result
            /// between scans.
            /// </summary>
            private float _nextScan;
            private bool _hunted;

            private void Update()
            {
                // Runs before the early returns so speed and grip factors are kept in step even
                // when no local player is active or no level is running.
                CrouchSpeedPerk.Tick();

                var local = SemiFunc.PlayerAvatarLocal();
                if (local == null || local.isDisabled || !SemiFunc.RunIsLevel())
                {
                    // Cleared so a stale chase result can't show the banner when the next level
                    // starts.
                    _hunted = false;
                    return;
                }

                if (SkillEffects.Has(local, "IHM_ST_HuntedWarning"))
                {
                    if (Time.time >= _nextScan)
                    {
                        _nextScan = Time.time + 0.2f;
                        _hunted = IsHunted(local);
                    }
                    if (_hunted)
                    {
                        // The call is repeated every frame while hunted, each time with a 0.5
                        // second duration.
                        Hud.HudNotify.Status(HuntedKey,
                            SkillText.Russian ? "ПОГОНЯ" : "HUNTED",
                            Hud.HudStyle.Bad, 0.5f);
                    }
                }
                else _hunted = false;

                if (DesperationOn(local.playerHealth))
                {
                    // Computed here only for display: per-level value times level, capped at 0.9.
                    // With 0.15 per level at level 3 this gives 0.45, shown as "-45% DAMAGE".
                    var lost = Mathf.Min(0.9f, ModConfig.SkillDesperationPerLevel.Value
                        * SkillEffects.Level(local, "IHM_ST_Desperation"));
                    Hud.HudNotify.Status(DesperationKey,
                        (SkillText.Russian ? "ОТЧАЯНИЕ" : "DESPERATION")
                        + "  -" + Mathf.RoundToInt(lost * 100f)
                        + (SkillText.Russian ? "% УРОНА" : "% DAMAGE"),
                        Hud.HudStyle.Caution, 0.5f);
                }
            }

            // Hunted = a monster is chasing this player (not merely nearby).
            private static bool IsHunted(PlayerAvatar local)
            {
                var director = EnemyDirector.instance;
                // With no director, no spawn list or no photonView, the player counts as not
                // hunted.
                if (director == null || director.enemiesSpawned == null
                    || local.photonView == null) return false;

                var viewId = local.photonView.ViewID;
                foreach (var parent in director.enemiesSpawned)
                {
                    if (parent == null || !parent.Spawned) continue;
                    var enemy = parent.Enemy;
                    // Enemies name their target by photon view ID, so only enemies aimed at this
                    // player's ViewID are considered.
                    if (enemy == null || enemy.TargetPlayerViewID != viewId) continue;
                    var state = enemy.CurrentState;
                    // Only the three chase states count; an enemy that targets the player in any
                    // other state does not.
                    if (state == EnemyState.ChaseBegin || state == EnemyState.Chase
                        || state == EnemyState.ChaseSlow)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // ---- Field Medic -----------------------------------------------------
        // Own health pack heals more, and a share goes to every teammate in
        // range. Host-side, on the use that completes - never per frame.
        [HarmonyPatch(typeof(ItemHealthPack), "Update")]
        private static class MedicPack
        {
            [HarmonyPrefix]
            private static void Prefix(ItemHealthPack __instance,
                out (int full, bool wasUsed, PlayerAvatar holder, int level) __state)
            {
                // The default state carries a null holder, so Postfix changes nothing unless every
                // check below passes.
                __state = (__instance.healAmount, __instance.used, null, 0);
                if (__instance.used) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                var toggle = __instance.itemToggle;
                // Only acts while the toggle is on and the pack is not yet used.
                if (toggle == null || !toggle.toggleState) return;

                var holder = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
                var level = SkillEffects.Level(holder, "IHM_ST_FieldMedic");
                var medicFactor = TradeOffs.Factor(holder, Fx.SelfHeal);
                // No medic skill and no trade-off: the pack heals as it always did.
                if (level <= 0 && Mathf.Approximately(medicFactor, 1f)) return;

                // Records the unchanged healAmount, wasUsed false, holder and level so Postfix can
                // restore the amount and detect the completing use.
                __state = (__instance.healAmount, false, holder, level);
                var full = level > 0
                    ? PerkRules.MedicSelfHeal(__instance.healAmount, level,
                        PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value))
                    : __instance.healAmount;
                // The final amount is rounded and at least 1: a full of 50 with a self-heal factor
                // of 0.8 gives 40.
                __instance.healAmount = Mathf.Max(1, Mathf.RoundToInt(full * medicFactor));
            }

            [HarmonyPostfix]
            private static void Postfix(ItemHealthPack __instance,
                (int full, bool wasUsed, PlayerAvatar holder, int level) __state)
            {
                if (__state.holder == null) return;
                // healAmount is put back on every call so the boost is applied fresh each Update
                // and never compounds.
                __instance.healAmount = __state.full;
                // Teammates are healed only on the call that flipped used from false to true, and
                // only with a Field Medic level; a trade-off factor alone boosts the pack but
                // shares nothing.
                if (__state.wasUsed || !__instance.used || __state.level <= 0) return;

                // The share is based on the pack's unboosted amount, scaled by the holder's
                // MedicShare factor and rounded.
                var share = Mathf.RoundToInt(PerkRules.MedicShare(
                    __state.full, __state.level,
                    PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value))
                    * TradeOffs.Factor(__state.holder, Fx.MedicShare));
                // A negative configured radius is treated as 0, which limits the share to players
                // at the holder's exact position.
                var radius = Mathf.Max(0f, ModConfig.SkillMedicRadius.Value);
                var players = SemiFunc.PlayerGetList();
                if (share <= 0 || players == null) return;
                var healed = 0;
                foreach (var player in players)
                {
                    if (player == null || player == __state.holder || player.isDisabled
                        || player.playerHealth == null
                        || player.playerHealth.health >= player.playerHealth.maxHealth)
                        continue;
                    // Squared distances avoid a square root: a radius of 6 compares against 36.
                    if ((player.transform.position - __state.holder.transform.position).sqrMagnitude
                        > radius * radius) continue;
                    player.playerHealth.HealOther(share, true);
                    healed++;
                }
                // One log line per completed pack, only when at least one teammate was healed.
                if (healed > 0)
                {
                    Plugin.Log.LogInfo("[Skills] Field Medic: " + SemiFunc.PlayerGetName(__state.holder)
                        + "'s health pack healed " + healed + " teammate(s) for " + share + ".");
                }
            }
        }
    }

    // ---- Crouch speed and movement trade-offs --------------------------------
    internal static class CrouchSpeedPerk
    {
        /// <summary>
        /// The controller and the multipliers currently applied to it. Changes are made by ratio
        /// against these, so the base speeds never need to be stored.
        /// </summary>
        private static PlayerController _controller;
        private static PhysGrabber _grabber;
        private static float _walk = 1f;
        private static float _sprint = 1f;
        private static float _crouch = 1f;
        private static float _grip = 1f;

        internal static void Tick()
        {
            var pc = PlayerController.instance;
            // Without a controller the applied factors are forgotten, so the next controller
            // starts from its own unscaled speeds.
            if (pc == null)
            {
                _controller = null;
                _walk = _sprint = _crouch = 1f;
                return;
            }
            // A different controller instance has unscaled speeds, so the applied factors reset to
            // 1.
            if (pc != _controller)
            {
                _controller = pc;
                _walk = _sprint = _crouch = 1f;
            }

            var local = SemiFunc.PlayerAvatarLocal();
            // With no local avatar, level is 0 and TradeOffs.Factor returns 1 for the null player.
            var level = local == null ? 0 : SkillEffects.Level(local, "IHM_ST_CrouchSpeed");
            // Carrying a valuable costs speed (Trade-Offs).
            var grabber = local == null ? null : local.physGrabber;
            // Only a grabbed object with a ValuableObject component counts as hauling.
            var hauling = grabber != null && grabber.grabbed
                && grabber.grabbedPhysGrabObject != null
                && grabber.grabbedPhysGrabObject.GetComponent<ValuableObject>() != null;
            var loadFactor = hauling ? TradeOffs.Factor(local, Fx.HoldingLootSpeed) : 1f;
            // Buff speed scales walking and sprinting.
            var gait = BuffPerks.LocalSpeed;
            // Walk and sprint include the buff gait; crouch speed does not.
            var walkWant = TradeOffs.Factor(local, Fx.WalkSpeed) * loadFactor * gait;
            var sprintWant = TradeOffs.Factor(local, Fx.SprintSpeed) * loadFactor * gait;
            var crouchWant = PerkRules.CrouchSpeedFactor(
                level, ModConfig.SkillCrouchSpeedPerLevel.Value)
                * TradeOffs.Factor(local, Fx.CrouchSpeed) * loadFactor;

            // Both the stored original and the live speed are scaled by the ratio. If 1.2 was
            // applied and 0.9 is now wanted, scale is 0.75, so a base of 5 held at 6 becomes 4.5,
            // which is 5 times 0.9.
            if (!Mathf.Approximately(walkWant, _walk))
            {
                var scale = walkWant / _walk;
                pc.playerOriginalMoveSpeed *= scale;
                pc.MoveSpeed *= scale;
                _walk = walkWant;
            }
            if (!Mathf.Approximately(sprintWant, _sprint))
            {
                var scale = sprintWant / _sprint;
                pc.playerOriginalSprintSpeed *= scale;
                pc.SprintSpeed *= scale;
                _sprint = sprintWant;
            }
            if (!Mathf.Approximately(crouchWant, _crouch))
            {
                var scale = crouchWant / _crouch;
                pc.playerOriginalCrouchSpeed *= scale;
                pc.CrouchSpeed *= scale;
                _crouch = crouchWant;
            }
            // A new grabber's grabStrength is unscaled, so its applied grip resets to 1.
            if (grabber != _grabber)
            {
                _grabber = grabber;
                _grip = 1f;
            }
            if (grabber != null)
            {
                var gripWant = TradeOffs.Factor(local, Fx.GrabStrength);
                // Light Basket: more grip while the grabbed object is a cart.
                if (grabber.grabbed && grabber.grabbedPhysGrabObject != null && grabber.grabbedPhysGrabObject.GetComponent<PhysGrabCart>() != null)
                    gripWant *= PerkRules.BasketLift(SkillEffects.Level(local, SkillCatalog.LightBasket));
                if (!Mathf.Approximately(gripWant, _grip))
                {
                    // grabStrength is scaled by the same ratio method as the speeds.
                    grabber.grabStrength *= gripWant / _grip;
                    _grip = gripWant;
                }
            }
        }

    }
}
