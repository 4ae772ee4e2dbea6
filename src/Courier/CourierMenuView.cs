/*
 * Builds and refreshes a HUD menu panel whose layout comes from a list of items of four kinds.
 * Show creates the panel lazily and takes a window of items starting at a given index. It derives
 * a layout signature from the coins flag and the item kinds, and rebuilds the element tree only
 * when that signature changes. It then fills text, colours and lock states, and places the panel
 * in the top-right HUD stack. Build lays elements out top-down with a running negative y,
 * recording one cell per window item so that Fill can pair items and cells by index.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Patches.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Courier
{
    // The menu: a dark plate with bracket borders, two columns of square tiles, a row of
    // cards, list rows, links, an optional coins line and one hint line. Rebuilt only when
    // the set of items changes; filled every time it is shown, which is where the live text
    // and lock states land.
    internal sealed class CourierMenuView
    {
        /// <summary>
        /// Full-width elements use 438, which is this width minus Pad on both sides.
        /// </summary>
        private const float Width  = 470f;
        private const float Pad    = 16f;
        /// <summary>
        /// Two tiles at a stride of 225 sit at x 16 and 241, so the second ends at 452, inside the
        /// right padding edge at 454.
        /// </summary>
        private const float TileW  = 211f;
        private const float TileH  = 60f;
        private const float Gap    = 10f;
        private const float RowH   = 32f;
        /// <summary>
        /// Four cards at a stride of 110 sit at x 16, 126, 236 and 346, so the last ends at 448.
        /// </summary>
        private const float CardW  = 102f;
        private const float CardH  = 132f;
        /// <summary>
        /// Window size when every item is a Row; a window containing any other kind takes up to 48
        /// items.
        /// </summary>
        private const int   MaxRows = 11;

        private static readonly Color Plate = new Color(0.03f, 0.035f, 0.05f, 0.84f);
        private static readonly Color Line  = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color Dim   = new Color(0.55f, 0.56f, 0.6f);

        /// <summary>
        /// Per-show header text. A null Coins omits the coins line and is part of the layout
        /// signature. Null Status, Health or Pack show as empty, and an empty Health also hides the
        /// heart and bag icons.
        /// </summary>
        internal sealed class Header
        {
            public string   Title;
            public string   Status;
            public Color    StatusColor;
            public string   Health;
            public string   Pack;
            public string   Coins;
            public string   Hint;
            public Sprite   Portrait;
        }

        /// <summary>
        /// Selected shows the bracket frame, Enabled false dims the text, Active tints the note and
        /// highlight green, and Locked shows the lock icon and darkens card art.
        /// </summary>
        internal sealed class Item
        {
            public CourierItemKind Kind;
            public string  Text;
            public string  Note;
            public Sprite  Icon;
            public bool    Locked;
            public bool    Selected;
            public bool    Active;
            public bool    Enabled = true;
        }

        private NativeHudPanel _panel;
        /// <summary>
        /// Layout signature of the elements currently built; null forces the next Show to rebuild.
        /// </summary>
        private string         _signature;

        /// <summary>
        /// Top-level objects under the panel content that Build destroys; children of a cell root
        /// go with that root, so they are not listed here.
        /// </summary>
        private readonly List<GameObject> _parts   = new List<GameObject>();
        /// <summary>
        /// Parallel to the shown window by index, with one entry per item in item order, whatever
        /// order they are drawn in.
        /// </summary>
        private readonly List<Cell>       _cells   = new List<Cell>();

        private TextMeshProUGUI _title;
        private TextMeshProUGUI _status;
        private TextMeshProUGUI _health;
        private TextMeshProUGUI _pack;
        private TextMeshProUGUI _hint;
        private TextMeshProUGUI _coins;
        private Image _portrait;
        private Image _heart;
        private Image _bag;

        internal void Hide()
        {
            // Only deactivates, so the built elements and signature survive and a later Show with
            // the same layout skips Build.
            if (_panel != null) { _panel.gameObject.SetActive(false); HudStack.Release("courier"); }
        }

        internal void Destroy()
        {
            // The HUD slot is released even when no panel exists.
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _panel     = null;
            _signature = null;
            HudStack.Release("courier");
        }

        internal void Show(Header header, List<Item> items, int first)
        {
            // A panel that has lost its owner is thrown away and recreated below.
            if (_panel != null && !_panel.HasCurrentOwner) Destroy();

            if (_panel == null)
            {
                // The 200 height is provisional; Build sets the real height from its layout.
                _panel = NativeHudPanel.Create("IHM_CourierMenu", new Vector2(Width, 200f), Vector2.one, Vector2.zero, 0f);
                if (_panel == null) return;
                _panel.GetComponent<Canvas>().sortingOrder = 45;
                _panel.Panel.GetComponent<Image>().color   = Plate;
                // A fresh panel has no elements, so the signature is cleared to force a build.
                _signature = null;
            }

            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);

            // TrueForAll is true for an empty list, so an empty item list uses the row window of
            // 11.
            bool allRows = items.TrueForAll(x => x.Kind == CourierItemKind.Row);
            int rows     = allRows ? MaxRows : 48;
            var window   = new List<Item>();
            // With first 5 and 20 row items, the window holds items 5 to 15; a first past the end
            // gives an empty window.
            for (int n = 0, i = first; i < items.Count && n < rows; n++, i++) window.Add(items[i]);

            // The signature is "c" or "n" plus one letter per item taken from its kind's numeric
            // value, so text changes never trigger a rebuild, only changes in the kind sequence or
            // the coins flag.
            string sig = header.Coins != null ? "c" : "n";
            foreach (var it in window) sig += (char)('a' + (int)it.Kind);
            if (sig != _signature) Build(header, window, sig);
            Fill(header, window);
            // Placed after Fill so the stack sees the final content size.
            HudStack.Place(_panel, HudCorner.TopRight, "courier", 50);
        }

        private void Build(Header header, List<Item> items, string signature)
        {
            foreach (var part in _parts) if (part != null) UnityEngine.Object.Destroy(part);
            _parts.Clear();
            _cells.Clear();
            _signature = signature;

            RectTransform content = _panel.Panel;

            // Sprite is null here, so the portrait stays clear until Fill assigns one.
            _portrait = AddImage(content, null, new Vector2(Pad, -12f), new Vector2(56f, 56f));

            _title  = Label(29.12f, TextAlignmentOptions.TopLeft,  new Vector2(82f,  -8f), new Vector2(260f, 36f));
            _status = Label(22f,    TextAlignmentOptions.TopLeft,  new Vector2(82f, -42f), new Vector2(240f, 28f));

            _heart  = AddImage(content, CourierIcons.Heart,    new Vector2(342f, -14f), new Vector2(22f, 22f));
            _health = Label(22f, TextAlignmentOptions.TopRight, new Vector2(368f, -10f), new Vector2(86f, 28f));
            _bag    = AddImage(content, CourierIcons.Backpack, new Vector2(342f, -44f), new Vector2(22f, 22f));
            _pack   = Label(22f, TextAlignmentOptions.TopRight, new Vector2(368f, -40f), new Vector2(86f, 28f));

            // Positions are offsets down from the top-left pivot, so y only decreases.
            float y = -80f;
            Rule(y); y -= 12f;

            // The coins label exists only when Coins was non-null at build time; Fill checks for
            // null before using it.
            if (header.Coins != null) { _coins = Label(18f, TextAlignmentOptions.TopLeft, new Vector2(Pad, y), new Vector2(438f, 24f)); y -= 28f; }
            else _coins = null;

            // inTile counts cells placed in the open tile or card row, and rowsTop is that row's
            // top edge.
            int inTile = 0;
            CourierItemKind? last = null;
            float rowsTop = y;
            var links = new List<int>();

            for (int i = 0; i < items.Count; i++)
            {
                CourierItemKind kind = items[i].Kind;

                // A change of kind closes an unfinished tile or card row; links get a rule
                // on either side.
                if (last.HasValue && last != kind)
                {
                    // Example: a single tile followed by a row sets y to rowsTop minus 60 minus
                    // 10, so the row starts below the half-filled tile line.
                    if ((last == CourierItemKind.Tile || last == CourierItemKind.Card) && inTile > 0)
                        y = rowsTop - (last == CourierItemKind.Tile ? TileH : CardH) - Gap;

                    if (kind == CourierItemKind.Link || last == CourierItemKind.Link)
                    {
                        // The rule sits 3 above the current y, and the next element starts 8
                        // lower.
                        Rule(y + 5f - 2f);
                        y -= 8f;
                    }
                    inTile = 0;
                }
                last = kind;

                switch (kind)
                {
                    case CourierItemKind.Tile:
                        if (inTile == 0) rowsTop = y;
                        _cells.Add(Tile(new Vector2(Pad + inTile * 225f, rowsTop)));
                        // After the second tile, y drops by 70, which is tile height plus gap, and
                        // the next tile starts a new line.
                        if (++inTile == 2) { inTile = 0; y = rowsTop - TileH - Gap; }
                        break;
                    case CourierItemKind.Card:
                        if (inTile == 0) rowsTop = y;
                        _cells.Add(Card(new Vector2(Pad + inTile * 110f, rowsTop)));
                        // After the fourth card, y drops by 142, which is card height plus gap.
                        if (++inTile == 4) { inTile = 0; y = rowsTop - CardH - Gap; }
                        break;
                    case CourierItemKind.Row:
                        _cells.Add(Row(y));
                        // Rows step down by 36, which is the row height plus 0.4 of the gap.
                        y -= RowH + Gap * 0.4f;
                        break;
                    default:
                        // Any other kind is drawn as a link. The null keeps the index slot and is
                        // replaced once all links are known, so links always end up in one line
                        // after the other items, wherever they appear in the list.
                        links.Add(i);
                        _cells.Add(null);
                        break;
                }
            }

            // Closes a tile or card line left unfinished by the last item, as the kind-change
            // check does in the loop.
            if ((last == CourierItemKind.Tile || last == CourierItemKind.Card) && inTile > 0)
                y = rowsTop - (last == CourierItemKind.Tile ? TileH : CardH) - Gap;

            if (links.Count > 0)
            {
                // Links share the 438 width equally; three links get 146 each, at x 16, 162 and
                // 308.
                float width = 438f / links.Count;
                for (int k = 0; k < links.Count; k++)
                    _cells[links[k]] = Link(new Vector2(Pad + k * width, y), width, k > 0);
                y -= RowH + 6f;
            }

            Rule(y);
            y -= 8f;

            _hint = Label(18f, TextAlignmentOptions.TopLeft, new Vector2(Pad, y), new Vector2(438f, 24f));
            y -= 30f;

            // The final y is negative, so its negation is the total content height.
            content.sizeDelta = new Vector2(Width, -y);
        }

        private void Fill(Header header, List<Item> items)
        {
            // Without a portrait, the paw icon is shown tinted in the title colour instead.
            _portrait.sprite = header.Portrait != null ? header.Portrait : CourierIcons.Paw;
            _portrait.color  = header.Portrait != null ? Color.white : HudStyle.Title;
            _title.text    = header.Title;
            _title.color   = HudStyle.Title;
            _status.text   = header.Status ?? "";
            _status.color  = header.StatusColor;
            _health.text   = header.Health ?? "";
            _pack.text     = header.Pack ?? "";
            // Heart and bag are shown together and only when Health is non-empty; a Pack value
            // alone shows no bag.
            bool stats     = !string.IsNullOrEmpty(header.Health);
            _heart.enabled = _bag.enabled = stats;
            _pack.color = _health.color = HudStyle.Text;
            _heart.color = _bag.color = new Color(0.92f, 0.92f, 0.95f);

            if (_coins != null) { _coins.text = header.Coins; _coins.color = HudStyle.Info; }
            _hint.text  = header.Hint;
            _hint.color = new Color(0.85f, 0.87f, 0.92f);

            // Bounded by both counts so a window longer than the built cells cannot index past
            // them.
            for (int i = 0; i < items.Count && i < _cells.Count; i++)
            {
                var item = items[i];
                var cell = _cells[i];
                if (cell == null) continue;

                // Disabled outranks selected, which outranks the normal text colour.
                Color color  = !item.Enabled ? Dim : item.Selected ? HudStyle.Title : HudStyle.Text;

                cell.Text.text  = item.Text ?? "";
                cell.Text.color = color;

                if (cell.Note != null)
                {
                    cell.Note.text  = item.Note ?? "";
                    // Active shows green even on a disabled item; otherwise only a selected,
                    // enabled item gets the info colour.
                    cell.Note.color = item.Active ? HudStyle.Good : item.Selected && item.Enabled ? HudStyle.Info : Dim;
                }

                if (cell.Icon != null)
                {
                    cell.Icon.sprite  = item.Icon;
                    cell.Icon.enabled = item.Icon != null;
                    // A card keeps its own colours unless it is locked.
                    cell.Icon.color = item.Kind == CourierItemKind.Card
                        ? (item.Locked ? new Color(0.12f, 0.12f, 0.15f, 0.95f) : Color.white)
                        : color;
                }

                // The lock icon is shown whenever the item is locked, whatever its other states.
                if (cell.Lock != null) { cell.Lock.enabled = item.Locked; cell.Lock.color = Dim; }

                if (cell.Frame != null) { cell.Frame.enabled = item.Selected; cell.Frame.color = HudStyle.Title; }

                // Selected outranks Active for the highlight tint; both are faint overlays with
                // alpha at most 0.10.
                if (cell.Highlight != null)
                    cell.Highlight.color = item.Selected ? new Color(1f, 0.85f, 0.4f, 0.10f)
                                         : item.Active   ? new Color(0.5f, 1f, 0.5f, 0.08f)
                                         :                 new Color(1f, 1f, 1f, 0.03f);
            }
        }

        // --- ELEMENTS ----------------------------------------------------------------

        private Cell Tile(Vector2 at)
        {
            // Children are drawn in creation order, so the highlight sits at the back and the lock
            // icon at the front.
            var cell = new Cell { Root = Group(at, new Vector2(TileW, TileH)) };
            cell.Highlight = AddImage(cell.Root, null, Vector2.zero, new Vector2(TileW, TileH));
            cell.Frame     = AddImage(cell.Root, CourierIcons.Brackets, Vector2.zero, new Vector2(TileW, TileH));
            // Sliced lets the bracket sprite stretch to the cell size, with preserveAspect off so
            // it fills the whole box.
            cell.Frame.type = Image.Type.Sliced; cell.Frame.preserveAspect = false;
            cell.Icon      = AddImage(cell.Root, null, new Vector2(12f, -13f), new Vector2(34f, 34f));
            cell.Text      = Label(23.1f, TextAlignmentOptions.MidlineLeft, new Vector2(54f, -6f),  new Vector2(125f, 30f), cell.Root);
            cell.Note      = Label(15.3f, TextAlignmentOptions.TopLeft, new Vector2(54f, -34f), new Vector2(125f, 22f), cell.Root);
            cell.Lock      = AddImage(cell.Root, CourierIcons.Lock, new Vector2(181f, -19f), new Vector2(20f, 22f));
            return cell;
        }

        private Cell Card(Vector2 at)
        {
            var cell = new Cell { Root = Group(at, new Vector2(CardW, CardH)) };
            cell.Highlight = AddImage(cell.Root, null, Vector2.zero, new Vector2(CardW, CardH));
            cell.Frame     = AddImage(cell.Root, CourierIcons.Brackets, Vector2.zero, new Vector2(CardW, CardH));
            cell.Frame.type = Image.Type.Sliced; cell.Frame.preserveAspect = false;
            // Card art is drawn first so the lock icon in its top-right corner is drawn over it.
            cell.Icon      = AddImage(cell.Root, null, new Vector2(8f, -4f), new Vector2(86f, 86f));
            cell.Lock      = AddImage(cell.Root, CourierIcons.Lock, new Vector2(76f, -8f), new Vector2(18f, 20f));
            cell.Text      = Label(18f,    TextAlignmentOptions.Top, new Vector2(2f, -90f),  new Vector2(98f, 22f), cell.Root);
            cell.Note      = Label(14.04f, TextAlignmentOptions.Top, new Vector2(2f, -110f), new Vector2(98f, 20f), cell.Root);
            return cell;
        }

        private Cell Row(float y)
        {
            var cell = new Cell { Root = Group(new Vector2(Pad, y), new Vector2(438f, RowH)) };
            cell.Highlight = AddImage(cell.Root, null, Vector2.zero, new Vector2(438f, RowH));
            cell.Frame     = AddImage(cell.Root, CourierIcons.Brackets, Vector2.zero, new Vector2(438f, RowH));
            cell.Frame.type = Image.Type.Sliced; cell.Frame.preserveAspect = false;
            // The text box spans x 10 to 298 and the note spans 248 to 428, so long text and note
            // overlap in the middle.
            cell.Text      = Label(22f, TextAlignmentOptions.MidlineLeft,  new Vector2(Gap, 0f), new Vector2(288f, RowH), cell.Root);
            cell.Note      = Label(18f, TextAlignmentOptions.MidlineRight, new Vector2(248f, 0f), new Vector2(180f, RowH), cell.Root);
            return cell;
        }

        private Cell Link(Vector2 at, float width, bool dot)
        {
            var cell = new Cell { Root = Group(at, new Vector2(width, RowH)) };
            // The bullet sits 6 left of the link's box, between it and the previous link; it is
            // not kept in the cell, so Fill never changes it.
            if (dot) Label(22f, TextAlignmentOptions.MidlineLeft, new Vector2(-6f, 0f), new Vector2(12f, RowH), cell.Root).text = "•";
            cell.Text = Label(23.1f, TextAlignmentOptions.Center, Vector2.zero, new Vector2(width, RowH), cell.Root);
            return cell;
        }

        private RectTransform Group(Vector2 at, Vector2 size)
        {
            // Tracked in _parts so Build's cleanup destroys the whole cell along with its
            // children.
            var go = new GameObject("Cell", typeof(RectTransform));
            go.transform.SetParent(_panel.Panel, false);
            _parts.Add(go);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = size;
            return rt;
        }

        private void Rule(float y)
        {
            // Colour is set after AddImage because a null sprite leaves the image clear.
            AddImage(_panel.Panel, null, new Vector2(Pad, y), new Vector2(Width - Pad * 2f, 1.5f)).color = Line;
        }

        private TextMeshProUGUI Label(float size, TextAlignmentOptions alignment, Vector2 at, Vector2 box, RectTransform parent = null)
        {
            var t  = _panel.Label("Text", size, alignment);
            var rt = t.rectTransform;
            // Only labels without a cell parent are tracked; parented labels are destroyed with
            // their cell root.
            if (parent != null) rt.SetParent(parent, false); else _parts.Add(t.gameObject);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = box;
            return t;
        }

        private Image AddImage(RectTransform parent, Sprite sprite, Vector2 at, Vector2 size)
        {
            var go = new GameObject("Image", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // Only images placed straight on the content are tracked; images inside a cell go with
            // the cell root.
            if (parent == _panel.Panel) _parts.Add(go);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = size;

            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = sprite != null;
            image.raycastTarget = false;
            // With no sprite the image starts clear, so highlights and rules stay invisible until
            // a colour is set.
            image.color = sprite != null ? Color.white : Color.clear;
            return image;
        }

        /// <summary>
        /// Members an element kind doesn't create stay null: a link has only Root and Text, and a
        /// row has no Icon or Lock.
        /// </summary>
        private sealed class Cell
        {
            public RectTransform Root;
            public Image         Frame;
            public Image         Icon;
            public Image         Lock;
            public Image         Highlight;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Note;
        }
    }
}
