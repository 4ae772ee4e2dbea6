/*
 * Declares every BepInEx config entry the mod reads as static fields and binds them all to one
 * ConfigFile when Init runs. Until then each entry field holds null, so Init must run before any
 * of them is read. Init first calls BindModules, which sends most on/off switches through Module
 * into a shared "Modules" section and copies in a value from an entry's older section when the
 * file still holds it as an orphan. It then binds the tuning values, mostly through BindInt and
 * BindFloat so each number gets a clamping range. Finally it fills the two per-modifier toggle
 * dictionaries and parses the per-enemy HP cap text into a case-insensitive map, which
 * HealthMaxForEnemy reads and which is rebuilt whenever that text changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace IncreaseHardMod
{
    /// <summary>
    /// All config bound in one place.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Bound through Module inside BindModules. The network diagnostics flag and the recovery
        /// key below it are bound directly in Init, right after BindModules returns, under the
        /// "Voice Recovery" section. Like every entry field here, all three hold null until Init
        /// has run.
        /// </summary>
        public static ConfigEntry<bool> VoiceRecoveryEnabled = null!;
        public static ConfigEntry<bool> NetworkDiagnosticsEnabled = null!;
        public static ConfigEntry<KeyCode> AudioRecoveryKey = null!;

        // General
        public static ConfigEntry<int> RampStartLevel = null!;
        /// <summary>
        /// Works together with RampStartLevel. Its accepted range starts at 1, so BepInEx clamps a
        /// stored 0 or negative number up to 1 and readers never see a zero or negative step
        /// length. The upper bound is 10.
        /// </summary>
        public static ConfigEntry<int> RampLevelsPerStep = null!;

        // Scaling toggles
        public static ConfigEntry<bool> ScaleEnemyHealth = null!;
        /// <summary>
        /// These ramp switches for damage, speed, respawn and quota, like the health one above
        /// them, are created by Module in the shared "Modules" section under keys such as
        /// ScaleEnemyDamage. A file that still carries the older "Scaling" keys gives its value to
        /// each of them once, as Module describes.
        /// </summary>
        public static ConfigEntry<bool> ScaleEnemyDamage = null!;
        public static ConfigEntry<bool> ScaleEnemySpeed = null!;
        public static ConfigEntry<bool> ScaleEnemyRespawn = null!;
        public static ConfigEntry<bool> ScaleQuota = null!;

        // Enemy HP
        public static ConfigEntry<float> EnemyHealthPerLevel = null!;
        /// <summary>
        /// Global HP cap, bound in Init with a 1 to 20 range. HealthMaxForEnemy returns it only
        /// when the enemy name is null or has no entry in the parsed per-enemy map.
        /// </summary>
        public static ConfigEntry<float> EnemyHealthMax = null!;
        /// <summary>
        /// Raw text of the per-enemy caps. It is not meant to be parsed again by readers.
        /// RebuildPerEnemyCaps turns it into _perEnemyHealthMax at the end of Init and again each
        /// time the value changes, and HealthMaxForEnemy answers from that map.
        /// </summary>
        public static ConfigEntry<string> EnemyHealthMaxPerEnemy = null!;
        /// <summary>
        /// Plain boolean bound without a range. Its description ties it to filling in the per-enemy
        /// cap text with the exact names that text has to match.
        /// </summary>
        public static ConfigEntry<bool> LogEnemyNames = null!;

        // Enemy damage
        public static ConfigEntry<float> EnemyDamagePerLevel = null!;
        /// <summary>
        /// Bound in Init with a 1 to 20 range, so a damage cap below 1 cannot be stored: BepInEx
        /// clamps it up to 1 on load.
        /// </summary>
        public static ConfigEntry<float> EnemyDamageMax = null!;

        // Enemy speed
        public static ConfigEntry<float> EnemySpeedPerLevel = null!;
        /// <summary>
        /// Has a narrower range (1 to 4) than the health, damage and quota caps, and SpeedPerLevel
        /// beside it is also limited to 0 to 1.
        /// </summary>
        public static ConfigEntry<float> EnemySpeedMax = null!;

        // Enemy respawn
        public static ConfigEntry<float> EnemyRespawnFasterPerLevel = null!;
        /// <summary>
        /// Floor for the respawn-wait multiplier, bound with a 0.05 to 1 range. Paired with
        /// RespawnFasterPerLevel (0 to 1), whose description calls for the wait to shrink per level
        /// down to this floor.
        /// </summary>
        public static ConfigEntry<float> EnemyRespawnMinFactor = null!;

        // Quota
        public static ConfigEntry<float> QuotaPerLevel = null!;
        /// <summary>
        /// QuotaMax is clamped to 1 to 20. The loot-fraction ceiling below is clamped to 0.1 to 1,
        /// so the quota limit can be at most the full loot value of the level and never less than a
        /// tenth of it.
        /// </summary>
        public static ConfigEntry<float> QuotaMax = null!;
        public static ConfigEntry<float> QuotaMaxLootFraction = null!;

        // Surprises
        public static ConfigEntry<bool> SurprisesEnabled = null!;
        /// <summary>
        /// Bound in Init under the "Surprises" section, while the Surprises master switch is a
        /// Module and sits in "Modules". The chance is clamped to 0 to 100.
        /// </summary>
        public static ConfigEntry<int> SpecialLevelChancePercent = null!;
        /// <summary>
        /// The minimum and maximum modifier counts are each clamped to 0 to 10 on their own
        /// binding.
        /// </summary>
        public static ConfigEntry<int> ModifiersPerLevelMin = null!;
        public static ConfigEntry<int> ModifiersPerLevelMax = null!;
        /// <summary>
        /// Stored under the key "StartLevel" in the "Surprises" section, range 0 to 30. With the
        /// default 1, special levels begin after one completed level.
        /// </summary>
        public static ConfigEntry<int> SurprisesStartLevel = null!;

        /// <summary>
        /// Filled at the end of Init with one entry per ModifierType except None. The config key is
        /// the enum name, in the "Surprise Modifiers" section. There is no None key, so an indexer
        /// lookup for None throws KeyNotFoundException. The dictionary reference is readonly, but
        /// its contents are written by Init.
        /// </summary>
        public static readonly Dictionary<Modifiers.ModifierType, ConfigEntry<bool>> ModifierEnabled = new();
        /// <summary>
        /// Keyed by each stat modifier's Id, while the config key is its Name. If two stat
        /// modifiers share an Id, the later one in StatModifiers.All takes the dictionary slot.
        /// </summary>
        public static readonly Dictionary<int, ConfigEntry<bool>> StatModifierEnabled = new();

        // Surprise modifier tuning / gimmick knobs (consumed by modifier gimmicks)
        public static ConfigEntry<float> FragileLootFactor = null!;
        /// <summary>
        /// Fragile and Protected both multiply loot fragility and share the same 0.1 to 10 range.
        /// Only their defaults (2.0 above 1, 0.4 below 1) make them push in opposite directions.
        /// </summary>
        public static ConfigEntry<float> ProtectedLootFactor = null!;
        public static ConfigEntry<float> HeavyLootFactor = null!;
        public static ConfigEntry<float> LightLootFactor = null!;
        /// <summary>
        /// Light and Heavy monster masses share a 0.1 to 50 range. The defaults are 3 as a ceiling
        /// for LightMonsters and 7 as a floor for HeavyMonsters.
        /// </summary>
        public static ConfigEntry<float> LightMonsterMaxMass = null!;
        public static ConfigEntry<float> HeavyMonsterMinMass = null!;
        public static ConfigEntry<float> BiggerSoulDropsFactor = null!;
        public static ConfigEntry<float> MonsterPitDamageFactor = null!;
        /// <summary>
        /// Integer in the range 0 to 10. A value of 0 asks for no extra cubes at all.
        /// </summary>
        public static ConfigEntry<int> ExtraGachaCubesPerSpawn = null!;
        public static ConfigEntry<float> DangerousLootDamageFactor = null!;
        public static ConfigEntry<float> SoulsExplodeHarderFactor = null!;
        public static ConfigEntry<float> ThornyMonstersChance = null!;
        public static ConfigEntry<float> ThornyMonstersMaxReflect = null!;
        /// <summary>
        /// Clamped to 0 to 6, which matches the six-pickup limit stated in the SpreadUpgrades text
        /// of ModifierDescription.
        /// </summary>
        public static ConfigEntry<int> SpreadUpgradesCount = null!;
        public static ConfigEntry<int> MysteryBoxCount = null!;
        /// <summary>
        /// Money prize bounds are ranged separately: the minimum runs from 1000 to 100000 and the
        /// maximum from 1000 to 200000.
        /// </summary>
        public static ConfigEntry<int> MysteryBoxMoneyMin = null!;
        public static ConfigEntry<int> MysteryBoxMoneyMax = null!;
        /// <summary>
        /// The four box weights are each clamped to 0 to 100 on their own. Their descriptions call
        /// them relative chances. Used that way, the defaults 35 + 30 + 35 + 15 = 115 give a weapon
        /// 35/115, about 30%.
        /// </summary>
        public static ConfigEntry<int> MysteryBoxWeightUpgrade = null!;
        public static ConfigEntry<int> MysteryBoxWeightMoney = null!;
        public static ConfigEntry<int> MysteryBoxWeightWeapon = null!;
        public static ConfigEntry<int> MysteryBoxWeightCostume = null!;
        /// <summary>
        /// Declared among the tuning knobs but bound in the "Quests" section in Init, between the
        /// mystery box weights.
        /// </summary>
        public static ConfigEntry<bool> CostumeRewardsEnabled = null!;
        /// <summary>
        /// Free text with no range, tagged with HideFromRepoConfig. The empty default means no
        /// upgrade filter, according to its description.
        /// </summary>
        public static ConfigEntry<string> SpreadUpgradesAllowed = null!;
        public static ConfigEntry<bool> LogSpreadUpgradeNames = null!;
        public static ConfigEntry<bool> AutoReviveAtCar = null!;
        /// <summary>
        /// All four LevelTimer values are bound through BindFloat in "Modifier Tuning". The start
        /// is 30 to 1800 seconds (default 420, seven minutes). The kill bonus and death penalty are
        /// 0 to 300, and the quota bonus is 0 to 600.
        /// </summary>
        public static ConfigEntry<float> LevelTimerSeconds = null!;
        public static ConfigEntry<float> LevelTimerKillBonus = null!;
        public static ConfigEntry<float> LevelTimerDeathPenalty = null!;
        public static ConfigEntry<float> LevelTimerQuotaBonus = null!;

        // Ping
        public static ConfigEntry<bool> LateJoinEnabled = null!;
        public static ConfigEntry<bool> PingEnabled = null!;
        public static ConfigEntry<bool> PingUnderglowEnabled = null!;
        /// <summary>
        /// Default is KeyCode.Mouse2, Unity's middle mouse button. Key entries are bound without a
        /// range, so any KeyCode value is accepted.
        /// </summary>
        public static ConfigEntry<KeyCode> PingKey = null!;
        public static ConfigEntry<float> PingMaxDistance = null!;
        public static ConfigEntry<float> PingDurationSeconds = null!;
        public static ConfigEntry<float> PingMarkerScale = null!;
        public static ConfigEntry<float> PingSoundVolume = null!;
        /// <summary>
        /// Both ping caps are integers clamped to 1 to 20, with a default of 3, so neither can be
        /// set to zero.
        /// </summary>
        public static ConfigEntry<int> MaxLocationPings = null!;
        public static ConfigEntry<int> MaxActivePings = null!;

        // Item unstuck / safety
        public static ConfigEntry<bool> ItemUnstuckEnabled = null!;
        /// <summary>
        /// Relocation and invulnerability are plain booleans in the "Item Unstuck" section. The
        /// stuck timer is clamped to 2 to 60 seconds.
        /// </summary>
        public static ConfigEntry<bool> ValuableRelocateStuck = null!;
        public static ConfigEntry<float> ValuableStuckSeconds = null!;
        public static ConfigEntry<bool> ValuableInvulnerableUntilGrab = null!;

        // Challenge rooms + loot safety net
        public static ConfigEntry<bool> LootSafetyNetEnabled = null!;
        /// <summary>
        /// The challenge switch is a Module. The shrine chance is a float percent clamped to 0 to
        /// 100, with a default of 100, meaning every run level.
        /// </summary>
        public static ConfigEntry<bool> ChallengesEnabled = null!;
        public static ConfigEntry<float> ChallengeChancePercent = null!;
        /// <summary>
        /// Loot safety net tuning: the minimum distance is 0 to 60 metres and the spawns per top-up
        /// are 1 to 100. The reveal and log flags are plain booleans.
        /// </summary>
        public static ConfigEntry<float> LootSafetyMinPlayerDistance = null!;
        public static ConfigEntry<int> LootSafetyMaxSpawns = null!;
        public static ConfigEntry<bool> LootSafetyRevealOnMap = null!;
        public static ConfigEntry<bool> LootSafetyLog = null!;

        // Grand visibility map
        public static ConfigEntry<bool> SpectatorMapEnabled = null!;
        /// <summary>
        /// Assigned in BindModules from the object returned by SpectatorMapConfig.Bind, so the
        /// section, key and range of these three entries are set there rather than in this class.
        /// </summary>
        public static ConfigEntry<KeyCode> SpectatorMapHoldKey = null!;
        public static ConfigEntry<float> SpectatorMapScreenFraction = null!;

        // Quests (new progression layer)
        public static ConfigEntry<bool> QuestsEnabled = null!;
        /// <summary>
        /// Defaults to J. Bound with a plain description and no range.
        /// </summary>
        public static ConfigEntry<KeyCode> QuestPeekKey = null!;
        /// <summary>
        /// The team quest counts per level are each clamped to 1 to 5 on their own binding.
        /// </summary>
        public static ConfigEntry<int> QuestsPerLevelMin = null!;
        public static ConfigEntry<int> QuestsPerLevelMax = null!;
        /// <summary>
        /// Rank thresholds: the lower ranks share one count (1 to 100). The three top steps have
        /// their own counts, each clamped to 1 to 500.
        /// </summary>
        public static ConfigEntry<int> QuestCompletionsPerRank = null!;
        public static ConfigEntry<int> QuestCompletionsAtoS = null!;
        public static ConfigEntry<int> QuestCompletionsStoSS = null!;
        public static ConfigEntry<int> QuestCompletionsSStoSSS = null!;
        /// <summary>
        /// Money base is 0 to 1000000. Both skill point counts are 0 to 10. The two chances are
        /// fractions from 0 to 1.
        /// </summary>
        public static ConfigEntry<int> QuestMoneyBase = null!;
        public static ConfigEntry<int> QuestSkillPoints = null!;
        public static ConfigEntry<int> QuestSkillPointsHighRank = null!;
        public static ConfigEntry<float> QuestSkillPointChance = null!;
        public static ConfigEntry<float> QuestContractChance = null!;

        // Skill boxes + battery crystals + skill shop
        public static ConfigEntry<bool> SkillBoxesEnabled = null!;
        /// <summary>
        /// Battery crystal entries: the minimum and maximum counts are each 0 to 30, and the charge
        /// is a percent from 1 to 100.
        /// </summary>
        public static ConfigEntry<bool> RetryCrystalsEnabled = null!;
        public static ConfigEntry<int> RetryCrystalMin = null!;
        public static ConfigEntry<int> RetryCrystalMax = null!;
        public static ConfigEntry<float> RetryCrystalCharge = null!;
        /// <summary>
        /// Skill box counts are each clamped to 0 to 5. The four weights below are each 0 to 100,
        /// and their defaults 65 + 20 + 10 + 5 add up to 100.
        /// </summary>
        public static ConfigEntry<int> SkillBoxMin = null!;
        public static ConfigEntry<int> SkillBoxMax = null!;
        public static ConfigEntry<int> SkillBoxWeight0 = null!;
        public static ConfigEntry<int> SkillBoxWeight1 = null!;
        public static ConfigEntry<int> SkillBoxWeight2 = null!;
        public static ConfigEntry<int> SkillBoxWeight3 = null!;

        /// <summary>
        /// Reward-type switches for quests, all plain booleans in the "Quests" section. The heal
        /// amount below is clamped to 1 to 100.
        /// </summary>
        public static ConfigEntry<bool> QuestFunnyEnabled = null!;
        public static ConfigEntry<bool> QuestItemRewardsEnabled = null!;
        public static ConfigEntry<bool> QuestCosmeticRewardsEnabled = null!;
        public static ConfigEntry<bool> QuestExactUpgradeRewardsEnabled = null!;
        public static ConfigEntry<bool> QuestShopItemRewardsEnabled = null!;
        public static ConfigEntry<bool> QuestHealRewardsEnabled = null!;
        public static ConfigEntry<bool> QuestTempStatRewardsEnabled = null!;
        public static ConfigEntry<int> QuestHealAmount = null!;

        // Round results board
        public static ConfigEntry<bool> RoundResultsEnabled = null!;
        /// <summary>
        /// The results screen lasts 5 to 60 seconds. The toggle key defaults to F7.
        /// </summary>
        public static ConfigEntry<float> RoundResultsSeconds = null!;
        public static ConfigEntry<KeyCode> RoundResultsKey = null!;

        // Map vote + map HUD
        public static ConfigEntry<KeyCode> MapVoteHudKey = null!;

        // Extra inventory slots
        public static ConfigEntry<bool> InventorySlotsEnabled = null!;
        /// <summary>
        /// Slot keys default to Alpha4 through Alpha7, Unity's top-row number keys, and are bound
        /// without a range.
        /// </summary>
        public static ConfigEntry<KeyCode> InventorySlot4Key = null!;
        public static ConfigEntry<KeyCode> InventorySlot5Key = null!;
        public static ConfigEntry<KeyCode> InventorySlot6Key = null!;
        public static ConfigEntry<KeyCode> InventorySlot7Key = null!;

        // Drones: master switch + per-drone switches (same setting on every player).
        public static ConfigEntry<bool> DronesEnabled = null!;

        // Level scaling: deeper levels get worth more, have more monsters, get bigger.
        // Each is its own switch.
        public static ConfigEntry<bool> ScaleMapValue = null!;
        /// <summary>
        /// Level scaling switches are Modules whose older location was the "Level Scaling" section.
        /// Their tuning numbers stay in that section and are bound in BindModules.
        /// </summary>
        public static ConfigEntry<bool> ScaleEnemyCap = null!;
        public static ConfigEntry<bool> ScaleLevelSize = null!;
        public static ConfigEntry<bool> ScaleExtractions = null!;
        public static ConfigEntry<bool> ScaleMoon = null!;

        // Economic surprises and level scaling tuning
        public static ConfigEntry<int> EconomyEventChance = null!;
        /// <summary>
        /// Both fields are copied from the object EconomicSurpriseConfig.Bind returns, so their
        /// keys and ranges are set in that type.
        /// </summary>
        public static ConfigEntry<int> EconomyStartLevel = null!;
        public static ConfigEntry<int> MapValueStartLevel = null!;
        public static ConfigEntry<int> EnemyCapStartLevel = null!;
        public static ConfigEntry<int> LevelSizeStartLevel = null!;
        /// <summary>
        /// The interval is clamped to 1 to 50, so it never becomes zero. ExtractionMax is clamped
        /// to 1 to 8.
        /// </summary>
        public static ConfigEntry<int> ExtractionBonusInterval = null!;
        public static ConfigEntry<int> ExtractionMax = null!;
        /// <summary>
        /// Clamped to 5 to 60, so a stored value below 5 is raised to 5 on load.
        /// </summary>
        public static ConfigEntry<int> MoonLevelsPerPhase = null!;
        /// <summary>
        /// Growth rates and caps for map value, enemy count and level size. Each cap's lower bound
        /// is 1: map value to 20, enemy count to 5, level size to 3.
        /// </summary>
        public static ConfigEntry<float> MapValuePerLevel = null!;
        public static ConfigEntry<float> MapValueMax = null!;
        public static ConfigEntry<float> EnemyCapPerLevel = null!;
        public static ConfigEntry<float> EnemyCapMax = null!;
        public static ConfigEntry<float> LevelSizePerLevel = null!;
        public static ConfigEntry<float> LevelSizeMax = null!;

        // Shop economy and Black Market: pay in the shop to reshape the surprise rolls
        // for the rest of the run
        public static ConfigEntry<bool> ShopEconomyEnabled = null!;
        /// <summary>
        /// Black Market entries: the three prices are 1 to 5000, so none can be zero. The per-level
        /// growth is 0 to 1, and the key defaults to B.
        /// </summary>
        public static ConfigEntry<bool> BlackMarketEnabled = null!;
        public static ConfigEntry<int> ShopEconomyChance = null!;
        public static ConfigEntry<int> BlackMarketModifierPrice = null!;
        public static ConfigEntry<int> BlackMarketEconomyPrice = null!;
        public static ConfigEntry<int> BlackMarketShopEconomyPrice = null!;
        public static ConfigEntry<float> BlackMarketPerLevel = null!;
        public static ConfigEntry<KeyCode> BlackMarketKey = null!;

        // Costumes and visual cosmetics
        public static ConfigEntry<bool> GearEnabled = null!;
        /// <summary>
        /// Declared two to a line. All four are bound through Module in BindModules: the circlet,
        /// ice block and hero aura under "Cosmetics", and the list scale under "HUD" as its older
        /// section.
        /// </summary>
        public static ConfigEntry<bool> CircletEnabled = null!, HeroAuraEnabled = null!;
        public static ConfigEntry<bool> IceBlockEnabled = null!, UpgradesListScaleEnabled = null!;

        // Player upgrade cosmetics and HUD helpers
        public static ConfigEntry<bool> ArmorEnabled = null!;
        /// <summary>
        /// The Armor, Overcharge and Tumble switches are Modules whose older section is "Player
        /// Upgrades". The run-control flags come from the "Run" section, and
        /// PlayerRestartVoteEnabled is a plain Bind that stays in "Run".
        /// </summary>
        public static ConfigEntry<bool> OverchargeEnabled = null!;
        public static ConfigEntry<bool> TumbleBonusEnabled = null!;
        public static ConfigEntry<bool> FailVoteEnabled = null!;
        public static ConfigEntry<bool> HostRunControlsEnabled = null!;
        public static ConfigEntry<bool> PlayerRestartVoteEnabled = null!;
        /// <summary>
        /// Armor tuning: 0.005 to 0.25 per level, with a hard cap of 0.05 to 0.9 and a maximum
        /// level of 1 to 20.
        /// </summary>
        public static ConfigEntry<float> ArmorPercentPerLevel = null!;
        public static ConfigEntry<float> ArmorMaxReduction = null!;
        /// <summary>
        /// Overcharge buildup is clamped to 0.02 to 0.3 per level and recovery to 0 to 2, with a
        /// maximum level of 1 to 10.
        /// </summary>
        public static ConfigEntry<float> OverchargeBuildupPerLevel = null!;
        public static ConfigEntry<float> OverchargeRecoveryPerLevel = null!;
        /// <summary>
        /// Tumble tuning: damage per level and self-damage reduction per level are each 0 to 1, the
        /// reduction cap is 0 to 1, and the maximum level is 1 to 20.
        /// </summary>
        public static ConfigEntry<float> TumbleDamagePerLevel = null!;
        public static ConfigEntry<float> TumbleSelfDamageReductionPerLevel = null!;
        public static ConfigEntry<float> TumbleSelfDamageMaxReduction = null!;
        public static ConfigEntry<int> ArmorMaxLevel = null!;
        public static ConfigEntry<int> OverchargeMaxLevel = null!;
        public static ConfigEntry<int> TumbleMaxLevel = null!;
        /// <summary>
        /// Bound in the "Ping" section, not "Cosmetics". An older Cosmetics value is carried over
        /// by the block that follows CircletEnabled in BindModules.
        /// </summary>
        public static ConfigEntry<float> CircletScale = null!;

        /// <summary>
        /// Per-item gear switches, each a Module with "Gear" as its older section. GearEnabled is
        /// the master switch for the set.
        /// </summary>
        public static ConfigEntry<bool> DefenceOrbEnabled = null!;
        public static ConfigEntry<bool> DefenceDroneEnabled = null!;
        public static ConfigEntry<bool> ProtectionOrbEnabled = null!;
        public static ConfigEntry<bool> PoisonCrossbowEnabled = null!;
        public static ConfigEntry<bool> DecoyGrenadeEnabled = null!;
        public static ConfigEntry<bool> IcePistolEnabled = null!;
        public static ConfigEntry<bool> StickyPistolEnabled = null!;
        public static ConfigEntry<bool> FlameCartEnabled = null!;
        public static ConfigEntry<bool> CustomCartsEnabled = null!;
        /// <summary>
        /// The courier switch is a Module. The saved look and gacha state below are plain int and
        /// bool entries without ranges, so they hold whatever integer is written to them.
        /// </summary>
        public static ConfigEntry<bool> CourierEnabled = null!;
        // Courier look and gacha state, saved in this config file
        public static ConfigEntry<int> CourierLook = null!, CourierOwned = null!,
            CourierCoins = null!, CourierFragments = null!;
        /// <summary>
        /// The starter-coin flag and the two danger options are plain booleans in the "Courier"
        /// section.
        /// </summary>
        public static ConfigEntry<bool> CourierStarterCoinGiven = null!;
        public static ConfigEntry<bool> CourierDangerIcon = null!;
        public static ConfigEntry<bool> CourierDangerSound = null!;
        /// <summary>
        /// Coin chance is a fraction from 0 to 1. BindModules raises an old stored default after
        /// binding it.
        /// </summary>
        public static ConfigEntry<float> CourierCoinChance = null!;
        /// <summary>
        /// Defaults to C. BindModules moves a stored G to C right after binding.
        /// </summary>
        public static ConfigEntry<KeyCode> CourierMenuKey = null!;
        /// <summary>
        /// Clamped to 1000 to 65000. BindModules also rewrites one specific stored value after
        /// binding.
        /// </summary>
        public static ConfigEntry<int> SoulCartValueCap = null!;
        // How much wider (and longer) the Wide C.A.R.T. is than the big C.A.R.T.
        public static ConfigEntry<float> WideCartWidth = null!;
        // Flamethrower C.A.R.T. tuning: damage ticks, fuel, reach and shop price/cap
        public static ConfigEntry<int> FlameDamagePerSecond = null!;
        /// <summary>
        /// The flamethrower cargo cap runs from 0 to 1000000, where 0 defers to the Hauler limit
        /// according to its description. The two shop price bounds are each 1 to 5000 (in K).
        /// </summary>
        public static ConfigEntry<int> FlameCartValueCap = null!;
        public static ConfigEntry<int> FlameCartPriceMinK = null!;
        public static ConfigEntry<int> FlameCartPriceMaxK = null!;
        /// <summary>
        /// Flame tick 0.1 to 2 s, fuel 5 to 600 s, range 2 to 15 m, cone half-angle 5 to 80
        /// degrees.
        /// </summary>
        public static ConfigEntry<float> FlameTickSeconds = null!;
        public static ConfigEntry<float> FlameFuelSeconds = null!;
        public static ConfigEntry<float> FlameRange = null!;
        public static ConfigEntry<float> FlameConeAngle = null!;
        /// <summary>
        /// Weapon and cosmetic switches from here on are Modules. Their older sections are "Gear"
        /// for the staff and net launcher and "Cosmetics" for the costume sets.
        /// </summary>
        public static ConfigEntry<bool> StaffEnabled = null!;
        public static ConfigEntry<bool> NetLauncherEnabled = null!;
        public static ConfigEntry<bool> WingCosmeticsEnabled = null!;
        public static ConfigEntry<bool> SharkCosmeticsEnabled = null!;
        public static ConfigEntry<bool> StarlightCosmeticsEnabled = null!;
        public static ConfigEntry<bool> LegateCosmeticsEnabled = null!;
        public static ConfigEntry<bool> FairyCosmeticsEnabled = null!;
        public static ConfigEntry<bool> GildedCosmeticsEnabled = null!;
        public static ConfigEntry<bool> SeerCosmeticsEnabled = null!;
        public static ConfigEntry<bool> JesterCosmeticsEnabled = null!;
        public static ConfigEntry<bool> BrideCosmeticsEnabled = null!;
        public static ConfigEntry<bool> AngelCosmeticsEnabled = null!;
        public static ConfigEntry<bool> MascotCosmeticsEnabled = null!;
        public static ConfigEntry<bool> MermaidCosmeticsEnabled = null!;
        public static ConfigEntry<bool> DruidCosmeticsEnabled = null!;
        public static ConfigEntry<bool> VampireCosmeticsEnabled = null!;
        public static ConfigEntry<bool> DiverCosmeticsEnabled = null!;
        public static ConfigEntry<bool> ClockworkCosmeticsEnabled = null!;
        /// <summary>
        /// Free text with an empty default, bound without a range. Its description says the colour
        /// page buttons fill it in.
        /// </summary>
        public static ConfigEntry<string> CostumeChannelColors = null!;
        /// <summary>
        /// The screen effects switch has "Screen Effects" as its older section. GuaranteedStrength
        /// had "Shop".
        /// </summary>
        public static ConfigEntry<bool> ScreenEffectsEnabled = null!;
        public static ConfigEntry<bool> GuaranteedStrengthEnabled = null!;
        /// <summary>
        /// Net launcher tuning: root time 1 to 30 s, break chance per second 0 to 1, shots 1 to 20.
        /// </summary>
        public static ConfigEntry<float> NetSeconds = null!;
        public static ConfigEntry<float> NetBreakChance = null!;
        public static ConfigEntry<int> NetShots = null!;
        /// <summary>
        /// Staff tuning: damage 1 to 1000, targets 1 to 10, charges 1 to 20, range and chain range
        /// 1 to 20 m, aim angle 0 to 60 degrees, shock 0 to 15 s, player damage percent 0 to 100.
        /// </summary>
        public static ConfigEntry<int> StaffDamage = null!;
        public static ConfigEntry<int> StaffMaxTargets = null!;
        public static ConfigEntry<int> StaffCharges = null!;
        public static ConfigEntry<float> StaffRange = null!;
        public static ConfigEntry<float> StaffChainRange = null!;
        public static ConfigEntry<float> StaffAimAngle = null!;
        public static ConfigEntry<float> StaffShockSeconds = null!;
        public static ConfigEntry<float> StaffPlayerDamagePercent = null!;
        /// <summary>
        /// Gear tuning in the "Gear" section. Drone absorb is 50 to 2000 and orb absorb is 100 to
        /// 50000. Protection reduction is 5 to 90 percent.
        /// </summary>
        public static ConfigEntry<int> DefenceAbsorb = null!;
        public static ConfigEntry<int> ProtectionReductionPercent = null!;
        public static ConfigEntry<float> DefenceIdleDrainPerMinute = null!;
        public static ConfigEntry<int> DefenceItemAbsorb = null!;
        public static ConfigEntry<float> DefenceDroneSeconds = null!;
        /// <summary>
        /// Poison hit 1 to 100, poison total 1 to 1000, and duration 1 to 60 seconds.
        /// </summary>
        public static ConfigEntry<int> PoisonHitDamage = null!;
        public static ConfigEntry<int> PoisonTotalDamage = null!;
        public static ConfigEntry<float> PoisonSeconds = null!;
        /// <summary>
        /// Ice freeze 0.5 to 30 s, decoy 1 to 30 s, sticky lift mass 1 to 100. Ice gun damage
        /// percent is 10 to 100 and the melee bonus is 0 to 300.
        /// </summary>
        public static ConfigEntry<float> IceFreezeSeconds = null!;
        public static ConfigEntry<float> DecoySeconds = null!;
        public static ConfigEntry<float> StickyFreeLiftMass = null!;
        public static ConfigEntry<int> IceGunDamagePercent = null!;
        public static ConfigEntry<int> IceMeleeBonusPercent = null!;

        // New monsters (tiered gimmick enemies)
        public static ConfigEntry<bool> MonstersEnabled = null!;
        /// <summary>
        /// Monster switches are plain Binds in the "Monsters" section, not Modules. MonstersEnabled
        /// is the master switch for the set.
        /// </summary>
        public static ConfigEntry<bool> PigEnabled = null!;
        public static ConfigEntry<bool> WitchEnabled = null!;
        public static ConfigEntry<bool> BasiliskEnabled = null!;
        public static ConfigEntry<bool> GorgonEnabled = null!;
        public static ConfigEntry<bool> NagaEnabled = null!;
        public static ConfigEntry<bool> FairyEnabled = null!;
        public static ConfigEntry<bool> TwinsEnabled = null!;
        /// <summary>
        /// Pig chance and slot chance are fractions from 0 to 1. Rarity is an integer score from 1
        /// to 100. The dodge key defaults to LeftAlt.
        /// </summary>
        public static ConfigEntry<float> PigSpawnChance = null!;
        public static ConfigEntry<float> NewMonsterChance = null!;
        public static ConfigEntry<int> MonsterRarity = null!;
        public static ConfigEntry<KeyCode> DodgeKey = null!;

        // Drone gimmicks and drone shop set. Link has two shop entries.
        public static ConfigEntry<bool> GhostEnabled = null!;
        public static ConfigEntry<bool> SilencerEnabled = null!;
        public static ConfigEntry<bool> LinkEnabled = null!;
        public static ConfigEntry<bool> RepairEnabled = null!;
        /// <summary>
        /// Link distance is clamped to 1 to 12 m. The silencer multiplier is clamped to 0.01 to
        /// 0.35, so it never reaches zero.
        /// </summary>
        public static ConfigEntry<float> LinkMaxDistance = null!;
        public static ConfigEntry<float> SilencerNoiseMultiplier = null!;

        // Map vote
        public static ConfigEntry<bool> MapVoteEnabled = null!;
        /// <summary>
        /// Candidates are clamped to 2 to 6 maps and the vote time to 10 to 300 seconds.
        /// </summary>
        public static ConfigEntry<int> MapVoteChoices = null!;
        public static ConfigEntry<float> MapVoteSeconds = null!;

        // Auto backup saves (master + sub-options)
        public static ConfigEntry<bool> AutoBackupEnabled = null!;

        // Truck upgrades
        public static ConfigEntry<bool> TruckUpgradesEnabled = null!;
        /// <summary>
        /// Truck upgrade tuning. Heal is 0 to 1 per level, charge reduction 0 to 0.95, sell
        /// fraction 0 to 1, and the quota share 0 to 5.
        /// </summary>
        public static ConfigEntry<float> TruckHealPercentPerLevel = null!,
            TruckChargePercentPerLevel = null!, TruckSellFraction = null!, TruckSellMaxQuotaShare = null!;
        /// <summary>
        /// Maximum levels are 0 to 20, so a value of 0 is allowed. All costs are 0 to 1000000.
        /// </summary>
        public static ConfigEntry<int> TruckHealMaxLevel = null!, TruckHealBaseCost = null!,
            TruckChargeMaxLevel = null!, TruckChargeBaseCost = null!,
            TruckSellCost = null!, TeamHaggleCost = null!, TeamCrystalCost = null!,
            TeamSpareGunCost = null!, TeamSpareMeleeCost = null!, TeamSpareDroneCost = null!,
            TeamShelfCost = null!;

        // Player upgrades (per-player shop upgrades, REPOLib-backed)
        public static ConfigEntry<bool> PlayerUpgradesEnabled = null!;
        /// <summary>
        /// Player upgrade rates. The regen rate has the smallest range, 0.0005 to 0.05 per second,
        /// and the regen HP fraction is 0.05 to 1.
        /// </summary>
        public static ConfigEntry<float> StaminaPercentPerLevel = null!, RegenPercentPerLevel = null!,
            RegenMaxHpFraction = null!, GunExtraBulletsPerLevel = null!,
            DroneBatteryPercentPerLevel = null!, MeleeDamagePercentPerLevel = null!,
            GrenadeDamagePercentPerLevel = null!, AutoscanRangePerLevel = null!,
            AutoscanInterval = null!;
        /// <summary>
        /// Player upgrade level caps and Death Protection pricing, each bound through BindInt in
        /// the "Player Upgrades" section.
        /// </summary>
        public static ConfigEntry<int> StaminaMaxLevel = null!, RegenMaxLevel = null!,
            DeathProtectMaxCharges = null!, DeathProtectBasePrice = null!,
            GunExtraBulletsMaxLevel = null!, DroneBatteryMaxLevel = null!,
            MeleeDamageMaxLevel = null!, GrenadeDamageMaxLevel = null!,
            AutoscanMaxLevel = null!;

        // Map Suite L7+/L8: zoom the map FOV with hotkeys while the map is open.
        public static ConfigEntry<float> MapZoomFovLevel7 = null!;
        /// <summary>
        /// Map field-of-view values are 50 to 120. The step is 1 to 30. The keys default to Minus,
        /// Equals and M.
        /// </summary>
        public static ConfigEntry<float> MapZoomFovLevel8 = null!;
        public static ConfigEntry<KeyCode> MapZoomInKey = null!;
        public static ConfigEntry<KeyCode> BetterMapKey = null!;
        public static ConfigEntry<KeyCode> MapZoomOutKey = null!;
        public static ConfigEntry<float> MapZoomStep = null!;

        // Skill tree
        public static ConfigEntry<bool> SkillSpendAnywhere = null!;
        /// <summary>
        /// Skill tree costs in K are 0 to 1000. The skill point base price is 500 to 1000000.
        /// </summary>
        public static ConfigEntry<int> SkillRespecCost = null!, SkillTradeOffResetCost = null!,
            SkillPointBasePrice = null!;
        public static ConfigEntry<KeyCode> SkillTreeKey = null!;
        /// <summary>
        /// Skill tree perk tuning floats, declared together and bound one by one in the "Skill
        /// Tree" section, each with its own range.
        /// </summary>
        public static ConfigEntry<float> SkillRootBonus = null!,
            SkillWeaponDamageMax = null!, SkillStatusRootSeconds = null!,
            SkillSecondWindPerLevel = null!, SkillSurvivorStamina = null!,
            SkillFlashRange = null!, SkillFlashWidthPerLevel = null!, SkillFlashBrightnessPerLevel = null!,
            SkillDesperationPerLevel = null!, SkillDesperationThreshold = null!, SkillHeavyHitterPerLevel = null!,
            SkillMedicPerLevel = null!, SkillMedicRadius = null!, SkillBatterySaverPerLevel = null!,
            SkillLuckyCrystalBonus = null!, SkillCrouchSpeedPerLevel = null!,
            SkillVampireMax = null!;
        /// <summary>
        /// Lucky Finder weight shift is 0 to 50 per level. Wide View is a plain boolean.
        /// </summary>
        public static ConfigEntry<int> SkillLuckyBoxShift = null!;
        public static ConfigEntry<bool> SkillWideViewOn = null!;
        /// <summary>
        /// The Level Info switch is a Module. Its toggle key defaults to F8.
        /// </summary>
        public static ConfigEntry<bool> LevelInfoEnabled = null!;
        public static ConfigEntry<KeyCode> LevelInfoToggleKey = null!;

        // Server info overlay (host region / ping / room code / player count)
        public static ConfigEntry<bool> ServerInfoEnabled = null!;

        // Shopping list (list in shop showing cart items + prices)
        public static ConfigEntry<bool> ShoppingListEnabled = null!;

        // More players (raise REPO's default 6-player room cap)
        public static ConfigEntry<bool> MorePlayersEnabled = null!;
        /// <summary>
        /// Clamped to 2 to 20 and read together with MorePlayersEnabled.
        /// </summary>
        public static ConfigEntry<int> MorePlayersMax = null!;

        // Scale shop prices with player count (bigger lobby = more expensive shop)
        public static ConfigEntry<bool> ShopPriceScaleEnabled = null!;
        /// <summary>
        /// Baseline players 1 to 20 and extra price per player 0 to 2. With 8 players, a baseline
        /// of 4 and 0.15, the description gives +60%.
        /// </summary>
        public static ConfigEntry<int> ShopPriceBaselinePlayers = null!;
        public static ConfigEntry<float> ShopPricePerExtraPlayer = null!;

        // Skill tree perk extras
        public static ConfigEntry<bool> SkillPageBonuses = null!;
        /// <summary>
        /// The key defaults to F. Stun time is 0.5 to 6 s and the cooldown is 5 to 300 s.
        /// </summary>
        public static ConfigEntry<KeyCode> FlashStunKey = null!;
        public static ConfigEntry<float> FlashStunSeconds = null!, FlashStunCooldown = null!;

        // Extra shop: how many different regular items get stocked per visit
        public static ConfigEntry<int> ShopExtraItems = null!;

        // ---- shared binding helpers -------------------------------------------
        private const string HideFromRepoConfig = "HideFromREPOConfig";

        /// <summary>
        /// Binds an int entry with a clamping range. BepInEx fits the stored value into [min, max]
        /// when the file is read or the value is set. For example, a stored 150 for a 0 to 100
        /// entry comes back as 100.
        /// </summary>
        private static ConfigEntry<int> BindInt(ConfigFile cfg, string section, string key,
            int def, int min, int max, string desc)
            => cfg.Bind(section, key, def,
                new ConfigDescription(desc, new AcceptableValueRange<int>(min, max)));

        /// <summary>
        /// Float version of BindInt, with the same clamping. For example, a stored 3 for
        /// MoonLevelsPerPhase-style bounds of 5 to 60 would read back as 5, and a stored 0.95 for a
        /// 0 to 0.5 rate as 0.5.
        /// </summary>
        private static ConfigEntry<float> BindFloat(ConfigFile cfg, string section, string key,
            float def, float min, float max, string desc)
            => cfg.Bind(section, key, def,
                new ConfigDescription(desc, new AcceptableValueRange<float>(min, max)));

        /// <summary>In-game explanation of each surprise ('what does this do'); unlisted modifiers get a generic line.</summary>
        internal static string ModifierDescription(Modifiers.ModifierType m) => m switch
        {
            Modifiers.ModifierType.FragileLoot   => "Loot breaks and loses value more easily.",
            Modifiers.ModifierType.HeavyLoot     => "Loot weighs more, making it harder to haul.",
            Modifiers.ModifierType.LightLoot     => "Loot weighs less, making it easier to haul.",
            Modifiers.ModifierType.ProtectedLoot => "Loot takes less damage before breaking.",
            Modifiers.ModifierType.DangerousLoot => "Hazardous valuables deal more damage to players.",
            Modifiers.ModifierType.ExtraSmallCart => "An extra small cart spawns on the level.",
            Modifiers.ModifierType.ExtraBigCart  => "An extra big cart spawns on the level.",
            Modifiers.ModifierType.ExtraSouls    => "Monsters drop more souls.",
            Modifiers.ModifierType.SpreadUpgrades => "Up to 6 upgrades on the map. Submit them with a successful quota to receive them in the next truck.",
            Modifiers.ModifierType.NoMap         => "No map until you find a map upgrade pickup.",
            Modifiers.ModifierType.ReducedPlayerHp => "Everyone starts the level wounded — current HP is cut to a rolled percentage (max HP is untouched, so you can heal back up).",
            Modifiers.ModifierType.AutoRevive    => "Each player gets one automatic revive this level.",
            Modifiers.ModifierType.MoneyLossOnDeath => "Dying loses a percentage of your collected money.",
            Modifiers.ModifierType.LevelTimer    => "Timed level: kills add time, deaths remove it, quota adds it; at 0 the layout rerolls.",
            Modifiers.ModifierType.ChangeVoices  => "Player voices get swapped or randomized.",
            Modifiers.ModifierType.MoreGachaCubes => "More gacha/cube valuables spawn.",
            Modifiers.ModifierType.SoulsExplodeHarder => "Exploding souls deal more damage to players.",
            Modifiers.ModifierType.BiggerSoulDrops => "Each soul drop is worth more money (value per drop, not count).",
            Modifiers.ModifierType.MonstersPitTanky => "Monsters take less damage from death pits.",
            Modifiers.ModifierType.LightMonsters => "Monsters weigh less and yield to a single player's grab without Strength upgrades. Native hold-time, mounted and freeze restrictions still apply.",
            Modifiers.ModifierType.HeavyMonsters => "All monsters weigh more, so they're hard to shove around.",
            Modifiers.ModifierType.SilentNight => "Everything players do makes 40% less noise: footsteps, voices and dropped loot alert fewer monsters.",
            Modifiers.ModifierType.LoudFacility => "The acoustics are terrible: monsters hear every footstep, voice and bump 50% farther away.",
            Modifiers.ModifierType.GreasedWheels => "Freshly oiled wheels: C.A.R.T.s are much easier to push, even full and uphill.",
            Modifiers.ModifierType.ShortMemory => "Monsters forget quickly: once they lose sight of you, they give up the chase sooner.",
            Modifiers.ModifierType.ThornyMonsters => "About half the monsters grew thorns: hitting them with a melee weapon reflects up to 10% of the damage back at you.",
            Modifiers.ModifierType.MysteryBoxes => "Mystery boxes appear around the map. Drop one monster soul into a box to roll a random upgrade, money, or a weapon/grenade for this level only. Each box takes one soul.",
            _ => $"The '{m}' surprise modifier.",
        };

        /// <summary>
        /// Binds the module switches and the tuning values that go with them. It runs first inside
        /// Init, so these entries exist before Init binds the rest. Each Module call also handles
        /// moving an old key into the "Modules" section.
        /// </summary>
        private static void BindModules(ConfigFile cfg)
        {
            // The old section "Surprises" is also where Init later binds SpecialLevelChancePercent
            // and the other surprise numbers. Only the switch moves to "Modules".
            SurprisesEnabled = Module(cfg, "Surprises", "Enabled", true,
                "Surprises", "Master switch for all level surprises, including economic events affecting loot value, quota and extraction pay. Shop price events have their own ShopEconomy switch.");
            // The four level scaling switches below all have "Level Scaling" as their older
            // section. Only Moon defaults to off.
            ScaleMapValue = Module(cfg, "Level Scaling", "MapValue", true,
                "ScaleMapValue", "Valuables are worth more the deeper the run goes.");
            ScaleEnemyCap = Module(cfg, "Level Scaling", "EnemyCount", true,
                "ScaleEnemyCount", "More monsters spawn per level the deeper the run goes.");
            ScaleLevelSize = Module(cfg, "Level Scaling", "LevelSize", true,
                "ScaleLevelSize", "Levels get more modules (a bigger map) the deeper the run goes.");
            ScaleExtractions = Module(cfg, "Level Scaling", "Extractions", true,
                "ScaleExtractions", "Deeper levels get extra extraction points.");
            ScaleMoon = Module(cfg, "Level Scaling", "Moon", false,
                "ScaleMoon", "Override the moon phase interval with MoonLevelsPerPhase. Recommended: every 5 levels, matching native progression.");
            ShopEconomyEnabled = Module(cfg, "Shop Economy", "Enabled", true,
                "ShopEconomy", "Shop price events: when the run reaches a shop it may get a sale, a tax or an inflation spike that changes item, upgrade, health pack and crystal prices (including this mod's own items and upgrades). Host rolls it.");
            BlackMarketEnabled = Module(cfg, "Black Market", "Enabled", true,
                "BlackMarket", "Black Market: in the shop, pay to make a surprise modifier rarer (down to never) or more common for the rest of the run, and switch what you bought on or off for free; or block a level economy or shop economy. Keyboard driven.");
            PlayerUpgradesEnabled = Module(cfg, "Player Upgrades", "Enabled", true,
                "PlayerUpgrades", "Master switch for the mod's custom per-player upgrades that appear in the normal shop. Requires REPOLib. Takes effect on restart.");
            TruckUpgradesEnabled = Module(cfg, "Truck Upgrades", "Enabled", true,
                "TruckUpgrades", "Enable the team-wide truck upgrades (Heal Power, Charge Efficiency, Loot Cash-In, Haggling, Crystal Stock, Spare Gun / Melee / Drone, Upgrade Shelf). Bought in the normal shop; effects apply for the whole team.");
            // The ramp switches go to "Modules" under names prefixed with Scale, seeded from the
            // "Scaling" section.
            ScaleEnemyHealth = Module(cfg, "Scaling", "EnemyHealth", true,
                "ScaleEnemyHealth", "Enemies gain max HP as the run goes deeper. Off disables the depth ramp; level surprises remain independent. Host settings apply to the lobby.");
            ScaleEnemyDamage = Module(cfg, "Scaling", "EnemyDamage", true,
                "ScaleEnemyDamage", "Enemies deal more damage to players as the run goes deeper. Off disables the depth ramp; level surprises remain independent. Host settings apply to the lobby.");
            ScaleEnemySpeed = Module(cfg, "Scaling", "EnemySpeed", true,
                "ScaleEnemySpeed", "Enemies move faster as the run goes deeper. Off disables the depth ramp; level surprises remain independent. Host settings apply to the lobby.");
            ScaleEnemyRespawn = Module(cfg, "Scaling", "EnemyRespawn", true,
                "ScaleEnemyRespawn", "Enemies respawn faster as the run goes deeper. Off disables the depth ramp; level surprises remain independent. Host settings apply to the lobby.");
            ScaleQuota = Module(cfg, "Scaling", "Quota", true,
                "ScaleQuota", "The extraction quota grows as the run goes deeper. Off = vanilla quota (host setting).");

            // Drones/Enabled is the master switch. The four per-drone switches below read their
            // old values from keys in the same "Drones" section.
            DronesEnabled = Module(cfg, "Drones", "Enabled", true,
                "Drones", "Add the Ghost, Silencer and Link utility drones to the shop. EVERY player must run this mod with the same setting, otherwise shop items and effects will not match. Takes effect on game restart.");
            GhostEnabled = Module(cfg, "Drones", "GhostEnabled", true,
                "GhostDrone", "Sell the Ghost Drone. Needs Drones/Enabled. Same on every player; applies on game restart.");
            SilencerEnabled = Module(cfg, "Drones", "SilencerEnabled", true,
                "SilencerDrone", "Sell the Silencer Drone. Needs Drones/Enabled. Same on every player; applies on game restart.");
            LinkEnabled = Module(cfg, "Drones", "LinkEnabled", true,
                "LinkDrone", "Sell the Link Drone Set (A + B). Needs Drones/Enabled. Same on every player; applies on game restart.");
            RepairEnabled = Module(cfg, "Drones", "RepairEnabled", true,
                "RepairDrone", "Sell the Repair Drone. Needs Drones/Enabled. Same on every player; applies on game restart.");
            // Bound in the "Shop Economy" section, whose "Enabled" key was the old location of the
            // ShopEconomy module switch.
            ShopEconomyChance = BindInt(cfg, "Shop Economy", "EventChancePercent", 50, 0, 100,
                "Chance (percent) that a shop visit gets a price event.");
            // A plain Bind with a string description, so any KeyCode is accepted and no range
            // applies.
            BlackMarketKey = cfg.Bind("Black Market", "Key", KeyCode.B,
                "Key that opens the Black Market while you are in the shop.");
            // The lower bound of 1 means the stored base price never reaches zero. The upper bound
            // is 5000.
            BlackMarketModifierPrice = BindInt(cfg, "Black Market", "ModifierPrice", 35, 1, 5000,
                "Base price (in the game's K currency) for surprise modifier odds: one step costs 0.2-0.8 of it (more for steps that help the crew: a nasty modifier rarer or a good one more common), scaled by depth. A step back toward normal odds is free.");
            BlackMarketEconomyPrice = BindInt(cfg, "Black Market", "EconomyPrice", 50, 1, 5000,
                "Base price to block a level economy event.");
            BlackMarketShopEconomyPrice = BindInt(cfg, "Black Market", "ShopEconomyPrice", 65, 1, 5000,
                "Base price to block a shop economy.");
            // Clamped to 0 to 1. With 0, the Black Market base prices stay flat with depth.
            BlackMarketPerLevel = BindFloat(cfg, "Black Market", "PricePerLevel", 0.07f, 0f, 1f,
                "Price growth per level completed (0.07 = +7% per level).");
            // The economic surprise entries are bound by their own helper against the same file.
            // The returned entries are copied here so callers only use ModConfig.
            var economy = EconomicSurpriseConfig.Bind(cfg);
            EconomyEventChance = economy.Chance;
            EconomyStartLevel = economy.StartLevel;

            // The three map value entries: the start level is 0 to 50, growth 0 to 0.5 per level,
            // and the cap 1 to 20.
            MapValueStartLevel = BindInt(cfg, "Level Scaling", "MapValueStartLevel", 2, 0, 50,
                "Levels completed before valuables start gaining value.");
            MapValuePerLevel = BindFloat(cfg, "Level Scaling", "MapValuePerLevel", 0.02f, 0f, 0.5f,
                "Valuable value growth per level (compounding). 0.02 = x1.02 per level.");
            MapValueMax = BindFloat(cfg, "Level Scaling", "MapValueMax", 3f, 1f, 20f,
                "Cap on the depth multiplier of valuables' value.");

            // Enemy count scaling: the start level is 0 to 100, growth 0 to 1, and the cap 1 to 5.
            EnemyCapStartLevel = BindInt(cfg, "Level Scaling", "EnemyCountStartLevel", 8, 0, 100,
                "Levels completed before extra monsters appear.");
            EnemyCapPerLevel = BindFloat(cfg, "Level Scaling", "EnemyCountPerLevel", 0.03f, 0f, 1f,
                "Extra monsters per level past the start, as a fraction of the normal count (0.03 = +3%).");
            EnemyCapMax = BindFloat(cfg, "Level Scaling", "EnemyCountMax", 2f, 1f, 5f,
                "Cap on the monster count multiplier.");

            // Level size scaling: the start level is 0 to 100, growth 0 to 1, and the cap 1 to 3.
            LevelSizeStartLevel = BindInt(cfg, "Level Scaling", "LevelSizeStartLevel", 8, 0, 100,
                "Levels completed before levels start growing.");
            LevelSizePerLevel = BindFloat(cfg, "Level Scaling", "LevelSizePerLevel", 0.03f, 0f, 1f,
                "Level size growth per level past the start (0.03 = +3% modules and grid).");
            LevelSizeMax = BindFloat(cfg, "Level Scaling", "LevelSizeMax", 1.5f, 1f, 3f,
                "Cap on the level size multiplier.");

            // The interval is clamped to at least 1, so it never becomes a zero interval.
            ExtractionBonusInterval = BindInt(cfg, "Level Scaling", "ExtractionBonusInterval", 10, 1, 50,
                "One extra extraction point every this many levels.");
            // Clamped to 1 to 8 extraction points per level.
            ExtractionMax = BindInt(cfg, "Level Scaling", "ExtractionMax", 5, 1, 8,
                "Most extraction points (quotas) a level can have, counting the one in the start room. Never fewer than the game itself gives the level.");
            // The lower bound of 5 raises any smaller stored value to 5.
            MoonLevelsPerPhase = BindInt(cfg, "Level Scaling", "MoonLevelsPerPhase", 5, 5, 60,
                "With ScaleMoon on: levels per moon phase. Recommended: 5, matching native progression.");

            // Gear master switch. The seven per-item switches below keep "Gear" as their older
            // section, each under its own key.
            GearEnabled = Module(cfg, "Gear", "Enabled", true,
                "ExtraGear", "Add the extra shop gear (Defence/Protection orbs, Defence drone, poison crossbow, decoy grenade, ice pistol, sticky pistol). EVERY player must run this mod with the same settings. Applies on game restart.");
            DefenceOrbEnabled = Module(cfg, "Gear", "DefenceOrbEnabled", true,
                "DefenceOrb", "Sell the Defence Orb.");
            DefenceDroneEnabled = Module(cfg, "Gear", "DefenceDroneEnabled", true,
                "DefenceDrone", "Sell the Defence Drone.");
            ProtectionOrbEnabled = Module(cfg, "Gear", "ProtectionOrbEnabled", true,
                "ProtectionOrb", "Sell the Protection Orb.");
            PoisonCrossbowEnabled = Module(cfg, "Gear", "PoisonCrossbowEnabled", true,
                "PoisonCrossbow", "Sell the Poison Crossbow.");
            DecoyGrenadeEnabled = Module(cfg, "Gear", "DecoyGrenadeEnabled", true,
                "DecoyGrenade", "Sell the Decoy Grenade.");
            IcePistolEnabled = Module(cfg, "Gear", "IcePistolEnabled", true,
                "IcePistol", "Sell the Pulse Ice Pistol.");
            StickyPistolEnabled = Module(cfg, "Gear", "StickyPistolEnabled", true,
                "StickyPistol", "Sell the Sticky Pistol.");
            FlameCartEnabled = Module(cfg, "Gear", "FlameCartEnabled", true,
                "FlameCart", "Sell the Flamethrower C.A.R.T. (a wheeled flamethrower turret with a loot storage box).");
            // The courier switch moves from "Courier/Enabled" to "Modules/Courier". The look,
            // owned, coin and fragment entries that follow stay in "Courier".
            CourierEnabled = Module(cfg, "Courier", "Enabled", true,
                "Courier", "Every player gets a courier pet that follows them, charges and fetches items and can be petted by grabbing it, like Elsa. The host's setting decides.");
            // These gacha progress values use plain Bind with an int type and no range. Any
            // integer written by the courier menu is stored as is.
            CourierLook = cfg.Bind("Courier", "Look", 0,
                "Your courier's animal and colours (set from the courier menu; saved here).");
            // The code stores this bit mask as a plain integer. Any unlock logic lives with the
            // code that reads it.
            CourierOwned = cfg.Bind("Courier", "OwnedAnimals", 0,
                "Courier animals you unlocked from the gacha (bit mask: 1 penguin, 2 chicken, 4 cat, 8 owl, 16 beaver, 32 sheep, 64 cow, 128 dog, 256 fairy, 512 devil, 1024 angel, 2048 dragon, 4096 mermaid, 8192 skeleton, 16384 elemental, 32768 phoenix).");
            // Coin and half-coin counts, both plain integers with a default of 0.
            CourierCoins = cfg.Bind("Courier", "GachaCoins", 0,
                "Your gacha coins (found rarely on levels; one pull each).");
            CourierFragments = cfg.Bind("Courier", "CoinHalves", 0,
                "Half coins from duplicate pulls; two make a coin.");
            // Starts false in a fresh file. The two danger options below default to true and
            // affect only the local player, according to their descriptions.
            CourierStarterCoinGiven = cfg.Bind("Courier", "StarterCoinGiven", false,
                "Whether you already got the free starter coin.");
            CourierDangerIcon = cfg.Bind("Courier", "DangerIcon", true,
                "Show the red \"!\" over your pets when a monster is near. Only changes your own screen (also in the courier menu: MORE).");
            CourierDangerSound = cfg.Bind("Courier", "DangerSound", true,
                "Play the pets' alarm chirp when a monster comes near. Only changes what you hear (also in the courier menu: MORE).");
            // One-time bump of the pre-release default only; a changed value is kept.
            CourierCoinChance = BindFloat(cfg, "Courier", "CoinChancePerLevel", 0.30f, 0f, 1f,
                "HOST: chance that a gacha coin is hidden somewhere on a level.");
            // Runs after the bind on each Init. Mathf.Approximately allows for float rounding of
            // the parsed text, so only a stored value equal to 0.2 within that tolerance is raised
            // to 0.3. Every other stored value in the 0 to 1 range is left alone.
            if (Mathf.Approximately(CourierCoinChance.Value, 0.2f))
                CourierCoinChance.Value = 0.3f;
            // The bind has to come before the migration check below, which reads the loaded value.
            // Any stored key other than G is kept.
            CourierMenuKey = cfg.Bind("Courier", "MenuKey", KeyCode.C,
                "Opens the courier command menu. Arrow keys move, Enter/Right picks, Left goes back.");
            // One-time migration: pre-release builds shipped conflicting defaults,
            // so bind sites on the new default move the old one aside.
            if (CourierMenuKey.Value == KeyCode.G) CourierMenuKey.Value = KeyCode.C;
            // The carts switch keeps "Gear" as its older section. The cart tuning below lives in
            // the "Carts" section.
            CustomCartsEnabled = Module(cfg, "Gear", "CustomCartsEnabled", true, "CustomCarts",
                "Sell the Soul C.A.R.T. (small, souls only), the Wide C.A.R.T. and the Double-Decker C.A.R.T.");
            // The range tops out at 65000, so larger stored values are clamped down to that.
            SoulCartValueCap = BindInt(cfg, "Carts", "SoulCartValueCap", 65000, 1000, 65000,
                "Value of souls the Soul C.A.R.T. hatch can store, up to $65,000.");
            // Checked after the bind on every Init. A stored value of exactly 55000 is raised to
            // 65000, the top of the range. Any other value, including one already clamped into
            // range, is kept.
            if (SoulCartValueCap.Value == 55000)
                SoulCartValueCap.Value = 65000;
            // The width is clamped to 1 to 1.5. The length figure in the description is formatted
            // with InvariantCulture, so it shows "1.4" with a dot under any player locale.
            WideCartWidth = BindFloat(cfg, "Carts", "WideCartWidth", 1.25f, 1f, 1.5f,
                "How much wider the Wide C.A.R.T. is than the big C.A.R.T. (1.25 = 25% wider). Length is at least "
                + 1.4f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + "x, with extra length at lower widths to retain floor space. Above about 1.3 it may not fit through doorways. Applies after a game restart.");

            // Flamethrower damage per second is 1 to 500. The tick interval, fuel, range and cone
            // are bound right after it in the same section.
            FlameDamagePerSecond = BindInt(cfg, "Flamethrower", "DamagePerSecond", 24, 1, 500,
                "Damage per second dealt to every monster inside the flame, applied in small fast ticks.");
            FlameTickSeconds = BindFloat(cfg, "Flamethrower", "DamageTickSeconds", 0.25f, 0.1f, 2f,
                "Seconds between flame damage ticks. Smaller = smoother, more immediate damage.");
            FlameFuelSeconds = BindFloat(cfg, "Flamethrower", "FuelSeconds", 60f, 5f, 600f,
                "Seconds of continuous flame one full battery provides (used whether or not anything is hit).");
            FlameRange = BindFloat(cfg, "Flamethrower", "Range", 7f, 2f, 15f,
                "Flame reach in metres, in the direction the operator looks.");
            FlameConeAngle = BindFloat(cfg, "Flamethrower", "ConeHalfAngle", 30f, 5f, 80f,
                "Half-angle of the flame cone in degrees.");
            // The range includes 0, which its description reserves for using the Hauler limit.
            FlameCartValueCap = BindInt(cfg, "Flamethrower", "CargoValueCap", 25000, 0, 1000000,
                "Most loot value its storage box (the Hauler's storage system) holds; loot that would exceed it is refused. 0 = the Hauler's own limit.");
            // The minimum and maximum prices are each clamped to 1 to 5000 separately.
            FlameCartPriceMinK = BindInt(cfg, "Flamethrower", "ShopPriceMinK", 75, 1, 5000,
                "Lowest shop price, in K as the shop shows it (75 = $75K). Shop economy modifiers still apply on top.");
            FlameCartPriceMaxK = BindInt(cfg, "Flamethrower", "ShopPriceMaxK", 120, 1, 5000,
                "Highest shop price, in K as the shop shows it (120 = $120K).");
            StaffEnabled = Module(cfg, "Gear", "WizardStaffEnabled", true,
                "WizardStaff", "Sell the Wizard Staff (chain-lightning wand).");
            NetLauncherEnabled = Module(cfg, "Gear", "NetLauncherEnabled", true,
                "NetLauncher", "Sell the Net Launcher (roots a monster to the floor).");
            // GuaranteedStrength keeps "Shop" as its older section. The same section also holds
            // PriceScaleEnabled and the price scaling numbers bound later.
            GuaranteedStrengthEnabled = Module(cfg, "Shop", "GuaranteedStrength", true,
                "GuaranteedStrength", "When MoreStandsForShops is installed, the shop always offers at least one Strength (grab strength) upgrade, while the team can still buy it. Host setting.");
            ScreenEffectsEnabled = Module(cfg, "Screen Effects", "Enabled", true,
                "ScreenEffects", "When you are frozen, poisoned, sedated (tranquilized) or netted, show a themed frame around the screen edges and a status card at the left with a time bar. Local only.");
            // The costume set switches that follow all use "Cosmetics" as their older section,
            // each with its own old key.
            MascotCosmeticsEnabled = Module(cfg, "Cosmetics", "MascotsEnabled", true,
                "MascotCosmetics", "Add nine modular costume sets: Musketeer Cat, Bomb Bird, Talking Dog, Rabbid Mayhem, Jackal Warden, Panda Dojo, Penguin Captain, Hello Kitty and Chipmunk Hoodie. Tintable in the native cosmetics menu. Everyone needs the same mod version. Takes effect on restart.");
            // Plain string entry with an empty default, stored in "Cosmetics" next to the costume
            // switches.
            CostumeChannelColors = cfg.Bind("Cosmetics", "ChannelColors", "",
                "Your second and accent colours for the mod's costume parts (set with the MAIN / SECOND / ACCENT buttons on the game's colour page; saved here).");
            WingCosmeticsEnabled = Module(cfg, "Cosmetics", "WingsEnabled", true,
                "WingCosmetics", "Add three Rare back-wing cosmetics (Astral Night, Solar Seraph, Prism Chime) to the Body Top slot. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            SharkCosmeticsEnabled = Module(cfg, "Cosmetics", "PlushSharkEnabled", true,
                "SharkCosmetics", "Add the six-part Plush Shark set: hood (Hat), headphones (Ears), suit with dorsal fin (Body Top), tail (Body Bottom) and two fin sleeves (Arm Right, Arm Left). The blue plush takes the colour you pick in the cosmetics menu. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            SeerCosmeticsEnabled = Module(cfg, "Cosmetics", "SeerEnabled", true,
                "SeerCosmetics", "Add the Horned Seer set: a hood with crescent horns, chains, crystals and a blindfold (Hat), a black robe with a tattered green shawl and a deer-skull pauldron (Body Top), a long ragged robe with a green veil and crystal chains (Body Bottom) and bell sleeves (Arm Right, Arm Left). The green takes the colour you pick in the cosmetics menu. Takes effect on restart.");
            JesterCosmeticsEnabled = Module(cfg, "Cosmetics", "JesterEnabled", true,
                "JesterCosmetics", "Add the Card Jester set: a three-pointed hat with bells and playing cards (Hat), a smiling porcelain mask (Face Top), a red-and-black doublet with a ruff and peplum (Body Top), wide split trousers (Body Bottom) and puffed sleeves (Arm Right, Arm Left). The red takes the colour you pick in the cosmetics menu. Takes effect on restart.");
            BrideCosmeticsEnabled = Module(cfg, "Cosmetics", "BrideEnabled", true,
                "BrideCosmetics", "Add the Ghost Bride set: a blue rose crown with a tattered veil (Hat), a lace corset (Body Top), a long open satin skirt (Body Bottom), a blue arm and a skeleton arm (Arm Right, Arm Left), a skeleton leg and a blue leg in white boots (Leg Right, Leg Left) and a blue face, lips and jaw (Face Top, Face Bottom, Head Bottom). The lace and satin take the colour you pick in the cosmetics menu; skin, bone and the face keep their own colours. Takes effect on restart.");
            AngelCosmeticsEnabled = Module(cfg, "Cosmetics", "AngelEnabled", true,
                "AngelCosmetics", "Add the Mossy Stone Angel set: a stone veil with a moss crown (Hat), a stone robe with a ruffled collar, with or without tall folded stone wings (Body Top), a long draped robe with moss (Body Bottom) and ruffled sleeves (Arm Right, Arm Left). The stone takes the colour you pick in the cosmetics menu. Takes effect on restart.");
            MermaidCosmeticsEnabled = Module(cfg, "Cosmetics", "MermaidEnabled", true,
                "MermaidCosmetics", "Add the Pearl Mermaid set: a shell crown on long hair (Hat), a shell top with pearls (Body Top), a scale skirt with a fin veil (Body Bottom), fin cuffs with gloves (both arms) and shell boots (both legs). Every part recolours with the game's colour picker.");
            DruidCosmeticsEnabled = Module(cfg, "Cosmetics", "DruidEnabled", true,
                "DruidCosmetics", "Add the Grove Druid set: an antlered mossy hood with amber drops (Hat), a robe under a leaf mantle (Body Top), a leaf skirt with vines, a tabard and a flask (Body Bottom), bark bracers (both arms) and rooted boots (both legs). Every part recolours with the game's colour picker.");
            VampireCosmeticsEnabled = Module(cfg, "Cosmetics", "VampireEnabled", true,
                "VampireCosmetics", "Add the Night Count set: swept pale hair (Hat), a coat with a high collar, bat-wing cape, jabot and ruby (Body Top), striped breeches with a coffin charm (Body Bottom), ruffled sleeves (both arms) and buckled boots (both legs). Every part recolours with the game's colour picker.");
            DiverCosmeticsEnabled = Module(cfg, "Cosmetics", "DiverEnabled", true,
                "DiverCosmetics", "Add the Deep Diver set: a brass helmet with lit portholes (Hat), a canvas suit with an air tank (Body Top), breeches with a lantern and an anchor tabard (Body Bottom), sealed gloves (both arms) and weighted boots (both legs). Every part recolours with the game's colour picker.");
            ClockworkCosmeticsEnabled = Module(cfg, "Cosmetics", "ClockworkEnabled", true,
                "ClockworkCosmetics", "Add the Clockwork Toy set: an inventor's top hat with goggles and gears (Hat), a uniform with epaulettes and a wind-up key (Body Top), striped breeches under coat tails (Body Bottom), banded sleeves (both arms) and piston boots (both legs). Every part recolours with the game's colour picker.");
            GildedCosmeticsEnabled = Module(cfg, "Cosmetics", "GildedEnabled", true,
                "GildedCosmetics", "Add the Gilded Shadow set: a gold-trimmed hood (Hat), a corset with an open coat, spiked shoulders and a necklace (Body Top), a long open veil skirt over shorts with chains and moon pendants (Body Bottom), puff sleeves (Arm Right, Arm Left) and stockings with black boots, one dark and one cream (Leg Right, Leg Left). The brown fabric and the stockings take the colour you pick in the cosmetics menu. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            FairyCosmeticsEnabled = Module(cfg, "Cosmetics", "FairyEnabled", true,
                "FairyCosmetics", "Add the Petal Fairy set: a pink crop top with choker and flowers (Body Top), the same top with four glowing petal wings (Body Top), a wrap skirt over striped shorts (Body Bottom), off-shoulder sleeves (Arm Right, Arm Left) and striped stockings with slouch boots (Leg Right, Leg Left). The pink fabric, wings and stocking stripes take the colour you pick in the cosmetics menu. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            LegateCosmeticsEnabled = Module(cfg, "Cosmetics", "LegateEnabled", true,
                "LegateCosmetics", "Add the Legate set: a silver muscle cuirass with baldric and belt (Body Top), the same cuirass with a red mantle and long cape (Body Top), a war skirt of tooled leather strips (Body Bottom) and red leather bracers (Arm Right, Arm Left). The red cloth and leather take the colour you pick in the cosmetics menu. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            StarlightCosmeticsEnabled = Module(cfg, "Cosmetics", "StarlightEnabled", true,
                "StarlightCosmetics", "Add the seven-part Starlight Gown set: galaxy bodice with choker (Body Top), high-low skirt with lace hems and belt (Body Bottom), lace sleeves (Arm Right, Arm Left), thigh-high galaxy boots (Leg Right, Leg Left) and drop earrings (Ears). The galaxy fabric, its glowing stars, the lace and the gems take the colour you pick in the cosmetics menu. Everyone in the lobby needs this setting to see them. Takes effect on restart.");
            // Net launcher tuning: root seconds 1 to 30, and break chance per second 0 to 1.
            NetSeconds = BindFloat(cfg, "Net Launcher", "RootSeconds", 5f, 1f, 30f,
                "How long a net pins a monster to the floor. It can still turn and attack anyone in reach.");
            NetBreakChance = BindFloat(cfg, "Net Launcher", "BreakChancePerSecond", 0.12f, 0f, 1f,
                "Chance each second that the monster tears the net and breaks free early (0.12 = about 45% over 5 seconds).");
            NetShots = BindInt(cfg, "Net Launcher", "Shots", 8, 1, 20,
                "Nets per full battery (one battery bar per net).");
            // The staff tuning block uses the "Wizard Staff" section. Damage is 1 to 1000, and the
            // range and chain range are 1 to 20 m.
            StaffDamage = BindInt(cfg, "Wizard Staff", "BoltDamage", 75, 1, 1000,
                "Total lightning damage per bolt, split evenly between the monsters it strikes (75 = 75 to one, 38 + 37 to two, 25 each to three).");
            StaffRange = BindFloat(cfg, "Wizard Staff", "Range", 5f, 1f, 20f,
                "How far (metres) the first bolt reaches from the staff tip.");
            StaffShockSeconds = BindFloat(cfg, "Wizard Staff", "ShockSeconds", 4f, 0f, 15f,
                "Everything a bolt strikes is shocked this long: players move 50% slower and recover stamina half as fast; monsters move 50% slower and deal 25% less damage. 0 turns it off.");
            // Clamped to 0 to 100. At 0 the description keeps only the shock effect.
            StaffPlayerDamagePercent = BindFloat(cfg, "Wizard Staff", "PlayerDamagePercent", 30f, 0f, 100f,
                "A bolt aimed straight at a teammate strikes them (and chains to nearby players) for this share of its damage. 0 = shock only, no damage.");
            // At least 1 target, including the first, and at most 10.
            StaffMaxTargets = BindInt(cfg, "Wizard Staff", "MaxTargets", 3, 1, 10,
                "Most monsters one bolt can strike, including the first (the chain jumps to the nearest unstruck monster).");
            StaffChainRange = BindFloat(cfg, "Wizard Staff", "ChainRange", 5f, 1f, 20f,
                "Farthest jump (metres) from one struck monster to the next.");
            StaffAimAngle = BindFloat(cfg, "Wizard Staff", "AimAssistAngle", 20f, 0f, 60f,
                "If the aim line misses, the bolt still finds a monster within this many degrees of it (0 = exact aim only).");
            StaffCharges = BindInt(cfg, "Wizard Staff", "Charges", 8, 1, 20,
                "Bolts per full battery (one battery bar per bolt).");
            // The circlet switch moves into "Modules". Its scale entry is moved separately just
            // below, because its new home is the "Ping" section, not "Modules".
            CircletEnabled = Module(cfg, "Cosmetics", "WingedCircletEnabled", true,
                "WingedCirclet", "Player ping marker: when someone pings a player, a floating winged circlet appears above that player's head for the length of the ping, coloured to match the player's own colour (black, cyan, yellow, green, white, purple or red). Not a cosmetic and not always shown. Local visuals only: each player can turn it off for themselves.");
            // The scale entry moved from Cosmetics to Ping: an old Cosmetics value is
            // carried over once, unless a Ping value is already in the file.
            var circletOrphans = Orphans(cfg);
            // The check has to happen before BindFloat. Binding consumes a matching orphan, so
            // afterwards the Ping key would always look absent and the old Cosmetics value would
            // overwrite it on every load.
            var circletNewKey = new ConfigDefinition("Ping", "WingedCircletScale");
            // True when the file already contains the new Ping key. That means the move has
            // already happened, or the player set the new key, so the old value must not win.
            bool circletAlreadyBound = circletOrphans != null && circletOrphans.ContainsKey(circletNewKey);
            // Clamped to 0.5 to 2. With a value of 1 the circlet stays at its default size.
            CircletScale = BindFloat(cfg, "Ping", "WingedCircletScale", 1f, 0.5f, 2f,
                "Size of the winged circlet shown above a pinged player (1 = default).");
            // The old value is copied only when the Ping key was missing from the file and a
            // Cosmetics value exists. Example: the file holds only "Cosmetics/WingedCircletScale =
            // 1.5", so the entry becomes 1.5.
            if (!circletAlreadyBound && circletOrphans != null
                && circletOrphans.TryGetValue(new ConfigDefinition("Cosmetics", "WingedCircletScale"), out string viaOldKey))
            {
                // The text goes through the entry's own parsing and range, so an old value of 3
                // ends up clamped to 2.
                CircletScale.SetSerializedValue(viaOldKey);
            }
            IceBlockEnabled = Module(cfg, "Cosmetics", "IceBlockEnabled", true,
                "IceBlock", "Monsters frozen by the Ice Pistol are encased in a see-through block of ice with crystal shards, cold mist and frost sparkles. Local visuals only.");
            HeroAuraEnabled = Module(cfg, "Cosmetics", "HeroAuraEnabled", true,
                "HeroAura", "Give enemy souls a red-purple aura (soft halo, light rays, sparkles and a light) while a ping is on the soul. Local visuals only. Applies on game restart.");
            UpgradesListScaleEnabled = Module(cfg, "HUD", "UpgradesListScaleEnabled", true,
                "UpgradesListScale", "Shrink the native UPGRADES list (names and level numbers together) just enough to fit on screen when a modded run has more upgrades than fit. Short lists stay full size. Local only.");

            // The fail vote and host controls are Modules with "Run" as their older section.
            FailVoteEnabled = Module(cfg, "Run", "FailVoteEnabled", true,
                "FailVote", "When everyone dies on a level, vote for 15 seconds: [1] restart the level or [2] a random map, instead of going to the death arena. Closes early when everyone has voted; a tie or no votes restarts. HOST-SIDE.");
            HostRunControlsEnabled = Module(cfg, "Run", "HostRunControlsEnabled", true,
                "HostRunControls", "Host-only Esc menu buttons: RESTART LEVEL (on levels) and RETURN TO LOBBY (keeps everyone together; saves first in the shop). Both ask for a second click.");
            // A plain Bind rather than Module, so this switch stays in the "Run" section and has
            // no "Modules" counterpart.
            PlayerRestartVoteEnabled = cfg.Bind("Run", "PlayerRestartVoteEnabled", true,
                "Any player can call a 20-second vote from the Esc menu on a level: [1] restart this map, [2] a random map, [3] keep playing. The level restarts only if more than half of all players vote for a restart; one vote a minute. The host's setting decides (a player who turns it off also hides the button for themself).");
            // Hands the same ConfigFile to the testing helper so its entries are written into this
            // file at this point in the binding order.
            IncreaseHardMod.Testing.TestShortcuts.Bind(cfg);

            LateJoinEnabled = Module(cfg, "Late Join", "Enabled", true,
                "LateJoin", "Host keeps the room/lobby joinable during a run/shop/truck (REPO normally seals it at run start) and re-syncs mod state to anyone who connects mid-game.");

            PingEnabled = Module(cfg, "Ping", "Enabled", true,
                "Ping", "Enable the ping system: press the ping key to mark what you're looking at for the whole team.");
            PingUnderglowEnabled = Module(cfg, "Ping", "UnderglowEnabled", true,
                "PingUnderglow", "Pinged loot, items, carts and other physical objects get a neon underglow in the ping colour: coloured light on the floor beneath them for as long as the ping lasts. Local visuals only.");

            ItemUnstuckEnabled = Module(cfg, "Item Unstuck", "Enabled", true,
                "ItemUnstuck", "Master switch for the valuable safety-net features (relocate stuck loot, invulnerable-until-grab, undamaged-value HUD). The relocate/invuln parts are HOST-SIDE (computed by the host).");

            ChallengesEnabled = Module(cfg, "Challenges", "Enabled", true,
                "Challenges", "Run levels may get a challenge shrine: crouch on it to start a timed challenge (wisp escort, target practice, hunt, cull or smash). Winning gives a skill point for everyone, an upgrade or a cosmetic box. Host-side.");

            LootSafetyNetEnabled = Module(cfg, "Loot Safety Net", "Enabled", true,
                "LootSafetyNet", "Host-side: while an extraction point is open and the loot the team can reach is not enough to fill it, spawn more (replaces the game's own top-up, which also counts loot nobody can reach). Everyone gets a notice.");

            // The spectator map entries come from their own binder. The three results are copied
            // into fields so the rest of the mod reads them through ModConfig.
            var spectatorMap = SpectatorMapConfig.Bind(cfg);
            SpectatorMapEnabled = spectatorMap.Enabled;
            SpectatorMapHoldKey = spectatorMap.HoldKey;
            SpectatorMapScreenFraction = spectatorMap.ScreenFraction;

            RoundResultsEnabled = Module(cfg, "Round Results", "Enabled", true,
                "RoundResults", "After each level show an MVP / OOPS CHAMP screen with per-player stats: loot broken, loot delivered, deaths and revives. Stats are recorded by the host, so the host must run this mod for the board to appear.");

            MapVoteEnabled = Module(cfg, "Map Vote", "Enabled", true,
                "MapVote", "While in the truck lobby, let players vote on the next map from a few random candidates. Whatever is leading when the truck departs is used instead of the game's random pick. Vote with the number keys (or the on-screen buttons). If nobody votes, the game's normal random selection is used, so this is harmless when ignored. HOST-SIDE: the host applies the winning map and syncs it to everyone normally.");

            // The description is joined from three literals. There is no tuning beyond the single
            // switch here.
            AutoBackupEnabled = Module(cfg, "Auto Backup Saves", "Enabled", true,
                "AutoBackup", "Create extra snapshots when REPO would delete a run. Snapshots are never pruned. " +
                "The original checkpoint is always protected, even if this module is disabled. " +
                "Legacy KeepSaveLoadable and MaxBackupsPerSave settings are ignored.");
            // The voice recovery switch moves to "Modules". The diagnostics flag and the recovery
            // key in the same old section are bound in Init after this method returns.
            VoiceRecoveryEnabled = Module(cfg, "Voice Recovery", "Enabled", true,
                "VoiceRecovery", "Retry failed local microphone capture up to three times per voice object. Does not override mute or push-to-talk. Restarts voice streams after audio device changes.");
            InventorySlotsEnabled = Module(cfg, "Player Upgrades", "InventorySlotsEnabled", true,
                "InventorySlots", "Sell Inventory Slot upgrades: +1 slot per level, up to seven total slots (four upgrade levels). Requires PlayerUpgrades and REPOLib.");
            // More Players, Shop Price Scale and Shopping List are the switches that default to
            // off. MaxPlayers and the price numbers are bound later in Init.
            MorePlayersEnabled = Module(cfg, "More Players", "Enabled", false,
                "MorePlayers", "Raise the room's max player count above REPO's default of 6. HOST-SIDE: the host's value defines the room cap; joiners don't need this on. Everyone in the lobby should still run the mod to avoid desync.");
            ShopPriceScaleEnabled = Module(cfg, "Shop", "PriceScaleEnabled", false,
                "ShopPriceScale", "Scale shop item prices up with the number of players, so bigger lobbies (which earn more) still feel expensive. HOST-SIDE: prices are computed by the host and synced.");
            ShoppingListEnabled = Module(cfg, "Shopping List", "Enabled", false,
                "ShoppingList", "While in the shop, show a panel listing everything in the cart (yours and your friends'): quantity, name and summed price per item, colour-coded by item type, with a running total vs. your team's currency.");
            LevelInfoEnabled = Module(cfg, "Level Info", "Enabled", true,
                "LevelInfo", "Show a panel on the right side of the screen that logs each level change (run number + name, plus any rolled surprise modifiers).");
            ServerInfoEnabled = Module(cfg, "Server Info", "Enabled", true,
                "ServerInfo", "Show a passive overlay in the lobby/menu with the current Photon region, ping, room code and player count. Reads connection state only — never opens sockets, so it's safe on the main menu.");
        }

        /// <summary>Module toggles live in one section; an entry orphaned by the old sections still seeds its value once.</summary>
        private static ConfigEntry<bool> Module(ConfigFile cfg, string oldSection, string oldKey, bool def, string key, string desc)
        {
            // Every switch made by Module lives in the shared "Modules" section. The key
            // parameter, not oldKey, decides its name there.
            var definition = new ConfigDefinition("Modules", key);
            // Taken before the bind. Binding the new key removes it from the orphan table, so a
            // check done afterwards could not tell whether the file already had it.
            var orphans = Orphans(cfg);
            // True when the file already holds the new Modules key. In that case its own value
            // stands and the old section is ignored.
            bool alreadyBound = orphans != null && orphans.ContainsKey(definition);
            // Uses a description without a range, so the entry accepts any bool.
            ConfigEntry<bool> entry = cfg.Bind("Modules", key, def, new ConfigDescription(desc));
            // Seeds the value once, from the old section, when the new key was missing. Example:
            // the file has "[Drones] Enabled = false" and no "[Modules] Drones", so alreadyBound
            // is false and the entry becomes false. On later loads the new key is in the file and
            // this step is skipped.
            if (!alreadyBound && orphans != null && orphans.TryGetValue(
                    new ConfigDefinition(oldSection, oldKey), out string? serialized))
                entry.SetSerializedValue(serialized);
            // Returns the bound entry whether or not a value was carried over.
            return entry;
        }

        /// <summary>
        /// Wraps ConfigFile.OrphanedEntries. That table holds entries read from the file that no
        /// Bind call has claimed yet, mapped to their raw text values.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
            => cfg.OrphanedEntries;

        /// <summary>
        /// Binds the whole configuration against cfg. It must be called before any field here or
        /// HealthMaxForEnemy is used, since until then every entry field is null and reading one
        /// throws NullReferenceException.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Comes first so the module switches exist, and their old-section values are moved in,
            // before the remaining entries are bound.
            BindModules(cfg);
            // Plain boolean with a default of off, in the same "Voice Recovery" section the voice
            // module switch came from.
            NetworkDiagnosticsEnabled = cfg.Bind("Voice Recovery", "NetworkDiagnostics", false,
                "Log actual Photon room RTT, jitter and cumulative reliable resends once per minute. Does not change transport or region.");
            // Defaults to F9. The combination with Left Ctrl is described in the entry text.
            AudioRecoveryKey = cfg.Bind("Voice Recovery", "RecoveryKey", KeyCode.F9,
                "Hold Left Ctrl and press this key to reset Unity audio and restart voice streams locally. Briefly interrupts sound. None disables the shortcut.");
            // ---- General ----
            RampStartLevel = cfg.Bind("General", "RampStartLevel", 4,
                new ConfigDescription(
                    "Completed-level offset for the difficulty ramp. The first boost lands on the first completed level after RampStartLevel, then one more every RampLevelsPerStep levels (start 1, step 3: boosts at 2, 5, 8 completed levels). With start 4 and step 1, the first boost is at 5 completed levels (the sixth playable level).",
                    new AcceptableValueRange<int>(0, 30)));

            // Uses ConfigDescription with AcceptableValueRange directly instead of BindInt, which
            // has the same clamping effect.
            RampLevelsPerStep = cfg.Bind("General", "RampLevelsPerStep", 1,
                new ConfigDescription(
                    "How many levels of depth make up ONE difficulty step. 1 = stats grow every level; 2 = stats step up only every 2nd level past the start (stretches the ramp).",
                    new AcceptableValueRange<int>(1, 10)));

            // ---- Enemy HP ----
            EnemyHealthPerLevel = cfg.Bind("Enemies", "HealthPerLevel", 0.15f,
                new ConfigDescription(
                    "Extra enemy max HP per level past the ramp start. 0.15 = +15% per level (cumulative, additive).",
                    new AcceptableValueRange<float>(0f, 2f)));

            // The global health cap has a 1 to 20 range. HealthMaxForEnemy falls back to it when a
            // name has no per-enemy override.
            EnemyHealthMax = cfg.Bind("Enemies", "HealthMaxMultiplier", 3f,
                new ConfigDescription(
                    "Global upper cap on the depth HP multiplier, before level surprises. Per-enemy overrides take precedence. 3.0 = at most 3x native HP from the depth ramp.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // No range, and tagged with HideFromRepoConfig through the description tags. Parsing
            // and validation happen in RebuildPerEnemyCaps, which drops any part that does not
            // parse to a finite cap of at least 1.
            EnemyHealthMaxPerEnemy = cfg.Bind("Enemies", "HealthMaxPerEnemy", "Elsa:1.75, Loom:1.75, Trudge:2.25",
                new ConfigDescription(
                    "Per-enemy HP cap overrides. Format: 'Name:multiplier, Name:multiplier'. Names match EnemyParent.enemyName (case-insensitive). A cap of 1 EXCLUDES that enemy from HP scaling. Defaults: Elsa and Loom up to x1.75, Trudge up to x2.25. Unlisted enemies use HealthMaxMultiplier. Enable LogEnemyNames to see exact names.",
                    null, HideFromRepoConfig));

            // Default true, and bound without a range.
            LogEnemyNames = cfg.Bind("Enemies", "LogEnemyNames", true,
                "Log each enemy's internal name the first time it spawns, so you can tune HealthMaxPerEnemy.");

            // ---- Enemy damage ----
            EnemyDamagePerLevel = cfg.Bind("Enemies", "DamagePerLevel", 0.1f,
                new ConfigDescription(
                    "Extra enemy attack damage per level past the ramp start. 0.10 = +10% per level.",
                    new AcceptableValueRange<float>(0f, 2f)));

            // Damage cap range 1 to 20. The per-level rate bound just above it is 0 to 2.
            EnemyDamageMax = cfg.Bind("Enemies", "DamageMaxMultiplier", 3f,
                new ConfigDescription(
                    "Upper cap on the enemy damage multiplier.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // ---- Enemy speed ----
            EnemySpeedPerLevel = cfg.Bind("Enemies", "SpeedPerLevel", 0.06f,
                new ConfigDescription(
                    "Extra enemy movement speed per level past the ramp start. 0.06 = +6% per level.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The speed cap's upper bound of 4 is lower than the other caps.
            EnemySpeedMax = cfg.Bind("Enemies", "SpeedMaxMultiplier", 1.25f,
                new ConfigDescription(
                    "Upper cap on the enemy speed multiplier. Keep modest; too high makes enemies uncatchable/janky.",
                    new AcceptableValueRange<float>(1f, 4f)));

            // ---- Enemy respawn ----
            EnemyRespawnFasterPerLevel = cfg.Bind("Enemies", "RespawnFasterPerLevel", 0.08f,
                new ConfigDescription(
                    "How much shorter the enemy respawn wait gets per level. 0.08 = -8% wait per level.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // The floor's lower bound of 0.05 keeps this multiplier above zero.
            EnemyRespawnMinFactor = cfg.Bind("Enemies", "RespawnMinFactor", 0.3f,
                new ConfigDescription(
                    "Floor for the respawn-wait multiplier. 0.3 = respawn wait never drops below 30% of vanilla.",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            // ---- Quota ----
            QuotaPerLevel = cfg.Bind("Quota", "QuotaPerLevel", 0.1f,
                new ConfigDescription(
                    "Extra extraction quota per level past the ramp start. 0.10 = +10% per level.",
                    new AcceptableValueRange<float>(0f, 2f)));

            // Quota cap, range 1 to 20.
            QuotaMax = cfg.Bind("Quota", "QuotaMaxMultiplier", 5f,
                new ConfigDescription(
                    "Upper cap on the quota multiplier.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // The 0.1 to 1 range means the quota ceiling is at most all of the level's loot value.
            QuotaMaxLootFraction = cfg.Bind("Quota", "QuotaMaxLootFraction", 0.9f,
                new ConfigDescription(
                    "Quota can never exceed this fraction of the total loot value on the level (keeps levels beatable). 0.9 = at most 90%.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            // ---- Modifier tuning (the knobs the gimmicks read) ----
            FragileLootFactor = cfg.Bind("Modifier Tuning", "FragileLootFactor", 2.0f, new ConfigDescription(
                "FragileLoot: multiplies loot fragility. >1 = breaks more easily. 2.0 = twice as fragile.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // Same range as FragileLootFactor. Only the default sits below 1.
            ProtectedLootFactor = cfg.Bind("Modifier Tuning", "ProtectedLootFactor", 0.4f, new ConfigDescription(
                "ProtectedLoot: multiplies loot fragility. <1 = harder to break. 0.4 = 60% less fragile.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            HeavyLootFactor = cfg.Bind("Modifier Tuning", "HeavyLootFactor", 1.75f, new ConfigDescription(
                "HeavyLoot: multiplies loot mass. >1 = heavier.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            LightLootFactor = cfg.Bind("Modifier Tuning", "LightLootFactor", 0.5f, new ConfigDescription(
                "LightLoot: multiplies loot mass. <1 = lighter.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // Mass entries share a 0.1 to 50 range, so neither can be set to zero or a negative
            // mass.
            LightMonsterMaxMass = cfg.Bind("Modifier Tuning", "LightMonsterMaxMass", 3f, new ConfigDescription(
                "LightMonsters: cap every monster's mass at this value, including late spawns. A held monster stops fighting the grab so one player without Strength upgrades can lift it. Frozen monsters remain unliftable.",
                new AcceptableValueRange<float>(0.1f, 50f)));
            HeavyMonsterMinMass = cfg.Bind("Modifier Tuning", "HeavyMonsterMinMass", 7f, new ConfigDescription(
                "HeavyMonsters: raise every monster's mass to at least this value (heavier = harder to move).",
                new AcceptableValueRange<float>(0.1f, 50f)));
            // Multiplies soul value only, in a 0.1 to 10 range, according to the description.
            BiggerSoulDropsFactor = cfg.Bind("Modifier Tuning", "BiggerSoulDropsFactor", 2.0f, new ConfigDescription(
                "BiggerSoulDrops: multiplies the money value of each enemy soul drop. 2.0 = each drop worth twice as much. Does not change drop count.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // The pit factor is the only modifier tuning float whose range includes 0, which would
            // mean no pit chip damage.
            MonsterPitDamageFactor = cfg.Bind("Modifier Tuning", "MonsterPitDamageFactor", 0.5f, new ConfigDescription(
                "MonstersPitTanky: multiplies death-pit chip damage dealt to monsters (moon 2+). 0.5 = monsters take half pit damage. Instant-kill pits on early moons are unaffected.",
                new AcceptableValueRange<float>(0f, 5f)));
            // Integer from 0 to 10 extra cubes for each cube the game places.
            ExtraGachaCubesPerSpawn = cfg.Bind("Modifier Tuning", "ExtraGachaCubesPerSpawn", 1, new ConfigDescription(
                "MoreGachaCubes: how many additional cosmetic 'gacha' cubes to spawn per cube the game would normally place. Capped by the level's available spawn spots. 1 = roughly double.",
                new AcceptableValueRange<int>(0, 10)));
            DangerousLootDamageFactor = cfg.Bind("Modifier Tuning", "DangerousLootDamageFactor", 2.0f, new ConfigDescription(
                "DangerousLoot: multiplies the damage hazardous valuables (cursed dolls, radioactive cups, barrels, saws, etc.) deal to players. 2.0 = double damage.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            SoulsExplodeHarderFactor = cfg.Bind("Modifier Tuning", "SoulsExplodeHarderFactor", 2.0f, new ConfigDescription(
                "SoulsExplodeHarder: multiplies the player damage of enemy-soul explosions (moon 4+). 2.0 = double explosion damage.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // Chance 0 to 1. With the maximum reflect (0 to 0.5) below, the description has each
            // thorny monster roll between a third of the maximum and the maximum: at 0.10 that is
            // about 0.033 to 0.10.
            ThornyMonstersChance = cfg.Bind("Modifier Tuning", "ThornyMonstersChance", 0.5f, new ConfigDescription(
                "ThornyMonsters: chance that each monster on the level has thorns. 0.5 = about half of them.",
                new AcceptableValueRange<float>(0f, 1f)));
            ThornyMonstersMaxReflect = cfg.Bind("Modifier Tuning", "ThornyMonstersMaxReflect", 0.10f, new ConfigDescription(
                "ThornyMonsters: the most of a melee hit a thorny monster reflects to the attacker. Each thorny monster rolls between a third of this and this.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            // The 0 to 6 range caps the count at the six pickups the SpreadUpgrades text promises.
            SpreadUpgradesCount = cfg.Bind("Modifier Tuning", "SpreadUpgradesCount", 3, new ConfigDescription(
                "SpreadUpgrades: at most six pickups across the entire map. Submit them with a successful quota to receive them in the next truck.",
                new AcceptableValueRange<int>(0, 6)));
            // Box count is 1 to 8, so with the modifier active at least one box is asked for.
            MysteryBoxCount = cfg.Bind("Modifier Tuning", "MysteryBoxCount", 3, new ConfigDescription(
                "MysteryBoxes: how many mystery boxes are placed across the map. They use navigation points, never valuable spawn spots. Each box accepts one soul.",
                new AcceptableValueRange<int>(1, 8)));
            // The minimum range is 1000 to 100000 and the maximum range is 1000 to 200000. The
            // binding does not check the pair against each other.
            MysteryBoxMoneyMin = cfg.Bind("Modifier Tuning", "MysteryBoxMoneyMin", 3000, new ConfigDescription(
                "MysteryBoxes: smallest money prize in dollars, before depth scaling. Paid to the team wallet in whole $1K.",
                new AcceptableValueRange<int>(1000, 100000)));
            MysteryBoxMoneyMax = cfg.Bind("Modifier Tuning", "MysteryBoxMoneyMax", 9000, new ConfigDescription(
                "MysteryBoxes: largest money prize in dollars, before depth scaling (deeper levels pay a little more).",
                new AcceptableValueRange<int>(1000, 200000)));
            // The weights are bound in the order upgrade, money, costume, then weapon after the
            // costume reward switch. Each has a 0 to 100 range.
            MysteryBoxWeightUpgrade = cfg.Bind("Modifier Tuning", "MysteryBoxWeightUpgrade", 35,
                new ConfigDescription("MysteryBoxes: relative chance of a random upgrade pickup (maxed upgrades are skipped).",
                    new AcceptableValueRange<int>(0, 100)));
            MysteryBoxWeightMoney = cfg.Bind("Modifier Tuning", "MysteryBoxWeightMoney", 30,
                new ConfigDescription("MysteryBoxes: relative chance of a money prize.",
                    new AcceptableValueRange<int>(0, 100)));
            MysteryBoxWeightCostume = cfg.Bind("Modifier Tuning", "MysteryBoxWeightCostume", 15,
                new ConfigDescription("MysteryBoxes: relative chance of a costume piece: every player unlocks one of the mod's costume parts they don't own yet.",
                    new AcceptableValueRange<int>(0, 100)));
            // Plain boolean placed in the "Quests" section even though it sits among the modifier
            // tuning binds.
            CostumeRewardsEnabled = cfg.Bind("Quests", "CostumeRewardsEnabled", true,
                "Costume pieces as rewards: challenge shrines, mystery boxes, special contracts and rank A+ quests can give every player one of the mod's costume parts they don't own yet (a Rare cosmetic token once they own them all).");
            MysteryBoxWeightWeapon = cfg.Bind("Modifier Tuning", "MysteryBoxWeightWeapon", 35,
                new ConfigDescription("MysteryBoxes: relative chance of a weapon or grenade that only exists on this level (it is not added to your saved items).",
                    new AcceptableValueRange<int>(0, 100)));
            // No range, and tagged with HideFromRepoConfig. The empty default means any upgrade,
            // according to the description.
            SpreadUpgradesAllowed = cfg.Bind("Modifier Tuning", "SpreadUpgradesAllowed", "",
                new ConfigDescription(
                    "SpreadUpgrades: comma-separated list of upgrade item names allowed to be scattered (case-insensitive, substring match against the item's internal name). Empty = any upgrade. Enable LogSpreadUpgradeNames to print the exact names to the log.",
                    null, HideFromRepoConfig));
            LogSpreadUpgradeNames = cfg.Bind("Modifier Tuning", "LogSpreadUpgradeNames", false,
                "Log the internal names of all upgrade items the first time a SpreadUpgrades level generates, so you can fill in SpreadUpgradesAllowed.");
            // Plain boolean with a default of true.
            AutoReviveAtCar = cfg.Bind("Modifier Tuning", "AutoReviveAtCar", true,
                "AutoRevive: bring the auto-revived player back at the level's spawn point (the truck/car drop-off) and fully heal them, instead of reviving them on the spot where they died. Still only one auto-revive per player per level.");
            // Timer start 30 to 1800 s. The kill bonus and death penalty below are 0 to 300 s, and
            // the quota bonus 0 to 600 s.
            LevelTimerSeconds = BindFloat(cfg, "Modifier Tuning", "LevelTimerStartSeconds", 420f, 30f, 1800f,
                "LevelTimer: starting countdown in seconds. When it hits 0 the level restarts and rerolls to a fresh layout (progress is not lost, the level is just regenerated).");
            LevelTimerKillBonus = BindFloat(cfg, "Modifier Tuning", "LevelTimerKillSeconds", 60f, 0f, 300f,
                "LevelTimer: seconds added to the clock for each enemy killed.");
            LevelTimerDeathPenalty = BindFloat(cfg, "Modifier Tuning", "LevelTimerDeathPenalty", 30f, 0f, 300f,
                "LevelTimer: seconds removed from the clock each time a player dies.");
            LevelTimerQuotaBonus = BindFloat(cfg, "Modifier Tuning", "LevelTimerQuotaSeconds", 120f, 0f, 600f,
                "LevelTimer: seconds added when an extraction point's quota is completed.");

            // Defaults to KeyCode.Mouse2, the middle mouse button. Key entries accept any KeyCode.
            PingKey = cfg.Bind("Ping", "PingKey", KeyCode.Mouse2,
                "Key/button to place a ping on whatever you're aiming at (default: middle mouse).");
            // Ping reach 5 to 200 m, duration 1 to 30 s, marker scale 0.5 to 2.5, volume 0 to 1.
            PingMaxDistance = BindFloat(cfg, "Ping", "MaxDistance", 60f, 5f, 200f,
                "Maximum distance the ping raycast reaches. Beyond this a ping is placed in mid-air along your aim.");
            PingDurationSeconds = BindFloat(cfg, "Ping", "DurationSeconds", 4f, 1f, 30f,
                "How long a ping marker stays visible (seconds).");
            PingMarkerScale = BindFloat(cfg, "Ping", "MarkerScale", 1f, 0.5f, 2.5f,
                "Scale of the large cyan location ring and arrow. Object silhouettes retain their actual size.");
            PingSoundVolume = BindFloat(cfg, "Ping", "SoundVolume", 0.28f, 0f, 1f,
                "Volume of distinct target-type ping cues through the game's mixer. 0 mutes ping sounds.");

            // Per-player location ping cap, 1 to 20.
            MaxLocationPings = BindInt(cfg, "Ping", "MaxLocationPings", 3, 1, 20,
                "Maximum live Location pings a single player can have at once (needs the 'Ping Anywhere' upgrade). Placing more drops your oldest.");
            // Global marker cap, 1 to 20. Both caps default to 3.
            MaxActivePings = BindInt(cfg, "Ping", "MaxActivePings", 3, 1, 20,
                "Global anti-flood cap: the most ping markers shown on screen at once (across all players). Placing more drops the oldest.");

            // The relocation switch and the invulnerability switch below are plain booleans. The
            // settle time between them is clamped to 2 to 60 s.
            ValuableRelocateStuck = cfg.Bind("Item Unstuck", "RelocateStuck", true,
                "Recover valuables embedded in geometry or wedged in a frame while a player tries to pull them free. Uses a collision-checked nearby position or a validated previous safe spot. Host-side.");
            ValuableStuckSeconds = BindFloat(cfg, "Item Unstuck", "StuckSeconds", 6f, 2f, 60f,
                "Seconds an embedded valuable must remain settled, or a wedged valuable must resist a sustained grab, before a recovery is attempted.");
            ValuableInvulnerableUntilGrab = cfg.Bind("Item Unstuck", "InvulnerableUntilGrab", true,
                "Valuables take no damage / lose no value until a player grabs them for the first time (uses the game's own indestructible flag). Host-side.");

            // A float percent, 0 to 100. The default of 100 gives a shrine on every run level.
            ChallengeChancePercent = BindFloat(cfg, "Challenges", "ShrineChancePercent", 100f, 0f, 100f,
                "Chance that a run level gets a challenge shrine.");

            // Loot safety net tuning: distance 0 to 60 m, spawns per top-up 1 to 100, plus two
            // plain boolean flags.
            LootSafetyMinPlayerDistance = BindFloat(cfg, "Loot Safety Net", "MinPlayerDistance", 20f, 0f, 60f,
                "New loot prefers spawn spots at least this far (metres) from every player, like the game's own top-up. Closer spots are used only when no far spot is free.");
            LootSafetyMaxSpawns = BindInt(cfg, "Loot Safety Net", "MaxSpawnsPerTopUp", 25, 1, 100,
                "Most valuables one top-up may spawn.");
            LootSafetyRevealOnMap = cfg.Bind("Loot Safety Net", "RevealOnMap", true,
                "Mark the new loot on the map right away so players can find it.");
            LootSafetyLog = cfg.Bind("Loot Safety Net", "DiagnosticLog", true,
                "While an extraction point is open, log the loot count against its goal about once a minute, plus every top-up and the loot it did not count.");

            // Plain boolean in "Quests", not a Module.
            QuestsEnabled = cfg.Bind("Quests", "Enabled", true,
                "Enable the quest progression layer: each run level offers 2-3 team quests plus a personal quest, scaled to team size / day / your contract rank. Completing quests advances your rank (F..SSS) and pays money or upgrade items. Team quests are rolled by the host and synced to everyone.");
            QuestPeekKey = cfg.Bind("Quests", "PeekKey", KeyCode.J,
                "Press this key to show/hide the quest tracker (default J). Quests are shown by default; your choice is kept between levels.");
            // The minimum and maximum team quest counts are each clamped to 1 to 5 on their own.
            QuestsPerLevelMin = BindInt(cfg, "Quests", "QuestsPerLevelMin", 2, 1, 5,
                "Minimum number of TEAM quests offered per level.");
            QuestsPerLevelMax = BindInt(cfg, "Quests", "QuestsPerLevelMax", 3, 1, 5,
                "Maximum number of TEAM quests offered per level.");
            // The lower ranks share this single count (1 to 100). The three top steps below each
            // use their own count from 1 to 500.
            QuestCompletionsPerRank = BindInt(cfg, "Quests", "CompletionsPerRank", 10, 1, 100,
                "How many quest completions advance your contract rank by one for the LOWER ranks (F->E->D->C->B->A). 10 = ten quests per step. The top ranks use their own larger requirements below.");
            QuestCompletionsAtoS = BindInt(cfg, "Quests", "CompletionsAtoS", 40, 1, 500,
                "How many quest completions are required to advance from rank A to rank S.");
            QuestCompletionsStoSS = BindInt(cfg, "Quests", "CompletionsStoSS", 42, 1, 500,
                "How many quest completions are required to advance from rank S to rank SS.");
            QuestCompletionsSStoSSS = BindInt(cfg, "Quests", "CompletionsSStoSSS", 50, 1, 500,
                "How many quest completions are required to advance from rank SS to rank SSS.");
            // Money base runs from 0 to 1000000. Its description scales it with team size, day and
            // rank.
            QuestMoneyBase = BindInt(cfg, "Quests", "MoneyRewardBase", 3000, 0, 1000000,
                "Base money reward for a quest at rank F / one player. It scales up with team size (+25% per extra player), day, and rank.");
            // Skill points per quest and the high-rank variant are each 0 to 10.
            QuestSkillPoints = BindInt(cfg, "Quests", "SkillPointReward", 1, 0, 10,
                "Skill points every finished quest gives on top of its normal reward. Team quests give them to every player, personal quests to you. 0 = none.");
            QuestSkillPointsHighRank = BindInt(cfg, "Quests", "SkillPointRewardSSPlus", 2, 0, 10,
                "Skill points a finished quest gives at contract rank SS and SSS instead.");
            // Both chances are fractions from 0 to 1.
            QuestSkillPointChance = BindFloat(cfg, "Quests", "SkillPointChance", 0.35f, 0f, 1f,
                "Chance that a quest comes with skill points at rank F; +5% per contract rank, at most 75%. Funny quests and contracts never give points.");
            QuestContractChance = BindFloat(cfg, "Quests", "ContractChance", 0.35f, 0f, 1f,
                "Chance per level of a special CONTRACT quest: harder, and it gives every player a level of a quest-only skill tree perk (Contracts page).");
            // Skill box switch, plain boolean in its own "Skill Boxes" section.
            SkillBoxesEnabled = cfg.Bind("Skill Boxes", "Enabled", true,
                "Small glowing boxes on every run level. Walk into one to open it: it gives you 0-3 skill points. Host setting.");
            // The minimum and maximum box counts are each 0 to 5.
            SkillBoxMin = BindInt(cfg, "Skill Boxes", "MinPerLevel", 1, 0, 5,
                "Fewest skill boxes placed on a level.");
            SkillBoxMax = BindInt(cfg, "Skill Boxes", "MaxPerLevel", 5, 0, 5,
                "Most skill boxes placed on a level.");
            // The four weights are each 0 to 100. Their defaults 65, 20, 10 and 5 add up to 100.
            SkillBoxWeight0 = BindInt(cfg, "Skill Boxes", "Chance0Points", 65, 0, 100,
                "Weight of an empty box (0 points). Default 65 of 100.");
            SkillBoxWeight1 = BindInt(cfg, "Skill Boxes", "Chance1Point", 20, 0, 100,
                "Weight of a 1-point box. Default 20 of 100.");
            SkillBoxWeight2 = BindInt(cfg, "Skill Boxes", "Chance2Points", 10, 0, 100,
                "Weight of a 2-point box. Default 10 of 100.");
            SkillBoxWeight3 = BindInt(cfg, "Skill Boxes", "Chance3Points", 5, 0, 100,
                "Weight of a 3-point box. Default 5 of 100.");
            // Battery crystal switch, plain boolean in "Battery Crystals".
            RetryCrystalsEnabled = cfg.Bind("Battery Crystals", "Enabled", true,
                "When a level is retried (restart, random map or timer reroll), small battery crystals lie around the map. HP and battery charge carry over between attempts, so walk into a crystal to top up your emptiest battery item. Host setting.");
            // The minimum and maximum crystal counts are each 0 to 30.
            RetryCrystalMin = BindInt(cfg, "Battery Crystals", "MinPerLevel", 3, 0, 30,
                "Fewest battery crystals on a retried level (up to 30).");
            RetryCrystalMax = BindInt(cfg, "Battery Crystals", "MaxPerLevel", 8, 0, 30,
                "Most battery crystals on a retried level (up to 30; a small map may have room for fewer, they keep 4.5 m apart).");
            // Percent of charge per crystal, 1 to 100.
            RetryCrystalCharge = BindFloat(cfg, "Battery Crystals", "ChargePercent", 20f, 1f, 100f,
                "Battery charge one crystal adds to the emptiest battery item you hold or carry (20 = about one bar of five).");
            // Quest reward switches, all plain booleans defaulting to true.
            QuestFunnyEnabled = cfg.Bind("Quests", "FunnyQuests", true,
                "Allow silly side-quests (talk to yourself, spin around, pay respects...). At most one per level, small cash reward, no skill points.");
            QuestItemRewardsEnabled = cfg.Bind("Quests", "ItemRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes pay out a random upgrade item on the level instead of money.");
            QuestCosmeticRewardsEnabled = cfg.Bind("Quests", "CosmeticRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes pay out a cosmetic 'gacha' box (a rarity cube to roll a skin) on the level instead of money. Higher ranks bias toward rarer boxes.");
            QuestExactUpgradeRewardsEnabled = cfg.Bind("Quests", "ExactUpgradeRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes pay out a SPECIFIC upgrade item (e.g. a Health or Sprint Speed upgrade) on the level instead of money.");
            QuestShopItemRewardsEnabled = cfg.Bind("Quests", "ShopItemRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes spawn a random general shop item (grenade, health pack, gun, tool, etc.) on the level instead of money.");
            QuestHealRewardsEnabled = cfg.Bind("Quests", "HealRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes heal the whole squad instead of paying money.");
            QuestTempStatRewardsEnabled = cfg.Bind("Quests", "TempStatRewardsEnabled", true,
                "Allow higher-rank quests (rank C and above) to sometimes grant every player a TEMPORARY stat buff (stamina/sprint speed/extra jump/grab strength) that lasts only for the current level.");
            // Heal amount 1 to 100 HP.
            QuestHealAmount = BindInt(cfg, "Quests", "HealRewardAmount", 100, 1, 100,
                "How much HP a squad-heal quest reward restores to each player (capped at each player's max health).");

            // Results screen time 5 to 60 s.
            RoundResultsSeconds = BindFloat(cfg, "Round Results", "ShowSeconds", 20f, 5f, 60f,
                "How long the results screen stays up after a level ends.");
            RoundResultsKey = cfg.Bind("Round Results", "ToggleKey", KeyCode.F7,
                "Press to dismiss the results screen, or to bring the last results back.");

            // ---- Gear ----
            DefenceAbsorb = BindInt(cfg, "Gear", "DefenceAbsorb", 450, 50, 2000,
                "Total damage a fully charged Defence DRONE can absorb for the player it is attached to.");
            // Orb absorb 100 to 50000. The drone absorb bound just above is 50 to 2000.
            DefenceItemAbsorb = BindInt(cfg, "Gear", "DefenceItemAbsorb", 10000, 100, 50000,
                "Defence ORB (protects loot): value, in dollars, a fully charged orb can absorb from valuables breaking inside its field. The Defence DRONE protects a player instead, see DefenceAbsorb.");
            // Drone run time from full is 5 to 600 s.
            DefenceDroneSeconds = BindFloat(cfg, "Gear", "DefenceDroneSeconds", 90f, 5f, 600f,
                "Defence DRONE: seconds from a full battery to empty while it is running, even if the player takes no damage (hits drain it faster).");
            // Idle drain 0 to 60 percent per minute. At 0 the orb loses no charge when idle.
            DefenceIdleDrainPerMinute = BindFloat(cfg, "Gear", "DefenceIdleDrainPercentPerMinute", 10f, 0f, 60f,
                "Slow passive discharge of an active Defence ORB, in percent of battery per minute, applied whether or not it is taking hits (hits drain it further). 20 = about 5 minutes from full.");
            // Reduction 5 to 90 percent, so the orb never gives full immunity.
            ProtectionReductionPercent = BindInt(cfg, "Gear", "ProtectionReductionPercent", 30, 5, 90,
                "Damage reduction inside an active Protection Orb.");
            // Poison hit 1 to 100, total 1 to 1000, duration 1 to 60 s.
            PoisonHitDamage = BindInt(cfg, "Gear", "PoisonHitDamage", 7, 1, 100,
                "Direct damage of a poison bolt.");
            PoisonTotalDamage = BindInt(cfg, "Gear", "PoisonTotalDamage", 125, 1, 1000,
                "Total poison damage over the full duration.");
            PoisonSeconds = BindFloat(cfg, "Gear", "PoisonSeconds", 15f, 1f, 60f,
                "Poison duration. Each hit refreshes it to this value (it does not stack).");
            // Freeze time 0.5 to 30 s.
            IceFreezeSeconds = BindFloat(cfg, "Gear", "IceFreezeSeconds", 4.5f, 0.5f, 30f,
                "How long the Ice Pistol freezes a monster or player. Players receive a visible ice coating and movement pause without shot damage, including in the shop. Repeated hits refresh the timer.");
            // Firearm damage on frozen enemies, 10 to 100 percent.
            IceGunDamagePercent = BindInt(cfg, "Gear", "IceGunDamagePercent", 60, 10, 100,
                "Firearm damage frozen enemies take, in percent of normal.");

            // ---- New monsters ----
            MonstersEnabled = cfg.Bind("Monsters", "Enabled", true,
                "Let the director spawn the mod's new monsters (Golden Pig, Mischief Fairy, Witch, Basilisk, Hansel and Gretel, Gorgon, Naga Queen). Host setting.");
            // Per-monster switches, each a plain boolean in "Monsters". MonstersEnabled, bound
            // just above, is the master switch.
            PigEnabled = cfg.Bind("Monsters", "GoldenPig", true,
                "Golden flying pig (Tier I, neutral). At most one per level, rolled separately. Host setting.");
            WitchEnabled = cfg.Bind("Monsters", "Witch", true,
                "Witch (Tier II): fireball and electric levitation. Host setting.");
            BasiliskEnabled = cfg.Bind("Monsters", "Basilisk", true,
                "Basilisk (Tier II): ambush constriction and venom bite. Host setting.");
            GorgonEnabled = cfg.Bind("Monsters", "Gorgon", true,
                "Gorgon bull (Tier III): charge and death stare. Host setting.");
            NagaEnabled = cfg.Bind("Monsters", "NagaQueen", true,
                "Naga Queen (Tier III): sword combos, petrification and bleeding. Host setting.");
            FairyEnabled = cfg.Bind("Monsters", "MischiefFairy", true,
                "Mischief Fairy (Tier I, harmless): lifts light valuables out of carts and extraction points and carries them off. Host setting.");
            TwinsEnabled = cfg.Bind("Monsters", "HanselAndGretel", true,
                "Hansel and Gretel (Tier II): twins who seize a player between them and throw them. Host setting.");
            // Pig chance per level, 0 to 1.
            PigSpawnChance = BindFloat(cfg, "Monsters", "GoldenPigChance", 0.11f, 0f, 1f,
                "Chance per level that one Golden Pig appears (design: 10-12%).");
            // Defaults to LeftAlt.
            DodgeKey = cfg.Bind("Monsters", "DodgeRollKey", KeyCode.LeftAlt,
                "Key for the Dodge Roll perk (hold A or D for the direction). C, G and I are already used by the mod.");
            // Slot chance 0 to 1. At 0 no slot is filled by these monsters.
            NewMonsterChance = BindFloat(cfg, "Monsters", "SlotChance", 0.20f, 0f, 1f,
                "Chance that each enemy slot of a level is filled by one of the mod's monsters of that tier (Fairy; Witch, Basilisk, Hansel and Gretel; Gorgon, Naga Queen) instead of a native one. 0.2 = about one slot in five; 0 = never. The Golden Pig rolls separately. Host setting.");

            // Integer score from 1 to 100.
            MonsterRarity = BindInt(cfg, "Monsters", "Rarity", 100, 1, 100,
                "Maximum random selection score for each new monster, not a percentage or linear weight. Recommended: 100, matching common native presets. Lower scores can make a monster much rarer when many native candidates compete.");

            // Extra melee damage on frozen enemies, 0 to 300 percent.
            IceMeleeBonusPercent = BindInt(cfg, "Gear", "IceMeleeBonusPercent", 35, 0, 300,
                "Extra melee damage frozen enemies take, in percent.");
            // Decoy time 1 to 30 s. Sticky lift mass 1 to 100.
            DecoySeconds = BindFloat(cfg, "Gear", "DecoySeconds", 5f, 1f, 30f,
                "How long the Decoy Grenade attracts monsters once armed.");
            StickyFreeLiftMass = BindFloat(cfg, "Gear", "StickyFreeLiftMass", 10f, 1f, 100f,
                "Approximate mass (kg) a player with base grab strength can lift freely. The Sticky Pistol can pull things up to what ONE strength level less could lift.");

            // Cable distance 1 to 12 m.
            LinkMaxDistance = BindFloat(cfg, "Drones", "LinkMaxDistance", 6f, 1f, 12f,
                "Link drone: maximum distance (metres) between the two attached objects for the cable to connect. The cable fits the gap when it connects.");
            // Noise multiplier 0.01 to 0.35.
            SilencerNoiseMultiplier = BindFloat(cfg, "Drones", "SilencerNoiseMultiplier", 0.08f, 0.01f, 0.35f,
                "Silencer drone: multiplier applied to the attached target's emitted sound, voice and the radius enemies investigate it from. 0.08 = 8% as loud.");

            // ---- Inventory slots ----
            InventorySlot4Key = cfg.Bind("Inventory Slots", "Slot4Key", KeyCode.Alpha4,
                "Store/retrieve from inventory slot 4.");
            // Slots 5 to 7 follow the same pattern as slot 4, defaulting to the matching number
            // key.
            InventorySlot5Key = cfg.Bind("Inventory Slots", "Slot5Key", KeyCode.Alpha5,
                "Store/retrieve from inventory slot 5.");
            InventorySlot6Key = cfg.Bind("Inventory Slots", "Slot6Key", KeyCode.Alpha6,
                "Store/retrieve from inventory slot 6.");
            InventorySlot7Key = cfg.Bind("Inventory Slots", "Slot7Key", KeyCode.Alpha7,
                "Store/retrieve from inventory slot 7.");

            // ---- Map vote ----
            MapVoteHudKey = cfg.Bind("Map Vote", "ToggleHudKey", KeyCode.F6,
                "Hide or show the local map-vote HUD without cancelling the vote. Number-key voting continues while hidden.");
            // Candidate maps 2 to 6.
            MapVoteChoices = BindInt(cfg, "Map Vote", "Choices", 3, 2, 6,
                "How many random candidate maps to offer for the vote each lobby.");
            // Vote time 10 to 300 s.
            MapVoteSeconds = BindFloat(cfg, "Map Vote", "Seconds", 60f, 10f, 300f,
                "How long the vote stays open (host-authoritative). It closes early the moment everyone in the lobby has voted. When it closes, the leading map is locked in and used when the truck departs. If nobody votes, the game's normal random selection is used.");

            // Defaults to F8.
            LevelInfoToggleKey = cfg.Bind("Level Info", "ToggleKey", KeyCode.F8,
                "Key to hide/show the level info announcement.");

            // Room cap 2 to 20, read together with MorePlayersEnabled.
            MorePlayersMax = BindInt(cfg, "More Players", "MaxPlayers", 6, 2, 20,
                "Maximum players allowed in the room when More Players is enabled. REPO supports up to 20 internally. Large lobbies are unofficial and may be unstable.");

            // Baseline 1 to 20 players.
            ShopPriceBaselinePlayers = BindInt(cfg, "Shop", "PriceBaselinePlayers", 4, 1, 20,
                "Player count at which prices are unchanged. Each player above this raises prices by PricePerExtraPlayer; at or below it, prices are vanilla.");
            // Extra price per player 0 to 2.
            ShopPricePerExtraPlayer = BindFloat(cfg, "Shop", "PricePerExtraPlayer", 0.15f, 0f, 2f,
                "Extra shop price per player above the baseline. 0.15 = +15% per extra player (e.g. 8 players with baseline 4 = +60%).");

            // Defaults to F. The stun time and cooldown are bound just below.
            FlashStunKey = cfg.Bind("Skill Tree", "FlashStunKey", KeyCode.F,
                "Flash Stun perk: flares your flashlight to stun monsters in the beam.");
            // Stun time 0.5 to 6 s.
            FlashStunSeconds = BindFloat(cfg, "Skill Tree", "FlashStunSeconds", 2f, 0.5f, 6f,
                "How long Flash Stun stuns monsters in the beam. Host setting.");
            // Cooldown 5 to 300 s.
            FlashStunCooldown = BindFloat(cfg, "Skill Tree", "FlashStunCooldown", 45f, 5f, 300f,
                "Seconds between Flash Stun uses. Host setting.");
            // Plain boolean with a default of true.
            SkillPageBonuses = cfg.Bind("Skill Tree", "PageBonuses", true,
                "Every 5 points spent on a skill tree page's perks give +1 level of its main stats, like a shop upgrade, up to each stat's cap: Combat Power +5, Survival Health +5, Recon Sprint Speed +3, Courier Stamina +5 and Crouch Rest +3, Arsenal Tumble Launch +3, Utility Range +3 and Death Head Battery +5. Host setting.");
            // Extra shop items 0 to 20.
            ShopExtraItems = BindInt(cfg, "Shop", "ExtraItems", 4, 0, 20,
                "Extra different regular items (weapons, tools, drones...) stocked per shop visit on top of the game's 8. Never copies of the same item; they go on free shelf slots, using a bigger free slot when no slot of their own size is left.");

            // ---- Truck upgrades ----
            TruckHealPercentPerLevel = BindFloat(cfg, "Truck Upgrades", "HealBonusPerLevel", 0.05f, 0f, 1f,
                "Heal Power: the truck heal is multiplied by (1 + p) per level, compounding. Multiplier = (1 + p)^level. At p=0.05, a 35 HP heal becomes 36.75 / 38.59 / 40.52 at levels 1/2/3 (truck heal only).");
            // Heal upgrade maximum level 0 to 20, base cost 0 to 1000000.
            TruckHealMaxLevel = BindInt(cfg, "Truck Upgrades", "HealPowerMaxLevel", 10, 0, 20,
                "Heal Power: maximum purchasable level.");
            TruckHealBaseCost = BindInt(cfg, "Truck Upgrades", "HealBaseCost", 10000, 0, 1000000,
                "Heal Power: cost of the first level (grows by CostGrowth each level).");

            // Charge reduction 0 to 0.95. The range stops short of 1, so one level can never cut
            // the drain to zero.
            TruckChargePercentPerLevel = BindFloat(cfg, "Truck Upgrades", "ChargeReductionPerLevel", 0.05f, 0f, 0.95f,
                "Charge Efficiency: multiply remaining energy-pool drain by (1-p) per level, compounding like Slower Stamina Use, with a 5% minimum. At p=0.05, levels 1/2/3 spend 95%/90.25%/85.7% of normal energy.");
            // Charge upgrade maximum level 0 to 20, base cost 0 to 1000000.
            TruckChargeMaxLevel = BindInt(cfg, "Truck Upgrades", "ChargePowerMaxLevel", 10, 0, 20,
                "Charge Efficiency: maximum purchasable level.");
            TruckChargeBaseCost = BindInt(cfg, "Truck Upgrades", "ChargeBaseCost", 10000, 0, 1000000,
                "Charge Efficiency: cost of the first level (grows by CostGrowth each level).");

            // The unlock and team upgrade costs that follow each range from 0 to 1000000. A cost
            // of 0 makes that upgrade free.
            TruckSellCost = BindInt(cfg, "Truck Upgrades", "SellUnlockCost", 50000, 0, 1000000,
                "Loot Cash-In: one-time cost to unlock selling leftover valuables after all quotas are closed.");
            TeamHaggleCost = BindInt(cfg, "Truck Upgrades", "HagglingCost", 45000, 0, 1000000,
                "Haggling (whole team, 3 levels): cost of the first level. Each level gives the shopkeeper robot one more discount attempt per shop visit (3 -> 6).");
            TeamCrystalCost = BindInt(cfg, "Truck Upgrades", "CrystalStockCost", 15000, 0, 1000000,
                "Crystal Stock (whole team, 3 levels): cost of the first level. The shop stocks 6 / 7 / 8 power crystals at once, never more than the truck needs for a full charge.");
            TeamSpareGunCost = BindInt(cfg, "Truck Upgrades", "SpareGunCost", 25000, 0, 1000000,
                "Spare Gun (whole team, one level): every gun and launcher can be bought one more time.");
            TeamSpareMeleeCost = BindInt(cfg, "Truck Upgrades", "SpareMeleeCost", 15000, 0, 1000000,
                "Spare Melee (whole team, one level): every melee weapon can be bought one more time.");
            TeamSpareDroneCost = BindInt(cfg, "Truck Upgrades", "SpareDroneCost", 25000, 0, 1000000,
                "Spare Drone (whole team, one level): every drone can be bought one more time.");
            TeamShelfCost = BindInt(cfg, "Truck Upgrades", "UpgradeShelfCost", 20000, 0, 1000000,
                "Upgrade Shelf (whole team, 4 levels): cost of the first level. Two more upgrades in the shop per level (up to +8).");
            // Sell fraction 0 to 1.
            TruckSellFraction = BindFloat(cfg, "Truck Upgrades", "SellFraction", 0.75f, 0f, 1f,
                "Loot Cash-In: fraction of a leftover valuable's value returned as currency when sold. 0.75 = 75%.");
            // Sell cap as a share of quota, 0 to 5.
            TruckSellMaxQuotaShare = BindFloat(cfg, "Truck Upgrades", "SellMaxQuotaShare", 0.3f, 0f, 5f,
                "Loot Cash-In: most it can pay per level, as a share of that level's total quota. 0.3 = at most 30% of the quota. Levels hold several times their quota in loot, so without a cap selling every leftover paid more than the extractions themselves.");

            // ---- Player upgrades ----
            StaminaPercentPerLevel = BindFloat(cfg, "Player Upgrades", "StaminaPercentPerLevel", 0.05f, 0.01f, 0.5f,
                "Slower Stamina Use: sprint energy drain multiplier per level, compounding: each level multiplies the drain by (1 - value). 0.05 = each level keeps 95% of the drain; it approaches zero but never reaches it.");
            // Stamina upgrade maximum level 1 to 20.
            StaminaMaxLevel = BindInt(cfg, "Player Upgrades", "StaminaMaxLevel", 5, 1, 20,
                "Slower Stamina Use: maximum purchasable level.");

            // Regen rate 0.0005 to 0.05 of max HP per second. Example from its default: 0.000667 ×
            // 100 HP is about 0.067 HP per second, or 1 HP in about 15 s at level 1.
            RegenPercentPerLevel = BindFloat(cfg, "Player Upgrades", "RegenPercentPerLevel", 0.000667f, 0.0005f, 0.05f,
                "HP Regen: fraction of MAX HP healed per SECOND, per level. 0.000667 = about 0.07%/s per level (~1 HP every 15s at level 1 for a 100 HP player).");
            // Regen stops at 0.05 to 1 of max HP.
            RegenMaxHpFraction = BindFloat(cfg, "Player Upgrades", "RegenMaxHpFraction", 0.3f, 0.05f, 1f,
                "HP Regen: stops once current HP reaches this fraction of max HP. 0.30 = regen only fills up to 30% of max HP.");
            // Regen maximum level 1 to 20.
            RegenMaxLevel = BindInt(cfg, "Player Upgrades", "RegenMaxLevel", 3, 1, 20,
                "HP Regen: maximum purchasable level.");

            // Death protection charges 1 to 9.
            DeathProtectMaxCharges = BindInt(cfg, "Player Upgrades", "DeathProtectMaxCharges", 1, 1, 9,
                "Death Protection: max charges you can stockpile at once. Each charge saves you from one lethal hit (survive at 1 HP) and is consumed on use; re-buy to restore.");
            // Price 0 to 1000000.
            DeathProtectBasePrice = BindInt(cfg, "Player Upgrades", "DeathProtectBasePrice", 50000, 0, 1000000,
                "Death Protection: approximate shop price per charge (very-very expensive).");

            // Extra bullets per level 0.25 to 5. The maximum level below is 1 to 100.
            GunExtraBulletsPerLevel = BindFloat(cfg, "Player Upgrades", "GunExtraBulletsPerLevel", 1f, 0.25f, 5f,
                "Gun upgrades (Bullet/Laser/Tranq): extra shots per level for the vanilla Handgun. Other guns get the same share of their own battery (fewer shots per charge = fewer extra shots, e.g. the shotgun).");
            GunExtraBulletsMaxLevel = BindInt(cfg, "Player Upgrades", "GunExtraBulletsMaxLevel", 5, 1, 100,
                "Gun upgrades (Bullet/Laser/Tranq): maximum purchasable level.");

            // Drone battery gain 0.01 to 0.5 per level. With the defaults, 20 levels × 0.05 =
            // +100%.
            DroneBatteryPercentPerLevel = BindFloat(cfg, "Player Upgrades", "DroneBatteryPercentPerLevel", 0.05f, 0.01f, 0.5f,
                "Drone Battery Life: extra effective battery life per level. 0.05 = +5%/level; capped at +100% total.");
            DroneBatteryMaxLevel = BindInt(cfg, "Player Upgrades", "DroneBatteryMaxLevel", 20, 1, 100,
                "Drone Battery Life: maximum purchasable level (20 x 5% = +100%).");

            // The Armor switch is a Module whose older key was in "Player Upgrades". Its tuning
            // numbers stay in that section.
            ArmorEnabled = Module(cfg, "Player Upgrades", "ArmorEnabled", true,
                "Armor", "Sell the Armor upgrade: less damage taken per level.");
            // Armor rate 0.005 to 0.25 per level. The maximum level is 1 to 20 and the hard cap
            // 0.05 to 0.9. With the defaults, 10 × 0.02 = 0.2 matches the 0.2 cap.
            ArmorPercentPerLevel = BindFloat(cfg, "Player Upgrades", "ArmorPercentPerLevel", 0.02f, 0.005f, 0.25f,
                "Armor: damage reduction per level. 0.02 = 2% per level; the result is always rounded in the player's favour.");
            ArmorMaxLevel = BindInt(cfg, "Player Upgrades", "ArmorMaxLevel", 10, 1, 20,
                "Armor: maximum purchasable level (10 x 2% = 20% less damage).");
            ArmorMaxReduction = BindFloat(cfg, "Player Upgrades", "ArmorMaxReduction", 0.2f, 0.05f, 0.9f,
                "Armor: hard cap on total damage reduction (0.2 = 20%).");

            // The Overcharge switch is a Module, with its tuning kept in "Player Upgrades".
            OverchargeEnabled = Module(cfg, "Player Upgrades", "OverchargeEnabled", true,
                "Overcharge", "Sell the Overcharge upgrade: hold monsters longer before your grab beam overloads.");
            // Buildup 0.02 to 0.3 per level, recovery 0 to 2, maximum level 1 to 10.
            OverchargeBuildupPerLevel = BindFloat(cfg, "Player Upgrades", "OverchargeBuildupPerLevel", 0.1f, 0.02f, 0.3f,
                "Overcharge: how much slower overcharge builds up per level while holding a monster. 0.1 = 10% slower per level (capped at 80%).");
            OverchargeRecoveryPerLevel = BindFloat(cfg, "Player Upgrades", "OverchargeRecoveryPerLevel", 0.25f, 0f, 2f,
                "Overcharge: extra drain speed per level once you stop holding a monster, as a share of the vanilla drain. 0.25 = +25% per level.");
            OverchargeMaxLevel = BindInt(cfg, "Player Upgrades", "OverchargeMaxLevel", 5, 1, 10,
                "Overcharge: maximum purchasable level.");

            // The Tumble switch's new Modules key is TumbleDamage. Its old key was
            // TumbleDamageEnabled.
            TumbleBonusEnabled = Module(cfg, "Player Upgrades", "TumbleDamageEnabled", true,
                "TumbleDamage", "Sell the Tumble Damage upgrade: launching into a monster deals more damage and hurts you less. Host-side.");
            TumbleMaxLevel = BindInt(cfg, "Player Upgrades", "TumbleDamageMaxLevel", 10, 1, 20,
                "Tumble Damage: maximum purchasable level.");
            // Damage growth 0 to 1 per level. From the description, 1.05^3 ≈ 1.16 and 1.05^10 ≈
            // 1.63.
            TumbleDamagePerLevel = BindFloat(cfg, "Player Upgrades", "TumbleDamagePercentPerLevel", 0.05f, 0f, 1f,
                "Tumble Damage: extra monster damage per upgrade level, compounding (0.05 = x1.05 per level: x1.16 at 3, x1.63 at 10).");
            // Self-damage reduction 0 to 1 per level, with a cap of 0 to 1. With the defaults, 10
            // × 0.1 reaches the full 1.
            TumbleSelfDamageReductionPerLevel = BindFloat(cfg, "Player Upgrades", "TumbleSelfDamageReductionPerLevel", 0.1f, 0f, 1f,
                "Tumble Damage: less self-damage from launching into a monster, per upgrade level. 0.1 = 10% per level.");
            TumbleSelfDamageMaxReduction = BindFloat(cfg, "Player Upgrades", "TumbleSelfDamageMaxReduction", 1f, 0f, 1f,
                "Tumble Damage: maximum self-damage reduction (1 = none at all at 10 levels with the default 10%).");

            // Melee rate 0.01 to 0.5, maximum level 1 to 100.
            MeleeDamagePercentPerLevel = BindFloat(cfg, "Player Upgrades", "MeleeDamagePercentPerLevel", 0.05f, 0.01f, 0.5f,
                "Melee Damage: extra monster damage from your melee weapons per level. 0.05 = +5%/level.");
            MeleeDamageMaxLevel = BindInt(cfg, "Player Upgrades", "MeleeDamageMaxLevel", 10, 1, 100,
                "Melee Damage: maximum purchasable level (10 x 5% = +50%).");

            // Grenade rate 0.01 to 0.5, maximum level 1 to 100.
            GrenadeDamagePercentPerLevel = BindFloat(cfg, "Player Upgrades", "GrenadeDamagePercentPerLevel", 0.05f, 0.01f, 0.5f,
                "Grenade Damage: extra monster damage from grenades you throw per level. 0.05 = +5%/level.");
            GrenadeDamageMaxLevel = BindInt(cfg, "Player Upgrades", "GrenadeDamageMaxLevel", 10, 1, 100,
                "Grenade Damage: maximum purchasable level (10 x 5% = +50%).");

            // Scan radius 1 to 30 m per level. The maximum level is 1 to 20 and the interval 0.1
            // to 10 s.
            AutoscanRangePerLevel = BindFloat(cfg, "Player Upgrades", "AutoscanRangePerLevel", 5f, 1f, 30f,
                "Autoscan: scan radius added per level, in metres. Discovers valuables and native discoverable items for the team. 5 = level 1 scans 5m, level 2 scans 10m.");
            AutoscanMaxLevel = BindInt(cfg, "Player Upgrades", "AutoscanMaxLevel", 5, 1, 20,
                "Autoscan: maximum purchasable level.");
            AutoscanInterval = BindFloat(cfg, "Player Upgrades", "AutoscanInterval", 1f, 0.1f, 10f,
                "Autoscan: seconds between scans. Lower = discovers valuables faster but costs more CPU.");

            // Both field-of-view values are 50 to 120, so neither can go below the vanilla 50
            // named in the description.
            MapZoomFovLevel7 = BindFloat(cfg, "Player Upgrades", "MapZoomFovLevel7", 62f, 50f, 120f,
                "Map Suite L7: camera field-of-view used while the map is open (higher = more zoomed out, see more of the level at once). Vanilla map view is 50.");
            MapZoomFovLevel8 = BindFloat(cfg, "Player Upgrades", "MapZoomFovLevel8", 74f, 50f, 120f,
                "Map Suite L8: camera field-of-view while the map is open once level 8 is reached (higher = even more zoomed out).");
            // Zoom keys default to Minus and Equals, and the big map key defaults to M.
            MapZoomInKey = cfg.Bind("Player Upgrades", "MapZoomInKey", KeyCode.Minus,
                "Map Suite L7+: key to zoom the map view IN (lower FOV) while the map is open. Also accepts Keypad Minus and '['.");
            BetterMapKey = cfg.Bind("Player Upgrades", "BetterMapKey", KeyCode.M,
                "Better Map perk: with the map up, this key opens and closes the big map.");
            MapZoomOutKey = cfg.Bind("Player Upgrades", "MapZoomOutKey", KeyCode.Equals,
                "Map Suite L7+: key to zoom the map view OUT (higher FOV) while the map is open. Also accepts Keypad Plus and ']'.");
            // Zoom step 1 to 30 per press.
            MapZoomStep = BindFloat(cfg, "Player Upgrades", "MapZoomStep", 6f, 1f, 30f,
                "Map Suite L7+: how much field-of-view each zoom-hotkey press adds/removes on top of the level's default FOV.");

            // ---- Skill tree ----
            SkillSpendAnywhere = cfg.Bind("Skill Tree", "SpendAnywhere", false,
                "Allow spending skill points during a level. Off: points can be spent only in the shop and the truck between levels (the host decides).");
            // Costs in K are 0 to 1000. A value of 0 makes the refund free.
            SkillRespecCost = BindInt(cfg, "Skill Tree", "RespecCostK", 10, 0, 1000,
                "Run money (in $K, the shop's unit) to refund all of your spent skill points. Paid from the team's money, in the shop or truck only. 0 = free.");
            SkillTradeOffResetCost = BindInt(cfg, "Skill Tree", "TradeOffResetCostK", 5, 0, 1000,
                "Run money (in $K) to refund only your trade-off skills, so you can pick others. Shop or truck only. 0 = free.");
            // Base price 500 to 1000000.
            SkillPointBasePrice = BindInt(cfg, "Skill Tree", "SkillPointBasePrice", 6000, 500, 1000000,
                "Approximate shop price of the first Skill Point; the game raises it with each one the team buys, like any upgrade. Takes effect on restart.");
            // Plain boolean with a default of true.
            SkillWideViewOn = cfg.Bind("Skill Tree", "WideViewOn", true,
                "Wide View perk: use the wider camera view you learned. Also switched by right-clicking the perk in the skill tree. Only affects your own screen.");

            // Defaults to K.
            SkillTreeKey = cfg.Bind("Skill Tree", "OpenKey", KeyCode.K,
                "Key that opens and closes the skill tree during a run (the Esc menu also has a SKILL TREE button).");
            // The Combat branches: root perks and weapon damage.
            SkillRootBonus = BindFloat(cfg, "Skill Tree", "RootDamageBonus", 0.05f, 0f, 0.5f,
                "Brawler and Marksman root perks: extra damage on every weapon of their branch (0.05 = +5%).");
            SkillWeaponDamageMax = BindFloat(cfg, "Skill Tree", "WeaponDamageMaxBonus", 0.40f, 0f, 3f,
                "Arsenal weapon damage perks: bonus at max level for each weapon, spread evenly over its levels (0.40 = +40%).");
            SkillStatusRootSeconds = BindFloat(cfg, "Skill Tree", "StatusLabSeconds", 0.5f, 0f, 3f,
                "Status Lab root perk: seconds every status from your weapons moves toward the 8-second cap.");
            // The Survival and Recon branches: the small survival wins and mobility perks.
            SkillSecondWindPerLevel = BindFloat(cfg, "Skill Tree", "SecondWindPerLevel", 0.15f, 0f, 1f,
                "Second Wind: faster stamina recovery per level (0.15 = +15%).");
            SkillSurvivorStamina = BindFloat(cfg, "Skill Tree", "SurvivorStamina", 5f, 0f, 50f,
                "Survivor root perk: extra max stamina (vanilla stamina upgrades give 10 each).");
            SkillFlashRange = BindFloat(cfg, "Skill Tree", "FlashlightTuningRange", 0.15f, 0f, 1f,
                "Flashlight Tuning root perk: longer beam (0.15 = +15% range).");
            SkillFlashWidthPerLevel = BindFloat(cfg, "Skill Tree", "BeamWidthPerLevel", 0.10f, 0f, 0.5f,
                "Beam Width: wider cone per level (0.10 = +10% angle).");
            SkillFlashBrightnessPerLevel = BindFloat(cfg, "Skill Tree", "BrightnessPerLevel", 0.15f, 0f, 1f,
                "Brightness: brighter and slightly longer beam per level (0.15 = +15%).");
            // Desperation rate 0 to 0.3 per level. The health threshold below is 0.05 to 0.9.
            SkillDesperationPerLevel = BindFloat(cfg, "Skill Tree", "DesperationPerLevel", 0.10f, 0f, 0.3f,
                "Desperation: less damage taken per level while your health is low (0.10 = -10%). Combines with Armor by multiplying.");
            SkillDesperationThreshold = BindFloat(cfg, "Skill Tree", "DesperationHealthThreshold", 0.30f, 0.05f, 0.9f,
                "Desperation works while your health is below this share of max health (0.30 = under 30%).");
            // Heavy Hitter extra seconds 0 to 3 per level.
            SkillHeavyHitterPerLevel = BindFloat(cfg, "Skill Tree", "HeavyHitterSecondsPerLevel", 0.5f, 0f, 3f,
                "Heavy Hitter: extra seconds of stun per level when your melee weapon stuns a monster (8 s max).");
            // Field medic rate 0 to 1 per level, radius 1 to 20 m.
            SkillMedicPerLevel = BindFloat(cfg, "Skill Tree", "FieldMedicPerLevel", 0.12f, 0f, 1f,
                "Field Medic: health packs you use heal this much more per level (0.15 = +15%), and teammates near you get this share of the pack per level.");
            SkillMedicRadius = BindFloat(cfg, "Skill Tree", "FieldMedicRadius", 5f, 1f, 20f,
                "Field Medic: teammates within this many metres share your health pack.");
            // Battery saver rate 0 to 0.25 per level.
            SkillBatterySaverPerLevel = BindFloat(cfg, "Skill Tree", "BatterySaverPerLevel", 0.15f, 0f, 0.25f,
                "Battery Saver: slower drain per level for battery items that are not guns or drones (0.15 = 15% slower).");
            // Vampirism at the last level is 0 to 1.
            SkillVampireMax = BindFloat(cfg, "Skill Tree", "VampirismMax", 0.29f, 0f, 1f,
                "Vampirism: share of melee damage dealt that heals you at the last level (0.29 = 29% at 7 of 7, rising evenly per level).");
            // Crouch speed 0 to 0.2 per level.
            SkillCrouchSpeedPerLevel = BindFloat(cfg, "Skill Tree", "CrouchSpeedPerLevel", 0.05f, 0f, 0.2f,
                "Crouch Speed: faster walking while crouched, per level (0.05 = +5%, so +15% at the 3-level cap).");
            // Box weight shift 0 to 50 per level. The crystal bonus below is 0 to 50.
            SkillLuckyBoxShift = BindInt(cfg, "Skill Tree", "LuckyFinderBoxWeightPerLevel", 10, 0, 50,
                "Lucky Finder: weight per level moved from an empty skill box to 1, 2 and 3 points (default odds 65/20/10/5 become 55/25/13/7, then 45/30/16/9).");
            SkillLuckyCrystalBonus = BindFloat(cfg, "Skill Tree", "LuckyFinderCrystalBonusPerLevel", 5f, 0f, 50f,
                "Lucky Finder: extra battery charge per level from each battery crystal you take (5 = +5%).");

            // The surprise numbers are bound here in "Surprises", after the Surprises module
            // switch was created in BindModules.
            SpecialLevelChancePercent = BindInt(cfg, "Surprises", "SpecialLevelChancePercent", 40, 0, 100,
                "Percent chance (0-100) that any eligible level becomes a special level with modifiers.");
            ModifiersPerLevelMin = BindInt(cfg, "Surprises", "ModifiersPerLevelMin", 1, 0, 10,
                "Minimum number of modifiers a special level rolls.");
            ModifiersPerLevelMax = BindInt(cfg, "Surprises", "ModifiersPerLevelMax", 2, 0, 10,
                "Maximum number of modifiers a special level rolls.");
            SurprisesStartLevel = BindInt(cfg, "Surprises", "StartLevel", 1, 0, 30,
                "Levels completed before special levels can appear. 1 = from the 2nd level onward.");

            // Enum.GetValues lists every ModifierType, so a newly added enum member gets its own
            // toggle in "Surprise Modifiers" automatically, with text from ModifierDescription.
            foreach (Modifiers.ModifierType m in System.Enum.GetValues(typeof(Modifiers.ModifierType)))
            {
                // 'None' is the absence of a modifier and is not configurable.
                if (m == Modifiers.ModifierType.None) continue;
                // The key is the enum name and the default is true. A member without its own text
                // in ModifierDescription gets the generic fallback line.
                ModifierEnabled[m] = cfg.Bind("Surprise Modifiers", m.ToString(), true,
                    ModifierDescription(m) + " Toggle whether it can be rolled on special levels.");
            }

            // Stat modifiers are bound to the same "Surprise Modifiers" section, using each
            // modifier's Name as the key and its Description as the text.
            foreach (Modifiers.StatModifier statModifier in Modifiers.StatModifiers.All)
            {
                // Stored by Id, so readers look up a stat modifier's toggle by its Id and not by
                // its config key.
                StatModifierEnabled[statModifier.Id] = cfg.Bind(
                    "Surprise Modifiers", statModifier.Name, true,
                    statModifier.Description + " Toggle whether it can be rolled on special levels.");
            }

            // Must come after EnemyHealthMaxPerEnemy is bound, because the rebuild reads its
            // Value. Until it runs, the map is empty and every name gets the global cap.
            RebuildPerEnemyCaps();
            // Re-parses the cap text whenever the entry's value changes, so HealthMaxForEnemy
            // follows edits made while the game runs.
            EnemyHealthMaxPerEnemy.SettingChanged += (_, _) => RebuildPerEnemyCaps();
        }

        /// <summary>
        /// Returns the values of the map as it was when the property was read. A later rebuild
        /// swaps in a new dictionary rather than changing this one, so an enumeration already
        /// started keeps walking the old map.
        /// </summary>
        internal static IEnumerable<float> PerEnemyHealthCaps => _perEnemyHealthMax.Values;

        /// <summary>
        /// Parses the per-enemy cap text into a fresh case-insensitive map. Only parts that give a
        /// non-empty name and a finite cap of at least 1 are kept; anything else is skipped without
        /// an error.
        /// </summary>
        private static void RebuildPerEnemyCaps()
        {
            // OrdinalIgnoreCase makes lookups match names regardless of letter case, so "a" and
            // "A" are the same key.
            var map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Splits on commas only. An empty text gives one empty part, which is skipped, so the
            // map ends up empty.
            string[] parts = EnemyHealthMaxPerEnemy.Value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string entry = parts[i];
                // LastIndexOf takes the last colon. For example, "D:2:3" splits into the name
                // "D:2" and the value "3".
                int sep = entry.LastIndexOf(':');
                // Skips parts without a colon (sep -1) and parts that start with one (sep 0),
                // since those have no name. For example, ":2" is skipped.
                if (sep <= 0) continue;

                // Trimming removes the space left after each comma. For example, " A:1.75" becomes
                // "A".
                string name = entry.Substring(0, sep).Trim();
                string val = entry.Substring(sep + 1).Trim();

                // InvariantCulture requires a dot as the decimal mark. For example, "A:1.75" gives
                // 1.75, "C:x" fails to parse, and "b:0.5" is rejected because it is below 1.
                // Infinity passes the ≥ 1 test, so it needs the explicit check; NaN would already
                // fail that test.
                if (name.Length > 0
                    && float.TryParse(val, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float cap)
                    && !float.IsNaN(cap) && !float.IsInfinity(cap) && cap >= 1f)
                {
                    // The indexer overwrites, so if a name appears twice the later value wins. For
                    // example, "A:2, a:3" keeps 3 under the key "A".
                    map[name] = cap;
                }
            }
            // The finished map is published in one assignment, so readers see either the old map
            // or the complete new one.
            _perEnemyHealthMax = map;
        }

        /// <summary>
        /// Returns the per-enemy cap when the name is in the parsed map (case-insensitive).
        /// Otherwise it returns the global HealthMaxMultiplier. A per-enemy cap is returned even
        /// when it is larger than the global cap.
        /// </summary>
        public static float HealthMaxForEnemy(string? enemyName)
        {
            // A null name skips the lookup. For example, with "A:1.75" parsed,
            // HealthMaxForEnemy("a") returns 1.75.
            if (enemyName != null && _perEnemyHealthMax.TryGetValue(enemyName, out float cap))
                return cap;
            // Fallback for null or unknown names. With the default global cap,
            // HealthMaxForEnemy("Z") returns 3.
            return EnemyHealthMax.Value;
        }

        /// <summary>
        /// Starts empty and is replaced, never changed in place, by RebuildPerEnemyCaps.
        /// </summary>
        private static Dictionary<string, float> _perEnemyHealthMax = new();
    }
}
