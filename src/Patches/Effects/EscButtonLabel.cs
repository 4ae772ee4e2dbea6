/*
 * Keeps a menu button's label showing Text on every late update, prefixing a localized "click
 * again" prompt while unscaled time is before ArmedUntil, and resizes the button only when the
 * shown text actually changes. EscButtonsAdded has no members.
 */
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>Enlarges and repositions an EscMenu button as its label changes.</summary>
internal sealed class EscButtonLabel : MonoBehaviour
{
    public string Text;
    /// <summary>
    /// Unscaled time before which the confirmation prefix shows; the default of -1 never shows it.
    /// </summary>
    public float ArmedUntil = -1f;
    private MenuButton _button;

    private void LateUpdate()
    {
        if (_button == null)
            _button = GetComponent<MenuButton>();
        var label = _button != null ? _button.buttonText : null;
        if (label == null || string.IsNullOrEmpty(Text))
            return;
        var text = Time.unscaledTime < ArmedUntil
            ? (Localization.GameLanguage.Russian ? "НАЖМИТЕ ЕЩЁ РАЗ: " : "CLICK AGAIN: ") + Text
            : Text;
        if (!label.enabled)
            label.enabled = true;
        if (label.text == text)
            return;
        label.text = text;
        _button.buttonTextString = text;
        try
        {
            _button.ResizeToText();
        }
        catch
        {
        }
    }
}

internal sealed class EscButtonsAdded : MonoBehaviour
{
}
