/*
 * Shows and clears keyed HUD status lines. Show passes the text under its key with a fixed caution
 * style and a 0.5f value.
 */
using IncreaseHardMod.Hud;

namespace IncreaseHardMod.Localization
{
    /// <summary>Keyed status lines on the HUD.</summary>
    internal static class HudStatus
    {
        internal static void Show(string key, string text)
        {
            HudNotify.Status(key, text, HudStyle.Caution, 0.5f);
        }

        internal static void Clear(string key)
        {
            HudNotify.Clear(key);
        }
    }
}
