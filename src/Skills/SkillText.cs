/*
 * Builds the player-facing description for each skill id in English or Russian. It reads tuning
 * values from ModConfig, PerkRules, CourierRules and the skill catalog at call time. Describe is
 * the entry point: in Russian mode it first asks DescribeRu and keeps that text unless it is
 * empty, then runs the English path. The English path checks TradeOffRules before its own switch.
 * Small helpers turn fractions into rounded percent labels and seconds into short labels, and
 * PerLevel rescales a per-level amount to the catalog's level count. An id with no Russian case,
 * no trade-off entry and no English case yields the empty string.
 */
using UnityEngine;
using System.Globalization;
using IncreaseHardMod.Localization;

namespace IncreaseHardMod.Skills
{
    /// <summary>
    /// Holds no state of its own, so a changed config value or language shows in the next string
    /// built.
    /// </summary>
    internal static class SkillText
    {
        /// <summary>
        /// Scales a fraction by 100 and rounds to the nearest whole number, so 0.15 gives "15%" and
        /// 0.333 gives "33%". Mathf.RoundToInt sends exact halves to the even integer, and float
        /// error can put a value such as 0.125 just either side of the half. A negative fraction
        /// keeps its minus sign. Callers write any leading plus or minus themselves.
        /// </summary>
        private static string Pct(float fraction)
        {
            var number = Mathf.RoundToInt(fraction * 100f).ToString();
            return number + "%";
        }

        /// <summary>
        /// Keeps at most one decimal and uses the invariant culture, so the separator is always a
        /// dot. For example, 1.5 gives "1.5 s", 2 gives "2 s" with no trailing ".0", and 0.04
        /// rounds to "0 s".
        /// </summary>
        private static string Sec(float seconds)
        {
            var number = seconds.ToString("0.#", CultureInfo.InvariantCulture);
            return number + " s";
        }

        /// <summary>
        /// Rescales a per-level amount configured against oldMax levels so the total at max stays
        /// the same under the catalog's MaxLevel for node. Example: 0.10 per level over 5 levels is
        /// 0.5 in all, and if the catalog gives the node 2 levels the result is 0.10 * 5 / 2 =
        /// 0.25. Both level counts are floored at 1, so a zero or negative count cannot divide by
        /// zero or change the sign.
        /// </summary>
        private static float PerLevel(float oldPerLevel, int oldMax, string node)
        {
            var newMax = Mathf.Max(1, SkillCatalog.Find(node).MaxLevel);
            return oldPerLevel * Mathf.Max(1, oldMax) / newMax;
        }

        /// <summary>
        /// Read on every access rather than stored, so a language switch takes effect on the next
        /// call to Name or Describe.
        /// </summary>
        internal static bool Russian => GameLanguage.Russian;

        /// <summary>
        /// Uses NameRu only when Russian is on and NameRu has text. A null or empty NameRu falls
        /// back to the English Name, so an untranslated node still gets a label.
        /// </summary>
        internal static string Name(SkillNode node)
        {
            if (!Russian || string.IsNullOrEmpty(node.NameRu))
                return node.Name;
            return node.NameRu;
        }

        /// <summary>
        /// Same rounding and invariant dot separator as Sec, but with the Cyrillic seconds unit.
        /// Used by the Russian texts and by the Russian branch of GrenadeSpecialisation.
        /// </summary>
        private static string SecRu(float seconds)
        {
            var number = seconds.ToString("0.#", CultureInfo.InvariantCulture);
            return number + " с";
        }

        /// <summary>
        /// Builds the shared sentence for timed buff skills. The trigger's first character is
        /// lower-cased so it reads after "When": "A monster hurts you" becomes "When a monster
        /// hurts you: +30% speed for 3/4/5 s (by level). Cooldown 60/45/30 s." Durations and
        /// cooldowns are fixed text, not config. The trigger needs at least one character, because
        /// Substring(0, 1) throws on an empty string.
        /// </summary>
        private static string Instinct(string trigger, string buff)
        {
            return "When " + trigger.Substring(0, 1).ToLowerInvariant() + trigger.Substring(1)
                + ": " + buff + " for 3/4/5 s (by level). Cooldown 60/45/30 s.";
        }

