/*
 * Three byte-backed enums for challenges: which kind of challenge runs, the phase it is in (Ready,
 * Active, Won or Lost), and the reward it grants, with None at 0.
 */
namespace IncreaseHardMod.Challenges
{
    public enum ChallengeKind : byte
    {
        Escort = 0,
        Targets = 1,
        Hunt = 2,
        Cull = 3,
        Smash = 4,
        Waves = 5,
        Vigil = 6,
        Sparks = 7,
        Offering = 8,
        Mushrooms = 9,
        Flag = 10,
    }

    public enum ChallengePhase : byte
    {
        Ready = 0,
        Active = 1,
        Won = 2,
        Lost = 3,
    }

    public enum ChallengeReward : byte
    {
        None = 0,
        SkillPoint = 1,
        Upgrade = 2,
        Cosmetic = 3,
        Costume = 4,
    }
}
