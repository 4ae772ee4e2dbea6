/*
 * Byte-backed enums for the skill system: timed buffs, the reasons a purchase is blocked, the
 * stats skill effects change, the tree pages, and the vanilla upgrades a skill can tie to.
 */
namespace IncreaseHardMod.Skills
{
    internal enum Buff : byte
    {
        Adrenaline = 0,
        IronSkin = 1,
        HotBarrel = 2,
        Overheat = 3,
        BattleTrance = 4,
        MendingSurge = 5,
    }

    /// <summary>
    /// None at 0 means nothing blocks the purchase; every other value names a single reason, so a
    /// check can report exactly one.
    /// </summary>
    internal enum BuyBlock : byte
    {
        None = 0,
        UnknownNode = 1,
        Maxed = 2,
        MissingPrerequisite = 3,
        NotEnoughPoints = 4,
        BadCount = 5,
        WrongPlace = 6,
        NotReady = 7,
        NoMoney = 8,
        NothingSpent = 9,
        QuestOnly = 10,
        GateNotMet = 11,
        TierTaken = 12,
        NeedLowerTier = 13,
    }

    /// <summary>
    /// The only public enum here, spanning 35 stats from 0 to 34, in runs covering damage, status,
    /// grab, battery, movement, stamina, healing, flashlight and other effects.
    /// </summary>
    public enum Fx : byte
    {
        GunDamage = 0,
        CartDamage = 1,
        MeleeDamage = 2,
        GrenadeDamage = 3,
        TumbleDamage = 4,
        DamageDealt = 5,
        DamageTaken = 6,
        StatusLength = 7,
        StatusCapSeconds = 8,
        StunLength = 9,
        MeleeStunSeconds = 10,
        GrabHold = 11,
        GrabStrength = 12,
        BatteryItems = 13,
        BatteryGuns = 14,
        BatteryDrones = 15,
        WalkSpeed = 16,
        SprintSpeed = 17,
        CrouchSpeed = 18,
        SprintStamina = 19,
        MaxStamina = 20,
        RegenRate = 21,
        SelfHeal = 22,
        MedicShare = 23,
        FlashWidth = 24,
        FlashRange = 25,
        FlashBright = 26,
        AutoscanReach = 27,
        Noise = 28,
        LuckyLevels = 29,
        CrystalCharge = 30,
        LootBreakLoss = 31,
        HoldingLootSpeed = 32,
        StunnedTargetDamage = 33,
        OtherTargetDamage = 34,
    }

    internal enum SkillPage : byte
    {
        Recon = 0,
        Combat = 1,
        Survival = 2,
        Utility = 3,
        Arsenal = 4,
        Contracts = 5,
        Courier = 6,
    }

    /// <summary>
    /// None at 0 means no vanilla upgrade is tied.
    /// </summary>
    internal enum VanillaUpgrade : byte
    {
        None = 0,
        DeathHeadBattery = 1,
        TumbleWings = 2,
    }
}
