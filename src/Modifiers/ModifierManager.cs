using IncreaseHardMod.Economy;
using IncreaseHardMod.Patches.Effects;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>
    /// Holds the current level's rolled modifiers.
    /// Owned by the host (rolls) and every client (follows broadcasts).
    /// </summary>
    public static class ModifierManager
    {
        public static LevelModifiers Current { get; private set; } = LevelModifiers.Empty;

        /// <summary>
        /// Bumped once per applied set.
        /// </summary>
        public static int Revision { get; private set; }
        private static long _receivedRevision = -1;

        /// <summary>
        /// Host only: roll and apply for the upcoming level, then broadcast to clients.
        /// </summary>
        public static void RollForNextLevel(int levelsCompleted)
        {
            var rolled = ModifierRoller.Roll(levelsCompleted);
            // Cheat-menu ForceMysteryBoxes means "for real": Mystery Boxes on, Spread Upgrades off.
            if (Testing.TestShortcuts.ForceMysteryBoxes.Value)
            {
                rolled.Active |= ModifierType.MysteryBoxes;
                rolled.Active &= ~ModifierType.SpreadUpgrades;
            }
            // Applied locally before broadcasting, so the host already runs on this set when
            // clients receive it.
            SetCurrent(rolled, "host rolled");
            Networking.ModNetwork.Instance?.BroadcastModifiers(rolled);
        }

        /// <summary>
        /// Client only: the host told us what the level holds. A duplicate of the revision
        /// just received is ignored.
        /// </summary>
        public static void ApplyReceived(LevelModifiers modifiers, long revision = -1)
        {
            // A revision of -1 means the sender gave none, so such a set is always applied, even
            // twice in a row.
            if (revision >= 0 && revision == _receivedRevision) return;
            SetCurrent(modifiers, "received from host");
            // Stored after SetCurrent, because SetCurrent resets it to -1; swapping the two lines
            // would let the same broadcast apply again.
            _receivedRevision = revision;
        }

        private static void SetCurrent(LevelModifiers modifiers, string source)
        {
            Revision++;
            // Any locally applied set forgets the last received revision, so a later broadcast
            // carrying that revision is not taken for a duplicate.
            _receivedRevision = -1;
            Current = modifiers ?? LevelModifiers.Empty;
            // The stat cache is rebuilt from the new set before anything reads multipliers for
            // this level.
            StatModifiers.Recalculate(Current.Stats);
            AutoReviveEffect.ResetForNewLevel();
            LevelTimerController.ResetForNewLevel();
            Plugin.Log.LogInfo($"[Modifiers] ({source}) {Current}");
        }
    }
}
