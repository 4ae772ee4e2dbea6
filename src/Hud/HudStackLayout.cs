using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Hud;

// Claim-based vertical packing inside one corner anchor. Each element claims its height every
// frame; its offset is the sum of the live claims ordered before it (by order, then id).
// Claims not renewed for more than LiveFrames frames stop counting, so owners may stop
// claiming without releasing explicitly.
internal sealed class HudStackLayout
{
    internal const int LiveFrames = 2;

    internal float Start;
    internal float Gap;

    private sealed class Entry
    {
        public string Id = "";
        public int Order;
        public int Frame;
        public float Height;
        public float ScreenEdge;
    }

    private readonly Dictionary<string, Entry> _claims = new(StringComparer.Ordinal);

    internal HudStackLayout(float start, float gap) { Start = start; Gap = gap; }

    // Where a subject with this order and id should sit, given claims currently live.
    internal float OffsetFor(string id, int order, int frame)
    {
        float offset = Start;
        foreach (var claim in _claims.Values)
            if (claim.Id != id && Live(claim, frame) && Before(claim, order, id))
                offset += claim.Height + Gap;
        return offset;
    }

    internal void Claim(string id, int order, float height, int frame, float screenEdge = -1f)
    {
        if (!_claims.TryGetValue(id, out var claim)) _claims[id] = claim = new Entry { Id = id };
        claim.Order = order;
        // Negative heights are stored as 0, so a claim can never pull later elements upward.
        claim.Height = Math.Max(0f, height);
        claim.Frame = frame;
        claim.ScreenEdge = screenEdge;
    }

    internal void Release(string id) { _claims.Remove(id); }

    internal bool IsLive(string id, int frame)
    {
        return _claims.TryGetValue(id, out var claim) && Live(claim, frame);
    }

    // Lowest screen edge among the live claims that reported one, or -1 when none did.
    internal float LowestScreenEdge(int frame)
    {
        float lowest = -1f;
        foreach (var claim in _claims.Values)
            if (Live(claim, frame) && claim.ScreenEdge >= 0f && (lowest < 0f || claim.ScreenEdge < lowest))
                lowest = claim.ScreenEdge;
        return lowest;
    }

    /// <summary>
    /// A claim counts for the frame it was made in and the next two; from the third frame on it no
    /// longer counts.
    /// </summary>
    private static bool Live(Entry claim, int frame) => frame - claim.Frame <= LiveFrames;

    private static bool Before(Entry other, int order, string id)
    {
        return other.Order < order
            || (other.Order == order && string.CompareOrdinal(other.Id, id) < 0);
    }
}
