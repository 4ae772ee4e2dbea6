using System.Collections.Generic;
using System;

namespace IncreaseHardMod.Hud;

// Fitting grouped items into columns without losing hierarchy. Each group, in the order it
// first appears, goes to the column with the fewest rows so far: a title row, then its items
// as a tree. Columns add to the right, never down.
internal sealed class HudTreeItem
{
    public string Id;
    public string? Parent;
    public string Group;
    public HudTreeItem(string id, string? parent, string group) { Id = id; Parent = parent; Group = group; }
}

internal readonly struct HudTreeSlot
{
    public readonly string Id;
    public readonly string Group;
    public readonly int Column;
    public readonly int Row;
    public readonly int Depth;
    public readonly bool Title;
    public HudTreeSlot(string id, string group, int column, int row, int depth, bool title)
    {
        Id = id; Group = group; Column = column; Row = row; Depth = depth; Title = title;
    }
}

internal static class HudTreeLayout
{
    // Rows belong to the column where their group started. Items may interleave groups;
    // layout separates them into grouped blocks. A first child shares its parent's row.
    internal static List<HudTreeSlot> Layout(
        IReadOnlyList<HudTreeItem> items,
        int columns,
        out int[] rowsPerColumn,
        out int maxDepth)
    {
        columns = Math.Max(1, columns);
        rowsPerColumn = new int[columns];
        maxDepth = 0;
        var slots = new List<HudTreeSlot>();
        var groups = new List<string>();
        // Groups keep the order in which they first appear, which fixes the order of the columns.
        foreach (var item in items) if (!groups.Contains(item.Group)) groups.Add(item.Group);
        foreach (string group in groups)
        {
            var members = new List<HudTreeItem>();
            foreach (var item in items) if (item.Group == group) members.Add(item);
            int column = 0;
            // Ties go to the lowest column index, so with equal heights the columns fill from left
            // to right.
            for (int i = 1; i < columns; i++) if (rowsPerColumn[i] < rowsPerColumn[column]) column = i;
            int row = rowsPerColumn[column];
            slots.Add(new HudTreeSlot(group, group, column, row, 0, true));
            row++;
            var placed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            int depthSeen = 0;
            void Place(HudTreeItem item, int depth, bool newRow)
            {
                // The placed set drops duplicate ids and breaks parent cycles; items that sit only
                // inside a cycle are never placed.
                if (!placed.Add(item.Id)) return;
                // row always points one past the last row in use; a first child does not advance
                // it, so it shares its parent's row.
                if (newRow) row++;
                slots.Add(new HudTreeSlot(item.Id, group, column, row - 1, depth, false));
                // depthSeen counts levels, so a lone root gives 1 and a root with one child gives
                // 2.
                depthSeen = Math.Max(depthSeen, depth + 1);
                bool first = true;
                foreach (var child in members)
                    if (child.Parent == item.Id)
                    {
                        Place(child, depth + 1, !first);
                        first = false;
                    }
            }
            foreach (var node in members)
                if (node.Parent == null || !members.Exists(m => m.Id == node.Parent))
                    Place(node, 0, true);
            maxDepth = Math.Max(maxDepth, depthSeen);
            // The title row counts too, e.g. a group with 2 root items adds 3 rows.
            rowsPerColumn[column] = row;
        }
        return slots;
    }
}
