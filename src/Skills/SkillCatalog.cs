/*
 * Builds a fixed, in-memory catalogue of skill-tree nodes once, in the static constructor. Each
 * Add call appends a SkillNode to an ordered list and to an ordinal id dictionary. Trade-off nodes
 * go through AddTradeOff, which registers the node and also defines its effect list through
 * TradeOffRules. Callers read the result through All, Find, the quest-perk lookups and the
 * per-page cost totals, all of which rely on the order in which the constructor made its calls.
 * StatusSeconds is a separate helper that scales a status duration toward the shared 8-second cap
 * by skill level.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Upgrades;

namespace IncreaseHardMod.Skills
{
    /// <summary>
    ///     Каталог узлов дерева навыков: страницы, ветки, стоимость, уровни и требования.
    /// </summary>
    internal static class SkillCatalog
    {
        /// <summary>
        /// Every id below is this prefix plus a suffix. A suffix used twice would make ById.Add
        /// throw inside the static constructor, and the class would then fail to initialize on
        /// first use.
        /// </summary>
        const string P = "IHM_ST_";
        /// <summary>
        /// The string value, not the field name, is what Add stores as Id and what Find looks up.
        /// </summary>
        public const string MapUplink = P + "MapUplink";
        public const string ActiveMonsters = P + "ActiveMonsters";
        public const string RespawnTimers = P + "RespawnTimers";
        public const string MonsterDots = P + "MonsterDots";
        public const string QuotaHeading = P + "QuotaHeading";
        public const string ValuableTracker = P + "ValuableTracker";
        public const string MapPings = P + "MapPings";
        public const string ZoomOne = P + "ZoomOne";
        public const string ZoomTwo = P + "ZoomTwo";
        public const string CosmeticTracker = P + "CosmeticTracker";
        public const string BetterMap = P + "BetterMap";
        public const string MapLandmarks = P + "MapLandmarks";
        public const string Ping = P + "Ping";
        public const string TargetInfo = P + "TargetInfo";
        public const string EnemyHp = P + "EnemyHp";
        public const string LootCondition = P + "LootCondition";
        public const string Weight = P + "Weight";
        public const string Threat = P + "Threat";
        public const string PingRange = P + "PingRange";
        public const string PingPath = P + "PingPath";
        public const string PingCompass = P + "PingCompass";
        public const string FlashTuning = P + "FlashTuning";
        public const string BeamWidth = P + "BeamWidth";
        public const string Brightness = P + "Brightness";
        public const string BeamColour = P + "BeamColour";
        public const string FlashStun = P + "FlashStun";
        public const string WideView = P + "WideView";
        public const string Brawler = P + "Brawler";
        public const string GrenadeDamage = P + "GrenadeDamage";
        public const string MeleeDamage = P + "MeleeDamage";
        public const string TumbleDamage = P + "TumbleDamage";
        public const string Vampirism = P + "Vampirism";
        public const string MeleeAccuracy = P + "MeleeAccuracy";
        public const string GunAccuracy = P + "GunAccuracy";
        public const string ExplosiveGrenade = P + "ExplosiveGrenade";
        public const string ClusterGrenade = P + "ClusterGrenade";
        public const string StunGrenade = P + "StunGrenade";
        public const string ShockwaveGrenade = P + "ShockwaveGrenade";
        public const string DecoyGrenade = P + "DecoyGrenade";
        public const string Gunsmith = P + "Gunsmith";
        public const string BulletShots = P + "BulletShots";
        public const string LaserShots = P + "LaserShots";
        public const string TranqShots = P + "TranqShots";
        public const string Technician = P + "Technician";
        public const string DroneBattery = P + "DroneBattery";
        public const string Overcharge = P + "Overcharge";
        public const string Survivor = P + "Survivor";
        public const string StaminaEfficiency = P + "StaminaEfficiency";
        public const string SecondWind = P + "SecondWind";
        public const string Armor = P + "Armor";
        public const string HpRegen = P + "HpRegen";
        public const string Desperation = P + "Desperation";
        public const string HuntedWarning = P + "HuntedWarning";
        public const string CrouchSpeed = P + "CrouchSpeed";
        public const string SoulWard = P + "SoulWard";
        public const string SoulKeeper = P + "SoulKeeper";
        public const string InventorySlot = P + "InventorySlot";
        public const string Autoscan = P + "Autoscan";
        public const string HeadBattery = P + "HeadBattery";
        public const string TumbleWings = P + "TumbleWings";
        public const string HeadRecharge = P + "HeadRecharge";
        public const string HeadLeap = P + "HeadLeap";
        public const string FieldMedic = P + "FieldMedic";
        public const string BatterySaver = P + "BatterySaver";
        public const string LuckyFinder = P + "LuckyFinder";
        public const string Marksman = P + "Marksman";
        public const string HandgunDamage = P + "HandgunDamage";
        public const string RevolverDamage = P + "RevolverDamage";
        public const string ShotgunDamage = P + "ShotgunDamage";
        public const string CartCannonDamage = P + "CartCannonDamage";
        public const string CartLaserDamage = P + "CartLaserDamage";
        public const string StaffDamage = P + "StaffDamage";
        public const string CrossbowDamage = P + "CrossbowDamage";
        public const string StatusLab = P + "StatusLab";
        public const string TranqTime = P + "TranqTime";
        public const string NetTime = P + "NetTime";
        public const string FreezeTime = P + "FreezeTime";
        public const string PoisonRush = P + "PoisonRush";
        public const string HeavyHitter = P + "HeavyHitter";
        /// <summary>
        /// From here on the suffixes carry an extra "TO_" part. Each of these ids is registered
        /// through AddTradeOff rather than through Add directly.
        /// </summary>
        public const string GunnersFocus = P + "TO_GunnersFocus";
        public const string Bruiser = P + "TO_Bruiser";
        public const string GlassCannon = P + "TO_GlassCannon";
        public const string Overdrive = P + "TO_Overdrive";
        public const string Sharpshooter = P + "TO_Sharpshooter";
        public const string Berserker = P + "TO_Berserker";
        public const string HandCannon = P + "TO_HandCannon";
        public const string CartCommander = P + "TO_CartCommander";
        public const string LingeringToxins = P + "TO_LingeringToxins";
        public const string QuickShock = P + "TO_QuickShock";
        public const string Executioner = P + "TO_Executioner";
        public const string Overkill = P + "TO_Overkill";
        public const string ThickSkin = P + "TO_ThickSkin";
        public const string Sprinter = P + "TO_Sprinter";
        public const string Juggernaut = P + "TO_Juggernaut";
        public const string Daredevil = P + "TO_Daredevil";
        public const string SecondHeart = P + "TO_SecondHeart";
        public const string LastStand = P + "TO_LastStand";
        public const string GhostRunner = P + "TO_GhostRunner";
        public const string Floodlight = P + "TO_Floodlight";
        public const string Spotlight = P + "TO_Spotlight";
        public const string Scout = P + "TO_Scout";
        public const string EchoPing = P + "TO_EchoPing";
        public const string Oracle = P + "TO_Oracle";
        public const string HuntersEye = P + "TO_HuntersEye";
        public const string Tinkerer = P + "TO_Tinkerer";
        public const string DroneJockey = P + "TO_DroneJockey";
        public const string MedicsOath = P + "TO_MedicsOath";
        public const string FortuneSeeker = P + "TO_FortuneSeeker";
        public const string Overclock = P + "TO_Overclock";
        public const string Salvager = P + "TO_Salvager";

        public const string CartHandling = P + "CartHandling";
        public const string GentleHands = P + "GentleHands";
        public const string CalmPresence = P + "CalmPresence";
        public const string SoftSteps = P + "SoftSteps";
        public const string Adrenaline = P + "Adrenaline";
        public const string IronSkin = P + "IronSkin";
        public const string HotBarrel = P + "HotBarrel";
        public const string Overheat = P + "Overheat";
        public const string BattleTrance = P + "BattleTrance";
        public const string MendingSurge = P + "MendingSurge";
        public const string CourierAlly = P + "CourierAlly";
        public const string CourierCart = P + "CourierCart";
        public const string CourierLoad = P + "CourierLoad";
        public const string CourierHeadTrail = P + "CourierHeadTrail";
        public const string CourierHeadFetch = P + "CourierHeadFetch";
        public const string CourierSpeed = P + "CourierSpeed";
        public const string CourierDash = P + "CourierDash";
        public const string CourierFlight = P + "CourierFlight";
        public const string CourierArmor = P + "CourierArmor";
        public const string CourierRecovery = P + "CourierRecovery";
        public const string CourierLuck = P + "CourierLuck";
        public const string CourierHealth = P + "CourierHealth";
        public const string CourierStealth = P + "CourierStealth";
        public const string CourierPack = P + "CourierPack";
        public const string CourierSouls = P + "CourierSouls";
        public const string FreeBullet = P + "FreeBullet";
        public const string FreeLaser = P + "FreeLaser";
        public const string FreeTranq = P + "FreeTranq";
        public const string FreeMelee = P + "FreeMelee";
        public const string DroneThrift = P + "DroneThrift";
        public const string RegenCap = P + "RegenCap";
        public const string FreeCartShot = P + "FreeCartShot";
        public const string Grounding = P + "Grounding";
        public const string ThermalProtection = P + "ThermalProtection";
        public const string Antidote = P + "Antidote";
        public const string Evasion = P + "Evasion";
        public const string DodgeRoll = P + "DodgeRoll";
        public const string GoldenNose = P + "GoldenNose";
        public const string SoulHunter = P + "SoulHunter";

        /// <summary>
        /// The ids from here on are registered at the very end of the static constructor, after the
        /// quest nodes. In All they therefore come after every other node, even though they belong
        /// to earlier pages.
        /// </summary>
        public const string Hemostasis = P + "Hemostasis";
        public const string Sapper = P + "Sapper";
        public const string LinkOperator = P + "LinkOperator";
        public const string LightBasket = P + "LightBasket";
        public const string FlameCartDamage = P + "FlameCartDamage";
        public const string GhostConvoy = P + "GhostConvoy";
        public const string LaserGunDamage = P + "LaserGunDamage";
        public const string RapidFire = P + "RapidFire";

        /// <summary>
        /// The static constructor never passes these ids to Add. Find returns null for them, and
        /// they take no part in any cost total or in QuestPerks.
        /// </summary>
        internal static readonly string[] Retired = new string[]
        {
            P + "DeadPlayers", P + "StoneResilience"
        };

        // Потолок, к которому навыки статус-эффектов подтягивают длительность.
        internal const float StatusCapSeconds = 8f;

        /// <summary>
        /// Keeps registration order. All, the lazy QuestPerks fill and the PageCost and
        /// NormalPageCost loops all walk this list in that order.
        /// </summary>
        static readonly List<SkillNode> Nodes = new List<SkillNode>();
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive and culture-independent, so an id must
        /// match the constant exactly, character for character.
        /// </summary>
        static readonly Dictionary<string, SkillNode> ById = new Dictionary<string, SkillNode>(StringComparer.Ordinal);
        /// <summary>
        /// Starts empty and is filled by QuestPerk on its first call, from the QuestOnly nodes
        /// taken in Nodes order.
        /// </summary>
        internal static readonly List<SkillNode> QuestPerks = new List<SkillNode>();
        /// <summary>
        /// Returns the Nodes list itself, typed as read-only, so it always reflects the current
        /// contents rather than a snapshot.
        /// </summary>
        internal static IReadOnlyList<SkillNode> All { get { return Nodes; } }

        /// <summary>
        /// Looks up a node by exact id. A null id short-circuits to null before TryGetValue, which
        /// would otherwise throw on a null key. An unknown id or a retired id also yields null.
        /// </summary>
        internal static SkillNode Find(string id)
        {
            SkillNode n;
            return id != null && ById.TryGetValue(id, out n) ? n : null;
        }

        /// <summary>
        /// Runs once, before the first use of any member, and fills Nodes and ById. The order of
        /// the calls below becomes the order of All and of the quest-perk indices. A repeated id
        /// throws here, leaving the class unusable.
        /// </summary>
        static SkillCatalog()
        {
            // Разведка
            SkillPage razvedka = SkillPage.Recon;
            // Positional arguments after the two names are cost, then max level. root: true nodes
            // get an empty Requires array. Every non-root node names exactly one prerequisite, and
            // Add stores it without checking that the id exists or was added earlier.
            Add(razvedka, "Map", MapUplink, "Map Uplink", "Отряд на карте", 1, 1, root: true);
            Add(razvedka, "Map", ActiveMonsters, "Active Monsters", "Активные монстры", 1, 1, MapUplink);
            // The prerequisites form a chain: RespawnTimers needs ActiveMonsters, which needs
            // MapUplink. MonsterDots, on the next line, therefore sits three steps below the root.
            Add(razvedka, "Map", RespawnTimers, "Respawning Monsters", "Возрождение монстров", 1, 1, ActiveMonsters);
            // Cost 2 with a single level, so this node costs more than the other one-level Map
            // nodes around it.
            Add(razvedka, "Map", MonsterDots, "Monster Dots", "Монстры на карте", 2, 1, RespawnTimers);
            Add(razvedka, "Map", QuotaHeading, "Quota Heading", "Курс на квоту", 1, 1, MapUplink);
            Add(razvedka, "Map", ValuableTracker, "Valuable Tracker", "Учёт ценностей", 1, 1, QuotaHeading);
            Add(razvedka, "Map", MapPings, "Pings on Map", "Метки на карте", 1, 1, MapUplink);
            Add(razvedka, "Map", ZoomOne, "Map Zoom I", "Обзор карты I", 1, 1, MapUplink);
            Add(razvedka, "Map", ZoomTwo, "Map Zoom II", "Обзор карты II", 1, 1, ZoomOne);
            Add(razvedka, "Map", CosmeticTracker, "Cosmetic Tracker", "Косметика на карте", 2, 1, MapUplink);
            // BetterMap hangs off ZoomOne rather than MapUplink, so it shares that prerequisite
            // with ZoomTwo.
            Add(razvedka, "Map", BetterMap, "Better Map", "Большая карта", 2, 1, ZoomOne);
            Add(razvedka, "Map", MapLandmarks, "Shrines & Crystals", "Святилища и кристаллы", 1, 1, MapUplink);
            // This is a second root on the same page. Ping has no prerequisite and starts its own
            // branch, and all the Ping nodes below except PingPath require it directly.
            Add(razvedka, "Ping", Ping, "Ping Anywhere", "Командные метки", 2, 1, root: true);
            Add(razvedka, "Ping", TargetInfo, "Target Info", "Сведения о цели", 1, 1, Ping);
            Add(razvedka, "Ping", EnemyHp, "Enemy HP", "Здоровье монстра", 1, 1, Ping);
            Add(razvedka, "Ping", LootCondition, "Loot Condition", "Состояние добычи", 1, 1, Ping);
            Add(razvedka, "Ping", Weight, "Target Weight", "Вес цели", 1, 1, Ping);
            Add(razvedka, "Ping", Threat, "Monster Threat", "Уровень угрозы", 1, 1, Ping);
            Add(razvedka, "Ping", PingRange, "Range Finder", "Дальномер", 1, 1, Ping);
            // PingPath depends on PingRange rather than on Ping itself, which makes it a two-step
            // chain under the root.
            Add(razvedka, "Ping", PingPath, "Pathfinder", "Путь к метке", 2, 1, PingRange);
            Add(razvedka, "Ping", PingCompass, "Ping Compass", "Указатель меток", 1, 1, Ping);
            Add(razvedka, "Flashlight", FlashTuning, "Flashlight Tuning", "Настройка фонаря", 1, 1, root: true);
            // One of the first multi-level nodes: cost 1 and three levels. How cost grows with
            // level is left to SkillNode.TotalCost, which the cost totals below use.
            Add(razvedka, "Flashlight", BeamWidth, "Beam Width", "Ширина луча", 1, 3, FlashTuning);
            Add(razvedka, "Flashlight", Brightness, "Brightness", "Яркость луча", 1, 3, FlashTuning);
            Add(razvedka, "Flashlight", BeamColour, "Beam Colour", "Цвет луча", 1, 1, FlashTuning);
            // The returned node is changed in place. FlashStun is the only node in the catalogue
            // with RequiresMaxed switched on, and its prerequisite is Brightness, which has three
            // levels.
            Add(razvedka, "Flashlight", FlashStun, "Flash Stun", "Ослепляющая вспышка", 2, 3, Brightness).RequiresMaxed = true;

            // Бой
            SkillPage boi = SkillPage.Combat;
            // The Combat page has three roots: Brawler, Gunsmith and Technician. Each starts a
            // branch with no prerequisite.
            Add(boi, "Damage", Brawler, "Brawler", "Драчун", 1, 1, root: true);
            Add(boi, "Damage", MeleeDamage, "Melee Damage", "Урон в ближнем бою", 1, 5, Brawler);
            Add(boi, "Damage", MeleeAccuracy, "Melee Accuracy", "Точность в ближнем бою", 1, 3, Brawler);
            Add(boi, "Damage", TumbleDamage, "Tumble Damage", "Урон кувырком", 1, 5, Brawler);
            Add(boi, "Damage", Vampirism, "Vampirism", "Вампиризм", 1, 7, MeleeDamage);
            // Costs 7 across three levels. Its prerequisite is MeleeDamage, and RequiresMaxed is
            // not set on it.
            Add(boi, "Damage", FreeMelee, "Unworn Edge", "Без износа", 7, 3, MeleeDamage);
            // The Grenades branch has no root of its own. Its entry node, GrenadeDamage, requires
            // Brawler from the Damage branch.
            Add(boi, "Grenades", GrenadeDamage, "Grenade Damage", "Урон гранат", 1, 5, Brawler);
            Add(boi, "Grenades", ExplosiveGrenade, "Explosive Grenade", "Осколочная граната", 1, 3, GrenadeDamage);
            Add(boi, "Grenades", ClusterGrenade, "Duct-Taped Grenade", "Связка гранат", 1, 3, GrenadeDamage);
            Add(boi, "Grenades", StunGrenade, "Stun Grenade", "Оглушающая граната", 1, 3, GrenadeDamage);
            Add(boi, "Grenades", ShockwaveGrenade, "Shockwave Grenade", "Ударная граната", 1, 3, GrenadeDamage);
            Add(boi, "Grenades", DecoyGrenade, "Decoy Grenade", "Граната-приманка", 1, 3, GrenadeDamage);
            Add(boi, "Guns", Gunsmith, "Gunsmith", "Оружейник", 1, 1, root: true);
            Add(boi, "Guns", BulletShots, "Bullet Gun Shots", "Запас патронов", 1, 5, Gunsmith);
            Add(boi, "Guns", LaserShots, "Laser Gun Shots", "Заряды лазера", 1, 5, Gunsmith);
            Add(boi, "Guns", TranqShots, "Tranq Gun Shots", "Заряды транквилизатора", 1, 5, Gunsmith);
            // Each Free node sits under the shot-count node for the same gun, so FreeBullet,
            // FreeLaser and FreeTranq form three parallel two-step chains under Gunsmith.
            Add(boi, "Guns", FreeBullet, "Free Rounds", "Бесплатный патрон", 7, 3, BulletShots);
            Add(boi, "Guns", FreeLaser, "Free Laser Shot", "Бесплатный разряд", 7, 3, LaserShots);
            Add(boi, "Guns", FreeTranq, "Free Dart", "Бесплатный дротик", 7, 3, TranqShots);
            Add(boi, "Tech", Technician, "Technician", "Техник", 1, 1, root: true);
            Add(boi, "Tech", DroneBattery, "Drone Battery", "Батарея дронов", 1, 5, Technician);
            Add(boi, "Tech", Overcharge, "Overcharge", "Перегрузка", 1, 5, Technician);
            // Cost 8 is the highest single-level price in the catalogue; it applies to each of
            // DroneThrift's three levels, under DroneBattery.
            Add(boi, "Tech", DroneThrift, "Frugal Drones", "Экономные дроны", 8, 3, DroneBattery);

            // Выживание
            SkillPage vyzhivanie = SkillPage.Survival;
            // Survivor is the only root in this block. Every Survival, Resistances and Mobility
            // node here chains back to it, either directly or through StaminaEfficiency, HpRegen
            // or Evasion.
            Add(vyzhivanie, "Survival", Survivor, "Survivor", "Выживший", 1, 1, root: true);
            Add(vyzhivanie, "Survival", StaminaEfficiency, "Stamina Efficiency", "Экономия выносливости", 1, 5, Survivor);
            Add(vyzhivanie, "Survival", SecondWind, "Second Wind", "Второе дыхание", 1, 2, StaminaEfficiency);
            Add(vyzhivanie, "Survival", Armor, "Armor", "Броня", 2, 5, Survivor);
            Add(vyzhivanie, "Survival", HpRegen, "HP Regeneration", "Регенерация", 3, 3, Survivor);
            // RegenCap costs 5 across five levels and needs HpRegen, so it is two steps below
            // Survivor.
            Add(vyzhivanie, "Survival", RegenCap, "Deep Regeneration", "Глубокая регенерация", 5, 5, HpRegen);
            Add(vyzhivanie, "Survival", Desperation, "Desperation", "Отчаяние", 2, 3, Survivor);
            Add(vyzhivanie, "Survival", HuntedWarning, "Hunted Warning", "Чувство погони", 1, 1, Survivor);
            Add(vyzhivanie, "Survival", CrouchSpeed, "Crouch Speed", "Скорость в приседе", 1, 3, Survivor);
            Add(vyzhivanie, "Survival", SoulWard, "Soul Ward", "Защита от душ", 1, 3, Survivor);
            Add(vyzhivanie, "Survival", SoulKeeper, "Soul Keeper", "Хранитель душ", 1, 3, Survivor);
            Add(vyzhivanie, "Resistances", Grounding, "Grounding", "Заземление", 1, 3, Survivor);
            Add(vyzhivanie, "Resistances", ThermalProtection, "Thermal Protection", "Термозащита", 1, 3, Survivor);
            Add(vyzhivanie, "Resistances", Antidote, "Antidote", "Антидот", 1, 3, Survivor);
            Add(vyzhivanie, "Mobility", Evasion, "Evasion", "Изворотливость", 1, 3, Survivor);
            // DodgeRoll sits under Evasion and is the only two-step node in Mobility.
            Add(vyzhivanie, "Mobility", DodgeRoll, "Dodge Roll", "Рывок уклонения", 2, 3, Evasion);

            // Утилиты
            SkillPage ut = SkillPage.Utility;
            // Almost every Utility node is a root. HeadRecharge and HeadLeap are the only ones
            // with a prerequisite, HeadBattery. InventorySlot costs 3 across four levels.
            Add(ut, "Gear", InventorySlot, "Inventory Slot", "Слот инвентаря", 3, 4, root: true);
            Add(ut, "Gear", Autoscan, "Autoscan", "Автопоиск", 1, 5, root: true);
            // Vanilla ties this node to a VanillaUpgrade value. HeadBattery and TumbleWings are
            // the only nodes in the catalogue that get one.
            Add(ut, "Gear", HeadBattery, "Death Head Battery", "Батарея головы", 1, 3, root: true).Vanilla = VanillaUpgrade.DeathHeadBattery;
            Add(ut, "Gear", HeadRecharge, "Head Recharge", "Подзарядка головы", 1, 3, HeadBattery);
            Add(ut, "Gear", HeadLeap, "Head Leap", "Прыжок головы", 1, 5, HeadBattery);
            Add(ut, "Gear", TumbleWings, "Tumble Wings", "Крылья кувырка", 1, 3, root: true).Vanilla = VanillaUpgrade.TumbleWings;
            Add(ut, "Support", FieldMedic, "Field Medic", "Полевой медик", 1, 3, root: true);
            Add(ut, "Support", BatterySaver, "Battery Saver", "Экономия батарей", 1, 3, root: true);
            // Lucky Finder has two levels at cost 2. FortuneSeeker's effect text later refers to
            // one extra level of it.
            Add(ut, "Support", LuckyFinder, "Lucky Finder", "Везунчик", 2, 2, root: true);
            Add(ut, "Loot", GoldenNose, "Golden Nose", "Золотой нюх", 1, 3, root: true);
            Add(ut, "Loot", SoulHunter, "Soul Hunter", "Охотник за душами", 2, 3, root: true);

            // Оружие
            SkillPage oruzhie = SkillPage.Arsenal;
            // Marksman roots the Weapons branch. Every weapon damage node below requires it, as do
            // FlameCartDamage, LaserGunDamage and RapidFire, which are added at the end of the
            // constructor.
            Add(oruzhie, "Weapons", Marksman, "Marksman", "Меткий стрелок", 1, 1, root: true);
            Add(oruzhie, "Weapons", GunAccuracy, "Gun Accuracy", "Точность стрельбы", 1, 3, Marksman);
            Add(oruzhie, "Weapons", HandgunDamage, "Handgun Damage", "Урон пистолета", 1, 5, Marksman);
            Add(oruzhie, "Weapons", RevolverDamage, "Revolver Damage", "Урон револьвера", 1, 3, Marksman);
            Add(oruzhie, "Weapons", ShotgunDamage, "Shotgun Damage", "Урон дробовика", 1, 4, Marksman);
            Add(oruzhie, "Weapons", CartCannonDamage, "Cart Cannon Damage", "Урон пушки тележки", 1, 3, Marksman);
            Add(oruzhie, "Weapons", CartLaserDamage, "Cart Laser Damage", "Урон лазера тележки", 1, 3, Marksman);
            Add(oruzhie, "Weapons", StaffDamage, "Wizard Staff Damage", "Урон посоха", 1, 4, Marksman);
            Add(oruzhie, "Weapons", CrossbowDamage, "Poison Crossbow Damage", "Урон арбалета", 1, 3, Marksman);
            // FreeCartShot requires Marksman directly. The Combat Free nodes, by contrast, each
            // sit under a shot-count node.
            Add(oruzhie, "Weapons", FreeCartShot, "Free Cart Shot", "Бесплатный залп тележки", 7, 3, Marksman);
            // StatusLab roots the Status branch. The five nodes after it each need only StatusLab
            // and have three levels.
            Add(oruzhie, "Status", StatusLab, "Status Lab", "Мастер эффектов", 1, 1, root: true);
            Add(oruzhie, "Status", TranqTime, "Longer Tranquilizer", "Долгий транквилизатор", 1, 3, StatusLab);
            Add(oruzhie, "Status", NetTime, "Longer Net", "Долгая сеть", 1, 3, StatusLab);
            Add(oruzhie, "Status", FreezeTime, "Longer Freeze", "Долгая заморозка", 1, 3, StatusLab);
            Add(oruzhie, "Status", PoisonRush, "Fast Poison", "Быстрый яд", 1, 3, StatusLab);
            Add(oruzhie, "Status", HeavyHitter, "Heavy Hitter", "Тяжёлый удар", 1, 3, StatusLab);

            // Trade-offs are registered at this point, between the Arsenal and Courier blocks. In
            // All they come after the Arsenal nodes and before the Courier ones.
            AddTradeOffs();

            // Курьер
            SkillPage kontrakty = SkillPage.Contracts;
            // kontrakty is declared here, but it is used only after the Courier block, for the
            // quest nodes.
            SkillPage kurier = SkillPage.Courier;
            // Most Courier nodes are roots. CourierHeadFetch, CourierDash, CourierFlight and
            // CourierRecovery are the only ones with a prerequisite.
            Add(kurier, "Logistics", CourierAlly, "Ally Delivery", "Доставка союзнику", 2, 1, root: true);
            Add(kurier, "Logistics", CourierCart, "Cart Delivery", "Доставка тележки", 2, 1, root: true);
            Add(kurier, "Logistics", CourierHeadTrail, "Head Search", "Поиск головы", 2, 1, root: true);
            // CourierHeadFetch costs 5 for its single level and needs CourierHeadTrail.
            Add(kurier, "Logistics", CourierHeadFetch, "Head Rescue", "Доставка головы", 5, 1, CourierHeadTrail);
            Add(kurier, "Logistics", CourierLoad, "Carry Weight", "Грузоподъёмность", 1, 3, root: true);
            Add(kurier, "Logistics", CourierPack, "Bigger Backpack", "Большой рюкзак", 2, 2, root: true);
            Add(kurier, "Logistics", CourierSouls, "Soul Collector", "Сборщик душ", 2, 1, root: true);
            Add(kurier, "Mobility", CourierSpeed, "Courier Speed", "Скорость курьера", 1, 3, root: true);
            Add(kurier, "Mobility", CourierDash, "Dash", "Рывок", 2, 1, CourierSpeed);
            // Flight is two steps below CourierSpeed, by way of Dash.
            Add(kurier, "Mobility", CourierFlight, "Flight", "Полёт", 3, 1, CourierDash);
            Add(kurier, "Support", CourierHealth, "Courier Health", "Здоровье курьера", 1, 5, root: true);
            Add(kurier, "Support", CourierArmor, "Tough Courier", "Крепкий курьер", 1, 4, root: true);
            Add(kurier, "Support", CourierStealth, "Low Profile", "Незаметность", 1, 3, root: true);
            Add(kurier, "Support", CourierRecovery, "Quick Recovery", "Быстрое восстановление", 1, 3, CourierArmor);
            Add(kurier, "Support", CourierLuck, "Lucky Finds", "Удачные находки", 2, 3, root: true);

            // Квестовые узлы
            Add(kontrakty, "Contracts", CartHandling, "Cart Handling", "Лёгкая тележка", 0, 3, root: true).QuestOnly = true;
            // Every quest node costs 0, has three levels, is a root and is marked QuestOnly. In
            // this order they become QuestPerks indices 0 to 9: CartHandling 0, GentleHands 1, and
            // so on through MendingSurge 9.
            Add(kontrakty, "Contracts", GentleHands, "Gentle Hands", "Бережные руки", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Contracts", CalmPresence, "Calm Presence", "Спокойствие", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Contracts", SoftSteps, "Soft Steps", "Тихие шаги", 0, 3, root: true).QuestOnly = true;
            // The same Contracts page continues under a second branch name, Instincts. The
            // QuestOnly marking is applied as before.
            Add(kontrakty, "Instincts", Adrenaline, "Adrenaline", "Адреналин", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Instincts", IronSkin, "Iron Skin", "Железная кожа", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Instincts", HotBarrel, "Hot Barrel", "Раскалённый ствол", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Instincts", Overheat, "Overheat", "Перегрев", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Instincts", BattleTrance, "Battle Trance", "Боевой транс", 0, 3, root: true).QuestOnly = true;
            Add(kontrakty, "Instincts", MendingSurge, "Mending Surge", "Прилив сил", 0, 3, root: true).QuestOnly = true;

            // These additions are appended to the end of Nodes, after the quest nodes. ById does
            // not depend on order, but All and the cost loops see them last. Because they are not
            // QuestOnly, the quest indices are unchanged.
            Add(vyzhivanie, "Resistances", Hemostasis, "Hemostasis", "Гемостаз", 1, 3, Survivor);
            Add(vyzhivanie, "Resistances", Sapper, "Sapper", "Сапёр", 1, 3, Survivor);
            // LinkOperator needs Technician, and GhostConvoy, added below, needs LinkOperator. Add
            // would accept the two in either order, since it never checks prerequisites.
            Add(boi, "Tech", LinkOperator, "Link Operator", "Оператор связки", 1, 3, Technician);
            Add(ut, "Gear", LightBasket, "Light Basket", "Лёгкая корзина", 1, 5, root: true);
            Add(oruzhie, "Weapons", FlameCartDamage, "Flamethrower Damage", "Урон огнемёта", 1, 3, Marksman);
            Add(boi, "Tech", GhostConvoy, "Ghost Convoy", "Призрачный обоз", 2, 1, LinkOperator);
            Add(oruzhie, "Weapons", LaserGunDamage, "Laser Gun Damage", "Урон лазерного оружия", 1, 3, Marksman);
            Add(oruzhie, "Weapons", RapidFire, "Rapid Fire", "Скорострельность", 1, 3, Marksman);
            // WideView is the only node in a Vision branch on the Recon page, and it is the last
            // node registered.
            Add(razvedka, "Vision", WideView, "Wide View", "Широкий обзор", 1, 3, root: true);
        }

        /// <summary>
        /// Registers the trade-off nodes page by page, with tiers 1 to 3. Each tier has two
        /// options, except Survival tier 2, which has three: Juggernaut, Daredevil and SecondHeart.
        /// PageCost still counts each tier once.
        /// </summary>
        private static void AddTradeOffs()
        {
            // Бой → Урон
            SkillPage boi = SkillPage.Combat;
            // Effects are (Fx, value) pairs. Most values line up with their texts as multipliers:
            // 1.15 with "+15%", 0.85 with "-15%". Here gun damage is listed together with cart
            // damage.
            AddTradeOff(boi, 1,
                GunnersFocus, "Gunner's Focus", "Фокус стрелка",
                "+15% gun damage", "-15% melee and grenade damage",
                "+15% урона оружием", "-15% урона в ближнем бою и гранатами",
                new (Fx, float)[] {
                    (Fx.GunDamage, 1.15f), (Fx.CartDamage, 1.15f),
                    (Fx.MeleeDamage, 0.85f), (Fx.GrenadeDamage, 0.85f) });
            AddTradeOff(boi, 1,
                Bruiser, "Bruiser", "Громила",
                "+15% melee and tumble damage", "-15% gun damage",
                "+15% урона в ближнем бою и в кувырке", "-15% урона оружием",
                new (Fx, float)[] {
                    (Fx.MeleeDamage, 1.15f), (Fx.TumbleDamage, 1.15f),
                    (Fx.GunDamage, 0.85f), (Fx.CartDamage, 0.85f) });
            // AddTradeOff passes the tier as the node's cost, so Glass Cannon costs 2 and has a
            // single level.
            AddTradeOff(boi, 2,
                GlassCannon, "Glass Cannon", "Стеклянная пушка",
                "+25% damage with everything", "+20% damage taken",
                "+25% урона всем", "+20% получаемого урона",
                new (Fx, float)[] {
                    (Fx.DamageDealt, 1.25f), (Fx.DamageTaken, 1.20f) });
            // BatteryItems, BatteryGuns and BatteryDrones each take 1.25, which matches the "drain
            // 25% faster" text for all battery items.
            AddTradeOff(boi, 2,
                Overdrive, "Overdrive", "Форсаж",
                "Hold monsters in your grab 40% longer; your melee and tranquilizer stuns last 30% longer",
                "All your battery items drain 25% faster",
                "Монстров можно держать захватом на 40% дольше; оглушения в ближнем бою и транквилизатором на 30% дольше",
                "Все ваши предметы с батареей разряжаются на 25% быстрее",
                new (Fx, float)[] {
                    (Fx.GrabHold, 1.40f), (Fx.StunLength, 1.30f),
                    (Fx.BatteryItems, 1.25f), (Fx.BatteryGuns, 1.25f), (Fx.BatteryDrones, 1.25f) });
            // 100f / 75f is about 1.333, the reciprocal of 0.75. The text presents this
            // BatteryGuns factor as "25% fewer shots per charge".
            AddTradeOff(boi, 3,
                Sharpshooter, "Sharpshooter", "Снайпер",
                "+35% gun damage", "25% fewer shots per charge",
                "+35% урона оружием", "На 25% меньше выстрелов на заряд",
                new (Fx, float)[] {
                    (Fx.GunDamage, 1.35f), (Fx.CartDamage, 1.35f), (Fx.BatteryGuns, 100f / 75f) });
            // MeleeStunSeconds takes 1f, which the text describes as one added second rather than
            // a multiplier. How each Fx value is applied is up to TradeOffRules.Define.
            AddTradeOff(boi, 3,
                Berserker, "Berserker", "Берсерк",
                "+40% melee damage; melee stuns last 1 s longer",
                "-30% gun and grenade damage; sprinting costs 20% more stamina",
                "+40% урона в ближнем бою; оглушение в ближнем бою на 1 с дольше",
                "-30% урона оружием и гранатами; бег тратит на 20% больше стамины",
                new (Fx, float)[] {
                    (Fx.MeleeDamage, 1.40f), (Fx.MeleeStunSeconds, 1f),
                    (Fx.GunDamage, 0.70f), (Fx.CartDamage, 0.70f), (Fx.GrenadeDamage, 0.70f),
                    (Fx.SprintStamina, 1.20f) });

            // Бой → Оружие
            SkillPage oruzhie = SkillPage.Arsenal;
            // HandCannon and CartCommander mirror each other. Each raises one of GunDamage and
            // CartDamage and lowers the other.
            AddTradeOff(oruzhie, 1,
                HandCannon, "Hand Cannon", "Ручная пушка",
                "+15% handgun, revolver, shotgun, staff and crossbow damage", "-15% cart cannon and cart laser damage",
                "+15% урона пистолета, револьвера, дробовика, посоха и арбалета", "-15% урона пушки и лазера тележки",
                new (Fx, float)[] {
                    (Fx.GunDamage, 1.15f), (Fx.CartDamage, 0.85f) });
            AddTradeOff(oruzhie, 1,
                CartCommander, "Cart Commander", "Командир тележки",
                "+20% cart cannon and cart laser damage", "-15% handheld gun damage",
                "+20% урона пушки и лазера тележки", "-15% урона ручным оружием",
                new (Fx, float)[] {
                    (Fx.CartDamage, 1.20f), (Fx.GunDamage, 0.85f) });
            // Here 10f is a value in seconds, per the text's "cap 10 s instead of 8 s".
            // StatusSeconds in this class always uses the fixed StatusCapSeconds constant of 8.
            AddTradeOff(oruzhie, 2,
                LingeringToxins, "Lingering Toxins", "Затяжные токсины",
                "Your tranquilizer, net, freeze and poison last 25% longer (cap 10 s instead of 8 s)", "-15% direct gun and cart damage",
                "Ваши транквилизатор, сеть, заморозка и яд длятся на 25% дольше (предел 10 с вместо 8 с)",
                "-15% прямого урона оружием и тележкой",
                new (Fx, float)[] {
                    (Fx.StatusLength, 1.25f),
                    (Fx.StatusCapSeconds, 10f),
                    (Fx.GunDamage, 0.85f), (Fx.CartDamage, 0.85f) });
            AddTradeOff(oruzhie, 2,
                QuickShock, "Quick Shock", "Быстрый шок",
                "+25% gun and cart damage", "Your status effects are 25% shorter",
                "+25% урона оружием и тележкой", "Ваши статусы на 25% короче",
                new (Fx, float)[] {
                    (Fx.GunDamage, 1.25f), (Fx.CartDamage, 1.25f),
                    (Fx.StatusLength, 0.75f) });
            // Executioner splits targets by state: 1.5 for stunned, frozen, netted or sedated
            // monsters and 0.75 for all others, as its two texts describe.
            AddTradeOff(oruzhie, 3,
                Executioner, "Executioner", "Палач",
                "+50% damage to stunned, frozen, netted or sedated monsters", "-25% damage to every other monster",
                "+50% урона по оглушённым, замороженным, пойманным в сеть или усыплённым монстрам",
                "-25% урона по остальным монстрам",
                new (Fx, float)[] { (Fx.StunnedTargetDamage, 1.5f), (Fx.OtherTargetDamage, 0.75f) });
            // StatusLength 0.50 is the "half as long" in the down text. Overkill has the largest
            // gun and cart multiplier on this page, 1.40.
            AddTradeOff(oruzhie, 3,
                Overkill, "Overkill", "Перебор",
                "+40% gun and cart damage", "Your status effects last half as long",
                "+40% урона оружием и тележкой", "Ваши статусы длятся вдвое короче",
                new (Fx, float)[] {
                    (Fx.GunDamage, 1.40f), (Fx.CartDamage, 1.40f),
                    (Fx.StatusLength, 0.50f)
                });

            // Жизнь → Выживание
            SkillPage vyzhivanie = SkillPage.Survival;
            // 0.88 on DamageTaken is the text's "-12%", and 0.92 on SprintSpeed is the "8%
            // slower".
            AddTradeOff(vyzhivanie, 1,
                ThickSkin, "Thick Skin", "Толстая кожа",
                "-12% damage taken", "8% slower sprint",
                "-12% получаемого урона", "Бег на 8% медленнее",
                new (Fx, float)[] { (Fx.DamageTaken, 0.88f), (Fx.SprintSpeed, 0.92f) });
            AddTradeOff(vyzhivanie, 1,
                Sprinter, "Sprinter", "Спринтер",
                "+10% sprint speed", "Sprinting costs 15% more stamina",
                "+10% скорости бега", "Бег тратит на 15% больше стамины",
                new (Fx, float)[] { (Fx.SprintSpeed, 1.10f), (Fx.SprintStamina, 1.15f) });
            // Juggernaut lowers all three movement factors, walk, sprint and crouch, to 0.85 each.
            AddTradeOff(vyzhivanie, 2,
                Juggernaut, "Juggernaut", "Джаггернаут",
                "-25% damage taken", "15% slower walking, sprinting and crouching",
                "-25% получаемого урона", "Ходьба, бег и присед на 15% медленнее",
                new (Fx, float)[] {
                    (Fx.DamageTaken, 0.75f), (Fx.WalkSpeed, 0.85f),
                    (Fx.SprintSpeed, 0.85f), (Fx.CrouchSpeed, 0.85f) });
            // Daredevil reverses Juggernaut: all three movement factors rise to 1.20, and
            // DamageTaken also rises to 1.20.
            AddTradeOff(vyzhivanie, 2,
                Daredevil, "Daredevil", "Сорвиголова",
                "+20% walking, sprinting and crouching speed", "+20% damage taken",
                "+20% скорости ходьбы, бега и приседа", "+20% получаемого урона",
                new (Fx, float)[] {
                    (Fx.WalkSpeed, 1.20f), (Fx.SprintSpeed, 1.20f), (Fx.CrouchSpeed, 1.20f),
                    (Fx.DamageTaken, 1.20f) });
            // RegenRate 2f doubles regeneration, and SelfHeal 0.70 is the 30% cut to healing
            // packs.
            AddTradeOff(vyzhivanie, 2,
                SecondHeart, "Second Heart", "Второе сердце",
                "HP Regeneration works twice as fast", "Health packs heal you 30% less",
                "Регенерация HP работает вдвое быстрее", "Аптечки лечат вас на 30% меньше",
                new (Fx, float)[] { (Fx.RegenRate, 2f), (Fx.SelfHeal, 0.70f) });
            // Only the penalty, MaxStamina 0.7, is an Fx entry. The survive-at-1-HP benefit has no
            // entry, and the returned TradeOff is marked Special.
            AddTradeOff(vyzhivanie, 3,
                LastStand, "Last Stand", "Последний рубеж",
                "Once per level, a hit that would kill you leaves you at 1 HP", "-30% max stamina",
                "Раз за уровень удар, который убил бы вас, оставляет 1 HP", "-30% максимальной стамины",
                new (Fx, float)[] { (Fx.MaxStamina, 0.7f) }).Special = true;
            AddTradeOff(vyzhivanie, 3,
                GhostRunner, "Ghost Runner", "Призрак",
                "Monsters hear you 30% less; +15% crouching speed", "+30% damage taken",
                "Монстры слышат вас на 30% хуже; +15% скорости в присяде", "+30% получаемого урона",
                new (Fx, float)[] { (Fx.Noise, 0.70f), (Fx.CrouchSpeed, 1.15f), (Fx.DamageTaken, 1.30f) });

            // Жизнь → Разведка
            SkillPage razvedka = SkillPage.Recon;
            AddTradeOff(razvedka, 1,
                Floodlight, "Floodlight", "Широкий луч",
                "Flashlight beam 40% wider", "Beam 25% dimmer and shorter",
                "Луч фонарика на 40% шире", "Луч на 25% тусклее и короче",
                new (Fx, float)[] { (Fx.FlashWidth, 1.4f), (Fx.FlashRange, 0.75f), (Fx.FlashBright, 0.75f) });
            AddTradeOff(razvedka, 1,
                Spotlight, "Spotlight", "Дальний луч",
                "Flashlight reaches 40% farther and is 25% brighter", "Beam 30% narrower",
                "Фонарик светит на 40% дальше и на 25% ярче", "Луч на 30% уже",
                new (Fx, float)[] { (Fx.FlashRange, 1.4f), (Fx.FlashBright, 1.25f), (Fx.FlashWidth, 0.7f) });
            AddTradeOff(razvedka, 2,
                Scout, "Scout", "Разведчик",
                "+50% Autoscan reach", "Monsters hear you 15% more",
                "+50% радиуса автоскана", "Монстры слышат вас на 15% лучше",
                new (Fx, float)[] { (Fx.AutoscanReach, 1.5f), (Fx.Noise, 1.15f) });
            // The effects array is empty: neither side of EchoPing is given as an Fx value. This
            // trade-off is also marked Special.
            AddTradeOff(razvedka, 2,
                EchoPing, "Echo Ping", "Эхо-пинг",
                "Your pings show monsters within 8 m on your map while the ping lasts",
                "Monsters near the spot you ping come to look",
                "Пока действует метка, на карте видны монстры в радиусе 8 м от неё",
                "Монстры поблизости идут проверить отмеченное место",
                new (Fx, float)[] { }).Special = true;
            // Oracle lists only its damage penalty. Its map benefit has no Fx entry, and the
            // trade-off is marked Special.
            AddTradeOff(razvedka, 3,
                Oracle, "Oracle", "Оракул",
                "Your map shows every valuable on the level, found or not",
                "+20% damage taken",
                "Ваша карта показывает все ценности уровня, найденные или нет",
                "+20% получаемого урона",
                new (Fx, float)[] { (Fx.DamageTaken, 1.2f) }).Special = true;
            // Like EchoPing, Hunter's Eye has no Fx entries for either side and is marked Special.
            AddTradeOff(razvedka, 3,
                HuntersEye, "Hunter's Eye", "Глаз охотника",
                "Monster dots on your map and monster HP on your pings, as if you had both perks",
                "Crouching and crawling no longer hide you from monsters' eyes",
                "Карта показывает монстров, а метки показывают их здоровье",
                "Монстры видят вас, даже когда вы крадётесь или ползёте",
                new (Fx, float)[] { }).Special = true;

            // Утилиты
            SkillPage ut = SkillPage.Utility;
            // Tinkerer and DroneJockey swap their drone factors. 1.25 is described as "20%
            // shorter" because 1 / 1.25 = 0.8, and DroneJockey's 0.8 as "25% longer" because 1 /
            // 0.8 = 1.25.
            AddTradeOff(ut, 1,
                Tinkerer, "Tinkerer", "Самоделкин",
                "Battery items drain 20% slower", "Drone batteries last 20% shorter",
                "Предметы с батареей разряжаются на 20% медленнее", "Батареи дронов на 20% короче",
                new (Fx, float)[] { (Fx.BatteryItems, 0.8f), (Fx.BatteryDrones, 1.25f) });
            AddTradeOff(ut, 1,
                DroneJockey, "Drone Jockey", "Дронщик",
                "Drone batteries last 25% longer", "Battery items drain 15% faster",
                "Батареи дронов на 25% дольше", "Предметы с батареей разряжаются на 15% быстрее",
                new (Fx, float)[] { (Fx.BatteryDrones, 0.8f), (Fx.BatteryItems, 1.15f) });
            // MedicShare 1.5 is the "50% more" for teammates. SelfHeal 0.75 cuts healing packs by
            // a quarter.
            AddTradeOff(ut, 2,
                MedicsOath, "Medic's Oath", "Клятва медика",
                "Field Medic gives teammates 50% more", "Health packs heal you 25% less",
                "Полевой медик даёт союзникам на 50% больше", "Аптечки лечат вас на 25% меньше",
                new (Fx, float)[] { (Fx.MedicShare, 1.5f), (Fx.SelfHeal, 0.75f) });
            // LuckyLevels takes 1f, which the text describes as one extra Lucky Finder level, so
            // it reads as a count. CrystalCharge 0.5 halves crystal charge.
            AddTradeOff(ut, 2,
                FortuneSeeker, "Fortune Seeker", "Искатель удачи",
                "Skill boxes roll as if you had one more Lucky Finder level",
                "Battery crystals give you half the charge",
                "Ящики навыков дают очки так, словно у «Везунчика» на один уровень больше",
                "Энергокристаллы дают вам вдвое меньше заряда",
                new (Fx, float)[] { (Fx.LuckyLevels, 1f), (Fx.CrystalCharge, 0.5f) });
            // Overclock applies 0.7 to both item and gun battery drain and 0.8 to grab strength.
            AddTradeOff(ut, 3,
                Overclock, "Overclock", "Разгон",
                "Battery items and guns drain 30% slower",
                "-20% grab strength",
                "Предметы с батареей и оружие разряжаются на 30% медленнее", "-20% силы захвата",
                new (Fx, float)[] {
                    (Fx.BatteryItems, 0.7f), (Fx.BatteryGuns, 0.7f), (Fx.GrabStrength, 0.8f)
                });
            // LootBreakLoss 0.7 is "30% less value lost", and HoldingLootSpeed 0.9 is the 10%
            // slowdown while carrying.
            AddTradeOff(ut, 3,
                Salvager, "Salvager", "Сборщик",
                "Loot you hold loses 30% less value when it breaks",
                "You move 10% slower while holding loot",
                "Лут в руках теряет на 30% меньше ценности при поломке",
                "Пока держите лут, вы двигаетесь на 10% медленнее",
                new (Fx, float)[] {
                    (Fx.LootBreakLoss, 0.7f), (Fx.HoldingLootSpeed, 0.9f)
                });
        }

        /// <summary>
        /// Registers a trade-off as a one-level root node and defines its effects. The node's
        /// branch is whatever TradeOffRules.Branch returns for the tier, and the effects go to
        /// TradeOffRules.Define.
        /// </summary>
        private static TradeOff AddTradeOff(SkillPage page, int tier,
            string id, string name, string nameRu, string up, string down,
            string upRu, string downRu, params (Fx, float)[] effects)
        {
            // The tier is used as the cost, and requires: null leaves Requires empty. Setting Tier
            // on the returned node is what makes PageCost count the node once per tier and
            // NormalPageCost skip it.
            Add(page, TradeOffRules.Branch(tier), id, name, nameRu, tier, 1, requires: null, root: true).Tier = tier;
            // Define receives only the English texts and the effects. The Russian texts are set on
            // the returned object right after.
            var to = TradeOffRules.Define(id, tier, up, down, effects);
            to.UpRu = upRu; to.DownRu = downRu;
            // Returning the TradeOff rather than the node lets callers set Special on it in the
            // same statement.
            return to;
        }

        // Сдвигает длительность статуса к потолку StatusCapSeconds пропорционально уровню навыка;
        // при compress длительность выше потолка сжимается к нему.
        internal static float StatusSeconds(float baseSeconds, int level, int maxLevel, bool compress = false)
        {
            // A level or max level of zero or less returns the duration unchanged. This also keeps
            // the division on the next line from dividing by zero.
            if (level <= 0 || maxLevel <= 0) return baseSeconds;
            // f is the share of levels owned, capped at 1 so that a level above maxLevel does not
            // overshoot the cap. For example, level 1 of 3 gives f ≈ 0.333.
            float f = Math.Min(1f, level / (float)maxLevel);
            // Compress only lowers durations that are above the cap. For example, a base of 12 s
            // at level 2 of 4 (f = 0.5) gives 12 - (12 - 8) * 0.5 = 10 s. A base of 5 s is
            // returned as is.
            if (compress) return baseSeconds > StatusCapSeconds
                ? baseSeconds - (baseSeconds - StatusCapSeconds) * f : baseSeconds;
            // Otherwise, durations below the cap are raised. For example, a base of 4 s at level 1
            // of 3 gives 4 + (8 - 4) / 3 ≈ 5.33 s, and at level 3 it gives exactly 8 s. A base of
            // 8 s or more is unchanged.
            return baseSeconds < StatusCapSeconds
                ? baseSeconds + (StatusCapSeconds - baseSeconds) * f : baseSeconds;
        }

        /// <summary>
        /// Creates, stores and returns one node. Callers set RequiresMaxed, Vanilla, QuestOnly or
        /// Tier on the returned object after it is already in both collections.
        /// </summary>
        private static SkillNode Add(SkillPage page, string branch, string id, string name, string nameRu,
            int cost, int maxLevel, string requires = null, bool root = false)
        {
            // Requires is always a non-null array of zero or one id. In this catalogue every root
            // call passes no prerequisite, and every non-root call passes exactly one.
            var n = new SkillNode
            {
                Id = id, Page = page, Branch = branch, Name = name, NameRu = nameRu,
                Cost = cost, MaxLevel = maxLevel,
                Requires = requires == null ? Array.Empty<string>() : new[] { requires },
                Root = root
            };
            // ById.Add throws ArgumentException for a repeated id. Inside the static constructor,
            // that makes the type fail to initialize.
            Nodes.Add(n); ById.Add(id, n);
            return n;
        }

        /// <summary>
        /// Returns the quest node at a zero-based position among the QuestOnly nodes. An index out
        /// of range, including a negative one, gives null.
        /// </summary>
        internal static SkillNode QuestPerk(int index)
        {
            // The list is built from Nodes on the first call, while it is still empty. Later calls
            // reuse it.
            if (QuestPerks.Count == 0)
                foreach (var n in Nodes) if (n.QuestOnly) QuestPerks.Add(n);
            return index >= 0 && index < QuestPerks.Count ? QuestPerks[index] : null;
        }
        /// <summary>
        /// Reverse lookup: returns the zero-based position of an id among the quest nodes, or -1
        /// when the id is null, unknown or not a quest node.
        /// </summary>
        internal static int QuestPerkIndex(string id)
        {
            // Called only to make sure QuestPerks is filled; the returned node is discarded.
            QuestPerk(0);
            // String == compares ordinally, the same way ById does.
            return QuestPerks.FindIndex(n => n.Id == id);
        }

        // Two branches of a tier share one ladder: they cost its price once.
        internal static int TotalCost()
        {
            // Sums PageCost over every defined SkillPage value. A page with no nodes adds 0, and
            // quest and trade-off nodes are counted under PageCost's rules.
            int total = 0;
            foreach (SkillPage p in Enum.GetValues(typeof(SkillPage))) total += PageCost(p);
            return total;
        }

        /// <summary>
        /// Adds the TotalCost of each node on a page. For example, Survival has seven trade-offs
        /// across three tiers, so only three of them contribute, alongside every ordinary Survival
        /// node.
        /// </summary>
        internal static int PageCost(SkillPage page)
        {
            int total = 0;
            // Holds the tiers already counted. HashSet.Add returns false for a repeat, so the
            // second or third node of a tier adds nothing.
            var counted = new HashSet<int>();
            foreach (var node in Nodes)
                if (node.Page == page)
                {
                    // Nodes with Tier 0, meaning ordinary and quest nodes (only AddTradeOff
                    // assigns Tier here), each add their full cost. For a tier, the first node in
                    // Nodes order sets the amount; options of one tier share cost and max level.
                    if (node.Tier == 0) total += node.TotalCost;
                    else if (counted.Add(node.Tier)) total += node.TotalCost;
                }
            return total;
        }

        // Стоимость страницы без компромиссов и квестовых узлов.
        internal static int NormalPageCost(SkillPage page)
        {
            // Excludes trade-off tiers and QuestOnly nodes, leaving only the regular tree. A page
            // that holds nothing but quest nodes, such as Contracts here, gives 0.
            int total = 0;
            foreach (var node in Nodes)
                if (node.Page == page && node.Tier == 0 && !node.QuestOnly) total += node.TotalCost;
            return total;
        }
    }
}
