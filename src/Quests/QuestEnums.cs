/*
 * Byte-backed enums for quests: what an objective asks for, its category, its rank, whether it
 * counts for the team or one player, reward kinds, boosted stats, upgrade tiers and where a kill
 * came from.
 */
namespace IncreaseHardMod.Quests
{
    /// <summary>
    /// Values run contiguously from 0 to 28 with no gaps, so each fits the byte with room to spare.
    /// </summary>
    public enum ObjectiveType : byte
    {
        KillAny = 0,
        KillType = 1,
        KillTier = 2,
        PitKill = 3,
        ReachHaul = 4,
        NoDeaths = 5,
        NoDamage = 6,
        MeleeKill = 7,
        NoGunKills = 8,
        IntactExtract = 9,
        GunKill = 10,
        ExtractCount = 11,
        HighValueExtract = 12,
        SoulExtract = 13,
        MoonRitual = 14,
        HandKill = 15,
        StunEnemies = 16,
        Revive = 17,
        ExtractionRush = 18,
        HatTrick = 19,
        CrownJewel = 20,
        FastOpener = 21,
        Oops = 22,
        RagdollOlympics = 23,
        TalkItOut = 24,
        Ballerina = 25,
        PayRespects = 26,
        MonsterHugger = 27,
        LightsOut = 28,
    }

    public enum QuestCategory : byte
    {
        Combat = 0,
        Extraction = 1,
        Survival = 2,
        Environment = 3,
        Funny = 4,
    }

    /// <summary>
    /// Ranks run from F at 0 to SSS at 8, so comparing the numbers gives rank order.
    /// </summary>
    public enum QuestRank : byte
    {
        F = 0,
        E = 1,
        D = 2,
        C = 3,
        B = 4,
        A = 5,
        S = 6,
        SS = 7,
        SSS = 8,
    }

    /// <summary>
    /// Team at 0 is the default scope.
    /// </summary>
    public enum QuestScope : byte
    {
        Team = 0,
        Personal = 1,
    }

    public enum RewardType : byte
    {
        Money = 0,
        Item = 1,
        Cosmetic = 2,
        Heal = 3,
        TempStat = 4,
        ShopItem = 5,
        ExactUpgrade = 6,
        QuestPerk = 7,
        Costume = 8,
    }

    public enum StatKind : byte
    {
        Health = 0,
        Stamina = 1,
        SprintSpeed = 2,
        GrabStrength = 3,
        GrabRange = 4,
        ThrowStrength = 5,
        ExtraJump = 6,
        TumbleLaunch = 7,
    }

    /// <summary>
    /// Tiers run from Useless at 0 to Power at 3, so a larger value is a later tier.
    /// </summary>
    public enum UpgradeTier : byte
    {
        Useless = 0,
        Mid = 1,
        Useful = 2,
        Power = 3,
    }

    public enum WeaponSource : byte
    {
        Other = 0,
        Gun = 1,
        Melee = 2,
        Hands = 3,
    }
}
