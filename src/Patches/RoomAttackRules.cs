namespace IncreaseHardMod.Patches
{
    // Pure rule kernel for the room-attack concurrency cap; the Unity-side piece
    // lives in RoomAttackLimit.
    internal static class RoomAttackRules
    {
        /// <summary>
        /// Applies per room across all types; TypeCap limits each type further.
        /// </summary>
        internal const int MaxThreats = 4;

        // How many enemies of one type may engage in the same room.
        internal static int TypeCap(string enemyName) => enemyName switch
        {
            "Loom" => 1,
            "Robe" => 2,
            "Huntsman" => 1,
            "Cleanup Crew" => 1,
            _ => int.MaxValue,
        };

        // Whether another enemy may engage in this room.
        internal static bool CanEngage(int engagedInRoom, int sameTypeInRoom, string enemyName)
            => engagedInRoom < MaxThreats && sameTypeInRoom < TypeCap(enemyName);
    }
}
