/*
 * Enums for gear: cart variants starting at 1, five gear effect kinds, and the three modes a
 * shield item can run in.
 */
namespace IncreaseHardMod.Gear
{
    internal enum CartKind : byte
    {
        Soul = 1,
        Wide = 2,
        Double = 3,
    }

    internal enum GearKind
    {
        Poison = 0,
        Ice = 1,
        Sticky = 2,
        Lightning = 3,
        Net = 4,
    }

    /// <summary>
    /// ShieldPatches reads ProtectionOrb as a percentage cut to player damage and DefenceDrone as
    /// battery-paid absorption.
    /// </summary>
    internal enum ShieldMode
    {
        DefenceOrb = 0,
        ProtectionOrb = 1,
        DefenceDrone = 2,
    }
}
