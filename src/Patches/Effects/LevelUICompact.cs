using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Shrinks the level name and places the <c>N/M</c> task counter directly to its right;
/// the moon label and icon, when shown, are placed below them.
/// <para>
/// The original font sizes and heading margin are remembered once per <c>LevelUI</c> and
/// the layout is derived from them every frame in a postfix to <c>LevelUI.Update</c>.
/// </para>
/// </summary>
[HarmonyPatch(typeof(LevelUI), nameof(LevelUI.Update))]
internal static class LevelUICompact
{
    /// <summary>
    /// Unscaled sizes captured the first time a LevelUI is laid out; every frame scales from these,
    /// so the shrink never compounds.
    /// </summary>
    private sealed class Original
    {
        public float Heading, Number, Moon;
        public Vector4 Margin;
    }

    /// <summary>
    /// Weak table so entries vanish with their LevelUI and no cleanup is needed across scenes.
    /// </summary>
    private static readonly ConditionalWeakTable<LevelUI, Original> Originals = new();
    /// <summary>
    /// Shared buffer for GetWorldCorners; only used on the main thread inside Update.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private const float HeadingScale = 0.62f;   // level name
    private const float NumberScale = 1.10f;    // N/M counter, relative to the level name
    private const float MoonScale = 0.62f;      // moon label, relative to the level name

    [HarmonyPostfix]
    private static void Postfix(LevelUI __instance)
    {
        // Layout errors are logged and swallowed so the game's own LevelUI.Update result is
        // unaffected.
        try { Layout(__instance); }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[LevelInfo] Compact level label failed harmlessly: {ex.Message}"); }
    }

    private static void SyncMoon(LevelUI ui)
    {
        var rm = RunManager.instance;
        // Skipped while the UI is fetching, and when the moon objects are missing.
        if (rm == null || ui.fetch || ui.objectMoon == null || ui.textMoon == null) return;
        // Clamped to the moon list size so MoonGetName/MoonGetIcon get an index in 0..Count.
        int level = Mathf.Clamp(rm.moonLevel, 0, rm.moons.Count);
        // Only writes on change, so the moon text and icon are not reset every frame.
        if (ui.moonLevel == level) return;
        ui.moonLevel = level;
        if (level > 0)
        {
            ui.objectMoon.SetActive(true);
            ui.textMoon.text = rm.MoonGetName(level);
            if (ui.iconMoon != null) ui.iconMoon.texture = rm.MoonGetIcon(level);
        }
        else
        {
            // With no moon the offset is moved to -50 on y before the moon object is hidden.
            if (ui.transformOffset != null)
                ui.transformOffset.localPosition = new Vector3(0f, -50f, 0f);
            ui.objectMoon.SetActive(false);
        }
    }

    private static void Layout(LevelUI ui)
    {
        SyncMoon(ui);

        var heading = ui.uiText;            // base SemiUI text = the level name
        var number = ui.textNumber;         // the "N/M" task counter
        if (heading == null || number == null) return;

        var o = Originals.GetValue(ui, _ => new Original
        {
            Heading = heading.fontSize,
            Number = number.fontSize,
            Moon = ui.textMoon != null ? ui.textMoon.fontSize : heading.fontSize,
            Margin = heading.margin,
        });

        // For example an original heading of 40 gives 24.8, a counter of 27.28 and a moon label of
        // about 15.4.
        float headingSize = o.Heading * HeadingScale;
        const TextAlignmentOptions Alignment = TextAlignmentOptions.MidlineRight;

        Text(heading, headingSize, Alignment);
        Text(number, headingSize * NumberScale, Alignment);

        // Reserve room on the heading's right for the counter plus a small gap.
        Vector2 numberValues = number.GetPreferredValues(number.text);
        // Unit is the world scale per local unit, used to convert sizes between differently scaled
        // rects.
        float headingUnit = Unit(heading.rectTransform);
        float numberUnit = Unit(number.rectTransform);
        // For example a 24.8 heading gives a gap of 7.44 units.
        float gap = headingSize * 0.30f;
        heading.margin = new Vector4(o.Margin.x, o.Margin.y,
            o.Margin.z + numberValues.x * numberUnit / headingUnit + gap, o.Margin.w);

        // The counter is anchored at the middle of the heading rect's right edge,
        // moved inward by the heading's original right margin.
        RectTransform headingRect = heading.rectTransform;
        headingRect.GetWorldCorners(Corners);
        // Corners 2 and 3 are top-right and bottom-right, so their midpoint is the right-edge
        // middle.
        Vector3 headingRight = (Corners[2] + Corners[3]) * 0.5f
                               - headingRect.right * (o.Margin.z * headingUnit);

        Place(number.rectTransform, headingRight, numberValues);

        // The moon label, when active, sits below the heading.
        if (ui.objectMoon == null || !ui.objectMoon.activeSelf || ui.textMoon == null) return;

        float moonSize = headingSize * MoonScale;
        Text(ui.textMoon, moonSize, Alignment);
        Vector2 moonValues = ui.textMoon.GetPreferredValues(ui.textMoon.text);
        Vector3 moonRight = headingRight
                            - headingRect.up * ((headingSize * HeadingScale + moonSize * 0.75f) * headingUnit);
        Place(ui.textMoon.rectTransform, moonRight, moonValues);

        if (ui.iconMoon == null) return;
        float icon = moonSize * 1.35f;
        // The icon sits left of the moon text, separated by 30% of the moon font size.
        Vector3 iconRight = moonRight - headingRect.right
                            * ((moonValues.x + (moonSize * 0.30f))
                               * Unit(ui.textMoon.rectTransform));
        Place(ui.iconMoon.rectTransform, iconRight,
            new Vector2(icon, icon) * (headingUnit / Unit(ui.iconMoon.rectTransform)));
    }

    private static void Text(TextMeshProUGUI text, float size, TextAlignmentOptions alignment)
    {
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.alignment = alignment;
        // No wrapping and overflow allowed so the preferred width matches what is drawn.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>Places a rect with its right-middle pivot at an absolute world point.</summary>
    private static void Place(RectTransform rect, Vector3 rightMid, Vector2 size)
    {
        // Centre anchors with a right-middle pivot, so setting the world position pins the rect's
        // right edge.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.sizeDelta = size;
        rect.position = rightMid;
    }

    private static float Unit(RectTransform rect)
    {
        float scale = rect.lossyScale.x;
        // A zero scale would divide by zero in the unit conversions, so 1 is used instead.
        return Mathf.Abs(scale) > 0.000001f ? scale : 1f;
    }
}
