using UnityEngine.Localization.Settings;

namespace IncreaseHardMod.Localization
{
    /// <summary>The language the player actually plays in, read from Unity's own locale list.</summary>
    internal static class GameLanguage
    {
        internal static bool Russian
        {
            get
            {
                // Any failure reading the locale counts as not Russian, so names fall back to
                // English.
                try
                {
                    var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                    // Matches any code starting with "ru", such as a regional variant.
                    return code != null && code.StartsWith("ru", System.StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
