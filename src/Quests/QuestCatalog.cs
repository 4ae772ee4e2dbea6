/*
 * Builds a level's quest board from a QuestContext that describes what the dungeon contains.
 * GenerateTeam gathers builder delegates, adding each only when the level can support its
 * objective. It then draws from them at random, rejects duplicate signatures and any second funny
 * quest, and gives each accepted quest a reward before numbering it. Sometimes it also appends one
 * contract from BuildContract. Quest targets scale through ScaleKills (head count, rank, day), and
 * money rewards scale through MoneyReward. BuildPersonal is called separately and yields one solo
 * no-damage quest with a fixed Id.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Skills;
using UnityEngine;

namespace IncreaseHardMod.Quests
{
    // Runtime inputs for generating the quest board: the level layout, the rank, and what
    // the dungeon actually contains (so quests are completable).
    public sealed class QuestContext
    {
        /// <summary>
        /// Negative days are treated as day 0 by DayFactor.
        /// </summary>
        public int Day;                                                // in-game day index (0 = first day)
        public QuestRank Rank;
        /// <summary>
        /// Feeds KillFactor, MoneyFactor and several builders, and caps BuildRevive's target.
        /// </summary>
        public int Players = 1;
        public bool HasPits;
        public bool Halloween;
        /// <summary>
        /// Caps BuildMoonRitual's target; GenerateTeam adds that builder only when this is above
        /// zero and Halloween is set.
        /// </summary>
        public int Towers;                                             // Halloween ritual towers in the dungeon
        /// <summary>
        /// Zero or less drops the haul-based builders; BuildOops still reads it and then falls back
        /// to its 1000 minimum.
        /// </summary>
        public int HaulGoal;
        /// <summary>
        /// Upper bound for the valuable-count targets, so an extraction quest never asks for more
        /// valuables than exist.
        /// </summary>
        public int ValuableCount;
        /// <summary>
        /// BuildCrownJewel is offered only when this is non-empty.
        /// </summary>
        public string CrownJewel;                                      // priciest valuable's name, null if none
        public int CrownJewelValue;
        /// <summary>
        /// Must be non-empty before BuildKillType or BuildSoulExtract is offered, because
        /// BuildKillType indexes it at random.
        /// </summary>
        public readonly List<string> EnemyNames = new List<string>();  // kinds spawnable on this level
        /// <summary>
        /// Values are used as indexes into TierNames; values outside 0..2 get a generic "tier N"
        /// label.
        /// </summary>
        public readonly List<int> EnemyTiers = new List<int>();        // enemy tiers spawnable on this level
    }

    // Generates the quest board: team quests, a personal quest and the occasional contract.
    public static class QuestCatalog
    {
        // Linear head-count factor for kill-style targets.
        private static float KillFactor(int players)
        {
            // One player gives 1.2 and four players give 2.4, so targets grow with the team but
            // stay below a per-head multiple.
            return 0.8f + 0.4f * players;
        }

        /// <summary>
        /// Adds 25% per extra player, e.g. 4 players give 1.75; zero or one player gives 1.0.
        /// </summary>
        private static float MoneyFactor(int players)
        {
            // Players below 1 are clamped and never reduce the reward.
            return 1f + 0.25f * Mathf.Max(0, players - 1);
        }

        private static float DayFactor(int day)
        {
            // Adds 3% per day, e.g. day 10 gives 1.3.
            return 1f + 0.03f * Mathf.Max(0, day);
        }

        // Money reward: configured base scaled by head count, rank and day, rounded to $100.
        private static int MoneyReward(QuestContext ctx, bool solo = false)
        {
            // A negative configured base is clamped to 0, so the final Max still guarantees a 100
            // floor.
            float baseReward = Mathf.Max(0, ModConfig.QuestMoneyBase.Value) * MoneyFactor(solo ? 1 : ctx.Players)
                * QuestRankInfo.Scale(ctx.Rank) * DayFactor(ctx.Day);
            // Example: base 1000, 2 players (1.25), rank scale 1, day 0 gives 1250. Dividing by
            // 100 gives 12.5, and RoundToInt rounds halves to even, giving 12, so the reward is
            // 1200.
            return Mathf.Max(100, Mathf.RoundToInt(baseReward / 100f) * 100);
        }

        // High-rank quests pay the high-rank point amount.
        public static int SkillPointsFor(QuestRank rank)
        {
            // Rank is compared by its underlying integer, so every rank whose value is 7 or more
            // uses the high-rank setting. A negative config value yields 0 points.
            return Mathf.Max(0, (int)rank >= 7 ? ModConfig.QuestSkillPointsHighRank.Value : ModConfig.QuestSkillPoints.Value);
        }

        // Chance of a non-funny, non-special quest rewarding skill points.
        public static float SkillPointChance(QuestRank rank)
        {
            // Each rank step adds 5% to the configured base chance, e.g. 0.1 at rank value 4 gives
            // 0.3. The result never goes above 75% or below 0.
            return Mathf.Clamp(ModConfig.QuestSkillPointChance.Value + 0.05f * (int)rank, 0f, 0.75f);
        }

        /// <summary>
        /// Shared by AssignReward and BuildPersonal; the skill-point roll is independent of the
        /// money or item reward chosen afterwards.
        /// </summary>
        private static int RollSkillPoints(ActiveQuest q)
        {
            // Funny and contract quests never carry skill points.
            if (q.Category == QuestCategory.Funny || q.Special)
                return 0;
            // Random.value can return exactly 1, so the >= test keeps a 0.75 chance from being
            // exceeded.
            if (UnityEngine.Random.value >= SkillPointChance(q.Rank))
                return 0;
            return SkillPointsFor(q.Rank);
        }

        /// <summary>
        /// Sets RewardPoints, RewardType and RewardAmount on a freshly built quest; GenerateTeam
        /// calls it only after the quest passes its duplicate checks.
        /// </summary>
        private static void AssignReward(ActiveQuest q, QuestContext ctx)
        {
            q.RewardPoints = RollSkillPoints(q);
            // Funny quests always pay money at half the normal amount and skip the special-reward
            // pool.
            if (q.Category == QuestCategory.Funny)
            {
                q.RewardType = RewardType.Money;
                // Example: a normal reward of 1300 halves to 650, which rounds (halves go to even)
                // to 600. The result is never below 100.
                q.RewardAmount = Mathf.Max(100, Mathf.RoundToInt(MoneyReward(ctx) * 0.5f / 100f) * 100);
                return;
            }

            // Ranks below E always pay money.
            if (q.Rank >= QuestRank.E)
            {
                // Built fresh on each call from the enabled reward toggles, so changes to the
                // config apply to the next quest generated.
                var pool = new List<RewardType>();
                if (ModConfig.QuestItemRewardsEnabled.Value) pool.Add(RewardType.Item);
                if (ModConfig.QuestExactUpgradeRewardsEnabled.Value) pool.Add(RewardType.ExactUpgrade);
                if (ModConfig.QuestShopItemRewardsEnabled.Value) pool.Add(RewardType.ShopItem);
                if (ModConfig.QuestHealRewardsEnabled.Value) pool.Add(RewardType.Heal);
                if (ModConfig.QuestTempStatRewardsEnabled.Value) pool.Add(RewardType.TempStat);
                // Cosmetic and costume rewards join the pool only from rank A.
                if (q.Rank >= QuestRank.A && ModConfig.QuestCosmeticRewardsEnabled.Value) pool.Add(RewardType.Cosmetic);
                if (q.Rank >= QuestRank.A && ModConfig.CostumeRewardsEnabled.Value) pool.Add(RewardType.Costume);
                // When at least one kind is enabled, half of eligible quests get a special reward
                // picked uniformly from the pool; the rest fall through to money.
                if (pool.Count > 0 && UnityEngine.Random.value < 0.5f)
                {
                    ApplySpecialReward(q, pool[UnityEngine.Random.Range(0, pool.Count)]);
                    return;
                }
            }
            q.RewardType = RewardType.Money;
            q.RewardAmount = MoneyReward(ctx);
        }

        /// <summary>
        /// Fills the type-specific fields; every kind besides Heal, TempStat and ExactUpgrade just
        /// gets an amount of 1.
        /// </summary>
        private static void ApplySpecialReward(ActiveQuest q, RewardType type)
        {
            q.RewardType = type;
            switch (type)
            {
                case RewardType.Heal:
                    // The configured heal is forced to at least 1.
                    q.RewardAmount = Mathf.Max(1, ModConfig.QuestHealAmount.Value);
                    break;
                case RewardType.TempStat:
                    q.RewardStat = TempStatPool[UnityEngine.Random.Range(0, TempStatPool.Length)];
                    // Amount is 2 plus up to 2 extra from rank, e.g. rank value 3 or less gives 2
                    // and rank value 5 or more gives 4.
                    q.RewardAmount = 2 + Mathf.Clamp((int)q.Rank - 3, 0, 2);
                    break;
                case RewardType.ExactUpgrade:
                    q.RewardTier = QuestUpgradePool.PickTierByRank(q.Rank);
                    q.RewardAmount = 1;
                    break;
                default:
                    q.RewardAmount = 1;
                    break;
            }
        }

        /// <summary>
        /// Reads usedSignatures but never adds to it, so the caller must record the returned
        /// quests' signatures to keep later boards from repeating them.
        /// </summary>
        public static List<ActiveQuest> GenerateTeam(QuestContext ctx, HashSet<string> usedSignatures)
        {
            var quests = new List<ActiveQuest>();
            // These six combat builders are always available; the rest depend on the level and
            // config.
            var builders = new List<Func<ActiveQuest>>
            {
                () => BuildKillAny(ctx),
                () => BuildMeleeKill(ctx),
                () => BuildNoGunKills(ctx),
                () => BuildGunKill(ctx),
                () => BuildHandKill(ctx),
                () => BuildStun(ctx),
            };
            // Revive quests need a second player to revive.
            if (ctx.Players > 1)
                builders.Add(() => BuildRevive(ctx));
            if (ctx.Halloween && ctx.Towers > 0)
                builders.Add(() => BuildMoonRitual(ctx));
            if (ctx.EnemyNames.Count > 0)
                builders.Add(() => BuildSoulExtract(ctx));
            if (ctx.HaulGoal > 0)
                builders.Add(() => BuildExtractionRush(ctx));
            builders.Add(() => BuildHatTrick(ctx, false));
            builders.Add(() => BuildFastOpener(ctx, false));
            builders.Add(() => BuildLightsOut(ctx));
            if (!string.IsNullOrEmpty(ctx.CrownJewel))
                builders.Add(() => BuildCrownJewel(ctx, false));
            // The funny builders share the draw with the others; the loop below still limits the
            // board to one funny quest.
            if (ModConfig.QuestFunnyEnabled.Value)
            {
                builders.Add(() => BuildOops(ctx));
                builders.Add(() => BuildRagdollOlympics(ctx));
                builders.Add(() => BuildTalkItOut(ctx));
                builders.Add(() => BuildBallerina(ctx));
                builders.Add(() => BuildPayRespects(ctx));
                builders.Add(() => BuildMonsterHugger(ctx));
            }
            if (ctx.EnemyNames.Count > 0)
                builders.Add(() => BuildKillType(ctx));
            if (ctx.EnemyTiers.Count > 0)
                builders.Add(() => BuildKillTier(ctx));
            if (ctx.HasPits)
                builders.Add(() => BuildPitKill(ctx));
            if (ctx.HaulGoal > 0)
                builders.Add(() => BuildReachHaul(ctx));
            if (ctx.ValuableCount > 0)
            {
                builders.Add(() => BuildIntactExtract(ctx));
                builders.Add(() => BuildExtractCount(ctx));
            }
            if (ctx.ValuableCount > 0 && ctx.HaulGoal > 0)
                builders.Add(() => BuildHighValueExtract(ctx));
            builders.Add(() => BuildNoDeaths(ctx));

            // The int overload of Random.Range excludes its upper bound, so the +1 makes the
            // configured maximum reachable. Both bounds are raised to at least 1.
            int wanted = UnityEngine.Random.Range(Mathf.Max(1, ModConfig.QuestsPerLevelMin.Value),
                Mathf.Max(1, ModConfig.QuestsPerLevelMax.Value) + 1);
            // At most 40 draws, rejected ones included, so a board can end up with fewer than
            // wanted quests when builders keep producing duplicates.
            int attempts = 0;
            while (quests.Count < wanted && attempts++ < 40 && builders.Count > 0)
            {
                // Builders are not removed after use; a builder with random parts, such as
                // BuildKillType, can yield a new signature on a later draw.
                ActiveQuest quest = builders[UnityEngine.Random.Range(0, builders.Count)]();
                if (quest == null)
                    continue;
                string sig = quest.Signature();
                // A signature already used by the caller or already on this board is skipped.
                if (usedSignatures.Contains(sig) || quests.Exists(existing => existing.Signature() == sig))
                    continue;
                // At most one funny quest per board.
                if (quest.Category == QuestCategory.Funny && quests.Exists(existing => existing.Category == QuestCategory.Funny))
                    continue;
                AssignReward(quest, ctx);
                // Ids run 1, 2, 3… in the order quests are accepted.
                quest.Id = quests.Count + 1;
                quests.Add(quest);
            }

            // Contracts are offered only when player upgrades are on, and then with the configured
            // probability per board.
            if (ModConfig.PlayerUpgradesEnabled.Value && UnityEngine.Random.value < ModConfig.QuestContractChance.Value)
            {
                // The current board is passed in so the contract cannot repeat one of these
                // quests' signatures.
                ActiveQuest contract = BuildContract(ctx, usedSignatures, quests);
                if (contract != null)
                {
                    // The contract gets the next Id after the team quests.
                    contract.Id = quests.Count + 1;
                    quests.Add(contract);
                }
            }
            return quests;
        }

        // A harder special quest whose reward is a quest-only perk (or sometimes a costume).
        private static ActiveQuest BuildContract(QuestContext ctx, HashSet<string> used, List<ActiveQuest> taken)
        {
            // Each contract variant is a stricter version of a team quest, so the same signature
            // checks apply to it.
            var builders = new List<Func<ActiveQuest>>
            {
                () => Harder(BuildKillAny(ctx), 1.6f, q => string.Format("Kill {0} enemies", q.Target)),
                () => BuildHatTrick(ctx, true),
                () => BuildFastOpener(ctx, true),
            };
            if (ctx.ValuableCount > 0)
                builders.Add(() =>
                {
                    // Harder may push the target past the valuables on the level, so such a quest
                    // is discarded by returning null.
                    ActiveQuest harder = Harder(BuildIntactExtract(ctx), 1.5f, q => string.Format("Extract {0} valuables undamaged", q.Target));
                    return harder != null && harder.Target <= ctx.ValuableCount ? harder : null;
                });
            if (!string.IsNullOrEmpty(ctx.CrownJewel))
                builders.Add(() => BuildCrownJewel(ctx, true));
            // The extraction rush is used unchanged; its signature matches the team version, so it
            // is skipped when that quest is already on the board.
            if (ctx.HaulGoal > 0)
                builders.Add(() => BuildExtractionRush(ctx));

            // Counts quest-only skill nodes; when there are none the loop below never runs and no
            // contract is made.
            int questPerks = 0;
            foreach (SkillNode node in SkillCatalog.All)
            {
                if (node.QuestOnly)
                    questPerks++;
            }

            // Each builder is removed after being tried, so every variant is attempted at most
            // once and the loop always ends.
            while (builders.Count > 0 && questPerks > 0)
            {
                int pick = UnityEngine.Random.Range(0, builders.Count);
                ActiveQuest quest = builders[pick]();
                builders.RemoveAt(pick);
                if (quest == null)
                    continue;
                string sig = quest.Signature();
                if (used.Contains(sig) || taken.Exists(t => t.Signature() == sig))
                    continue;

                // Marking the quest special keeps later RollSkillPoints calls on it at zero,
                // matching the 0 set here.
                quest.Special = true;
                quest.Title = "CONTRACT: " + quest.Title;
                quest.RewardType = RewardType.QuestPerk;
                quest.RewardAmount = 1;
                quest.RewardPoints = 0;
                // An index in 0 to questPerks-1, the count of quest-only nodes found above.
                quest.RewardPerk = UnityEngine.Random.Range(0, questPerks);
                // Where costumes are enabled, 35% of contracts swap the perk for a costume, and -1
                // marks that no perk is attached.
                if (ModConfig.CostumeRewardsEnabled.Value && UnityEngine.Random.value < 0.35f)
                {
                    quest.RewardType = RewardType.Costume;
                    quest.RewardPerk = -1;
                }
                return quest;
            }
            return null;
        }

        /// <summary>
        /// Raises the target and rebuilds the title, since the builder's title already contains the
        /// old number.
        /// </summary>
        private static ActiveQuest Harder(ActiveQuest q, float factor, Func<ActiveQuest, string> title)
        {
            if (q == null)
                return null;
            // The target always rises by at least 1. Examples: 5 × 1.6 gives 8, and 1 × 1.5 rounds
            // to 2.
            q.Target = Mathf.Max(q.Target + 1, Mathf.RoundToInt(q.Target * factor));
            q.Title = title(q);
            return q;
        }

        /// <summary>
        /// The contract version needs one more kill in a shorter window.
        /// </summary>
        private static ActiveQuest BuildHatTrick(QuestContext ctx, bool special)
        {
            int kills = special ? 4 : 3;
            // Each rank step removes a second, with a floor of 8. Example at rank value 4: 16 s
            // normally, 10 s for a contract.
            int seconds = Mathf.Max(8, (special ? 14 : 20) - (int)ctx.Rank);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.HatTrick,
                Rank = ctx.Rank, Target = kills, Param = seconds.ToString(),
                Title = string.Format("Hat trick: kill {0} monsters within {1} seconds", kills, seconds)
            };
        }

        private static ActiveQuest BuildCrownJewel(QuestContext ctx, bool special)
        {
            // Used only for the title, where {1:0.#} shows one decimal, e.g. 12345 becomes
            // "$12.3K".
            float valueK = ctx.CrownJewelValue / 1000f;
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.CrownJewel,
                Rank = ctx.Rank, Target = 1, Param = special ? "100" : "75",
                Title = special
                    ? string.Format("Crown jewel: extract the {0} (${1:0.#}K) without a scratch", ctx.CrownJewel, valueK)
                    : string.Format("Crown jewel: extract the {0} (${1:0.#}K) with 75% of its value", ctx.CrownJewel, valueK)
            };
        }

        private static ActiveQuest BuildFastOpener(QuestContext ctx, bool special)
        {
            // Each rank step removes 15 s, with floors of 150 s (normal) and 120 s (contract).
            // Example at rank value 4: 240 s becomes "4:00", and the contract gets 150 s, shown as
            // "2:30".
            int seconds = Mathf.Max(special ? 120 : 150, (special ? 210 : 300) - 15 * (int)ctx.Rank);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.FastOpener,
                Rank = ctx.Rank, Target = seconds, Param = seconds.ToString(),
                Title = string.Format("Fast opener: close the first extraction within {0}:{1:00}", seconds / 60, seconds % 60)
            };
        }

        private static ActiveQuest BuildLightsOut(QuestContext ctx)
        {
            // Depends only on head count, not on rank or day. Example: 3 players get 180 s, shown
            // as "3:00".
            int seconds = 120 + 30 * Mathf.Max(0, ctx.Players - 1);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Environment, Objective = ObjectiveType.LightsOut,
                Rank = ctx.Rank, Target = seconds,
                Title = string.Format("Lights out: explore with flashlights off for {0}:{1:00} in total", seconds / 60, seconds % 60)
            };
        }

        private static ActiveQuest BuildOops(QuestContext ctx)
        {
            // 8% of the haul goal rounded to a multiple of 500, never below 1000. Example: a goal
            // of 50000 gives 4000.
            int worth = Mathf.Max(1000, Mathf.RoundToInt(ctx.HaulGoal * 0.08f / 500f) * 500);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.Oops,
                Rank = ctx.Rank, Target = worth,
                Title = string.Format("Oops! Smash ${0:0.#}K worth of valuables (we will not tell anyone)", worth / 1000f)
            };
        }

        private static ActiveQuest BuildRagdollOlympics(QuestContext ctx)
        {
            // Four more tumbles per extra player, e.g. 3 players need 16.
            int tumbles = 8 + 4 * Mathf.Max(0, ctx.Players - 1);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.RagdollOlympics,
                Rank = ctx.Rank, Target = tumbles,
                Title = string.Format("Ragdoll Olympics: tumble {0} times", tumbles)
            };
        }

        private static ActiveQuest BuildTalkItOut(QuestContext ctx)
        {
            bool alone = ctx.Players <= 1;
            // A solo player gets 30 s; otherwise it is 45 s plus 15 per extra player, e.g. 2
            // players get 60 s.
            int seconds = alone ? 30 : 45 + 15 * (ctx.Players - 1);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.TalkItOut,
                Rank = ctx.Rank, Target = seconds,
                Title = alone
                    ? string.Format("Talk it out: talk to yourself for {0} seconds (totally normal)", seconds)
                    : string.Format("Talk it out: chat for {0} seconds in total", seconds)
            };
        }

        private static ActiveQuest BuildBallerina(QuestContext ctx)
        {
            // The spin count and time window exist only in the title; Target is 1.
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.Ballerina,
                Rank = ctx.Rank, Target = 1,
                Title = "Ballerina: spin around 5 times within 6 seconds"
            };
        }

        private static ActiveQuest BuildPayRespects(QuestContext ctx)
        {
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.PayRespects,
                Rank = ctx.Rank, Target = 1,
                Title = "Pay respects: crouch for 3 seconds where a monster died"
            };
        }

        private static ActiveQuest BuildMonsterHugger(QuestContext ctx)
        {
            // Target holds the 8 seconds the title asks for.
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Funny, Objective = ObjectiveType.MonsterHugger,
                Rank = ctx.Rank, Target = 8,
                Title = "Monster hugger: stand right next to a living monster for 8 seconds"
            };
        }

        /// <summary>
        /// Not passed through AssignReward, so its reward is always money, scaled as for one
        /// player. It may still roll skill points.
        /// </summary>
        public static ActiveQuest BuildPersonal(QuestContext ctx)
        {
            var quest = new ActiveQuest
            {
                Scope = QuestScope.Personal, Category = QuestCategory.Survival, Objective = ObjectiveType.NoDamage,
                Rank = ctx.Rank, Target = 1, Param = "",
                Title = "Take no damage this level",
                RewardType = RewardType.Money, RewardAmount = MoneyReward(ctx, true)
            };
            quest.RewardPoints = RollSkillPoints(quest);
            // A fixed Id of 100, whereas team quests are numbered from 1.
            quest.Id = 100;
            return quest;
        }

        // Scales a base target by head count, rank and day.
        private static int ScaleKills(QuestContext ctx, float baseCount)
        {
            // Example: base 5 with 2 players (1.6), rank scale 1, day 0 gives 8.
            float raw = baseCount * KillFactor(ctx.Players) * QuestRankInfo.Scale(ctx.Rank) * DayFactor(ctx.Day);
            // A target is always at least 1, however small the inputs.
            return Mathf.Max(1, Mathf.RoundToInt(raw));
        }

        private static ActiveQuest BuildKillAny(QuestContext ctx)
        {
            int kills = ScaleKills(ctx, 5f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.KillAny,
                Rank = ctx.Rank, Target = kills,
                Title = string.Format("Kill {0} enemies", kills)
            };
        }

        private static ActiveQuest BuildMeleeKill(QuestContext ctx)
        {
            int kills = ScaleKills(ctx, 3f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.MeleeKill,
                Rank = ctx.Rank, Target = kills,
                Title = string.Format("Kill {0} enemies with melee", kills)
            };
        }

        private static ActiveQuest BuildNoGunKills(QuestContext ctx)
        {
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.NoGunKills,
                Rank = ctx.Rank, Target = 1,
                Title = "Complete the level with no gun kills"
            };
        }

        private static ActiveQuest BuildKillType(QuestContext ctx)
        {
            // Param carries the chosen enemy name for matching kills, and the title shows it.
            string enemy = ctx.EnemyNames[UnityEngine.Random.Range(0, ctx.EnemyNames.Count)];
            int kills = ScaleKills(ctx, 3f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.KillType,
                Rank = ctx.Rank, Target = kills, Param = enemy,
                Title = string.Format("Kill {0}x {1}", kills, enemy)
            };
        }

        private static ActiveQuest BuildKillTier(QuestContext ctx)
        {
            int tier = ctx.EnemyTiers[UnityEngine.Random.Range(0, ctx.EnemyTiers.Count)];
            int kills = ScaleKills(ctx, 3f);
            // Known tiers 0–2 get a word; any other value is shown one-based, e.g. tier 3 becomes
            // "tier 4".
            string tierName = tier >= 0 && tier < TierNames.Length ? TierNames[tier] : string.Format("tier {0}", tier + 1);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.KillTier,
                Rank = ctx.Rank, Target = kills, Param = tier.ToString(),
                Title = string.Format("Kill {0} {1} enemies", kills, tierName)
            };
        }

        private static ActiveQuest BuildPitKill(QuestContext ctx)
        {
            int kills = Mathf.Max(1, ScaleKills(ctx, 1.5f));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Environment, Objective = ObjectiveType.PitKill,
                Rank = ctx.Rank, Target = kills,
                Title = string.Format("Shove {0} enemies into a pit", kills)
            };
        }

        private static ActiveQuest BuildReachHaul(QuestContext ctx)
        {
            // Each rank step adds 15% over the level's haul goal. Example: a goal of 40000 at rank
            // value 2 gives 52000.
            float factor = 1f + 0.15f * (int)ctx.Rank;
            int haul = Mathf.Max(1, Mathf.RoundToInt(ctx.HaulGoal * factor));
            // Only the title is rounded to whole thousands; Target keeps the exact amount.
            int haulK = Mathf.RoundToInt(haul / 1000f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.ReachHaul,
                Rank = ctx.Rank, Target = haul,
                Title = string.Format("Extract ${0}K of value", haulK)
            };
        }

        private static ActiveQuest BuildIntactExtract(QuestContext ctx)
        {
            // Clamped to the number of valuables on the level so the quest can be completed.
            int count = Mathf.Clamp(ScaleKills(ctx, 2f), 1, Mathf.Max(1, ctx.ValuableCount));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.IntactExtract,
                Rank = ctx.Rank, Target = count,
                Title = string.Format("Extract {0} valuables undamaged", count)
            };
        }

        private static ActiveQuest BuildGunKill(QuestContext ctx)
        {
            int kills = ScaleKills(ctx, 3f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.GunKill,
                Rank = ctx.Rank, Target = kills,
                Title = string.Format("Kill {0} enemies with guns", kills)
            };
        }

        private static ActiveQuest BuildExtractCount(QuestContext ctx)
        {
            int count = Mathf.Clamp(ScaleKills(ctx, 3f), 1, Mathf.Max(1, ctx.ValuableCount));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.ExtractCount,
                Rank = ctx.Rank, Target = count,
                Title = string.Format("Extract {0} valuables", count)
            };
        }

        private static ActiveQuest BuildHighValueExtract(QuestContext ctx)
        {
            // One twelfth of the haul goal, rounded to a multiple of 500, with a floor of 1000.
            // Example: a goal of 60000 gives 5000. Param carries this per-item threshold.
            int minValue = Mathf.Max(1000, Mathf.RoundToInt(ctx.HaulGoal / 12f / 500f) * 500);
            int count = Mathf.Clamp(ScaleKills(ctx, 1f), 1, Mathf.Max(1, ctx.ValuableCount));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.HighValueExtract,
                Rank = ctx.Rank, Target = count, Param = minValue.ToString(),
                Title = string.Format("Extract {0} valuables worth ${1:0.#}K or more each", count, minValue / 1000f)
            };
        }

        private static ActiveQuest BuildHandKill(QuestContext ctx)
        {
            int kills = Mathf.Max(1, ScaleKills(ctx, 1.5f));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.HandKill,
                Rank = ctx.Rank, Target = kills,
                Title = string.Format("Kill {0} enemies bare-handed (grab, throw, push - no weapons)", kills)
            };
        }

        private static ActiveQuest BuildStun(QuestContext ctx)
        {
            int stuns = ScaleKills(ctx, 4f);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Combat, Objective = ObjectiveType.StunEnemies,
                Rank = ctx.Rank, Target = stuns,
                Title = string.Format("Stun {0} enemies", stuns)
            };
        }

        private static ActiveQuest BuildRevive(QuestContext ctx)
        {
            // Half the rank scale, rounded, and kept between 1 and the player count.
            int revives = Mathf.Clamp(Mathf.RoundToInt(QuestRankInfo.Scale(ctx.Rank) / 2f), 1, Mathf.Max(1, ctx.Players));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Survival, Objective = ObjectiveType.Revive,
                Rank = ctx.Rank, Target = revives,
                Title = revives == 1 ? "Revive a fallen teammate" : string.Format("Revive {0} fallen teammates", revives)
            };
        }

        private static ActiveQuest BuildMoonRitual(QuestContext ctx)
        {
            // Integer division adds one tower per three rank steps, e.g. rank value 5 needs 2. The
            // result is capped at the level's tower count, which GenerateTeam ensures is above
            // zero.
            int towers = Mathf.Clamp(1 + (int)ctx.Rank / 3, 1, ctx.Towers);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.MoonRitual,
                Rank = ctx.Rank, Target = towers, Param = "ritual",
                Title = towers == 1
                    ? "A moon is judging: win its approval at an extraction point"
                    : string.Format("A moon is judging: win its approval at {0} extraction points", towers)
            };
        }

        private static ActiveQuest BuildSoulExtract(QuestContext ctx)
        {
            int souls = Mathf.Max(1, ScaleKills(ctx, 1.5f));
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.SoulExtract,
                Rank = ctx.Rank, Target = souls,
                Title = string.Format("Extract {0} enemy souls", souls)
            };
        }

        private static ActiveQuest BuildExtractionRush(QuestContext ctx)
        {
            // Each rank step removes 30 s, with a floor of 300. Example at rank value 4: 480 s,
            // shown as "8:00".
            int seconds = Mathf.Max(300, 600 - 30 * (int)ctx.Rank);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Extraction, Objective = ObjectiveType.ExtractionRush,
                Rank = ctx.Rank, Target = seconds, Param = seconds.ToString(),
                Title = string.Format("Close every extraction within {0}:{1:00}", seconds / 60, seconds % 60)
            };
        }

        private static ActiveQuest BuildNoDeaths(QuestContext ctx)
        {
            // Here Target is the number of deaths allowed, not a count to reach: 1 at rank value 2
            // or below, otherwise 0.
            int allowed = (int)ctx.Rank <= 2 ? 1 : 0;
            string condition = allowed == 0 ? "with no deaths" : string.Format("with at most {0} death", allowed);
            return new ActiveQuest
            {
                Scope = QuestScope.Team, Category = QuestCategory.Survival, Objective = ObjectiveType.NoDeaths,
                Rank = ctx.Rank, Target = allowed,
                Title = "Complete the level " + condition
            };
        }

        /// <summary>
        /// Stats that ApplySpecialReward picks from uniformly for TempStat rewards.
        /// </summary>
        private static readonly StatKind[] TempStatPool =
        {
            StatKind.Stamina, StatKind.SprintSpeed, StatKind.ExtraJump, StatKind.GrabStrength
        };

        /// <summary>
        /// Indexed by enemy tier in BuildKillTier.
        /// </summary>
        private static readonly string[] TierNames = { "weak", "medium", "strong" };
    }
}
