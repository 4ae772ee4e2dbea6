/*
 * Declares run modifiers as combinable bit flags, plus the stat axes and the categories they
 * belong to; ShieldPatches reads StatAxis.PlayerDamage as a damage multiplier.
 */
using System;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>
    /// Each modifier is its own power of two, so several combine in one value; 262144 and 524288
    /// are unused, so BiggerSoulDrops jumps to MonstersPitTanky at 1048576, and the top value
    /// 268435456 stays below the int sign bit.
    /// </summary>
    [Flags]
    public enum ModifierType
    {
        None = 0,
        FragileLoot = 1,
        HeavyLoot = 2,
        LightLoot = 4,
        ProtectedLoot = 8,
        DangerousLoot = 16,
        ExtraSmallCart = 32,
        ExtraBigCart = 64,
        ExtraSouls = 128,
        SpreadUpgrades = 256,
        NoMap = 512,
        ReducedPlayerHp = 1024,
        AutoRevive = 2048,
        MoneyLossOnDeath = 4096,
        LevelTimer = 8192,
        ChangeVoices = 16384,
        MoreGachaCubes = 32768,
        SoulsExplodeHarder = 65536,
        BiggerSoulDrops = 131072,
        MonstersPitTanky = 1048576,
        LightMonsters = 2097152,
        HeavyMonsters = 4194304,
        MysteryBoxes = 8388608,
        SilentNight = 16777216,
        LoudFacility = 33554432,
        GreasedWheels = 67108864,
        ShortMemory = 134217728,
        ThornyMonsters = 268435456,
    }

    public enum StatAxis
    {
        EnemyHealth = 0,
        EnemyDamage = 1,
        EnemySpeed = 2,
        EnemyRespawn = 3,
        EnemyCount = 4,
        LootValue = 5,
        Quota = 6,
        PlayerDamage = 7,
        Healing = 8,
        LevelSize = 9,
        Extractions = 10,
    }

    public enum StatCategory
    {
        Loot = 0,
        Enemy = 1,
        Player = 2,
        Environment = 3,
    }
}
