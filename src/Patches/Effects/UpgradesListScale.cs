/*
 * Runs after StatsUI.Fetch and shrinks the font of the upgrade names and numbers texts so the list
 * ends above the bottom 5% of the HUD canvas, never going below 0.42 of the starting size. Each
 * StatsUI instance gets a cached record of its starting font sizes, the last measured text and
 * screen size, and the chosen scale. Measuring only happens again when the text or the resolution
 * changes. Apply always derives sizes from the cached starting sizes, so repeated calls never
 * compound the shrink.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

[HarmonyPatch(typeof(StatsUI), "Fetch")]
internal static class UpgradesListScale
{
    private sealed class Native
    {
        public float Names;
        public float Numbers;
        public string Text;
        public int Screen;
        public float Scale = 1f;
    }

    private const float MinScale = 0.42f;
    private static readonly Dictionary<StatsUI, Native> Sizes = new();
    private static readonly Vector3[] Corners = new Vector3[4];

    [HarmonyPostfix]
    private static void Postfix(StatsUI __instance)
    {
        if (!ModConfig.UpgradesListScaleEnabled.Value) return;
        var names = __instance.Text; var numbers = __instance.textNumbers;
        if (names == null || numbers == null || HUDCanvas.instance == null) return;
        // Starting sizes are captured on the first call, before this patch has scaled anything;
        // entries are never removed from Sizes.
        if (!Sizes.TryGetValue(__instance, out var native)) Sizes[__instance] = native = new Native { Names = names.fontSize, Numbers = numbers.fontSize };
        if (string.IsNullOrEmpty(names.text)) { Apply(names, numbers, native, 1f); return; }
        // Packs width and height into one int for change detection, e.g. 1920x1080 gives 19201080.
        var viewport = Screen.width * 10000 + Screen.height;
        if (native.Text == names.text && native.Screen == viewport) { Apply(names, numbers, native, native.Scale); return; }
        native.Text = names.text; native.Screen = viewport;
        var canvas = HUDCanvas.instance.rect;
        names.rectTransform.GetWorldCorners(Corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 gives
        // the top edge in canvas space.
        var first = canvas.InverseTransformPoint(Corners[1]).y;
        var limit = canvas.rect.yMin + canvas.rect.height * 0.05f;
        var available = first - limit;
        var textScale = names.rectTransform.lossyScale.y / Mathf.Max(1E-05f, canvas.lossyScale.y);
        // Preferred height is measured at the current, possibly already shrunk, fontSize, so it is
        // rescaled to the starting size: native 20, current 10 and 300 preferred gives 600, then
        // converted to canvas units.
        var height = names.GetPreferredValues(names.text, names.rectTransform.rect.width, float.PositiveInfinity).y * (native.Names / Mathf.Max(0.001f, names.fontSize)) * textScale;
        // Example: 300 available and 600 needed gives 0.5; 1000 needed gives 0.3, clamped to 0.42;
        // no room at all keeps 1.
        var scale = available > 0f && height > available ? Mathf.Max(MinScale, available / height) : 1f;
        native.Scale = scale;
        Apply(names, numbers, native, scale);
    }

    private static void Apply(TextMeshProUGUI names, TextMeshProUGUI numbers, Native native, float scale)
    {
        var nameSize = native.Names * scale; var numberSize = native.Numbers * scale;
        if (!Mathf.Approximately(names.fontSize, nameSize)) names.fontSize = nameSize;
        if (!Mathf.Approximately(numbers.fontSize, numberSize)) numbers.fontSize = numberSize;
    }
}
