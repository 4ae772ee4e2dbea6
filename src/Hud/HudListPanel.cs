/*
 * Renders a titled, paged list of rows onto a native HUD panel that is built on first use and
 * rebuilt when its surface loses its owner. SetRows copies the rows; Show, called every frame
 * while open, handles PageUp/PageDown, lays out only the current page top-down, grows a reusable
 * label pool and sizes the panel to fit before handing it to HudStack under this panel's id and
 * order. Hide deactivates the surface and releases the stack claim; Destroy also destroys the
 * surface.
 */
using System.Collections.Generic;
using IncreaseHardMod.Patches.Effects;
using UnityEngine;

namespace IncreaseHardMod.Hud;

// One title + rows + optional footer panel on a native HUD surface.
// Rows scroll in fixed-height pages with the page keys.
internal sealed class HudListPanel
{
    // Geometry in pixels, top-down from the panel's top inner edge.
    private const float Pad = 16f, TitleHeight = 42f, RowHeight = 30f, FooterHeight = 34f;

    private readonly string _id;
    private readonly HudCorner _corner;
    private readonly int _order;
    private readonly float _width;
    private readonly List<HudListRow> _rows = new();
    /// <summary>
    /// Label pairs grow on demand; pair i serves the i-th row of whichever page is shown. The pool
    /// is cleared whenever the surface is recreated, since its labels live on the old surface.
    /// </summary>
    private readonly List<(TMPro.TextMeshProUGUI Left, TMPro.TextMeshProUGUI Right)> _labels = new();

    private NativeHudPanel? _surface;
    private TMPro.TextMeshProUGUI? _title, _footer;
    /// <summary>
    /// Zero-based, and may be out of range until Show clamps it.
    /// </summary>
    private int _page;

    internal string Title = "";
    internal Color TitleColor = HudStyle.Title;
    internal string? Footer;
    internal Color FooterColor = HudStyle.Good;
    internal int RowsPerPage = 12;
    internal bool PageKeys;

    internal HudListPanel(string id, HudCorner corner, int order, float width = 460f)
    {
        _id = id;
        _corner = corner;
        _order = order;
        _width = width;
    }

    internal void SetRows(IReadOnlyList<HudListRow> rows)
    {
        _rows.Clear();
        if (rows != null) _rows.AddRange(rows);
    }

    internal void ShowPageContainingRow(int row)
    {
        // With 12 rows per page, row 25 gives page 2 (rows 24 to 35). A negative row gives page 0,
        // and RowsPerPage below 1 counts as 1.
        _page = Mathf.Max(0, row) / Mathf.Max(1, RowsPerPage);
    }

    internal bool Visible => _surface != null && _surface.gameObject.activeSelf;

