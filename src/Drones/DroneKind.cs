/*
 * Lists the five drone kinds as int-backed values numbered from 0 to 4.
 */
namespace IncreaseHardMod.Drones
{
    internal enum DroneKind
    {
        Ghost = 0,
        Silencer = 1,
        Link = 2,
        Repair = 3,
        Defence = 4,
    }
}
