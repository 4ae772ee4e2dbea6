/*
 * Byte-backed enums describing a courier: its combinable state flags, the kind of item it moves,
 * its current job, its mood, the notices it raises, and the reasons it refuses a request.
 */
using System;

namespace IncreaseHardMod.Courier
{
    /// <summary>
    /// Each state is its own bit, so several can hold at once, e.g. Flying | Carrying is 6; all
    /// eight bits of the byte are taken, so one more state would need a wider type.
    /// </summary>
    [Flags]
    internal enum CourierFlags : byte
    {
        None = 0,
        Happy = 1,
        Carrying = 2,
        Flying = 4,
        Down = 8,
        Dashing = 16,
        Pointing = 32,
        Hit = 64,
        InFront = 128,
    }

    internal enum CourierItemKind : byte
    {
        Tile = 0,
        Row = 1,
        Link = 2,
        Card = 3,
    }

    internal enum CourierJob : byte
    {
        None = 0,
        Charge = 1,
        Fetch = 2,
        Ally = 3,
        Cart = 4,
        Store = 5,
        Head = 6,
        Soul = 7,
    }

    internal enum CourierMood : byte
    {
        Neutral = 0,
        Happy = 1,
        Focus = 2,
        Surprised = 3,
        Sad = 4,
        Sleepy = 5,
    }

    /// <summary>
    /// Numbering starts at 1, so a default zero value names no notice.
    /// </summary>
    internal enum CourierNotice : byte
    {
        Refused = 1,
        Found = 2,
        Down = 3,
        Back = 4,
        Done = 5,
        Started = 6,
        CoinGot = 7,
        Stashed = 8,
    }

    /// <summary>
    /// Also starts at 1, leaving 0 free to mean that no refusal reason is set.
    /// </summary>
    internal enum CourierReason : byte
    {
        NotHolding = 1,
        BatteryFull = 2,
        NoStation = 3,
        TooHeavy = 4,
        NotInTruck = 5,
        Valuable = 6,
        NoTeammate = 7,
        NoCart = 8,
        NeedPerk = 9,
        Cooldown = 10,
        KnockedOut = 11,
        LevelsOnly = 12,
        Gone = 13,
        NoBattery = 14,
        BackpackFull = 15,
        ItemBusy = 16,
        ChargeTimedOut = 17,
        NoHead = 18,
        HeadTooFar = 19,
    }
}