    // Lays out and shows the panel for this frame; false when native HUD hosts are
    // unavailable. Call Hide once per frame when the panel should close.
    internal bool Show()
    {
        if (!Ensure()) return false;
        _surface!.gameObject.SetActive(true);
        // For 25 rows at 12 per page this is ceil(2.08) = 3. An empty list still counts one page,
        // so the title still shows.
        int pages = Mathf.Max(1, Mathf.CeilToInt(_rows.Count / (float)Mathf.Max(1, RowsPerPage)));
        if (PageKeys && pages > 1 && SemiFunc.NoTextInputsActive())
        {
            if (Input.GetKeyDown(KeyCode.PageDown)) _page = HudPaging.Step(_page, pages, 1);
            if (Input.GetKeyDown(KeyCode.PageUp)) _page = HudPaging.Step(_page, pages, -1);
        }
        // Clamping here covers a row list that shrank since the last frame.
        _page = Mathf.Clamp(_page, 0, pages - 1);
        int first = _page * RowsPerPage;
        // For 25 rows on page 2, first is 24 and shown is 1.
        int shown = Mathf.Min(RowsPerPage, _rows.Count - first);

        _title!.text = pages > 1 ? $"{Title}  <size=75%>{_page + 1}/{pages}</size>" : Title;
        _title.color = TitleColor;
        Place(_title, Pad, Pad - 4f, _width - 2 * Pad, TitleHeight - 6f);

        for (int i = 0; i < shown; i++)
        {
            // A new pair is added exactly when the row index reaches the pool size, so the pool
            // never has gaps.
            if (i == _labels.Count)
                _labels.Add((_surface.Label("Item", 22f, TMPro.TextAlignmentOptions.TopLeft),
                             _surface.Label("Value", 22f, TMPro.TextAlignmentOptions.TopRight)));
            var (left, right) = _labels[i];
            var row = _rows[first + i];
            left.gameObject.SetActive(true);
            right.gameObject.SetActive(!string.IsNullOrEmpty(row.Right));
            // Row text is shown literally; only the title keeps rich text for its page counter
            // tag.
            left.richText = right.richText = false;
            left.text = row.Left ?? "";
            right.text = row.Right ?? "";
            left.color = right.color = row.Color;
            // Row 0 sits at 42 + 12 = 54 pixels, and each later row is 30 lower.
            float y = TitleHeight + 12f + i * RowHeight;
            if (string.IsNullOrEmpty(row.Right))
                Place(left, Pad, y, _width - 2 * Pad, RowHeight);
            else
            {
                // At width 460, the left label starts at 16 with width 315.8 and the right one
                // starts at 335.8 with width 108.2.
                Place(left, Pad, y, _width * 0.73f - Pad - 4f, RowHeight);
                Place(right, _width * 0.73f, y, _width * 0.27f - Pad, RowHeight);
            }
        }
        // Pairs beyond this page's row count stay hidden rather than being destroyed.
        for (int i = shown; i < _labels.Count; i++)
        {
            _labels[i].Left.gameObject.SetActive(false);
            _labels[i].Right.gameObject.SetActive(false);
        }

        bool withFooter = !string.IsNullOrEmpty(Footer);
        _footer!.gameObject.SetActive(withFooter);
        // With 12 rows this is 54 + 360 + 10 = 424; a footer adds 34, and the 8 below gives 466.
        float height = TitleHeight + 12f + shown * RowHeight + 10f;
        if (withFooter)
        {
            _footer.text = Footer;
            _footer.color = FooterColor;
            Place(_footer, Pad, height, _width - 2 * Pad, FooterHeight);
            height += FooterHeight;
        }
        _surface.Panel.sizeDelta = new Vector2(_width, height + 8f);

        HudStack.Place(_surface, _corner, _id, _order);
        return true;
    }

    internal void Hide()
    {
        if (_surface != null) _surface.gameObject.SetActive(false);
        HudStack.Release(_id);
    }

    internal void Destroy()
    {
        HudStack.Release(_id);
        if (_surface != null) Object.Destroy(_surface.gameObject);
        _surface = null;
    }

    private bool Ensure()
    {
        // A surface whose HasCurrentOwner is false is released and destroyed here, then rebuilt
        // below.
        if (_surface != null && !_surface.HasCurrentOwner) Destroy();
        if (_surface != null) return true;
        _surface = NativeHudPanel.Create("IHM_List_" + _id, new Vector2(_width, 200f), new Vector2(1, 1), Vector2.zero, 0f);
        // A null surface makes Show return false and draw nothing this frame.
        if (_surface == null) return false;
        _labels.Clear();
        _title = _surface.Label("Title", 26f, TMPro.TextAlignmentOptions.TopLeft);
        _footer = _surface.Label("Footer", 24f, TMPro.TextAlignmentOptions.TopLeft);
        return true;
    }

    private static void Place(TMPro.TextMeshProUGUI label, float x, float y, float width, float height)
    {
        var rect = label.rectTransform;
        // Top-left anchor and pivot make y count downward from the top edge, hence the negated y.
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }
}

/// <summary>
/// A null or empty Right hides the value label and lets Left span the full inner width.
/// </summary>
internal readonly struct HudListRow
{
    public readonly string Left;
    public readonly string Right;
    public readonly Color Color;

    public HudListRow(string left, string right, Color color)
    {
        Left = left;
        Right = right;
        Color = color;
    }
}
