using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IncreaseHardMod.Localization;

namespace IncreaseHardMod.Cosmetics;

/// <summary>
/// The channel picker for multi-channel costumes. The game's slot menu is one colour per slot,
/// so this row of buttons sits on the colour page: pick a channel, then its colour.
/// Purely local: the choice is kept per client, so there is nothing to network.
/// </summary>
internal sealed class ChannelPicker : MonoBehaviour
{
    /// <summary>
    /// Static, so the selection outlives this component; -1 means no costume slot is being edited.
    /// </summary>
    internal static int Slot = -1;
    /// <summary>
    /// The channel the colour page currently edits; 0 is the main channel and is reset to 0
    /// whenever the selection clears.
    /// </summary>
    internal static int Channel;
    // Set once RESET changed the local channels; the outfit is reapplied when the page closes.
    internal static bool Dirty;

    /// <summary>Clears the selection when the page closes, and reapplies the outfit if RESET
    /// changed it.</summary>
    private void OnDestroy()
    {
        // Cleared before the reapply so nothing after this treats the closed page as still editing
        // a channel.
        Slot = -1;
        Channel = 0;
        if (Dirty) CostumeChannels.ReapplyLocal();
        Dirty = false;
    }

    private readonly List<MenuButton> _buttons = new List<MenuButton>();
    private MenuPageColor _page;
    private List<int> _channels;

    // Row position and maximum width of the channel buttons on the colour page.
    private const float RowY = 72f;
    private const float CentreX = 420f;
    private const float Gap = 22f;
    private const float MaxWidth = 410f;

    /// <summary>Clones the page's confirm button once per channel plus RESET, and wires the
    /// clones into the page's keyboard navigation.</summary>
    internal static void Attach(MenuPageColor page)
    {
        // Cleared first so an early return below leaves no selection behind from an earlier page.
        Slot = -1;
        Channel = 0;
        Dirty = false;
        if (page == null || page.colorKey < 0) return;
        var channels = CostumeChannels.ChannelsForSlot(page.colorKey);
        // A slot with no channels, or with only the main one, keeps the plain page and gets no
        // picker.
        if (channels.Count == 0 || (channels.Count == 1 && channels[0] == 0)) return;

        // The confirm button: the first menu button outside the colour holder that is not a colour button.
        MenuButton confirm = null;
        foreach (Transform child in page.transform)
        {
            // Skipping the holder matters because the colour buttons inside it are menu buttons
            // too.
            if (child == page.colorButtonHolder) continue;
            if (child.GetComponent<MenuButtonColor>() != null) continue; // a colour button
            confirm = child.GetComponent<MenuButton>();
            if (confirm != null) break;
        }
        // Clicks are rewired through the Button component, so a confirm without one cannot be
        // cloned usefully.
        if (confirm == null || confirm.GetComponent<Button>() == null) return;

        var picker = page.gameObject.AddComponent<ChannelPicker>();
        picker._page = page;
        picker._channels = channels;
        Slot = page.colorKey;
        // The page opens on the slot's first listed channel, not always on the main one.
        Channel = channels[0];
        picker.Build(confirm);
    }

    private void Build(MenuButton confirm)
    {
        bool ru = GameLanguage.Russian;
        var labels = new List<string>();
        foreach (int ch in _channels)
            labels.Add(ch == 1 ? (ru ? "ВТОРОЙ" : "SECOND") : ch == 0 ? (ru ? "ОСНОВА" : "MAIN") : (ru ? "АКЦЕНТ" : "ACCENT"));
        // RESET is always the last button; Click, Refresh and Update find it by that position.
        labels.Add(ru ? "СБРОС" : "RESET");

        for (int i = 0; i < labels.Count; i++)
        {
            // Cloned next to confirm so the clones take its parent's layout, look and selectable
            // setup.
            var go = Instantiate(confirm.gameObject, confirm.transform.parent);
            go.name = "IHM Channel Button " + i;

            // Cloned, so the game's localized-text watchers would overwrite the labels: drop them.
            foreach (var t in go.GetComponentsInChildren<LocalizeChangedUI>(true))
                DestroyImmediate(t);
            foreach (var t in go.GetComponentsInChildren<LocalizationChangedEvent>(true))
                DestroyImmediate(t);

            var b = go.GetComponent<MenuButton>();
            // Cleared so a clone never opens the confirm button's pop-up.
            b.menuButtonPopUp = null;
            b.buttonTextString = labels[i];
            b.buttonText.text = labels[i];

            // Copied per iteration so each lambda keeps its own index instead of the final loop
            // value.
            int index = i;
            var button = go.GetComponent<Button>();
            // A fresh event drops the confirm listeners the clone inherited, so a channel button
            // never confirms a colour.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Click(index));
            _buttons.Add(b);
        }

        Layout();

        // Keyboard and gamepad: each channel button goes up to Confirm and links to its
        // neighbours, and Confirm steps back down onto the first one.
        var confirmSel = confirm.menuSelectableElement;
        for (int i = 0; i < _buttons.Count; i++)
        {
            var sel = _buttons[i].menuSelectableElement;
            if (sel == null) continue;
            sel.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = confirmSel,
                selectOnLeft = i > 0 ? _buttons[i - 1].menuSelectableElement : null,
                selectOnRight = i < _buttons.Count - 1 ? _buttons[i + 1].menuSelectableElement : null
            };
        }
        // Only Down is changed on confirm, so its Up, Left and Right links stay as the game set
        // them.
        if (confirmSel != null && _buttons[0].menuSelectableElement != null)
        {
            var nav = confirmSel.navigation;
            nav.selectOnDown = _buttons[0].menuSelectableElement;
            confirmSel.navigation = nav;
        }

