/*
 * Registers six team upgrades that reshape the shop and turns their team levels into the numbers
 * the shop code uses. Register builds each definition through Define, and DiscountAttempts,
 * CrystalStock, ExtraUpgradeSlots and SpareCopies re-read the level through Level on every access.
 * HaggleLimit rewrites the literal 3 in several ShopKeeper methods into a call to
 * DiscountAttempts, so those checks read the team's budget each time they run. SpareCopiesPatch
 * raises maxAmountInShop, on the host only, while ShopManager.GetAllItemsFromStatsManager runs.
 * Its finalizer then puts back every value it changed, even if that method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    /// <summary>
    /// Team upgrades that reshape the shop itself:
    ///   Haggling       - ShopKeeper.itemDiscountAttempts 4/5/6 instead of 3;
    ///   Crystal Stock  - 6/7/8 power crystals per visit instead of 4-5;
    ///   Spare Gun/Melee/Drone - every weapon with a copies limit can be bought one
    ///                   more time (maxAmountInShop + level), per team upgrade;
    ///   Upgrade Shelf  - extra upgrade slots in the shop (2 more per level).
    /// </summary>
    internal static class ShopUpgrades
    {
        /// <summary>
        /// Each id is both the registry key passed to Define and the lookup key passed to Level, so
        /// one constant keeps the definition and its effect tied together.
        /// </summary>
        public const string HaggleId = "IHM_TeamHaggle";
        public const string CrystalId = "IHM_TeamCrystals";
        public const string GunId = "IHM_TeamSpareGun";
        public const string MeleeId = "IHM_TeamSpareMelee";
        public const string DroneId = "IHM_TeamSpareDrone";
        public const string ShelfId = "IHM_TeamUpgradeShelf";

        /// <summary>The game's limit of discount attempts per shop visit.</summary>
        public const int VanillaDiscountAttempts = 3;
        /// <summary>
        /// The spare weapon upgrades have no constant and pass a max level of 1 straight to Define.
        /// </summary>
        public const int HaggleMaxLevel = 3;
        public const int CrystalMaxLevel = 3;
        public const int ShelfMaxLevel = 4;
        /// <summary>Crystal stock base; each level of the upgrade adds one.</summary>
        public const int BaseCrystalStock = 5;
        public const int UpgradesPerShelfLevel = 2;
        /// <summary>
        /// Total crystals TopUpCrystals will stock against, minus those already bought: with 7
        /// purchased, at most 3 copies are kept in the pool.
        /// </summary>
        public const int StationCrystals = 10;

        /// <summary>
        /// All six ids, in the same order Register defines them.
        /// </summary>
        internal static readonly string[] Ids =
        {
            HaggleId, CrystalId, GunId, MeleeId, DroneId, ShelfId,
        };

        /// <summary>
        /// The descriptions are built from the constants, so the shown numbers follow any change to
        /// them. Prices are read from the config once, at registration.
        /// </summary>
        internal static void Register()
        {
            Define(HaggleId, "Haggling",
                $"Team upgrade: the shopkeeper robot will try to lower a price {VanillaDiscountAttempts + 1} / {VanillaDiscountAttempts + 2} / {VanillaDiscountAttempts + 3} times per shop visit instead of {VanillaDiscountAttempts}.",
                $"Улучшение команды: робот-продавец пробует снизить цену {VanillaDiscountAttempts + 1} / {VanillaDiscountAttempts + 2} / {VanillaDiscountAttempts + 3} раз за посещение магазина вместо {VanillaDiscountAttempts}.",
                HaggleMaxLevel, ModConfig.TeamHaggleCost.Value, "Upgrade_Team_Haggling.png");
            Define(CrystalId, "Crystal Stock",
                $"Team upgrade: the shop puts out {BaseCrystalStock + 1} / {BaseCrystalStock + 2} / {BaseCrystalStock + 3} power crystals at once instead of 4-5 - never more than the truck still needs for a full charge.",
                $"Улучшение команды: в магазине одновременно {BaseCrystalStock + 1} / {BaseCrystalStock + 2} / {BaseCrystalStock + 3} кристаллов энергии вместо 4-5, но не больше, чем машине не хватает до полного заряда.",
                CrystalMaxLevel, ModConfig.TeamCrystalCost.Value, "Upgrade_Team_Crystal-Stock.png");
            Define(GunId, "Spare Gun",
                "Team upgrade: every gun and launcher with a purchase limit can be bought one more time.",
                "Улучшение команды: каждое огнестрельное оружие и пусковую установку с ограничением покупок можно купить ещё один раз.",
                1, ModConfig.TeamSpareGunCost.Value, "Upgrade_Team_Spare-Gun.png");
            Define(MeleeId, "Spare Melee",
                "Team upgrade: every melee weapon with a purchase limit can be bought one more time.",
                "Улучшение команды: каждое оружие ближнего боя с ограничением покупок можно купить ещё один раз.",
                1, ModConfig.TeamSpareMeleeCost.Value, "Upgrade_Team_Spare-Melee.png");
            Define(DroneId, "Spare Drone",
                "Team upgrade: every drone with a purchase limit can be bought one more time.",
                "Улучшение команды: каждого дрона с ограничением покупок можно купить ещё один раз.",
                1, ModConfig.TeamSpareDroneCost.Value, "Upgrade_Team_Spare-Drone.png");
            Define(ShelfId, "Upgrade Shelf",
                $"Team upgrade: an extra shelf in the shop with {UpgradesPerShelfLevel} more upgrades per level (up to +{UpgradesPerShelfLevel * ShelfMaxLevel}).",
                $"Улучшение команды: дополнительный стеллаж в магазине, на нём на {UpgradesPerShelfLevel} улучшения больше за уровень (до +{UpgradesPerShelfLevel * ShelfMaxLevel}).",
                ShelfMaxLevel, ModConfig.TeamShelfCost.Value, "Upgrade_Team_Upgrade-Shelf.png");
        }

        private static void Define(string id, string name, string description, string descriptionRu,
            int maxLevel, int price, string icon)
        {
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = id,
                DisplayName = name,
                Description = description,
                DescriptionRu = descriptionRu,
                MaxLevel = maxLevel,
                BaseShopPrice = price,
                IconFile = icon,
            });
        }

        /// <summary>
        /// No caching: every property below calls this again, so a level change shows up on the
        /// next read.
        /// </summary>
        private static int Level(string id) => TruckUpgrades.TeamLevel(id);

        /// <summary>
        /// Level 0 keeps the game's 3; level 2 gives 3 + 2 = 5 attempts.
        /// </summary>
        public static int DiscountAttempts => VanillaDiscountAttempts + Level(HaggleId);

        /// <summary>
        /// Returns 0, not BaseCrystalStock, when the upgrade is not owned; level 1 gives 6 and
        /// level 3 gives 8.
        /// </summary>
        public static int CrystalStock => Level(CrystalId) > 0 ? BaseCrystalStock + Level(CrystalId) : 0;

        /// <summary>
        /// Level 3 gives 2 * 3 = 6 extra slots; level 0 gives none.
        /// </summary>
        public static int ExtraUpgradeSlots => UpgradesPerShelfLevel * Level(ShelfId);

        /// <summary>How many spare copies the team can take for an item type.</summary>
        public static int SpareCopies(SemiFunc.itemType type)
        {
            // Launchers share the Spare Gun level; every other item type, crystals included, gets
            // no spare copies.
            switch (type)
            {
                case SemiFunc.itemType.drone: return Level(DroneId);
                case SemiFunc.itemType.gun:
                case SemiFunc.itemType.launcher: return Level(GunId);
                case SemiFunc.itemType.melee: return Level(MeleeId);
                default: return 0;
            }
        }

        /// <summary>
        /// Tops the pool's power crystals up to the target, but never past the
        /// number of crystals the truck can still take.
        /// </summary>
        internal static void TopUpCrystals(List<Item> pool, int target)
        {
            // The first crystal instance found is the one duplicated. A pool without any crystal
            // is left unchanged, so this never adds crystals to a shop that rolled none.
            Item crystal = pool.FirstOrDefault(i => i != null && i.itemType == SemiFunc.itemType.power_crystal);
            if (crystal == null) return;
            // Purchases are counted by the item's name and floored at 0, so buying past the total
            // cannot make the goal negative.
            int useful = Mathf.Max(0, StationCrystals - SemiFunc.StatGetItemsPurchased(crystal.name));
            // Example: target 7 with 4 bought gives useful 6 and goal 6. A pool already holding 2
            // gets 4 more; one holding 6 or more gets nothing and loses nothing.
            int goal = Mathf.Min(target, useful);
            // Counts by reference to that same instance, matching what the loop inserts.
            int have = pool.Count(i => i == crystal);
            // The int Random.Range excludes its upper bound, so Count + 1 lets a copy also land at
            // the very end.
            for (int i = have; i < goal; i++)
                pool.Insert(UnityEngine.Random.Range(0, pool.Count + 1), crystal);
        }

        // The constant 3 compared with ShopKeeper.itemDiscountAttempts, or passed as a
        // Mathf.Clamp limit, becomes the team's discount budget.
        [HarmonyPatch]
        private static class HaggleLimit
        {
            /// <summary>
            /// Each name is looked up separately; a missing method is only logged and skipped, and
            /// the rest are still patched.
            /// </summary>
            private static readonly string[] Methods =
            {
                "ItemPresentationTargetValid", "ItemNoticeStart", "TryStartItemDiscount",
                "ItemDenyPhysics", "UpdateStateRPC",
            };

            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in Methods)
                {
                    MethodInfo method = AccessTools.Method(typeof(ShopKeeper), name);
                    if (method != null) yield return method;
                    else Plugin.Log.LogWarning(
                        $"[Haggling] ShopKeeper.{name} not found; that check keeps the game's limit.");
                }
            }

            /// <summary>
            /// The field or Clamp lookups can be null; that pattern then simply never matches.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                FieldInfo field = AccessTools.Field(typeof(ShopKeeper), "itemDiscountAttempts");
                MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[]
                {
                    typeof(int), typeof(int), typeof(int),
                });
                MethodInfo budget = AccessTools.PropertyGetter(typeof(ShopUpgrades), nameof(DiscountAttempts));
                List<CodeInstruction> code = instructions.ToList();
                int patched = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    // Only the short ldc.i4.3 form is examined, and only when one of the two
                    // neighbours below identifies it as the discount limit.
                    if (code[i].opcode != OpCodes.Ldc_I4_3) continue;
                    // fieldCompare: the 3 directly follows a load of itemDiscountAttempts, as in a
                    // comparison. clampLimit: the 3 is the last argument pushed before
                    // Mathf.Clamp(int, int, int), i.e. its maximum.
                    bool fieldCompare = i > 0 && field != null && code[i - 1].LoadsField(field);
                    bool clampLimit = i + 1 < code.Count && clamp != null && code[i + 1].Calls(clamp);
                    if (!fieldCompare && !clampLimit) continue;
                    // Editing the instruction in place keeps its labels and blocks. The static
                    // getter pushes one int, exactly like ldc.i4.3, so the stack shape is
                    // unchanged.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = budget;
                    patched++;
                }
                // Warns once per method that had no match; that method then keeps the game's
                // limit.
                if (patched == 0)
                    Plugin.Log.LogWarning(
                        $"[Haggling] No discount limit found in ShopKeeper.{original.Name}.");
                return code;
            }
        }

        // ShopManager spawns buyable items from StatsManager.itemDictionary with
        // maxAmountInShop as the visit's copy limit; the spare copies just raise
        // that limit for the duration of the method.
        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        private static class SpareCopiesPatch
        {
            /// <summary>
            /// Non-host clients, or a missing StatsManager, leave __state null, so the finalizer
            /// restores nothing. Items with a maxAmountInShop of zero or less are never touched.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out List<(Item item, int original)> __state)
            {
                __state = null;
                if (SemiFunc.IsNotMasterClient() || StatsManager.instance == null) return;
                foreach (Item item in StatsManager.instance.itemDictionary.Values)
                {
                    if (item == null || item.maxAmountInShop <= 0) continue;
                    int extra = SpareCopies(item.itemType);
                    if (extra <= 0) continue;
                    (__state ??= new List<(Item, int)>()).Add((item, item.maxAmountInShop));
                    item.maxAmountInShop += extra;
                }
            }

            /// <summary>
            /// A finalizer runs whether or not the original threw. Writing back the recorded
            /// values, rather than subtracting the extra, stays exact even if the level changed
            /// meanwhile. Returning __exception rethrows any error unchanged.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, List<(Item item, int original)> __state)
            {
                if (__state != null)
                    foreach ((Item item, int original) in __state)
                        if (item != null) item.maxAmountInShop = original;
                return __exception;
            }
        }
    }
}
