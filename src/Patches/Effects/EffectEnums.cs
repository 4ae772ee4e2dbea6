/*
 * Byte-backed enums for effect patches: what a ping marks in the world, and which kind of weapon
 * something counts as, with None at 0 as the default.
 */
namespace IncreaseHardMod.Patches.Effects
{
    internal enum PingType : byte
    {
        Location = 0,
        Valuable = 1,
        Enemy = 2,
        Item = 3,
        Cart = 4,
        CosmeticBox = 5,
        Scooter = 6,
        Upgrade = 7,
        Player = 8,
        Weapon = 9,
        Crystal = 10,
        SkillBox = 11,
        MysteryBox = 12,
        Shrine = 13,
    }

    internal enum WeaponKind : byte
    {
        None = 0,
        Gun = 1,
        Melee = 2,
        Grenade = 3,
        Upgrade = 4,
        Drone = 5,
        Soul = 6,
    }
}
