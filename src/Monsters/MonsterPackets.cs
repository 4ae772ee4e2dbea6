/*
 * Validates the two monster packet shapes: a seven-element affliction payload and a six-element
 * state payload. Each element's type, finiteness, range and the level key are checked. Outputs are
 * zeroed first, so a rejected packet leaves them at defaults, and true comes back only when every
 * check passes.
 */
using System;

namespace IncreaseHardMod.Monsters;

/// <summary>Wire-level monster packet validation. Runtime PUN logic remains elsewhere.</summary>
internal static class MonsterPackets
{
    internal static bool ReadAffliction(object data, double now, string? level, out int viewId, out byte kind, out float value, out int extra, out bool flag)
    {
        viewId = 0; kind = 0; value = extra = 0; flag = false;
        // The level key must equal the receiver's; a null level rejects every packet, because a
        // null element fails the string test.
        if (data is not object[] a || a.Length != 7 || a[0] is not int id || id <= 0 ||
            a[1] is not byte k || a[2] is not float v || a[3] is not double sent || a[4] is not string levelKey ||
            levelKey != level || a[5] is not int sourceId || a[6] is not bool bypass ||
            float.IsNaN(v) || float.IsInfinity(v) || double.IsNaN(sent) || double.IsInfinity(sent)) return false;
        // Kind 255 carries a value in (0, 200] and is not reduced by wire time.
        if (k == 255) { if (v <= 0f || v > 200f) return false; }
        else
        {
            if (k >= MonsterRules.AfflictionCount || v < 0f || v > 15f) return false;
            // A positive duration loses the time since sending: 3 seconds sent at 10.0 and read at
            // 10.5 leaves 2.5. Negative elapsed time counts as zero, and a zero value passes
            // through unchanged.
            if (v > 0f)
            {
                // PUN serialization is not instantaneous; count elapsed wire time against the expiry.
                v -= (float)Math.Max(0d, now - sent);
                if (v <= 0f) return false;
            }
        }
        (viewId, kind, value, extra, flag) = (id, k, v, sourceId, bypass);
        return true;
    }
    internal static bool ReadState(object data, string? level, out int viewId, out byte kind, out byte state, out int target, out float extra)
    {
        viewId = 0; kind = state = 0; target = 0; extra = 0f;
        // The kind must be below MonsterCount; the state byte and target pass unchecked.
        if (data is not object[] a || a.Length != 6 || a[0] is not int id || id <= 0 || a[1] is not byte k || k >= MonsterRules.MonsterCount || a[2] is not byte st || a[3] is not int t || a[4] is not float e || float.IsNaN(e) || float.IsInfinity(e) || a[5] is not string l || l != level) return false;
        (viewId, kind, state, target, extra) = (id, k, st, t, e);
        return true;
    }
}
