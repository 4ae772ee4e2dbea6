/*
 * Holds the quest data shared by quest logic and text: English labels for upgrade tiers, stats and
 * quest ranks, rank-based target scaling, and the ActiveQuest record with its capped progress.
 * QuestUpgradePool classifies upgrade items into tiers by keywords in their names. It then picks a
 * tier by weights that depend on which tiers the quest rank has unlocked.
 */
using System;

namespace IncreaseHardMod.Quests;

/// <summary>Display name for an upgrade's rarity tier.</summary>
public static class UpgradeTierInfo
{
    public static string Label(UpgradeTier t) => t switch
    {
        UpgradeTier.Useless => "Basic", UpgradeTier.Mid => "Standard", UpgradeTier.Useful => "Rare", UpgradeTier.Power => "Power", _ => t.ToString(),
    };
}

/// <summary>Display name for a stat an upgrade can improve.</summary>
public static class StatKindInfo
{
    public static string Label(StatKind s) => s switch
    {
        StatKind.Health => "Health", StatKind.Stamina => "Stamina", StatKind.SprintSpeed => "Sprint Speed",
        StatKind.GrabStrength => "Grab Strength", StatKind.GrabRange => "Grab Range",
        StatKind.ThrowStrength => "Throw Strength", StatKind.ExtraJump => "Extra Jump", StatKind.TumbleLaunch => "Tumble Launch", _ => s.ToString(),
    };
}

public static class QuestRankInfo
{
    private static readonly string[] Labels = { "F", "E", "D", "C", "B", "A", "S", "SS", "SSS" };
    /// <summary>
    /// The rank's numeric value indexes the nine labels, F through SSS.
    /// </summary>
    public static string Label(QuestRank rank) => Labels[(int)rank];

    /// <summary>
    /// Keeps an index within 0..8, the range of the nine labels.
    /// </summary>
    public static QuestRank Clamp(int index) => (QuestRank)Math.Min(8, Math.Max(0, index));
    /// <summary>
    /// SSS is the ceiling; its next rank is itself.
    /// </summary>
    public static QuestRank Next(QuestRank rank) => rank < QuestRank.SSS ? rank + 1 : QuestRank.SSS;

    /// <summary>How much tougher this rank's quests' targets are than the base roll.</summary>
    public static float Scale(QuestRank rank) => 1f + 0.35f * (int)rank;
}

/// <summary>One contract and its progress.</summary>
public sealed class ActiveQuest
{
    public int Id;
    public QuestScope Scope;
    public QuestCategory Category;
    public ObjectiveType Objective;
    public string Param = "";          // enemy type name / tier / threshold
    public QuestRank Rank;
    public int Target;                 // count goal
    /// <summary>
    /// Capped at Target by Add.
    /// </summary>
    public int Progress;
    public RewardType RewardType;
    public int RewardAmount;
    public StatKind RewardStat;
    public UpgradeTier RewardTier;
    public string RewardItem = "";     // exact item name
    public int RewardPerk = -1;        // SkillCatalog.QuestPerk index
    public int RewardPoints;
    public bool Special;               // shown as a contract
    public bool Completed;
    /// <summary>
    /// A failed quest, like a completed one, ignores further progress.
    /// </summary>
    public bool Failed;

    /// <summary>Key made of the objective and its parameter.</summary>
    public string Signature() => $"{Objective}:{Param}";

    /// <summary>
    /// Reflects only Completed; a failed quest is not done.
    /// </summary>
    public bool IsDone => Completed;

    public void Add(int amount)
    {
        if (Completed || Failed) return;
        Progress += amount;
        // For example, Target 5 with Progress 4 and Add(3) gives Progress 5 and Completed. A
        // Target of 0 completes on any Add.
        if (Progress >= Target) { Progress = Target; Completed = true; }
    }

    public string Title = "";
}

public static class QuestUpgradePool
{
    public static UpgradeTier TierOf(Item item)
    {
        if (item == null) return UpgradeTier.Mid;
        // Prefers itemName, falls back to the object name, and matches in lowercase.
        string n = (string.IsNullOrEmpty(item.itemName) ? item.name ?? "" : item.itemName).ToLowerInvariant();
        // Power keywords are checked first, so a name matching several groups takes the earliest.
        // Unmatched names are Useful, and a null item is Mid.
        if (n.Contains("range") || n.Contains("jump") || n.Contains("grab strength")
            || n.Contains("autoscan") || n.Contains("map suite") || n.Contains("tracker") || n.Contains("tumble launch"))
            return UpgradeTier.Power;
        if (n.Contains("head battery") || n.Contains("wings") || n.Contains("climb") || n.Contains("crouch"))
            return UpgradeTier.Useless;
        if (n.Contains("sprint") || n.Contains("throw") || n.Contains("drone battery") || n.Contains("charge efficiency") || n.Contains("heal power"))
            return UpgradeTier.Mid;
        return UpgradeTier.Useful;
    }

    /// <summary>
    /// Basic and Standard unlock at rank C, Rare at A and Power at SS.
    /// </summary>
    public static bool TierUnlocked(UpgradeTier tier, QuestRank rank)
        => tier switch
        {
            UpgradeTier.Useless => rank >= QuestRank.C,
            UpgradeTier.Mid => rank >= QuestRank.C,
            UpgradeTier.Useful => rank >= QuestRank.A,
            UpgradeTier.Power => rank >= QuestRank.SS,
            _ => false,
        };

    /// <summary>Weighted tier roll among the tiers unlocked at this rank; each tier's chance is its
    /// weight divided by the sum of the unlocked weights.</summary>
    public static UpgradeTier PickTierByRank(QuestRank rank)
    {
        float wBase = TierUnlocked(UpgradeTier.Useless, rank) ? 1f : 0f;
        float wMid = TierUnlocked(UpgradeTier.Mid, rank) ? 3f : 0f;
        float wUseful = TierUnlocked(UpgradeTier.Useful, rank) ? 3f : 0f;
        float wPower = TierUnlocked(UpgradeTier.Power, rank) ? 1.5f : 0f;
        float total = wBase + wMid + wUseful + wPower;
        // Below rank C nothing is unlocked, so the roll defaults to Mid.
        if (total <= 0f) return UpgradeTier.Mid;
        // For example, rank A has weights 1 + 3 + 3 = 7. r < 3 gives Useful, r < 6 gives Mid and
        // the rest Useless, so Useless comes up 1/7 of the time. At SS Power adds 1.5 of 8.5.
        float r = UnityEngine.Random.value * total;
        if ((r -= wPower) < 0f) return UpgradeTier.Power;
        if ((r -= wUseful) < 0f) return UpgradeTier.Useful;
        if ((r -= wMid) < 0f) return UpgradeTier.Mid;
        return UpgradeTier.Useless;
    }
}
