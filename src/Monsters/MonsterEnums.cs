/*
 * Byte-backed enums for custom monsters: which kind it is, how it moves, its broad pose, its exact
 * animation, and nine afflictions.
 */
namespace IncreaseHardMod.Monsters
{
    internal enum Affliction : byte
    {
        Burning = 0,
        Electrified = 1,
        Constricted = 2,
        Petrified = 3,
        Bleeding = 4,
        Venom = 5,
        Slowed = 6,
        Dragged = 7,
        Seized = 8,
    }

    /// <summary>
    /// None at 0 is the default; later values group by prefix, such as the Fairy entries at 21 to
    /// 23 and the Twins entries at 24 to 28.
    /// </summary>
    internal enum MonsterAnim : byte
    {
        None = 0,
        FirePrep = 1,
        FireCast = 2,
        ZapPrep = 3,
        Zap = 4,
        Rattle = 5,
        BitePrep = 6,
        Lunge = 7,
        Coil = 8,
        Acquire = 9,
        Roar = 10,
        Charge = 11,
        Stare = 12,
        Daze = 13,
        Combo1 = 14,
        Combo2 = 15,
        BleedCut = 16,
        StoneGaze = 17,
        Exposed = 18,
        Eat = 19,
        Land = 20,
        FairyLift = 21,
        FairyCarry = 22,
        FairyGiggle = 23,
        TwinsLure = 24,
        TwinsRush = 25,
        TwinsReach = 26,
        TwinsSwing = 27,
        TwinsThrow = 28,
    }

    internal enum MonsterGait : byte
    {
        Walk = 0,
        Crawl = 1,
        Fly = 2,
    }

    internal enum MonsterKind : byte
    {
        Pig = 0,
        Witch = 1,
        Basilisk = 2,
        Gorgon = 3,
        Naga = 4,
        Fairy = 5,
        Twins = 6,
    }

    /// <summary>
    /// Coarser than MonsterAnim: nine pose states against twenty-nine animation values, None
    /// included.
    /// </summary>
    internal enum MonsterPose : byte
    {
        Idle = 0,
        Move = 1,
        Prepare = 2,
        Attack = 3,
        Special = 4,
        Hold = 5,
        Stunned = 6,
        Vulnerable = 7,
        Flee = 8,
    }
}
