/*
 * Keeps one entry per player condition ever started or refreshed, each holding a HudConditionTimer
 * and UI objects that are built only when first needed. Start and Refresh create the entry if it
 * is missing and pass Time.time to its timer, while End only touches entries that already exist.
 * Tick, run once per frame, asks each timer for an alpha and hides the entry at zero or when
 * screen effects are off. Otherwise it builds the entry's full-screen frame and left-edge card
 * under one shared overlay canvas, then updates the fade, the bar fill, the label and the stacking
 * row. ClearAll drops every entry and destroys the canvas along with everything under it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Hud;

// The screen effects of timed player conditions: a themed frame around the screen edges and a
// status card at the left with a time bar, one per active condition. Callers start, refresh and
// end a condition; Tick draws what is due and fades it in and out.
internal static class HudConditions
{
    /// <summary>
    /// Each row steps down by CardHeight plus CardGap, which is 52 units.
    /// </summary>
    private const float CardWidth = 260f, CardHeight = 46f, CardGap = 6f;

    private sealed class Shown
    {
        /// <summary>
        /// The timer owns all timing; the UI fields stay null until Build first runs for this
        /// condition.
        /// </summary>
        public readonly HudConditionTimer Timer = new();
        public GameObject Frame;
        public RawImage FrameImage;
        public GameObject Card;
        public Image Icon;
        public Image Bar;
        public TextMeshProUGUI Label;
    }

    /// <summary>
    /// Entries leave only through ClearAll, so an ended condition keeps being visited by Tick with
    /// an alpha that hides it.
    /// </summary>
    private static readonly Dictionary<PlayerCondition, Shown> Conditions = new();
    private static GameObject _root;

    internal static void Start(PlayerCondition condition, float seconds) => Get(condition).Timer.Start(seconds, Time.time);

    internal static void Refresh(PlayerCondition condition, float remaining) => Get(condition).Timer.Refresh(remaining, Time.time);

    internal static void End(PlayerCondition condition)
    {
        // Ending a condition that was never started does nothing, unlike Start and Refresh, which
        // create an entry.
        if (Conditions.TryGetValue(condition, out var shown)) shown.Timer.End(Time.time);
    }

    internal static void Tick()
    {
        float now = Time.time;
        // With effects off, every alpha is forced to 0, which hides everything while the timers
        // keep running.
        bool enabled = ModConfig.ScreenEffectsEnabled.Value;
        int row = 0;
        foreach (var pair in Conditions)
        {
            Shown shown = pair.Value;
            float alpha = enabled ? shown.Timer.Alpha(now) : 0f;
            if (alpha <= 0f)
            {
                if (shown.Frame != null) shown.Frame.SetActive(false);
                if (shown.Card != null) shown.Card.SetActive(false);
                continue;
            }
            // If only one half survives, Build destroys it before recreating both, so the frame
            // and the card stay in step.
            if (shown.Frame == null || shown.Card == null) Build(pair.Key, shown);
            shown.Frame.SetActive(true);
            shown.Card.SetActive(true);
            shown.FrameImage.color = new Color(1f, 1f, 1f, alpha);
            shown.Icon.color = new Color(1f, 1f, 1f, alpha);
            shown.Bar.fillAmount = shown.Timer.Fraction(now);
            shown.Bar.color = new Color(1f, 1f, 1f, 0.8f * alpha);
            shown.Label.alpha = alpha;
            // The label shows the upper-cased condition name and the seconds left, rounded up, so
            // 2.1 seconds reads "3s".
            shown.Label.text = pair.Key.ToString().ToUpperInvariant() + "  "
                + Mathf.CeilToInt(shown.Timer.RemainingSeconds(now)) + "s";
            // Active cards stack down the left edge from the middle of the screen.
            ((RectTransform)shown.Card.transform).anchoredPosition = new Vector2(24f, 80f - row * (CardHeight + CardGap));
            // Only visible entries take a row, so hidden ones leave no gap; rows 0, 1 and 2 sit at
            // y 80, 28 and -24.
            row++;
        }
    }

    internal static void ClearAll()
    {
        Conditions.Clear();
        // Destroying the root removes every frame and card with it; clearing the dictionary drops
        // the references to them.
        if (_root != null) Object.Destroy(_root);
        _root = null;
    }

    private static Shown Get(PlayerCondition condition)
    {
        if (!Conditions.TryGetValue(condition, out var shown)) Conditions[condition] = shown = new Shown();
        return shown;
    }

    private static void Build(PlayerCondition condition, Shown shown)
    {
        // The root canvas is created once and kept across scene loads; its sorting order 20 draws
        // it above overlay canvases that have a lower order.
        if (_root == null)
        {
            _root = new GameObject("IHM_ScreenEffects");
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20;
        }
        if (shown.Frame != null) Object.Destroy(shown.Frame);
        if (shown.Card != null) Object.Destroy(shown.Card);

        // Anchors 0 to 1 with zero size stretch the frame over the whole screen.
        shown.Frame = Child(_root.transform, "IHM_Condition_" + condition, Vector2.zero, Vector2.one, Vector2.zero);
        shown.FrameImage = shown.Frame.AddComponent<RawImage>();
        shown.FrameImage.texture = HudScreenArt.Frame(condition);
        // Not being a raycast target keeps the full-screen frame from blocking clicks.
        shown.FrameImage.raycastTarget = false;

        // The card is anchored to the left middle, and its left pivot makes the anchored x of 24
        // the gap from the screen edge.
        shown.Card = Child(_root.transform, "IHM_ConditionCard_" + condition, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            new Vector2(CardWidth, CardHeight));
        ((RectTransform)shown.Card.transform).pivot = new Vector2(0f, 0.5f);
        shown.Card.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
        shown.Icon = Child(shown.Card.transform, "Icon", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 36f))
            .AddComponent<Image>();
        shown.Icon.sprite = HudScreenArt.Icon(condition);
        ((RectTransform)shown.Icon.transform).anchoredPosition = new Vector2(24f, 3f);
        // The label stretches over the card, and offsetMin leaves 48 units on the left for the
        // icon and 8 at the bottom for the bar.
        shown.Label = Child(shown.Card.transform, "Label", new Vector2(0f, 0f), new Vector2(1f, 1f), Vector2.zero)
            .AddComponent<TextMeshProUGUI>();
        ((RectTransform)shown.Label.transform).offsetMin = new Vector2(48f, 8f);
        shown.Label.fontSize = HudStyle.Small;
        shown.Label.alignment = TextAlignmentOptions.Left;
        shown.Label.raycastTarget = false;
        // The bar is a strip 4 units high, anchored along the card's bottom edge across its full
        // width.
        shown.Bar = Child(shown.Card.transform, "Bar", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 4f))
            .AddComponent<Image>();
        // A filled image draws its fill from a sprite, so the engine's white texture supplies one,
        // tinted through the colour set in Tick.
        shown.Bar.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        shown.Bar.type = Image.Type.Filled;
        shown.Bar.fillMethod = Image.FillMethod.Horizontal;
        ((RectTransform)shown.Bar.transform).pivot = new Vector2(0.5f, 0f);
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the anchors and size set here relative to the
    /// parent rect.
    /// </summary>
    private static GameObject Child(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        return go;
    }
}
