using System.Collections.Generic;
using System.Text;
using System;

namespace IncreaseHardMod.Hud;

// Greedy pagination: whole entries are packed into pages without exceeding the available
// height, so nothing is ever clipped (accumulate entries, break before overflow), against a
// caller-supplied measure. A single entry taller than a page gets its own page.
internal static class HudPaging
{
    internal static List<string> Paginate(IReadOnlyList<string> entries, Func<string, float> measure, float height, string header = "", string footerSample = "")
    {
        var pages = new List<string>();
        var current = new StringBuilder();
        foreach (string entry in entries)
        {
            // The first entry of a page is always added, so an entry taller than the page still
            // gets a page of its own.
            if (current.Length > 0 && measure(header + current + entry + footerSample) > height)
            {
                pages.Add(current.ToString());
                current.Clear();
            }
            current.Append(entry);
        }
        // An empty input still returns one empty page.
        if (current.Length > 0 || pages.Count == 0) pages.Add(current.ToString());
        return pages;
    }

    // Page cycling with wrap-around: key navigation on the table pages.
    internal static int Step(int page, int pages, int delta)
    {
        // The double modulo keeps the result non-negative, e.g. page 0 stepped by -1 with 3 pages
        // gives 2.
        return pages <= 1 ? 0 : ((page + delta) % pages + pages) % pages;
    }
}
