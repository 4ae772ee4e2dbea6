/*
 * Validates and unpacks the battery snapshot payload that the host builds, turning it into one
 * JoinBatterySnapshot per battery. Read is all-or-nothing: a single bad field rejects the whole
 * batch, and result stays null.
 */
using System.Collections.Generic;

namespace IncreaseHardMod.Patches.Effects;

internal readonly struct JoinBatterySnapshot
{
    internal readonly int View;
    internal readonly int Bars;
    internal readonly int Segments;
    internal readonly float Charge;
    internal readonly bool Charging;
    /// <summary>
    /// The host's PhotonNetwork.Time at sending, shared by every battery in the batch.
    /// </summary>
    internal readonly double Sent;

    internal JoinBatterySnapshot(int view, int bars, int segments, float charge, bool charging, double sent)
    {
        View = view;
        Bars = bars;
        Segments = segments;
        Charge = charge;
        Charging = charging;
        Sent = sent;
    }
}

internal static class LateJoinBatteryRules
{
    internal const int BatchSize = 64;
    internal const int MaxBars = 256;
    internal const double MaxAge = 10;

    internal static bool Read(object raw, double now, string level, out JoinBatterySnapshot[] result)
    {
        result = null;
        // Requires 8 elements, type byte 1, a matching level key, finite times, and a send time no
        // more than 10 s old and no more than 0.5 s ahead of now. With now at 100, a send time of
        // 89 fails. It also requires 1 to 64 views and arrays of equal length.
        if (raw is not object[] e || e.Length != 8 || e[0] is not byte type || type != 1 ||
            e[1] is not string eventLevel || eventLevel != level || e[2] is not double sent ||
            double.IsNaN(sent) || double.IsInfinity(sent) || double.IsNaN(now) || double.IsInfinity(now) ||
            now - sent > MaxAge || sent - now > 0.5 || e[3] is not int[] views || views.Length == 0 ||
            views.Length > BatchSize || e[4] is not int[] bars || e[5] is not int[] segments ||
            e[6] is not float[] charges || e[7] is not bool[] charging || bars.Length != views.Length ||
            segments.Length != views.Length || charges.Length != views.Length || charging.Length != views.Length)
            return false;
        var seen = new HashSet<int>();
        var values = new JoinBatterySnapshot[views.Length];
        for (int i = 0; i < views.Length; i++)
        {
            // Rejects zero or duplicate views, a bar count outside 1–256, segments outside
            // 0..bars, and a charge outside 0–100. A charge of 0 with any segment left, such as 1,
            // is also rejected.
            if (views[i] <= 0 || !seen.Add(views[i]) || bars[i] < 1 || bars[i] > MaxBars ||
                segments[i] < 0 || segments[i] > bars[i] || float.IsNaN(charges[i]) ||
                float.IsInfinity(charges[i]) || charges[i] < 0 || charges[i] > 100 ||
                charges[i] == 0 && segments[i] != 0)
                return false;
            values[i] = new JoinBatterySnapshot(views[i], bars[i], segments[i], charges[i], charging[i], sent);
        }
        result = values;
        return true;
    }
}