        Refresh();
    }

    /// <summary>
    /// Centres the picker row and sizes the buttons to their labels; if the row is wider than
    /// the maximum, the labels are shrunk once and the row is laid out again.
    /// </summary>
    private void Layout()
    {
        // At most two passes: the second lays the row out even if shrinking did not fully fit it.
        for (int pass = 0; pass < 2; pass++)
        {
            // On the second pass the labels were shrunk, so the buttons settle at their new size.
            float total = Gap * (_buttons.Count - 1);
            foreach (var b in _buttons) { b.ResizeToText(); total += b.rectTransform.sizeDelta.x; }

            if (total <= MaxWidth || pass == 1)
            {
                float x = CentreX - total / 2f;
                foreach (var b in _buttons)
                {
                    b.rectTransform.anchoredPosition = new Vector2(x, RowY);
                    // Stored so the button's hover movement returns to the new spot, not to the
                    // confirm button's position.
                    b.originalButtonPosition = b.rectTransform.localPosition;
                    x += b.rectTransform.sizeDelta.x + Gap;
                }
                break;
            }

            // Too long: shrink the labels to fit and redo.
            foreach (var b in _buttons)
            {
                b.originalAutoSizing = false;
                // Scales by the overflow ratio: a 500-wide row gets fonts at 410/500, about 82% of
                // their size.
                b.originalFontSize = b.originalFontSize * (MaxWidth / total);
            }
        }
    }

    private void Click(int index)
    {
        // The last index is RESET; every other index maps to _channels at the same position.
        if (index == _buttons.Count - 1)
        {
            // RESET: clear the local colour of the picked channel and mark the cosmetics page for saving.
            // Nothing to do on the main channel.
            if (Channel < 1) return;
            CostumeChannels.SetLocal(Slot, Channel, -1);
            Dirty = true;
            // The cosmetics page is the one under the colour page; if the chain is broken, saving
            // is simply not flagged.
            var owner = _page != null && _page.menuPage != null && _page.menuPage.pageUnderThisPage != null
                    ? _page.menuPage.pageUnderThisPage.GetComponent<MenuPageCosmetics>() : null;
            if (owner != null) owner.shouldSave = true;
            // Reapplied now for the live preview; Dirty also makes OnDestroy reapply when the page
            // closes.
            CostumeChannels.ReapplyLocal();
        }
        else
        {
            // Picking a channel only switches the page to it; the colour lands on Confirm.
            Channel = _channels[index];
        }
        Refresh();
        // The marker follows the selected channel's colour, which changes with the channel.
        MoveMarker();
    }

    private void Refresh()
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            var b = _buttons[i];
            bool isReset = i == _buttons.Count - 1;
            // RESET is usable only on a non-main channel that has a local colour set; a value
            // below 0 means none.
            bool canReset = !isReset || (Channel >= 1 && CostumeChannels.GetLocal(Slot, Channel) >= 0);
            b.disabled = !canReset;
            // Disabled buttons are dark grey, the active channel white, the other channels grey.
            b.colorNormal = !canReset ? new Color(0.25f, 0.25f, 0.25f)
                          : (!isReset && _channels[i] == Channel ? Color.white : Color.gray);
            b.colorHover = canReset ? Color.white : b.colorNormal;
        }
    }

    /// <summary>
    /// RESET greys out once there is nothing to send back, and lights up again when there is.
    /// </summary>
    private void Update()
    {
        // A picker that built no buttons has no RESET to track.
        if (_buttons.Count == 0) return;
        var reset = _buttons[_buttons.Count - 1];
        bool canReset = Channel >= 1 && CostumeChannels.GetLocal(Slot, Channel) >= 0;
        // disabled equal to canReset means the shown state is stale, so Refresh runs only when it
        // changes.
        if (reset.disabled == canReset) Refresh();
    }

    /// <summary>
    /// Parks the page's colour marker over the colour button of the currently selected colour.
    /// </summary>
    private void MoveMarker()
    {
        if (_page == null || _page.menuColorSelected == null || _page.colorButtonHolder == null
            || MetaManager.instance == null) return;
        int id = _page.SelectedColorIDGet();
        foreach (var mb in _page.colorButtonHolder.GetComponentsInChildren<MenuButtonColor>())
        {
            if (mb.colorID != id) continue;
            var rect = mb.GetComponent<RectTransform>();
            _page.menuColorSelected.gameObject.SetActive(true);
            // The marker takes the centre of the button rect, half its width and height past its
            // position.
            _page.menuColorSelected.SetColor(MetaManager.instance.colors[id].color,
                rect.position + new Vector3(rect.rect.width / 2f, rect.rect.height / 2f, 0f));
            break;
        }
    }
}
