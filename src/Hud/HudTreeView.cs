/*
 * Draws a full-screen tree page and reports what the pointer is over. Every public setter first
 * calls Ensure, which builds the surface on demand and rebuilds it from scratch once the surface
 * no longer has its current owner; a rebuilt page is empty until the setters and BuildPage run
 * again. BuildPage lays out the body from HudTreeLayout slots inside a 1920x1080 design frame, and
 * SetNode repaints single nodes by id afterwards. Tick recomputes the hover state from the mouse,
 * and SetTabs and SetButtons read it for their hover colours, so they must run after Tick to
 * follow the pointer. VitalsReading and VitalsRowSpec are small types describing one vitals row.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Patches.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Hud
{
    /// <summary>
    /// One row's figures: Of always gives a shown reading whose Value is never null (null becomes
    /// an empty string) while Max may stay null, and Hidden is the single reading with Show false.
    /// </summary>
    internal readonly struct VitalsReading
    {
        public readonly bool Show;
        public readonly string Value;
        public readonly string Max;

        /// <summary>
        /// Private, so readings can only be made through Of and Hidden.
        /// </summary>
        private VitalsReading(bool show, string value, string max)
        {
            Show = show;
            Value = value;
            Max = max;
        }

        internal static VitalsReading Of(string value, string max = null) => new VitalsReading(true, value ?? "", max);
        internal static readonly VitalsReading Hidden = new VitalsReading(false, "", null);
    }

    /// <summary>
    /// Icon and Read are delegates rather than values, so whoever holds the spec can fetch a fresh
    /// sprite and reading each time it asks.
    /// </summary>
    internal sealed class VitalsRowSpec
    {
        public string Id;
        public int Order;
        public Func<Sprite> Icon;
        public Func<VitalsReading> Read;
        public Color ValueColor = Color.white;
        public Color MaxColor = Color.white;
    }

    /// <summary>
    /// The full-screen frame a tree page is built in: a dark veil, a header, tabs along the top,
    /// action buttons along the foot, the highlighted node's help text and a pointer.
    ///
    /// This is not a generic tree widget. It renders the `HudTreeItem`s a panel has already laid
    /// out, and reports which node the pointer is over: everything that decides what a node is,
    /// means, costs and how it looks stays in the panel.
    /// </summary>
    internal sealed class HudTreeView
    {
        /// <summary>
        /// Bounds of the node area in design pixels, with y counted down from the top because Place
        /// negates y.
        /// </summary>
        private const float Left = 80f;
        private const float Right = 1840f;
        private const float Top = 170f;
        private const float Bottom = 890f;
        /// <summary>
        /// ColumnGap separates columns, and DepthGap separates depth levels within one column.
        /// </summary>
        private const float ColumnGap = 70f;
        private const float DepthGap = 34f;

        /// <summary>
        /// What one node looks like on one frame.
        /// </summary>
        private sealed class Node
        {
            /// <summary>
            /// Box is the Edge image's rect and is the area Tick hit-tests; Lines are the elbow
            /// segments joining this node to its parent.
            /// </summary>
            public string Id;
            public RectTransform Box;
            public Image Edge;
            public Image Fill;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Value;
            public readonly List<Image> Lines = new List<Image>();
        }

        /// <summary>
        /// A pooled tab or button; Rect is the same object as Edge's rect.
        /// </summary>
        private sealed class Clickable
        {
            public RectTransform Rect;
            public Image Edge;
            public Image Fill;
            public TextMeshProUGUI Label;
        }

        private readonly string _name;
        private NativeHudPanel _surface;
        /// <summary>
        /// Keyed by item id, filled by BuildPage and read by SetNode and Tick.
        /// </summary>
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _subtitle;
        private TextMeshProUGUI _corner;
        private TextMeshProUGUI _tooltip;
        private readonly List<TextMeshProUGUI> _groupTitles = new List<TextMeshProUGUI>();
        private readonly List<Clickable> _tabs = new List<Clickable>();
        private readonly List<Clickable> _buttons = new List<Clickable>();
        /// <summary>
        /// _frame is the fixed design frame that holds the header texts and clickables; _content
        /// holds nodes, group titles and lines, and is emptied on every BuildPage.
        /// </summary>
        private RectTransform _frame;
        private RectTransform _content;
        /// <summary>
        /// Both pointer images are children of the panel itself rather than the frame, and Tick
        /// moves them in the panel's local space.
        /// </summary>
        private Image _cursor;
        private Image _cursorShadow;

        internal HudTreeView(string name) => _name = name;

        /// <summary>
        /// Valid only after Tick: null or -1 means nothing is hovered.
        /// </summary>
        internal string HoveredNode { get; private set; }
        internal int HoveredTab { get; private set; } = -1;
        internal int HoveredButton { get; private set; } = -1;
        internal bool Visible => _surface != null && _surface.gameObject.activeSelf;

        /// <summary>
        /// Returns true when the current surface still has its owner; otherwise it tears everything
        /// down and builds a new surface, returning false when none can be made, and every caller
        /// then does nothing.
        /// </summary>
        private bool Ensure()
        {
            if (_surface != null && _surface.HasCurrentOwner)
            {
                return true;
            }

            // Clears the node, tab and button lists as well, so no entries point at objects of the
            // old surface.
            Destroy();
            _surface = NativeHudPanel.Fullscreen(_name);
            if (_surface == null)
            {
                return false;
            }

            // Drawn above the other panels.
            _surface.GetComponent<Canvas>().sortingOrder = 1000;
            // The near-opaque veil behind the page.
            Image backdrop = _surface.Panel.GetComponent<Image>();
            if (backdrop != null)
            {
                backdrop.color = new Color(0f, 0f, 0f, 0.985f);
            }
            GameObject frameObject = new GameObject("Frame", typeof(RectTransform));
            frameObject.transform.SetParent(_surface.Panel, false);
            _frame = (RectTransform)frameObject.transform;
            _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
            _frame.anchoredPosition = Vector2.zero;
            // Fixed design size whatever the screen, so every coordinate passed to Place is in
            // this 1920x1080 space.
            _frame.sizeDelta = new Vector2(1920f, 1080f);

            _title = Text("Title", 52f, TextAlignmentOptions.Center, new Vector2(960f, 62f), new Vector2(1200f, 70f), HudStyle.Title);
            _subtitle = Text("Subtitle", 25.3f, TextAlignmentOptions.Center, new Vector2(960f, 118f), new Vector2(1400f, 34f), Color.white);
            _corner = Text("Points", 26f, TextAlignmentOptions.Left, new Vector2(380f, 70f), new Vector2(600f, 40f), HudStyle.Good);
            _tooltip = Text("Tooltip", 22f, TextAlignmentOptions.TopLeft, new Vector2(960f, 960f), new Vector2(1760f, 96f), Color.white);
            // The tooltip wraps inside its fixed 1760x96 box and cuts off overflow instead of
            // shrinking the font.
            _tooltip.textWrappingMode = TextWrappingModes.Normal;
            _tooltip.enableAutoSizing = false;
            _tooltip.overflowMode = TextOverflowModes.Truncate;

            GameObject contentObject = new GameObject("Content", typeof(RectTransform));
            contentObject.transform.SetParent(_frame, false);
            // Zero size at the frame's top-left, so children placed with Place land at the same
            // design coordinates as the frame's direct children.
            _content = Place((RectTransform)contentObject.transform, Vector2.zero, Vector2.zero);
            // Added last, so they draw over everything else: the shadow, then the arrow itself.
            _cursorShadow = Pointer(new Color(0f, 0f, 0f, 0.7f));
            _cursor = Pointer(HudStyle.Title);
            return true;
        }

        internal void Show()
        {
            if (Ensure())
            {
                _surface.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Only deactivates; the objects are kept, so Show brings the same page back.
        /// </summary>
        internal void Hide()
        {
            if (_surface != null)
            {
                _surface.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame, together with all its children, while
        /// the lists are cleared at once.
        /// </summary>
        internal void Destroy()
        {
            if (_surface != null)
            {
                UnityEngine.Object.Destroy(_surface.gameObject);
            }
            _surface = null;
            _nodes.Clear();
            _groupTitles.Clear();
            _tabs.Clear();
            _buttons.Clear();
        }

        /// <summary>
        /// The page header and side text.
        /// </summary>
        internal void SetHeader(string title, string subtitle, string corner)
        {
            if (!Ensure())
            {
                return;
            }
            Set(_title, title);
            Set(_subtitle, subtitle);
            Set(_corner, corner);
        }

        internal void SetTooltip(string text)
        {
            if (Ensure())
            {
                Set(_tooltip, text ?? "");
            }
        }

        /// <summary>
        /// The strip of action buttons along the foot. Labels are supplied already resolved,
        /// which keeps this widget free of any particular panel's keys.
        /// </summary>
        internal void SetButtons(IReadOnlyList<string> labels, IReadOnlyList<Color> colours)
        {
            if (!Ensure())
            {
                return;
            }
            // Centre the run of buttons on the screen.
            float start = 960f - (labels.Count * 300f + (labels.Count - 1) * 24f) / 2f + 150f;
            Rebuild(_buttons, labels.Count, i => new Vector2(start + i * 324f, 1040f), new Vector2(300f, 44f), "Button");
            for (int b = 0; b < labels.Count; b++)
            {
                // colours needs at least as many entries as labels.
                Color colour = colours[b];
                bool hover = b == HoveredButton;
                // Hovered buttons get the full colour on the edge and a dim tint of it as fill;
                // the rest get a 75% edge over translucent black.
                Style(_buttons[b], labels[b], hover ? colour : colour * 0.75f, hover ? colour * 0.3f : new Color(0f, 0f, 0f, 0.6f), Color.white);
            }
        }

        /// <summary>
        /// The tabs along the head, with the active one wearing its brighter fill.
        /// </summary>
        internal void SetTabs(IReadOnlyList<string> labels, int active, Color accent)
        {
            if (!Ensure())
            {
                return;
            }
            // Right-aligned: tab i is centred at Right - (n - i)*70 + 35. With three tabs the
            // centres are 1665, 1735 and 1805, and 58-wide tabs leave 12 px between them.
            Rebuild(_tabs, labels.Count, i => new Vector2(Right - (labels.Count - i) * 70f + 35f, 70f), new Vector2(58f, 50f), "Tab");
            for (int t = 0; t < labels.Count; t++)
            {
                bool on = t == active;
                bool hover = t == HoveredTab;
                // The active style wins over hover, and only inactive tabs brighten under the
                // pointer.
                Style(_tabs[t], labels[t], on ? accent : (hover ? accent * 0.8f : new Color(0.5f, 0.5f, 0.5f, 0.8f)), on ? accent * 0.35f : new Color(0f, 0f, 0f, 0.6f), on ? Color.white : new Color(0.8f, 0.8f, 0.8f));
            }
        }

        /// <summary>
        /// Replaces the whole body with <paramref name="items"/>.
        /// </summary>
        internal void BuildPage(IReadOnlyList<HudTreeItem> items, Func<string, string> groupTitle, Color accent, int columns = 2)
        {
            if (!Ensure())
            {
                return;
            }
            // Old nodes, titles and lines all live under _content; destruction happens at the end
            // of the frame, so destroying while iterating is fine.
            foreach (Transform child in _content)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            _nodes.Clear();
            _groupTitles.Clear();
            HoveredNode = null;

            // maxEntries is the longest column's entry count, kept at least 1 so the row height
            // below never divides by zero.
            List<HudTreeSlot> slots = HudTreeLayout.Layout(items, columns, out int[] entryCounts, out int deepest);
            int maxEntries = 1;
            foreach (int count in entryCounts)
            {
                maxEntries = Mathf.Max(maxEntries, count);
            }

            // depths[c] becomes the number of depth levels used by nodes in column c; columns
            // holding only group titles, or nothing, stay at 0.
            int[] depths = new int[columns];
            foreach (HudTreeSlot slot in slots)
            {
                if (!slot.Title)
                {
                    depths[slot.Column] = Mathf.Max(depths[slot.Column], slot.Depth + 1);
                }
            }
            // Example: two columns of depth 3 and 2 give 5 levels in all, 2 used columns and 3
            // depth gaps.
            int totalBranchLevels = 0;
            int usedColumns = 0;
            int gapLevels = 0;
            foreach (int depth in depths)
            {
                if (depth <= 0)
                {
                    continue;
                }
                totalBranchLevels += depth;
                usedColumns++;
                gapLevels += depth - 1;
            }
            // At least 1, so an empty page does not divide by zero.
            totalBranchLevels = Mathf.Max(1, totalBranchLevels);
            // Node width fills the span between Left and Right after the gaps, capped at 330. For
            // the example above: (1760 - 70 - 3*34) / 5 = 317.6.
            float nodeWidth = Mathf.Min(330f,
                (Right - Left
                    - ColumnGap * Mathf.Max(0, usedColumns - 1)
                    - DepthGap * gapLevels) / totalBranchLevels);
            float[] columnX = new float[columns];
            float[] columnWidth = new float[columns];
            float populatedWidth = 0f;
            // Column widths are 3*317.6 + 2*34 = 1020.8 and 2*317.6 + 34 = 669.2; with the 70 gap,
            // populatedWidth is 1760. Empty columns take no width and no gap.
            for (int column = 0; column < columns; column++)
            {
                columnWidth[column] = depths[column] > 0
                    ? depths[column] * nodeWidth + (depths[column] - 1) * DepthGap
                    : 0f;
                if (depths[column] > 0)
                {
                    populatedWidth += columnWidth[column]
                        + (populatedWidth > 0f ? ColumnGap : 0f);
                }
            }
            // Centres the used columns on x = 960, so the 1760-wide example starts at exactly
            // Left, 80.
            float nextLeft = 960f - populatedWidth / 2f;
            for (int column = 0; column < columns; column++)
            {
                columnX[column] = nextLeft;
                // An empty column gets the current x but does not push later columns right.
                if (depths[column] > 0)
                {
                    nextLeft += columnWidth[column] + ColumnGap;
                }
            }
            // Rows share the 720-px body height, clamped to 34..64. With 12 entries, rowHeight is
            // 60, nodeHeight is 60 - 10.8 = 49.2, and the first row starts at Top. With 8 entries
            // the height clamps to 64 and the spare 208 px puts the first row 62.4 px lower. Above
            // 21 entries rows stay at 34 and run past Bottom.
            float rowHeight = Mathf.Clamp((Bottom - Top) / maxEntries, 34f, 64f);
            float nodeHeight = rowHeight - Mathf.Max(6f, rowHeight * 0.18f);
            float firstRow = Top + Mathf.Max(0f, Bottom - Top - maxEntries * rowHeight) * 0.3f;
            var centres = new Dictionary<string, Vector2>();
            foreach (HudTreeSlot slot in slots)
            {
                float left = columnX[slot.Column];
                float columnNodeWidth = Mathf.Max(nodeWidth, columnWidth[slot.Column]);
                float row = firstRow + (slot.Row * rowHeight) + (rowHeight * 0.5f);
                // Title slots become a single text label spanning their column and get no node, so
                // they never appear in centres.
                if (slot.Title)
                {
                    // Title size follows row height, from 20.8 to 28.6 points.
                    TextMeshProUGUI label = Text("Group " + slot.Group, 26f * Mathf.Clamp(rowHeight / 50f, 0.8f, 1.1f), TextAlignmentOptions.Left,
                        new Vector2(left + columnNodeWidth / 2f, row), new Vector2(columnNodeWidth, rowHeight), accent, _content);
                    Set(label, groupTitle(slot.Group));
                    _groupTitles.Add(label);
                    continue;
                }
                // Depth d sits d*(nodeWidth + DepthGap) in from the column's left edge. For
                // example, depth 1 in a column at 80 with width 317.6 is centred at 80 + 351.6 +
                // 158.8 = 590.4.
                Vector2 centre = new Vector2(left + slot.Depth * (nodeWidth + DepthGap) + nodeWidth / 2f, row);
                centres[slot.Id] = centre;
                _nodes[slot.Id] = MakeNode(slot.Id, centre, new Vector2(nodeWidth, nodeHeight), rowHeight);
            }
            // Each child is joined to its parent by an elbow: out from the parent's right edge,
            // along to the child's row, then in to the child's left edge. The lines belong to the
            // child, so they take its colour.
            foreach (HudTreeItem item in items)
            {
                // Lines are drawn only when both the parent and the child were laid out on this
                // page.
                if (item.Parent == null
                    || !centres.TryGetValue(item.Parent, out Vector2 from)
                    || !centres.TryGetValue(item.Id, out Vector2 to))
                {
                    continue;
                }
                Node node = _nodes[item.Id];
                // start is the parent's right edge and end is the child's left edge. The corner
                // sits 17 px out, which is half of DepthGap, so for a child one level deeper the
                // third segment is also 17 px long.
                float start = from.x + nodeWidth * 0.5f;
                float end = to.x - nodeWidth * 0.5f;
                float corner = start + 17f;
                // The first stub is 3 px longer than the gap, so it overlaps the 3-px-thick
                // vertical segment.
                node.Lines.Add(Line(new Vector2((start + corner) * 0.5f, from.y), new Vector2(corner - start + 3f, 3f)));
                // Parent and child on the same row need no vertical segment.
                if (Mathf.Abs(to.y - from.y) > 1f)
                {
                    // Height is the row difference plus 3, so both ends overlap the horizontal
                    // segments.
                    node.Lines.Add(Line(new Vector2(corner, (from.y + to.y) * 0.5f), new Vector2(3f, Mathf.Abs(to.y - from.y) + 3f)));
                }
                node.Lines.Add(Line(new Vector2((corner + end) * 0.5f, to.y), new Vector2(end - corner, 3f)));
            }
        }

        private Image Line(Vector2 centre, Vector2 size)
        {
            Image line = Box("Line", _content, centre, size, Color.gray);
            // UI draws in sibling order, so moving each line to the front of the list keeps it
            // under every node and title.
            line.transform.SetAsFirstSibling();
            return line;
        }

        /// <summary>
        /// Re-paints one node; its connecting lines follow it.
        /// </summary>
        internal void SetNode(string id, in HudTreeLook look)
        {
            if (!_nodes.TryGetValue(id, out Node node))
            {
                return;
            }
            node.Edge.color = look.Edge;
            node.Fill.color = look.Fill;
            node.Name.color = look.Text;
            node.Value.color = look.ValueColour;
            Set(node.Name, look.Name);
            Set(node.Value, look.Value);
            // Unlinked children draw their lines in translucent grey instead of the node's edge
            // colour.
            Color joint = look.Linked ? look.Edge : new Color(0.4f, 0.4f, 0.4f, 0.6f);
            foreach (Image line in node.Lines)
            {
                line.color = joint;
            }
        }

        /// <summary>
        /// Moves the pointer to <paramref name="mouse"/> and records which node, tab or button
        /// is under it.
        /// </summary>
        internal void Tick(Vector2 mouse)
        {
            // Cleared first, so a hidden view always reports nothing hovered.
            HoveredNode = null;
            HoveredTab = HoveredButton = -1;
            if (!Visible)
            {
                return;
            }
            // The null camera passed here suits a screen-space overlay canvas.
            if (_cursor != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(_surface.Panel, mouse, null, out Vector2 local))
            {
                // A drop shadow under the arrow, then the arrow itself on top of it.
                _cursor.rectTransform.anchoredPosition = local;
                _cursorShadow.rectTransform.anchoredPosition = local + new Vector2(2f, -3f);
                // Restores the order every frame: shadow, then arrow, as the last children of the
                // panel.
                _cursorShadow.transform.SetAsLastSibling();
                _cursor.transform.SetAsLastSibling();
            }

            // Stops at the first node found under the point.
            foreach (Node node in _nodes.Values)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(node.Box, mouse, null))
                {
                    HoveredNode = node.Id;
                    break;
                }
            }
            for (int t = 0; t < _tabs.Count; t++)
            {
                // Pooled entries that Rebuild has hidden are skipped; if two overlap, the later
                // index wins.
                if (_tabs[t].Rect.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(_tabs[t].Rect, mouse, null))
                {
                    HoveredTab = t;
                }
            }
            for (int b = 0; b < _buttons.Count; b++)
            {
                if (_buttons[b].Rect.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(_buttons[b].Rect, mouse, null))
                {
                    HoveredButton = b;
                }
            }
        }

        /// <summary>
        /// Top-left anchoring at a design-pixel centre against the 1920x1080 frame.
        /// </summary>
        private static RectTransform Place(RectTransform rect, Vector2 centre, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(centre.x, -centre.y);
            rect.sizeDelta = size;
            return rect;
        }

        private Image Box(string name, Transform parent, Vector2 centre, Vector2 size, Color colour)
        {
            GameObject box = new GameObject(name, typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            Image image = box.GetComponent<Image>();
            // Images do not block UI raycasts; hovering is computed from rectangles in Tick
            // instead.
            image.raycastTarget = false;
            image.color = colour;
            Place((RectTransform)box.transform, centre, size);
            return image;
        }

        private Image Pointer(Color colour)
        {
            Image image = Box("Pointer", _surface.Panel, Vector2.zero, new Vector2(30f, 30f), colour);
            image.sprite = HudIcons.Pointer;
            // Pivoted on its top-left corner, so the tip sits exactly on the pointer position.
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            image.rectTransform.pivot = new Vector2(0f, 1f);
            return image;
        }

        /// <summary>
        /// Needs a live _surface; with no parent given, the label goes into the design frame.
        /// </summary>
        private TextMeshProUGUI Text(string name, float size, TextAlignmentOptions alignment, Vector2 centre, Vector2 box, Color colour, Transform parent = null)
        {
            TextMeshProUGUI label = _surface.Label(name, size, alignment);
            label.transform.SetParent(parent != null ? parent : _frame, false);
            Place(label.rectTransform, centre, box);
            label.color = colour;
            return label;
        }

        /// <summary>
        /// The fill is 4 px smaller, leaving a 2-px edge border. The name box starts 8 px in from
        /// the left and ends 84 px short of the right, and the 82-wide value box ends 7 px before
        /// the right edge.
        /// </summary>
        private Node MakeNode(string id, Vector2 centre, Vector2 size, float rowHeight)
        {
            // An edge-and-fill pair: the edge is the outer box, the black fill sits inside it.
            Node node = new Node { Id = id };
            node.Edge = Box("Node " + id, _content, centre, size, Color.gray);
            node.Box = node.Edge.rectTransform;
            node.Fill = Box("Fill", node.Box, Vector2.zero, size - new Vector2(4f, 4f), Color.black);
            node.Fill.rectTransform.anchorMin = node.Fill.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            node.Fill.rectTransform.anchoredPosition = Vector2.zero;
            // Name size follows row height, bounded by Small and 1.05*Body: at rowHeight 60, 27.6
            // clamps to 23.1.
            float nameHeight = Mathf.Clamp(rowHeight * 0.46f, HudStyle.Small, HudStyle.Body * 1.05f);
            node.Name = Text("Name", nameHeight, TextAlignmentOptions.Left, Vector2.zero,
                new Vector2(size.x - 92f, size.y - 4f), Color.white, node.Box);
            node.Name.textWrappingMode = TextWrappingModes.Normal;
            node.Name.fontSizeMin = nameHeight * 0.82f;
            // Negative spacing pulls a wrapped two-line name together so it fits the node.
            node.Name.lineSpacing = -18f;
            node.Name.rectTransform.anchorMin = node.Name.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            node.Name.rectTransform.anchoredPosition = new Vector2(-38f, 0f);
            node.Value = Text("Value", nameHeight * 0.9f, TextAlignmentOptions.Right, Vector2.zero,
                new Vector2(82f, size.y), Color.white, node.Box);
            node.Value.rectTransform.anchorMin = node.Value.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            node.Value.rectTransform.anchoredPosition = new Vector2(size.x / 2f - 48f, 0f);
            return node;
        }

        /// <summary>
        /// Pooled: the list grows to count but never shrinks, surplus entries are only deactivated,
        /// and every entry in use is re-placed on each call.
        /// </summary>
        private void Rebuild(List<Clickable> list, int count, Func<int, Vector2> centre, Vector2 size, string name)
        {
            while (list.Count < count)
            {
                Image edge = Box(name, _frame, Vector2.zero, size, Color.gray);
                Image fill = Box("Fill", edge.transform, Vector2.zero, size - new Vector2(4f, 4f), Color.black);
                fill.rectTransform.anchorMin = fill.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                fill.rectTransform.anchoredPosition = Vector2.zero;
                TextMeshProUGUI label = Text("Label", 22f, TextAlignmentOptions.Center, Vector2.zero, size, Color.white, edge.transform);
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                label.rectTransform.anchoredPosition = Vector2.zero;
                list.Add(new Clickable { Rect = edge.rectTransform, Edge = edge, Fill = fill, Label = label });
            }
            for (int i = 0; i < list.Count; i++)
            {
                bool used = i < count;
                list[i].Rect.gameObject.SetActive(used);
                if (used)
                {
                    Place(list[i].Rect, centre(i), size);
                }
            }
        }

        private static void Style(Clickable item, string text, Color edge, Color fill, Color label)
        {
            item.Edge.color = edge;
            item.Fill.color = fill;
            item.Label.color = label;
            Set(item.Label, text);
        }

        /// <summary>
        /// A null label is ignored, and text is assigned only when it changed, so setters called
        /// every frame do not make TextMeshPro lay the text out again.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string text)
        {
            if (label != null && label.text != text)
            {
                label.text = text;
            }
        }
    }
}
