using UnityEngine;

namespace IncreaseHardMod.Hud
{
    /// <summary>
    /// The shared look for every native panel.
    /// </summary>
    internal static class HudStyle
    {
        internal static readonly Color Title = new Color(1f, 0.85f, 0.4f);
        internal static readonly Color Text = Color.white;
        internal static readonly Color Good = new Color(0.5f, 1f, 0.5f);
        internal static readonly Color Bad = new Color(1f, 0.45f, 0.45f);
        internal static readonly Color Info = new Color(0.5f, 0.9f, 1f);
        /// <summary>
        /// The elite level-up flash: pale blue.
        /// </summary>
        internal static readonly Color Ice = new Color(0.45f, 0.8f, 1f);
        /// <summary>
        /// The boss number flash: amber, a colour of its own so that it never reads as the
        /// bad/good pair.
        /// </summary>
        internal static readonly Color Caution = new Color(1f, 0.8f, 0.3f);
        /// <summary>
        /// The armour figure in the vitals rows.
        /// </summary>
        internal static readonly Color Armor = new Color(0.32f, 0.56f, 1f);
        /// <summary>
        /// The armour maximum: one step deeper, so the pair reads as value over ceiling rather
        /// than as two unrelated numbers.
        /// </summary>
        internal static readonly Color ArmorMax = new Color(0.26f, 0.44f, 0.95f);
        /// <summary>
        /// Font sizes: heading, body and small text, in the same units TextMesh Pro uses for font
        /// size.
        /// </summary>
        internal const float Heading = 26f;
        internal const float Body = 22f;
        internal const float Small = 18f;
        /// <summary>
        /// The lines under the controls: status, and the help text.
        /// </summary>
        internal const float Status = 26f;
        internal const float Toast = 22f;
        /// <summary>
        /// Margin is the gap between a side-anchored panel and the screen edge.
        /// </summary>
        internal const float Margin = 24f;
        internal const float Gap = 12f;

        /// <summary>
        /// Produces a "#RRGGBB" string for colour tags in rich text; the alpha is dropped.
        /// </summary>
        internal static string Hex(Color color)
            => "#" + ColorUtility.ToHtmlStringRGB(color);
    }
}