        /// <summary>
        /// Entry point for skill tooltips. Returns the finished sentence for id, or the empty
        /// string when neither language nor TradeOffRules knows the id.
        /// </summary>
        internal static string Describe(string id)
        {
            // Russian text wins whenever DescribeRu has a case for the id. An empty result drops
            // to the English path below, which can still return Russian trade-off text because the
            // TradeOffRules branch checks Russian and UpRu itself.
            if (Russian)
            {
                var russian = DescribeRu(id);
                if (!string.IsNullOrEmpty(russian))
                    return russian;
            }
            // Read once and shared by the Brawler and Marksman cases, which both print this same
            // bonus.
            var roll = SkillEffects.RootBonus;
            // Local helper for the weapon damage skills. It divides the total bonus at max by the
            // node's MaxLevel to get the per-level step. Example: a max of 0.3 over 3 levels gives
            // 100 * 0.3 / 3 = 10, so the text reads "+10% Handgun damage per level (+30% at max)."
            // The step keeps one decimal with a dot, so 0.25 over 2 levels prints "12.5".
            string Weapon(string node, string weapon)
            {
                var max = SkillEffects.WeaponDamageMax(node);
                var perLevel = 100f * max / SkillCatalog.Find(node).MaxLevel;
                var number = perLevel.ToString("0.#", CultureInfo.InvariantCulture);
                return "+" + number + "% " + weapon + " damage per level (+" + Pct(max) + " at max).";
            }
            // Skills listed in TradeOffRules get a generic two-part text instead of a switch case:
            // the upside, then the downside inside a rich-text colour tag. Because this check runs
            // before the switch, a trade-off entry hides any English case with the same id. The
            // Russian pair is chosen only when Russian is on and UpRu is non-null; otherwise the
            // English Up and Down show even in Russian mode.
            var tradeOff = TradeOffRules.Find(id);
            if (tradeOff != null)
                return Russian && tradeOff.UpRu != null
                    ? tradeOff.UpRu + ".  <color=#FF8C8C>Минус: " + tradeOff.DownRu + ".</color>"
                    : tradeOff.Up + ".  <color=#FF8C8C>Downside: " + tradeOff.Down + ".</color>";
            // Each case returns its finished sentence. Some read config or rule values live;
            // others carry their numbers as fixed text that does not change with config.
            switch (id)
            {
                case "IHM_ST_MapUplink":
                    return "Every teammate shows on the map with their nickname, even unseen: a white figure while alive, a red death head when dead. The map also counts the living and the dead.";
                case "IHM_ST_ActiveMonsters":
                    return "The map shows how many monsters are active.";
                case "IHM_ST_MapLandmarks":
                    return "The challenge shrine and every battery crystal nobody has taken show on the map, each with its own icon: a gold shrine and green crystals.";
                case "IHM_ST_BetterMap":
                    return "With the map up, press M to open the big map (the spectator map): a large panel you can pan with the arrows and zoom with +/-. M again or lowering the map closes it.";
                case "IHM_ST_RespawnTimers":
                    return "The map lists every monster waiting to respawn and how long until it comes back.";
                case "IHM_ST_MonsterDots":
                    return "Monsters appear as dots on the map.";
                case "IHM_ST_QuotaHeading":
                    return "The map shows which way the quota is.";
                case "IHM_ST_ValuableTracker":
                    return "The map counts valuables found and your haul.";
                case "IHM_ST_MapPings":
                    return "Team pings appear on the map, including your teammates'.";
                case "IHM_ST_ZoomOne":
                    return "Zoom the map out with the zoom keys.";
                case "IHM_ST_ZoomTwo":
                    return "Zoom the map out even further.";
                case "IHM_ST_CosmeticTracker":
                    return "Cosmetic boxes appear on the map.";
                case "IHM_ST_Ping":
                    return "Ping players, monsters, loot and places; the team sees pings through walls.";
                case "IHM_ST_TargetInfo":
                    return "Pings name what they mark: prices, rarity, monster and item names.";
                case "IHM_ST_PingRange":
                    return "Every ping on screen shows how far it is from you, and how high it sits off the floor when it is on a shelf or ledge.";
                case "IHM_ST_PingPath":
                    return "A glowing path on the floor leads you along the walkable route to each ping (the three newest).";
                case "IHM_ST_PingCompass":
                    return "Pings you can't see (off screen or behind you) get an arrow on the edge of the screen pointing the way.";
                case "IHM_ST_EnemyHp":
                    return "Pinged monsters show their health.";
                case "IHM_ST_LootCondition":
                    return "Pinged loot shows how much of its value is left.";
                case "IHM_ST_Weight":
                    return "Pinged objects show their weight.";
                case "IHM_ST_Threat":
                    return "Pinged monsters show their danger tier.";
                // SkillFlashRange is a fraction, so a value of 0.25 shows as "25% farther".
                case "IHM_ST_FlashTuning":
                    return "Your flashlight reaches " + Pct(ModConfig.SkillFlashRange.Value) + " farther.";
                case "IHM_ST_BeamWidth":
                    return "+" + Pct(ModConfig.SkillFlashWidthPerLevel.Value) + " wider beam per level.";
                case "IHM_ST_Brightness":
                    return "+" + Pct(ModConfig.SkillFlashBrightnessPerLevel.Value) + " brighter beam per level.";
                // The key label is the config entry's value turned into text. Stun seconds keep up
                // to one decimal, while the cooldown is rounded to whole seconds with the
                // invariant culture, so 12.6 shows as "13 s". The tier ladder in the sentence is
                // fixed wording.
                case "IHM_ST_FlashStun":
                    return "Needs maxed Brightness. Press [" + ModConfig.FlashStunKey.Value
                        + "] to flare your flashlight: monsters in the beam are stunned for "
                        + ModConfig.FlashStunSeconds.Value.ToString("0.#")
                        + " s. Level 1 stuns tier 1 monsters, level 2 also tier 2, level 3 every tier. "
                        + ModConfig.FlashStunCooldown.Value.ToString("0", CultureInfo.InvariantCulture) + " s cooldown.";
                case "IHM_ST_BeamColour":
                    return "Choose a beam colour your team sees too. Click again to change it.";
                // FovPerRank and FovCap are printed as whole degrees, so a fractional value is
                // rounded in the text; 7.6 would show as "8".
                case "IHM_ST_WideView":
                    return "Your camera sees " + PerkRules.FovPerRank.ToString("0", CultureInfo.InvariantCulture)
                        + " degrees wider per level (+" + PerkRules.FovCap.ToString("0", CultureInfo.InvariantCulture)
                        + " at max). Sprint, map and other zooms still work. Right-click to turn it off or on; only your screen changes.";
                // Prints the root bonus read into roll; Marksman shows the same number for guns.
                case "IHM_ST_Brawler":
                    return "+" + Pct(roll) + " melee, grenade and tumble damage.";
                // The config gives a per-level percent tuned for GrenadeDamageMaxLevel levels.
                // PerLevel spreads that same total over this node's catalog levels before Pct
                // turns it into a label.
                case "IHM_ST_GrenadeDamage":
                    return "+" + Pct(PerLevel(ModConfig.GrenadeDamagePercentPerLevel.Value,
                        ModConfig.GrenadeDamageMaxLevel.Value, id)) + " grenade damage per level.";
                // Each pair of grenade specialisations shares one text. The second argument adds
                // the sentence about damage from blasts with no base damage, and only the stun and
                // shockwave pair sets it.
                case "IHM_ST_ExplosiveGrenade":
                case "IHM_ST_ClusterGrenade":
                    return GrenadeSpecialisation(false, false);
                case "IHM_ST_StunGrenade":
                case "IHM_ST_ShockwaveGrenade":
                    return GrenadeSpecialisation(false, true);
                // Both figures are fixed here: Pct(0.10f) prints "10%", and the extra second per
                // rank is literal text.
                case "IHM_ST_DecoyGrenade":
                    return "+" + Pct(0.10f) + " lure radius and +1 s of lure per rank.";
                // GunAccuracyPerRank is one fraction applied to both spread and recoil in the
                // wording. Pct rounds it to a whole percent.
                case "IHM_ST_GunAccuracy":
                    return "-" + Pct(PerkRules.GunAccuracyPerRank) + " shot spread and recoil per rank.";
                case "IHM_ST_MeleeAccuracy":
                    return "Hits follow the swing more closely. Whips gain +" + Pct(PerkRules.WhipRadiusPerRank) + " catch radius per rank.";
                // Splits the configured total heal fraction evenly across the node's levels. A max
                // of 0.15 over 3 levels shows "5% ... per level (15% at max)". The per-level
                // figure keeps one decimal, so 0.2 over 3 levels shows "6.7".
                case "IHM_ST_Vampirism":
                    var vampireNode = SkillCatalog.Find(id);
                    var vampireMax = ModConfig.SkillVampireMax.Value;
                    return "Melee hits heal you for " + (vampireMax * 100f / vampireNode.MaxLevel).ToString("0.#", CultureInfo.InvariantCulture)
                        + "% of the damage dealt per level (" + Pct(vampireMax) + " at max).";
                // The five buff skills from here share Instinct's wording; only the trigger and
                // the buff text differ.
                case "IHM_ST_Adrenaline":
                    return Instinct("A monster hurts you", "+30% speed");
                case "IHM_ST_IronSkin":
                    return Instinct("Your health drops below 35%", "40% less damage taken");
                case "IHM_ST_HotBarrel":
                    return Instinct("You kill a monster with a bullet gun", "+30% bullet gun damage");
                case "IHM_ST_Overheat":
                    return Instinct("You hit a monster with a laser", "+30% laser damage");
                case "IHM_ST_BattleTrance":
                    return Instinct("You land 3 melee hits within 4 s", "+30% melee damage");
                // Writes its own sentence because Instinct's fixed "for 3/4/5 s" tail would not
                // fit a heal spread over 5 s.
                case "IHM_ST_MendingSurge":
                    return "When you kill a monster: heal 5/10/15% of your max health over 5 s (by level). Cooldown 60/45/30 s.";
                case "IHM_ST_CourierAlly":
                    return "Your courier can carry the item in your hands to a teammate. Valuables are not allowed.";
                case "IHM_ST_CourierCart":
                    return "Your courier can tow the nearest free C.A.R.T. to you.";
                case "IHM_ST_CourierHeadTrail":
                    return "Show a path to the nearest fallen teammate's head.";
                case "IHM_ST_CourierHeadFetch":
                    return "Your courier can bring you a fallen teammate's head from up to three rooms away.";
                // Load step and base weight are printed in kilograms with at most one decimal,
                // straight from CourierRules.
                case "IHM_ST_CourierLoad":
                    return "Your courier lifts heavier items: +" + Courier.CourierRules.LoadPerLevel.ToString("0.#")
                        + " kg per level (base " + Courier.CourierRules.BaseLoad.ToString("0.#") + " kg).";
                case "IHM_ST_CourierSpeed":
                    return "Your courier moves " + Pct(Courier.CourierRules.SpeedPerLevel) + " faster per level.";
                // The 80% speed boost is fixed text. Duration and cooldown come from CourierRules
                // and are rounded to whole seconds.
                case "IHM_ST_CourierDash":
                    return "Unlocks Dash: your courier runs " + Pct(0.80f) + " faster for "
                        + Courier.CourierRules.DashSeconds.ToString("0", CultureInfo.InvariantCulture) + " s. Cooldown "
                        + Courier.CourierRules.DashCooldown.ToString("0", CultureInfo.InvariantCulture) + " s.";
                case "IHM_ST_CourierFlight":
                    return "Your courier can fly: it hovers over gaps and obstacles and goes straight where walking has no way through.";
                // The at-max figure is the per-level step times the catalog's MaxLevel, rounded
                // once. For example, 0.1 per level over 5 levels shows "50% at max".
                case "IHM_ST_CourierArmor":
                    return "Your courier takes " + Pct(Courier.CourierRules.ArmorPerLevel) + " less damage per level (" + Pct(Courier.CourierRules.ArmorPerLevel * SkillCatalog.Find(id).MaxLevel) + " at max).";
                // The per-level percent comes from HealthPerLevel, but "double at max" is fixed
                // wording and is not computed from it.
                case "IHM_ST_CourierHealth":
                    return "Your courier has " + Pct(Courier.CourierRules.HealthPerLevel) + " more health per level (double at max).";
                case "IHM_ST_CourierStealth":
                    return "Monsters notice and go for your courier " + Pct(Courier.CourierRules.AggressionPerLevel) + " less per level.";
                // MaxSlots and BaseSlots print as plain numbers with their default ToString.
                case "IHM_ST_CourierPack":
                    return "+1 backpack slot per level: your courier carries up to " + Courier.CourierRules.MaxSlots.ToString() + " stashed items (base " + Courier.CourierRules.BaseSlots.ToString() + ").";
                // SoulCartRange is rounded to whole metres. The rule about fitting under the
                // cart's limit is wording only and is not checked here.
                case "IHM_ST_CourierSouls":
                    return "Your courier carries monster souls lying nearby into a Soul C.A.R.T. within "
                        + Courier.CourierRules.SoulCartRange.ToString("0", CultureInfo.InvariantCulture)
                        + " m, but only a soul whose whole value still fits under the cart's limit. If monsters knock it out on the way, the soul breaks.";
                // Both the per-level saving and the base respawn time are rounded to whole
                // seconds, so a 2.6 s step would print as "3".
                case "IHM_ST_CourierRecovery":
                    return "A knocked-out courier comes back to the truck "
                        + Courier.CourierRules.RecoveryPerLevel.ToString("0", CultureInfo.InvariantCulture)
                        + " s sooner per level (base "
                        + Courier.CourierRules.RespawnSeconds.ToString("0", CultureInfo.InvariantCulture) + " s).";
                // Both the per-level gain and the base chance are fractions passed through Pct.
                case "IHM_ST_CourierLuck":
                    return "+" + Pct(Courier.CourierRules.LuckPerLevel) + " chance per level that your courier finds a random upgrade on a level (base " + Pct(Courier.CourierRules.BaseFindChance) + ").";
                case "IHM_ST_MeleeDamage":
                    return "+" + Pct(PerLevel(ModConfig.MeleeDamagePercentPerLevel.Value,
                        ModConfig.MeleeDamageMaxLevel.Value, id)) + " melee damage per level.";
                // Levels compound rather than add: with 0.1 per level and 3 levels the max is
                // 1.1^3 - 1 = 0.331, shown as "+33%". A negative per-level setting is floored at 0
                // before the power.
                case "IHM_ST_TumbleDamage":
                    var tumble = Mathf.Pow(1f + Mathf.Max(0f, ModConfig.TumbleDamagePerLevel.Value),
                        ModConfig.TumbleMaxLevel.Value) - 1f;
                    return "Tumble launches hit harder (+" + Pct(tumble) + " at max) and hurt you less.";
                case "IHM_ST_Gunsmith":
                    return "Every gun gets one extra level's worth of shots per charge.";
                // The three gun families share one text. The nested conditional picks the family
                // word, and PerLevel rescales the shared GunExtraBullets setting to this node's
                // level count. Example: 1 extra shot per level over 4 configured levels, on a node
                // with 2 levels, gives 2, shown as "+2".
                case "IHM_ST_BulletShots":
                case "IHM_ST_LaserShots":
                case "IHM_ST_TranqShots":
                    var family = id == "IHM_ST_BulletShots" ? "bullet" : id == "IHM_ST_LaserShots" ? "laser" : "tranquilizer";
                    var share = PerLevel(ModConfig.GunExtraBulletsPerLevel.Value,
                        ModConfig.GunExtraBulletsMaxLevel.Value, id);
                    return "More shots per charge for " + family + " guns: the Handgun's share is +" + share.ToString("0.#")
                        + " per level; other guns scale by their own ammo.";
                case "IHM_ST_Technician":
                    return "+10% drone battery life.";
                // The configured level count comes from BatteryLifeUpgrade.EffectiveMaxLevel(true)
                // instead of a config entry. PerLevel then spreads the total over this node's
                // levels.
                case "IHM_ST_DroneBattery":
                    return "+" + Pct(PerLevel(ModConfig.DroneBatteryPercentPerLevel.Value,
                        Upgrades.BatteryLifeUpgrade.EffectiveMaxLevel(true), id)) + " drone battery life per level.";
                case "IHM_ST_Overcharge":
                    return "Hold monsters longer before your grab beam overloads; it recovers faster.";
                // The stamina bonus is flat points, so it is printed rounded to a whole number
                // without Pct or a percent sign.
                case "IHM_ST_Survivor":
                    return "+" + ModConfig.SkillSurvivorStamina.Value.ToString("0") + " max stamina.";
                // Each level multiplies the remaining cost, so the saving at max is 1 - (1 - p)^n.
                // With 0.1 over 3 levels this is 0.9^3 = 0.729, shown as "-27%". The per-level
                // value is clamped to 0..0.5 first, which keeps the base of the power between 0.5
                // and 1.
                case "IHM_ST_StaminaEfficiency":
                    var efficiency = Mathf.Pow(1f - Mathf.Clamp(ModConfig.StaminaPercentPerLevel.Value, 0f, 0.5f),
                        ModConfig.StaminaMaxLevel.Value);
                    return "Sprinting uses less stamina (-" + Pct(1f - efficiency) + " at max).";
                case "IHM_ST_SecondWind":
                    return "Stamina recovers " + Pct(ModConfig.SkillSecondWindPerLevel.Value) + " faster per level.";
                // The per-level figure comes from PerLevel and the ceiling from
                // SurvivalUpgrades.ArmorCap. The minus signs are literal text, so Pct receives the
                // size of the reduction.
                case "IHM_ST_Armor":
                    return "-" + Pct(PerLevel(ModConfig.ArmorPercentPerLevel.Value,
                        ModConfig.ArmorMaxLevel.Value, id)) + " damage taken per level (up to -"
                        + Pct(Upgrades.SurvivalUpgrades.ArmorCap) + ").";
                // RegenMaxHpFraction is the fill limit shown as a percent of max HP. The speed-up
                // per level is wording only.
                case "IHM_ST_HpRegen":
                    return "Slowly regain health, up to " + Pct(ModConfig.RegenMaxHpFraction.Value) + " of max HP; faster per level.";
                // The chance ladders for the free-shot and free-hit perks, and for DroneThrift
                // below, are fixed text and are not read from config.
                case "IHM_ST_FreeBullet":
                    return "Each shot of a bullet gun has a 2% / 4% / 7% chance to cost no charge.";
                case "IHM_ST_FreeLaser":
                    return "Each shot of a laser or energy gun has a 2% / 4% / 7% chance to cost no charge.";
                case "IHM_ST_FreeTranq":
                    return "Each shot of a tranquilizer gun has a 2% / 4% / 7% chance to cost no charge.";
                case "IHM_ST_FreeMelee":
                    return "Each melee hit has a 2% / 4% / 7% chance to cost no durability.";
                case "IHM_ST_DroneThrift":
                    return "Your drones use 3% / 5% / 7% less energy.";
                case "IHM_ST_FreeCartShot":
                    return "Each shot of the C.A.R.T. cannon or C.A.R.T. laser you operate has a 2% / 3.5% / 5% chance to cost no charge.";
                // PerkRules.RegenCap is asked for the cap at levels 1 and 5, using
                // RegenMaxHpFraction as its base. The "+1% per level" between those two computed
                // ends is fixed wording.
                case "IHM_ST_RegenCap":
                    return "HP Regeneration fills up to " + Pct(PerkRules.RegenCap(ModConfig.RegenMaxHpFraction.Value, 1))
                        + " of max HP, +1% per level (" + Pct(PerkRules.RegenCap(ModConfig.RegenMaxHpFraction.Value, 5)) + " at max).";
                // Both the per-level reduction and the health threshold are fractions from config,
                // each rounded by Pct.
                case "IHM_ST_Desperation":
                    return "-" + Pct(ModConfig.SkillDesperationPerLevel.Value) + " damage taken per level while your health is under " + Pct(ModConfig.SkillDesperationThreshold.Value) + ".";
                case "IHM_ST_HuntedWarning":
                    return "Shows HUNTED on your screen while a monster is chasing you.";
                // Linear stacking: the at-max figure is the step times MaxLevel, so 0.05 over 4
                // levels shows "+20% at max".
                case "IHM_ST_CrouchSpeed":
                    return "+" + Pct(ModConfig.SkillCrouchSpeedPerLevel.Value) + " speed while crouched per level (+" + Pct(ModConfig.SkillCrouchSpeedPerLevel.Value * SkillCatalog.Find(id).MaxLevel) + " at max).";
                // The 0.20 per level is a constant here. With 3 levels the at-max text is "-60%".
                // Pct is applied to the product, so the at-max figure is rounded once rather than
                // summed from rounded steps.
                case "IHM_ST_SoulWard":
                    return "Exploding monster souls hurt you " + Pct(0.20f) + " less per level (-" + Pct(0.20f * SkillCatalog.Find(id).MaxLevel) + " at max).";
                // This case and the status cases that follow carry their level ladders as fixed
                // text.
                case "IHM_ST_Hemostasis":
                    return "Bleeding lasts 20 / 35 / 50% less time; ticks keep their full damage.";
                case "IHM_ST_Sapper":
                    return "Your own grenades deal 15 / 25 / 35% less damage to you. Allies and monsters are unaffected.";
                case "IHM_ST_LinkOperator":
                    return "Linked cargo follows 10 / 20 / 30% faster. Clearance and pit checks remain active.";
                case "IHM_ST_LightBasket":
                    return "+10% personal grab force per rank when lifting carts, up to +50%. Does not reduce cargo mass.";
                case "IHM_ST_Grounding":
                    return "The witch's electric hold lasts 20 / 35 / 50% shorter (by level).";
                case "IHM_ST_ThermalProtection":
                    return "Burn damage lasts 20 / 35 / 50% less time. Tick damage is unchanged; the +50% damage-taken window still applies.";
                case "IHM_ST_Antidote":
                    return "Poison and venom last 20 / 40 / 60% shorter (by level).";
                case "IHM_ST_Evasion":
                    return "Break free from a constriction 15 / 30 / 45% faster (by level).";
                // The cooldown literals pass through the invariant "0.#" format, which prints them
                // as 22, 18 and 14. The key label comes from DodgeRoll.KeyName.
                case "IHM_ST_DodgeRoll":
                    return "Press "
                        + Monsters.DodgeRoll.KeyName
                        + " with A or D for a short sideways dash. Cooldown "
                        + 22f.ToString("0.#", CultureInfo.InvariantCulture) + " / "
                        + 18f.ToString("0.#", CultureInfo.InvariantCulture) + " / "
                        + 14f.ToString("0.#", CultureInfo.InvariantCulture)
                        + " s (by level). Not while held or petrified.";
                case "IHM_ST_GoldenNose":
                    return "A Golden Pig on the level glows for you within 8 / 15 / 25 m (by level).";
                // The monster list and the 5/8/10% ladder are fixed text, as is the rule that the
                // team's best level counts once.
                case "IHM_ST_SoulHunter":
                    return "Souls of the new monsters (Golden Pig, Mischief Fairy, Witch, Basilisk, Hansel and Gretel, Gorgon, Naga Queen) are worth 5 / 8 / 10% more (by level). The team's best level counts once; it never adds up between players.";
                // Same shape as SoulWard: a constant step per level, with the at-max figure
                // computed from the catalog's MaxLevel.
                case "IHM_ST_SoulKeeper":
                    return "A monster soul you are holding loses " + Pct(0.15f) + " less value when it is hit, per level (-" + Pct(0.15f * SkillCatalog.Find(id).MaxLevel) + " at max).";
                case "IHM_ST_InventorySlot":
                    return "+1 inventory slot per level (keys 4-7).";
                case "IHM_ST_Autoscan":
                    return "Finds nearby valuables for the whole team; reaches farther per level.";
                // The HeadRecharge and HeadLeap figures are fixed text. The two game upgrades
                // after them have no numbers at all.
                case "IHM_ST_HeadRecharge":
                    return "While you watch a teammate, your death head's battery refills 50% faster per level (+150% at level 3).";
                case "IHM_ST_HeadLeap":
                    return "A charged death head jump carries 20% further per level, twice as far at level 5.";
                case "IHM_ST_HeadBattery":
                    return "The game's Death Head Battery upgrade: your death head's battery lasts longer.";
                case "IHM_ST_TumbleWings":
                    return "The game's Tumble Wings upgrade: fly longer after a tumble launch.";
                // PerkRules.MedicRate turns the configured per-level value into the shown rate.
                // The same rate is printed for the self-heal bonus and for the teammates' share,
                // and the radius is rounded to whole metres.
                case "IHM_ST_FieldMedic":
                    return "Health packs you use heal " + Pct(PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value)) + " more per level; teammates within "
                        + ModConfig.SkillMedicRadius.Value.ToString("0") + " m get " + Pct(PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value)) + " of the pack per level.";
                case "IHM_ST_BatterySaver":
                    return "Orbs, cart cannon, cart laser, flamethrower and other battery items drain " + Pct(ModConfig.SkillBatterySaverPerLevel.Value)
                        + " slower per level. Handheld guns and drones use their own battery perks.";
                // The crystal bonus is printed rounded and followed by a literal "%", so the
                // config value reads as a whole percent (15 shows "15%") rather than a fraction
                // for Pct.
                case "IHM_ST_LuckyFinder":
                    return "Skill boxes give points more often, and battery crystals give you +"
                        + ModConfig.SkillLuckyCrystalBonus.Value.ToString("0") + "% more charge per level.";
                case "IHM_ST_Marksman":
                    return "+" + Pct(roll) + " damage with every gun.";
                // The weapon damage skills go through the local Weapon helper. The three cart
                // weapons append a note that the bonus applies to whoever operates them.
                case "IHM_ST_HandgunDamage":
                    return Weapon(id, "Handgun");
                case "IHM_ST_RevolverDamage":
                    return Weapon(id, "Revolver");
                case "IHM_ST_ShotgunDamage":
                    return Weapon(id, "Shotgun");
                case "IHM_ST_CartCannonDamage":
                    return Weapon(id, "C.A.R.T. Cannon") + " Counts for whoever operates it.";
                case "IHM_ST_CartLaserDamage":
                    return Weapon(id, "C.A.R.T. Laser") + " Counts for whoever operates it.";
                case "IHM_ST_FlameCartDamage":
                    return Weapon(id, "Flamethrower C.A.R.T.") + " Counts for whoever operates it.";
                case "IHM_ST_LaserGunDamage":
                    return Weapon(id, "handheld laser");
                // The fire-rate ladder and the 20% shorter pause are fixed text.
                case "IHM_ST_RapidFire":
                    return "Handheld guns fire 8.3 / 16.7 / 25% faster. At max, the pause between shots is 20% shorter. Beam duration and charge per shot are unchanged.";
                case "IHM_ST_GhostConvoy":
                    return "Cargo linked to you, including the whole connected chain, lets other players pass through. Player contact cannot break it. Walls and floors still stop cargo.";
                case "IHM_ST_StaffDamage":
                    return Weapon(id, "Wizard Staff");
                case "IHM_ST_CrossbowDamage":
                    return Weapon(id, "Poison Crossbow bolt");
                // Only the added seconds come from config, through Sec. The 8 s ceiling, the 0.25
                // s freeze limit and the 6 s cap are fixed wording.
                case "IHM_ST_StatusLab":
                    return "Statuses from your weapons last " + Sec(ModConfig.SkillStatusRootSeconds.Value) + " longer (8 s max); freeze gains at most 0.25 s, capped at 6 s before trade-offs. Poison runs faster.";
                case "IHM_ST_TranqTime":
                    return "Tranquilizer stuns last longer per level, up to 8 s.";
                // The start value is the configured net duration; the 8 s ceiling is literal.
                // TranqTime above and PoisonRush below use the same fixed 8 s.
                case "IHM_ST_NetTime":
                    return "Nets hold longer per level: " + Sec(ModConfig.NetSeconds.Value) + " up to 8 s.";
                // The lower bound is the configured base freeze. The upper bound is whatever
                // PerkRules.FreezeSeconds returns for that base, 3, true and the StatusLab
                // seconds, so the text follows that rule rather than a written number.
                case "IHM_ST_FreezeTime":
                    return "Freezes last longer per level: " + Sec(ModConfig.IceFreezeSeconds.Value)
                        + " up to " + Sec(PerkRules.FreezeSeconds(ModConfig.IceFreezeSeconds.Value, 3, true, ModConfig.SkillStatusRootSeconds.Value)) + " before trade-offs.";
                // The CartHandling, GentleHands and SoftSteps steps are constants passed to Pct.
                // The GentleHands limit of 15% is also a constant, not a product with MaxLevel.
                case "IHM_ST_CartHandling":
                    return "Push the C.A.R.T. " + Pct(0.20f) + " harder per level: full carts climb and turn easier.";
                case "IHM_ST_GentleHands":
                    return "Loot you carry loses " + Pct(0.05f) + " less value per level when it breaks (up to " + Pct(0.15f) + ").";
                case "IHM_ST_CalmPresence":
                    return "Monsters chasing you give up sooner once they lose sight of you; more per level.";
                case "IHM_ST_SoftSteps":
                    return "Your footsteps, landings, voice and the loot you handle alert monsters from " + Pct(0.15f) + " closer per level.";
                // The extra stun per level is configured seconds; the 8 s ceiling is fixed text.
                case "IHM_ST_HeavyHitter":
                    return "Your melee hits stun monsters " + Sec(ModConfig.SkillHeavyHitterPerLevel.Value) + " longer per level (8 s max).";
                case "IHM_ST_PoisonRush":
                    return "Poison deals the same damage faster per level: " + Sec(ModConfig.PoisonSeconds.Value) + " down to 8 s.";
                // An id without a case gives the empty string. In Russian mode, that same result
                // from DescribeRu is what sends Describe to this English path.
                default: return "";
            }
        }

        /// <summary>
        /// Russian counterpart of Instinct. The triggers are passed already in lower case, so no
        /// case change is made, and an empty trigger is accepted.
        /// </summary>
        private static string InstinctRu(string trigger, string buff)
        {
            return "Когда " + trigger + ": " + buff + " на 3/4/5 с (по уровню). Перезарядка 60/45/30 с.";
        }

        /// <summary>
        /// Shared text for the grenade specialisations in both languages. Radius, monster damage
        /// and stun per rank come from PerkRules; when utility is set, a sentence is added on the
        /// damage per rank that a blast with no base damage deals. The radius and damage labels are
        /// built once before the language branch, and the stun uses SecRu or Sec to match the
        /// language.
        /// </summary>
        private static string GrenadeSpecialisation(bool russian, bool utility)
        {
            var radius = Pct(PerkRules.GrenadeRadiusPerRank);
            var damage = Pct(PerkRules.GrenadeDamagePerRank);
            if (russian)
            {
                var text = "+" + radius + " к радиусу, +" + damage + " к урону по монстрам и +"
                    + SecRu(PerkRules.GrenadeStunPerRank) + " оглушения за ранг.";
                return utility ? text + " Если у взрыва нет базового урона, он наносит "
                    + PerkRules.GrenadeUtilityDamagePerRank.ToString()
                    + " урона за ранг." : text;
            }
            var value = "+" + radius + " blast radius, +" + damage + " monster damage and +"
                + Sec(PerkRules.GrenadeStunPerRank) + " of stun per rank.";
            // GrenadeUtilityDamagePerRank prints with its default ToString, in the same way in
            // both branches.
            return utility ? value + " A blast with no base damage deals "
                + PerkRules.GrenadeUtilityDamagePerRank.ToString()
                + " damage per rank." : value;
        }

        /// <summary>
        /// Russian twin of the English switch, without a TradeOffRules check. For an id with no
        /// case here it returns the empty string, and Describe then runs its English path,
        /// including the trade-off branch that holds the Russian trade-off text.
        /// </summary>
        private static string DescribeRu(string id)
        {
            // Same per-level arithmetic as the English helper, but the number uses the ru-RU
            // culture, so a step of 12.5 prints as "12,5" with a decimal comma. The at-max part
            // goes through Pct and has no decimals.
            string Weapon(string node, string weapon)
            {
                var max = SkillEffects.WeaponDamageMax(node);
                var perLevel = 100f * max / SkillCatalog.Find(node).MaxLevel;
                var number = perLevel.ToString("0.#",
                    System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
                return "+" + number + "% к урону: " + weapon + ", за уровень (+" + Pct(max) + " на максимуме).";
            }
            var roll = SkillEffects.RootBonus;
            // Case ids mirror the English switch. An id present only in the English switch shows
            // English text in Russian mode; one present only here shows nothing in English mode.
            switch (id)
            {
                case "IHM_ST_MapUplink":
                    return "Все напарники видны на карте вместе с никами, даже если их никто не видит: белая фигурка, пока жив, красная мёртвая голова, когда погиб. Карта также считает живых и мёртвых.";
                case "IHM_ST_ActiveMonsters":
                    return "Карта показывает, сколько монстров сейчас активно.";
                case "IHM_ST_MapLandmarks":
                    return "На карте видно святилище испытаний и несобранные энергокристаллы. Святилище отмечено золотым, кристаллы зелёным.";
                case "IHM_ST_BetterMap":
                    return "С поднятой картой нажмите M, чтобы открыть большую карту (как у наблюдателя): стрелки двигают её, +/- меняют масштаб. Повторное M или опущенная карта закрывают её.";
                case "IHM_ST_RespawnTimers":
                    return "Карта показывает список монстров, ждущих возрождения, и сколько осталось до возвращения каждого.";
                case "IHM_ST_MonsterDots":
                    return "Монстры видны на карте, каждый своей иконкой.";
                case "IHM_ST_QuotaHeading":
                    return "Карта показывает, в какой стороне квота и как до неё далеко.";
                case "IHM_ST_ValuableTracker":
                    return "Карта считает найденные ценности и собранную добычу.";
                case "IHM_ST_MapPings":
                    return "На карте видны метки всей команды.";
                case "IHM_ST_ZoomOne":
                    return "Отдаляйте карту клавишами масштаба.";
                case "IHM_ST_ZoomTwo":
                    return "Карта отдаляется ещё сильнее.";
                case "IHM_ST_CosmeticTracker":
                    return "Коробки с косметикой видны на карте.";
                case "IHM_ST_Ping":
                    return "Отмечайте игроков, монстров, добычу и места. Команда видит метки сквозь стены.";
                case "IHM_ST_TargetInfo":
                    return "Метка показывает имя монстра или название предмета, а также цену или редкость, где это уместно.";
                case "IHM_ST_PingRange":
                    return "Метка показывает расстояние до цели и её высоту над полом, если цель на полке или уступе.";
                case "IHM_ST_PingPath":
                    return "Светящиеся дорожки на полу показывают маршруты к трём последним меткам.";
                case "IHM_ST_PingCompass":
                    return "Стрелки у края экрана указывают на метки вне поля зрения.";
                case "IHM_ST_EnemyHp":
                    return "У отмеченных монстров видно здоровье.";
                case "IHM_ST_LootCondition":
                    return "Метка показывает, сколько процентов от исходной стоимости сохранила добыча.";
                case "IHM_ST_Weight":
                    return "У отмеченных предметов виден вес.";
                case "IHM_ST_Threat":
                    return "У отмеченных монстров виден уровень опасности.";
                case "IHM_ST_FlashTuning":
                    return "Фонарь светит на " + Pct(ModConfig.SkillFlashRange.Value) + " дальше.";
                case "IHM_ST_BeamWidth":
                    return "Луч на " + Pct(ModConfig.SkillFlashWidthPerLevel.Value) + " шире за уровень.";
                case "IHM_ST_Brightness":
                    return "Луч на " + Pct(ModConfig.SkillFlashBrightnessPerLevel.Value) + " ярче за уровень.";
                // Same values and rounding as the English FlashStun text, with the key label
                // placed inside the brackets.
                case "IHM_ST_FlashStun":
                    return "Нужна максимальная яркость. Нажмите ["
                        + ModConfig.FlashStunKey.Value
                        + "], чтобы фонарь вспыхнул: монстры в луче оглушены на "
                        + ModConfig.FlashStunSeconds.Value.ToString("0.#")
                        + " с. 1 уровень оглушает монстров 1-го уровня опасности, 2 — ещё и 2-го, 3 — всех. Перезарядка "
                        + ModConfig.FlashStunCooldown.Value.ToString("0", CultureInfo.InvariantCulture) + " с.";
                case "IHM_ST_BeamColour":
                    return "Выберите цвет луча, его видит и команда. Нажмите ещё раз, чтобы сменить.";
                case "IHM_ST_WideView":
                    return "Обзор камеры шире на " + PerkRules.FovPerRank.ToString("0", CultureInfo.InvariantCulture)
                        + " градусов за уровень (+" + PerkRules.FovCap.ToString("0", CultureInfo.InvariantCulture)
                        + " на максимуме). Приближение при беге, карте и прочем работает как обычно. Правый клик включает и выключает навык; меняется только ваш экран.";
                case "IHM_ST_Brawler":
                    return "+" + Pct(roll) + " к урону в ближнем бою, гранатами и кувырком.";
                // Same PerLevel rescaling as the English case, so both languages show the same
                // rounded percent.
                case "IHM_ST_GrenadeDamage":
                    return "+" + Pct(PerLevel(ModConfig.GrenadeDamagePercentPerLevel.Value,
                        ModConfig.GrenadeDamageMaxLevel.Value, id)) + " к урону гранат за уровень.";
                case "IHM_ST_ExplosiveGrenade":
                case "IHM_ST_ClusterGrenade":
                    return GrenadeSpecialisation(true, false);
                case "IHM_ST_StunGrenade":
                case "IHM_ST_ShockwaveGrenade":
                    return GrenadeSpecialisation(true, true);
                case "IHM_ST_DecoyGrenade":
                    return "+" + Pct(0.10f) + " к радиусу приманки и +1 с действия за ранг.";
                case "IHM_ST_GunAccuracy":
                    return "-" + Pct(PerkRules.GunAccuracyPerRank) + " к разбросу и отдаче за ранг.";
                case "IHM_ST_MeleeAccuracy":
                    return "Зона удара точнее следует за замахом. У хлыста +" + Pct(PerkRules.WhipRadiusPerRank) + " к радиусу захвата за ранг.";
                // Same even split as the English case. This number uses the invariant culture, so
                // it prints with a dot, as in "6.7", while Weapon uses the ru-RU comma.
                case "IHM_ST_Vampirism":
                    var vampireNode = SkillCatalog.Find(id);
                    var vampireMax = ModConfig.SkillVampireMax.Value;
                    return "Удары в ближнем бою лечат вас на " + (vampireMax * 100f / vampireNode.MaxLevel).ToString("0.#", CultureInfo.InvariantCulture) + "% нанесённого урона за уровень (" + Pct(vampireMax) + " на максимуме).";
                // Triggers here are written in lower case because InstinctRu inserts them as they
                // are after "Когда".
                case "IHM_ST_Adrenaline":
                    return InstinctRu("вас ранит монстр", "+30% к скорости");
                case "IHM_ST_IronSkin":
                    return InstinctRu("здоровье падает ниже 35%", "на 40% меньше получаемого урона");
                case "IHM_ST_HotBarrel":
                    return InstinctRu("вы убиваете монстра из огнестрельного оружия", "+30% к урону огнестрельного оружия");
                case "IHM_ST_Overheat":
                    return InstinctRu("вы попадаете по монстру лазером", "+30% к урону лазера");
                case "IHM_ST_BattleTrance":
                    return InstinctRu("вы наносите 3 удара в ближнем бою за 4 с", "+30% к урону в ближнем бою");
                case "IHM_ST_MendingSurge":
                    return "Когда вы убиваете монстра: восстанавливаете 5/10/15% максимального здоровья за 5 с (по уровню). Перезарядка 60/45/30 с.";
                case "IHM_ST_CourierAlly":
                    return "Курьер может отнести предмет из ваших рук союзнику. Ценности переносить нельзя.";
                case "IHM_ST_CourierCart":
                    return "Курьер может пригнать к вам ближайшую свободную тележку.";
                case "IHM_ST_CourierHeadTrail":
                    return "Показывает путь к ближайшей голове павшего союзника.";
                case "IHM_ST_CourierHeadFetch":
                    return "Курьер принесёт голову павшего союзника, если до неё не больше трёх комнат.";
                case "IHM_ST_CourierLoad":
                    // Same CourierRules values and one-decimal kilogram format as the English
                    // text.
                    return "Курьер поднимает предметы тяжелее: +" + Courier.CourierRules.LoadPerLevel.ToString("0.#")
                        + " кг за уровень (база " + Courier.CourierRules.BaseLoad.ToString("0.#") + " кг).";
                case "IHM_ST_CourierSpeed":
                    return "Курьер двигается на " + Pct(Courier.CourierRules.SpeedPerLevel) + " быстрее за уровень.";
                case "IHM_ST_CourierDash":
                    return "Открывает рывок: курьер бежит на " + Pct(0.80f) + " быстрее "
                        + Courier.CourierRules.DashSeconds.ToString("0", CultureInfo.InvariantCulture) + " с. Перезарядка "
                        + Courier.CourierRules.DashCooldown.ToString("0", CultureInfo.InvariantCulture) + " с.";
                case "IHM_ST_CourierFlight":
                    return "Курьер умеет летать: парит над провалами и препятствиями и летит напрямик, где пешком не пройти.";
                // At max this shows the per-level step times the catalog's MaxLevel, rounded once,
                // as in English.
                case "IHM_ST_CourierArmor":
                    return "Курьер получает на " + Pct(Courier.CourierRules.ArmorPerLevel) + " меньше урона за уровень (" + Pct(Courier.CourierRules.ArmorPerLevel * SkillCatalog.Find(id).MaxLevel) + " на максимуме).";
                case "IHM_ST_CourierHealth":
                    return "У курьера на " + Pct(Courier.CourierRules.HealthPerLevel) + " больше здоровья за уровень (вдвое больше на максимуме).";
                case "IHM_ST_CourierStealth":
                    return "Монстры замечают курьера и бросаются на него на " + Pct(Courier.CourierRules.AggressionPerLevel) + " реже за уровень.";
                case "IHM_ST_CourierPack":
                    return "+1 слот рюкзака за уровень: курьер носит до " + Courier.CourierRules.MaxSlots.ToString() + " спрятанных предметов (база " + Courier.CourierRules.BaseSlots.ToString() + ").";
                case "IHM_ST_CourierSouls":
                    return "Курьер сам относит лежащие рядом души монстров в Soul C.A.R.T. в пределах "
                        + Courier.CourierRules.SoulCartRange.ToString("0", CultureInfo.InvariantCulture)
                        + " м, но только если душа целиком влезает в лимит тележки. Если монстры выбьют курьера по дороге, душа разобьётся.";
                case "IHM_ST_CourierRecovery":
                    return "Выбитый курьер возвращается к машине на "
                        + Courier.CourierRules.RecoveryPerLevel.ToString("0", CultureInfo.InvariantCulture)
                        + " с раньше за уровень (база "
                        + Courier.CourierRules.RespawnSeconds.ToString("0", CultureInfo.InvariantCulture) + " с).";
                case "IHM_ST_CourierLuck":
                    return "+" + Pct(Courier.CourierRules.LuckPerLevel) + " к шансу за уровень, что курьер найдёт на уровне случайное улучшение (база " + Pct(Courier.CourierRules.BaseFindChance) + ").";
                case "IHM_ST_MeleeDamage":
                    return "+" + Pct(PerLevel(ModConfig.MeleeDamagePercentPerLevel.Value,
                        ModConfig.MeleeDamageMaxLevel.Value, id)) + " к урону в ближнем бою за уровень.";
                // Same compounding formula as the English case: 0.1 over 3 levels shows "+33%".
                case "IHM_ST_TumbleDamage":
                    var tumble = Mathf.Pow(1f + Mathf.Max(0f, ModConfig.TumbleDamagePerLevel.Value),
                        ModConfig.TumbleMaxLevel.Value) - 1f;
                    return "Кувырок бьёт сильнее (+" + Pct(tumble) + " на максимуме) и меньше ранит вас самих.";
                case "IHM_ST_Gunsmith":
                    return "Каждое оружие получает заряды ещё одного уровня улучшения.";
                case "IHM_ST_BulletShots":
                case "IHM_ST_LaserShots":
                case "IHM_ST_TranqShots":
                    // The family phrases are in the genitive, since they follow "у" in the
                    // sentence below; share keeps the same one-decimal format as in English.
                    var family = id == "IHM_ST_BulletShots" ? "огнестрельного оружия"
                        : id == "IHM_ST_LaserShots" ? "лазерного оружия" : "транквилизаторов";
                    var share = PerLevel(ModConfig.GunExtraBulletsPerLevel.Value,
                        ModConfig.GunExtraBulletsMaxLevel.Value, id);
                    return "Больше выстрелов на заряд у " + family + ": пистолету +" + share.ToString("0.#")
                        + " за уровень, другому оружию по его боезапасу.";
                case "IHM_ST_Technician":
                    return "+10% к заряду батарей дронов.";
                // Uses the same EffectiveMaxLevel(true) count as the English case when rescaling.
                case "IHM_ST_DroneBattery":
                    return "+" + Pct(PerLevel(ModConfig.DroneBatteryPercentPerLevel.Value,
                        Upgrades.BatteryLifeUpgrade.EffectiveMaxLevel(true), id)) + " к заряду батарей дронов за уровень.";
                case "IHM_ST_Overcharge":
                    return "Луч захвата дольше держит монстров до перегрузки и быстрее остывает.";
                case "IHM_ST_Survivor":
                    return "+" + ModConfig.SkillSurvivorStamina.Value.ToString("0") + " к максимальной выносливости.";
                // Same multiplicative saving and 0..0.5 clamp as the English case.
                case "IHM_ST_StaminaEfficiency":
                    var efficiency = Mathf.Pow(1f - Mathf.Clamp(ModConfig.StaminaPercentPerLevel.Value, 0f, 0.5f),
                        ModConfig.StaminaMaxLevel.Value);
                    return "Бег тратит меньше выносливости (-" + Pct(1f - efficiency) + " на максимуме).";
                case "IHM_ST_SecondWind":
                    return "Выносливость восстанавливается на " + Pct(ModConfig.SkillSecondWindPerLevel.Value) + " быстрее за уровень.";
                // Same PerLevel step and ArmorCap ceiling as the English case, with the minus
                // signs written as text.
                case "IHM_ST_Armor":
                    return "-" + Pct(PerLevel(ModConfig.ArmorPercentPerLevel.Value,
                        ModConfig.ArmorMaxLevel.Value, id)) + " получаемого урона за уровень (до -"
                        + Pct(Upgrades.SurvivalUpgrades.ArmorCap) + ").";
                case "IHM_ST_HpRegen":
                    return "Здоровье понемногу восстанавливается, до " + Pct(ModConfig.RegenMaxHpFraction.Value) + " от максимума; с каждым уровнем быстрее.";
                case "IHM_ST_FreeBullet":
                    return "Каждый выстрел из огнестрела с шансом 2% / 4% / 7% не тратит заряд.";
                case "IHM_ST_FreeLaser":
                    return "Каждый выстрел из лазерного или энергетического оружия с шансом 2% / 4% / 7% не тратит заряд.";
                case "IHM_ST_FreeTranq":
                    return "Каждый выстрел из транквилизатора с шансом 2% / 4% / 7% не тратит заряд.";
                case "IHM_ST_FreeMelee":
                    return "Каждый удар оружием ближнего боя с шансом 2% / 4% / 7% не тратит прочность.";
                case "IHM_ST_DroneThrift":
                    return "Ваши дроны тратят на 3% / 5% / 7% меньше энергии.";
                // The comma in "3,5" is part of the fixed Russian text, not produced by a format
                // call.
                case "IHM_ST_FreeCartShot":
                    return "Каждый выстрел пушки или лазера тележки под вашим управлением с шансом 2% / 3,5% / 5% не тратит заряд.";
                // Same two RegenCap calls, for levels 1 and 5, as the English case.
                case "IHM_ST_RegenCap":
                    return "Регенерация восполняет здоровье до " + Pct(PerkRules.RegenCap(ModConfig.RegenMaxHpFraction.Value, 1))
                        + " от максимума, +1% за уровень (" + Pct(PerkRules.RegenCap(ModConfig.RegenMaxHpFraction.Value, 5)) + " на максимуме).";
                case "IHM_ST_Desperation":
                    return "-" + Pct(ModConfig.SkillDesperationPerLevel.Value) + " получаемого урона за уровень, пока здоровья меньше " + Pct(ModConfig.SkillDesperationThreshold.Value) + ".";
                case "IHM_ST_HuntedWarning":
                    return "Пока за вами гонится монстр, на экране горит надпись ПОГОНЯ.";
                // Linear stacking as in English: the step times MaxLevel gives the at-max figure.
                case "IHM_ST_CrouchSpeed":
                    return "+" + Pct(ModConfig.SkillCrouchSpeedPerLevel.Value) + " к скорости в приседе за уровень (+" + Pct(ModConfig.SkillCrouchSpeedPerLevel.Value * SkillCatalog.Find(id).MaxLevel) + " на максимуме).";
                // Same constant 0.20 step and single rounding of the at-max product as the English
                // case.
                case "IHM_ST_SoulWard":
                    return "Взрывы душ монстров ранят вас на " + Pct(0.20f) + " меньше за уровень (-" + Pct(0.20f * SkillCatalog.Find(id).MaxLevel) + " на максимуме).";
                case "IHM_ST_Hemostasis":
                    return "Кровотечение длится на 20 / 35 / 50% меньше; урон тика сохраняется.";
                case "IHM_ST_Sapper":
                    return "Ваши гранаты наносят вам на 15 / 25 / 35% меньше урона. На союзников и монстров не влияет.";
                case "IHM_ST_LinkOperator":
                    return "Связанный груз следует на 10 / 20 / 30% быстрее. Проверки препятствий и ям сохраняются.";
                case "IHM_ST_LightBasket":
                    return "+10% вашей силы захвата при подъёме тележек за уровень, до +50%. Массу груза не уменьшает.";
                case "IHM_ST_Grounding":
                    return "Электрическое удержание ведьмы короче на 20 / 35 / 50% (по уровням).";
                case "IHM_ST_ThermalProtection":
                    return "Урон горения длится на 20 / 35 / 50% меньше. Урон тика не снижается; окно +50% получаемого урона остаётся.";
                case "IHM_ST_Antidote":
                    return "Отравление и змеиный яд короче на 20 / 40 / 60% (по уровням).";
                case "IHM_ST_Evasion":
                    return "Освобождение от обвивания быстрее на 15 / 30 / 45% (по уровням).";
                // The sentence opens with the key label itself. The cooldowns use the same
                // invariant format as in English, so they print as 22, 18 and 14.
                case "IHM_ST_DodgeRoll":
                    return Monsters.DodgeRoll.KeyName + " вместе с A или D — короткий рывок вбок. Перезарядка "
                        + 22f.ToString("0.#", CultureInfo.InvariantCulture) + " / "
                        + 18f.ToString("0.#", CultureInfo.InvariantCulture) + " / "
                        + 14f.ToString("0.#", CultureInfo.InvariantCulture)
                        + " с (по уровням). Не работает в захвате и окаменении.";
                case "IHM_ST_GoldenNose":
                    return "Золотая свинка на уровне подсвечивается для вас в радиусе 8 / 15 / 25 м (по уровням).";
                case "IHM_ST_SoulHunter":
                    return "Души новых монстров (Золотая свинка, Шкодная фея, Ведьма, Василиск, Гензель и Гретель, Горгона, Королева Наг) дороже на 5 / 8 / 10% (по уровням). Считается лучший уровень в команде, один раз; между игроками не суммируется.";
                // Same constant 0.15 step as the English case, with the at-max product rounded
                // once.
                case "IHM_ST_SoulKeeper":
                    return "Душа монстра в ваших руках теряет при ударах на " + Pct(0.15f) + " меньше ценности за уровень (-" + Pct(0.15f * SkillCatalog.Find(id).MaxLevel) + " на максимуме).";
                case "IHM_ST_InventorySlot":
                    return "+1 ячейка инвентаря за уровень (клавиши 4-7).";
                case "IHM_ST_Autoscan":
                    return "Находит ценности рядом для всей команды; с каждым уровнем дальше.";
                case "IHM_ST_HeadRecharge":
                    return "Пока вы смотрите за напарником, батарея мёртвой головы заряжается на 50% быстрее за уровень (+150% на 3 уровне).";
                case "IHM_ST_HeadLeap":
                    return "Заряженный прыжок мёртвой головы улетает на 20% дальше за уровень, вдвое дальше на 5 уровне.";
                case "IHM_ST_HeadBattery":
                    return "Игровое улучшение «Батарея мёртвой головы»: заряда головы хватает дольше.";
                case "IHM_ST_TumbleWings":
                    return "Игровое улучшение «Крылья кувырка»: после броска кувырком вы летите дольше.";
                // One MedicRate value is shown twice, as in the English text; the radius is
                // rounded to whole metres.
                case "IHM_ST_FieldMedic":
                    return "Ваши аптечки лечат на " + Pct(PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value)) + " больше за уровень; напарники в "
                        + ModConfig.SkillMedicRadius.Value.ToString("0") + " м получают " + Pct(PerkRules.MedicRate(ModConfig.SkillMedicPerLevel.Value)) + " лечения аптечки за уровень.";
                case "IHM_ST_BatterySaver":
                    return "Сферы, пушка и лазер тележки, огнемёт и другие предметы расходуют на " + Pct(ModConfig.SkillBatterySaverPerLevel.Value)
                        + " меньше заряда за уровень. Для ручного оружия и дронов действуют их отдельные навыки батарей.";
                // The crystal bonus is again a whole-percent config value followed by a literal
                // "%".
                case "IHM_ST_LuckyFinder":
                    return "Ящики навыков чаще дают очки. За каждый уровень навыка энергокристаллы дают на "
                        + ModConfig.SkillLuckyCrystalBonus.Value.ToString("0") + "% больше заряда.";
                case "IHM_ST_Marksman":
                    return "+" + Pct(roll) + " к урону любого оружия.";
                case "IHM_ST_HandgunDamage":
                    return Weapon(id, "пистолет");
                case "IHM_ST_RevolverDamage":
                    return Weapon(id, "револьвер");
                case "IHM_ST_ShotgunDamage":
                    return Weapon(id, "дробовик");
                // The three cart weapon names take the operator note after the shared Weapon text.
                case "IHM_ST_CartCannonDamage":
                    return Weapon(id, "пушка тележки") + " Считается для того, кто ей управляет.";
                case "IHM_ST_CartLaserDamage":
                    return Weapon(id, "лазер тележки") + " Считается для того, кто им управляет.";
                case "IHM_ST_FlameCartDamage":
                    return Weapon(id, "огнемёт") + " Считается для того, кто им управляет.";
                case "IHM_ST_LaserGunDamage":
                    return Weapon(id, "ручной лазер");
                // "8,3 / 16,7" is written with Russian decimal commas as fixed text.
                case "IHM_ST_RapidFire":
                    return "Ручное оружие стреляет на 8,3 / 16,7 / 25% чаще. На максимуме пауза между выстрелами короче на 20%. Длительность луча и заряд за выстрел не меняются.";
                case "IHM_ST_GhostConvoy":
                    return "Другие игроки проходят сквозь привязанный к вам груз и всю цепочку вещей за ним, не повреждая их касанием. Стены и пол останавливают груз.";
                case "IHM_ST_StaffDamage":
                    return Weapon(id, "посох волшебника");
                case "IHM_ST_CrossbowDamage":
                    return Weapon(id, "болт ядовитого арбалета");
                // Only the added seconds are read from config. This Russian text is shorter than
                // the English one and leaves out the freeze limits.
                case "IHM_ST_StatusLab":
                    return "Эффекты вашего оружия длятся на " + SecRu(ModConfig.SkillStatusRootSeconds.Value) + " дольше (до 8 с); яд действует настолько же быстрее.";
                case "IHM_ST_TranqTime":
                    return "Оглушение транквилизатором длится дольше с каждым уровнем, до 8 с.";
                case "IHM_ST_NetTime":
                    return "Сети держат дольше с каждым уровнем: от " + SecRu(ModConfig.NetSeconds.Value) + " до 8 с.";
                // Same FreezeSeconds call and arguments as the English case, printed through
                // SecRu.
                case "IHM_ST_FreezeTime":
                    return "Заморозка длится дольше: от " + SecRu(ModConfig.IceFreezeSeconds.Value)
                        + " до " + SecRu(PerkRules.FreezeSeconds(ModConfig.IceFreezeSeconds.Value, 3, true, ModConfig.SkillStatusRootSeconds.Value)) + " до специализаций.";
                case "IHM_ST_CartHandling":
                    return "Вы толкаете тележку на " + Pct(0.20f) + " сильнее за уровень: гружёная тележка легче едет в гору и поворачивает.";
                case "IHM_ST_GentleHands":
                    return "Добыча в ваших руках теряет на " + Pct(0.05f) + " меньше стоимости при ударах за уровень (до " + Pct(0.15f) + ").";
                case "IHM_ST_CalmPresence":
                    return "Монстры, потерявшие вас из виду, быстрее прекращают погоню; с каждым уровнем сильнее.";
                case "IHM_ST_SoftSteps":
                    return "Ваши шаги, приземления, голос и добыча в руках слышны монстрам с расстояния на " + Pct(0.15f) + " меньше за уровень.";
                // The per-level extra stun comes from config through SecRu; the 8 s ceiling is
                // fixed text.
                case "IHM_ST_HeavyHitter":
                    return "Ваши удары в ближнем бою оглушают монстров на " + SecRu(ModConfig.SkillHeavyHitterPerLevel.Value) + " дольше за уровень (до 8 с).";
                case "IHM_ST_PoisonRush":
                    return "Яд наносит тот же урон быстрее с каждым уровнем: от " + SecRu(ModConfig.PoisonSeconds.Value) + " до 8 с.";
                // The empty string here is what makes Describe fall back to its English path for
                // this id.
                default: return "";
            }
        }
    }
}
