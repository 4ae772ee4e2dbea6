/*
 * Checks peer-sent event payloads before any game code reads them. Each validator casts the raw
 * object to an object[], checks its length through Envelope, then type-tests each slot and checks
 * ranges, finiteness and string lengths. The cast array comes back through out so the caller can
 * read the typed slots afterwards. Any mismatch returns false, and the && chains stop at the first
 * failure, so no slot is read past a failed length check. Host separately confirms that an event
 * came from the current room host.
 */
using System;

namespace IncreaseHardMod.Networking
{
    /// <summary>
    /// Shape validation for peer-supplied events. Kept free of Unity and
    /// Photon references so the rules can be tested outside the game.
    /// </summary>
    internal static class NetworkPayload
    {
        /// <summary>
        /// Highest accepted ping type byte.
        /// </summary>
        internal const byte MaxPingType = 13;

        /// <summary>
        /// Rejects NaN and both infinities, which would pass ordinary range comparisons such as
        /// &gt;= 0 unnoticed.
        /// </summary>
        internal static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Fails outside a room or with a non-positive host ID, so sender 0 never matches.
        /// </summary>
        internal static bool Host(int sender, int host, bool inRoom) =>
            inRoom && host > 0 && sender == host;

        /// <summary>
        /// A null or non-array input leaves data null and returns false.
        /// </summary>
        static bool Envelope(object raw, int min, int max, out object[] data)
        {
            data = raw as object[];
            return data != null && data.Length >= min && data.Length <= max;
        }

        /// <summary>
        /// A null or non-string value fails; an empty string passes.
        /// </summary>
        static bool Text(object value, int limit)
        {
            string s = value as string;
            return s != null && s.Length <= limit;
        }

        /// <summary>
        /// Expects a finite, non-negative float followed by a bool.
        /// </summary>
        internal static bool Timer(object raw, out object[] data)
        {
            return Envelope(raw, 2, 2, out data)
                && data[0] is float f && Finite(f) && f >= 0f
                && data[1] is bool;
        }

        /// <summary>
        /// Expects six or seven slots, where the seventh, if present, must be an int of 0 or more;
        /// a seventh float fails.
        /// </summary>
        internal static bool Ping(object raw, out object[] data)
        {
            return Envelope(raw, 6, 7, out data)
                && data[0] is byte type && type <= MaxPingType
                && data[1] is float x && Finite(x)
                && data[2] is float y && Finite(y)
                && data[3] is float z && Finite(z)
                && Text(data[4], 512) && Text(data[5], 128)
                && (data.Length == 6 || (data[6] is int seconds && seconds >= 0));
        }

        /// <summary>
        /// The locked winner index may be -1 or any valid index into options, so with three options it
        /// ranges over -1..2.
        /// </summary>
        internal static bool Candidates(object raw, out object[] data)
        {
            // data[0] may be any int; remaining must be finite and not negative.
            if (!(
                Envelope(raw, 5, 5, out data)
                && data[0] is int
                && data[1] is string[] options
                && options.Length > 0 && options.Length <= 6
                && data[2] is float remaining && Finite(remaining) && remaining >= 0f
                && data[3] is bool
                && data[4] is int lockedWinner
                && lockedWinner >= -1 && lockedWinner < options.Length))
                return false;
            // Null or empty options, or any longer than 256 characters, reject the whole payload.
            foreach (string option in options)
                if (string.IsNullOrEmpty(option) || option.Length > 256) return false;
            return true;
        }

        /// <summary>
        /// The voter ID inside the payload must equal the actual positive sender, so a peer cannot
        /// vote for another. choice is capped at 6 regardless of how many options exist.
        /// </summary>
        internal static bool Ballot(object raw, int sender, out object[] data)
        {
            return Envelope(raw, 4, 4, out data)
                && data[0] is int
                && data[1] is int claimed && claimed == sender && sender > 0
                && data[2] is int choice && choice >= 0 && choice < 6
                && Text(data[3], 128);
        }

        /// <summary>
        /// charge must lie in (0, 100]; exactly 0 fails.
        /// </summary>
        internal static bool BatteryDrain(object raw, out object[] data)
        {
            return Envelope(raw, 2, 2, out data)
                && data[0] is int source && source > 0
                && data[1] is float charge && Finite(charge)
                && charge > 0f && charge <= 100f;
        }

        internal static bool Repair(object raw, out object[] data)
        {
            return Envelope(raw, 2, 2, out data)
                && data[0] is int sender && sender > 0
                && data[1] is float cost && Finite(cost) && cost >= 0f;
        }

        /// <summary>
        /// total ranges 1 to 100 and kind must not be negative.
        /// </summary>
        internal static bool LootNotice(object raw, out object[] data)
        {
            return Envelope(raw, 3, 3, out data)
                && data[0] is int total && total >= 1 && total <= 100
                && data[1] is int kind && kind >= 0 && data[2] is bool;
        }

        /// <summary>
        /// The kind byte must be a defined StatKind value, and amount must be positive.
        /// </summary>
        internal static bool QuestBuff(object raw, out object[] data)
        {
            return Envelope(raw, 2, 2, out data)
                && data[0] is byte kind && Enum.IsDefined(typeof(Quests.StatKind), kind)
                && data[1] is int amount && amount > 0;
        }

        /// <summary>
        /// path ranges 0 to 3 and cost 1 to 10.
        /// </summary>
        internal static bool SkillRequest(object raw, out object[] data)
        {
            return Envelope(raw, 3, 3, out data)
                && data[0] is byte path && path <= 3
                && Text(data[1], 64)
                && data[2] is int cost && cost >= 1 && cost <= 10;
        }

        internal static bool SkillResult(object raw, out object[] data)
        {
            return Envelope(raw, 3, 3, out data)
                && data[0] is byte path && path <= 3
                && data[1] is byte result && result <= 20
                && Text(data[2], 64);
        }

        /// <summary>
        /// completed stays false whenever validation fails.
        /// </summary>
        internal static bool QuestLevelEnd(object raw, out bool completed)
        {
            completed = false;
            object[] data;
            if (!(Envelope(raw, 1, 1, out data) && data[0] is bool value)) return false;
            completed = value;
            return true;
        }

        /// <summary>
        /// Flat layout: a count of 0 to 6, then count records of QuestFields slots each; for
        /// example count 2 requires length 1 + 2 × QuestFields.
        /// </summary>
        internal static bool QuestState(object raw, out object[] data)
        {
            if (!(
                Envelope(raw, 1, 1 + 6 * Quests.QuestManager.QuestFields, out data)
                && data[0] is int count
                && count >= 0 && count <= 6
                && data.Length == 1 + count * Quests.QuestManager.QuestFields))
                return false;
            // Each record is read at offsets 0 through 14, so QuestFields must be at least 15;
            // only focus (≤7) and tier (≤10) are range-checked.
            for (int i = 1; i < data.Length; i += Quests.QuestManager.QuestFields)
            {
                if (!(data[i] is int peer && data[i + 1] is byte stage
                    && data[i + 2] is byte role && data[i + 3] is byte activeRole
                    && data[i + 4] is int relics && data[i + 5] is int chosen
                    && Text(data[i + 6], 256) && data[i + 7] is byte connected
                    && data[i + 8] is int settlement && data[i + 9] is byte phase
                    && data[i + 10] is byte series && Text(data[i + 11], 512)
                    && data[i + 12] is byte focus && focus <= 7
                    && data[i + 13] is byte tier && tier <= 10
                    && data[i + 14] is byte))
                    return false;
            }
            return true;
        }
    }
}
