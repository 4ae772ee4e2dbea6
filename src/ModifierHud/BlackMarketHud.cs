/*
 * Draws and drives the shop's black market terminal, which a configured key opens and closes. Each
 * frame, Update reads the keys, moves the tab and the selection, and turns a key press into a buy,
 * an odds step or a toggle. It then rebuilds the whole text from BlackMarket's current tables. On
 * the host or in single-player an action calls BlackMarket directly and shows its result. A client
 * only sends a request through ModNetwork and sees the change once the host's broadcast replaces
 * its tables.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches.Effects;
using UnityEngine;

namespace IncreaseHardMod.ModifierHud;

/// <summary>
/// The shop's black market terminal, drawn as a fullscreen text panel.
/// Three tabs each hold a set with its prices. The surprise tab buys steps in
/// a surprise's odds; the other tabs spend run money on a block when Enter is
/// pressed.
/// </summary>
internal sealed class BlackMarketHud : MonoBehaviour
{
    /// <summary>
    /// Forced false whenever the market is disabled or the run is not in the shop, so the panel
    /// stays closed after returning to the shop until the key is pressed again.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Index into Tabs; it wraps both ways, and each change resets the selection to 0.
    /// </summary>
    private int _tab;
    private int _index; // over the visible set
    private UnityEngine.GameObject? _panel;
    private TMPro.TextMeshProUGUI? _label;
    private NativeHudPanel? _surface;
    /// <summary>
    /// The last feedback line; it stays under the help text until a later action replaces it, and
    /// closing the panel does not clear it.
    /// </summary>
    private string _message = "";

    /// <summary>
    /// Read on every use, so a language change shows on the next frame's rebuild.
    /// </summary>
    private static bool Ru => Localization.GameLanguage.Russian;

    /// <summary>
    /// Sets the tab order; TabNamesEn and TabNamesRu are read by the same index, so all three
    /// arrays must keep the same length and order.
    /// </summary>
    private static readonly BlackMarket.Kind[] Tabs =
    {
        BlackMarket.Kind.Modifier,
        BlackMarket.Kind.Economy,
        BlackMarket.Kind.ShopEconomy,
    };

    private static readonly string[] TabNamesEn = { "Surprise modifiers", "Economic surprises", "Shop economies" };
    private static readonly string[] TabNamesRu = { "Сюрпризы уровня", "Экономика уровня", "Цены в магазине" };
    private static string[] TabNames => Ru ? TabNamesRu : TabNamesEn;

    private void Update()
    {
        bool shop;
        // An exception from the shop check counts as not being in the shop, which closes the
        // panel.
        try { shop = SemiFunc.RunIsShop(); }
        catch { shop = false; }

        if (!ModConfig.BlackMarketEnabled.Value || !shop) { _open = false; Hide(); return; }

        if (Input.GetKeyDown(ModConfig.BlackMarketKey.Value)) _open = !_open;
        if (Input.GetKeyDown(KeyCode.Escape)) _open = false;
        if (!_open) { Hide(); return; }

        var ids = BlackMarket.Ids(Tabs[_tab]);
        // Wraps around: with three tabs, Left on tab 0 gives (0 + 3 - 1) % 3 = 2.
        if (Input.GetKeyDown(KeyCode.RightArrow)) { _tab = (_tab + 1) % Tabs.Length; _index = 0; }
        if (Input.GetKeyDown(KeyCode.LeftArrow)) { _tab = (_tab + Tabs.Length - 1) % Tabs.Length; _index = 0; }
        // Fetched again because the tab keys may have just changed the tab; the first list belongs
        // to the old tab.
        ids = BlackMarket.Ids(Tabs[_tab]);
        if (Input.GetKeyDown(KeyCode.DownArrow)) _index = Mathf.Min(ids.Count - 1, _index + 1);
        if (Input.GetKeyDown(KeyCode.UpArrow)) _index = Mathf.Max(0, _index - 1);
        if (Input.GetKeyDown(KeyCode.PageDown)) _index = Mathf.Min(ids.Count - 1, _index + 6);
        if (Input.GetKeyDown(KeyCode.PageUp)) _index = Mathf.Max(0, _index - 6);
        // Also covers an empty set: Down then gives Min(-1, ...) = -1, and this brings it back to
        // 0.
        _index = Mathf.Clamp(_index, 0, Mathf.Max(0, ids.Count - 1));

        // In the Modifier tab, minus/plus buy a step back toward normal or
        // onward to more or rarer, and Space/Enter switches bought odds on or
        // off. Other tabs are simple blocks, so they buy on Enter.
        var isModifiers = Tabs[_tab] == BlackMarket.Kind.Modifier;
        var activate = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        if (ids.Count > 0 && isModifiers)
        {
            // The else-if chain runs at most one action per frame; if keys land together, minus
            // wins over plus, and plus wins over toggle.
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                Step(ids[_index], down: true);
            else if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.Plus)
                                                       || Input.GetKeyDown(KeyCode.KeypadPlus))
                Step(ids[_index], down: false);
            else if (activate || Input.GetKeyDown(KeyCode.Space))
                Toggle(ids[_index]);
        }
        else if (ids.Count > 0 && activate) Buy(Tabs[_tab], ids[_index]);

        // If the panel can't be made yet, nothing is drawn, and the next frame tries again.
        if (!Ensure()) return;
        // Rebuilt on every open frame, so money, prices and the host's replies show up without an
        // explicit refresh.
        _label!.text = Build(ids);
        _panel!.SetActive(true);
        _surface!.Fit();
    }

    private void Buy(BlackMarket.Kind kind, string id)
    {
        // These checks repeat TryBuy's so a client, which sends a request instead, still gets an
        // immediate message; they read the local copy of the tables.
        if (BlackMarket.IsBanned(kind, id)) { _message = Ru ? "Уже заблокировано." : "Already blocked."; return; }

        // The result is ignored; when Describe fails it leaves the tier as Mixed, so the Mixed
        // price is checked.
        BlackMarket.Describe(kind, id, out _, out var tier);
        if (SemiFunc.StatGetRunCurrency() < BlackMarket.Price(kind, tier))
        { _message = Ru ? "Не хватает денег." : "Not enough money."; return; }

        // The host (or single-player) owns the currency, so it buys directly;
        // a client asks it to instead, and the run shows the block when it lands.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            _message = BlackMarket.TryBuy(kind, id) ? (Ru ? "Заблокировано." : "Blocked.") : (Ru ? "Этот эффект нельзя заблокировать." : "Can't buy that.");
        else
        {
            // Nothing changes locally here; the block appears once the host's broadcast reaches
            // this client.
            Networking.ModNetwork.Instance?.RequestBan((byte)kind, id, Networking.ModNetwork.MarketBlock);
            _message = Ru ? "Запрос отправлен..." : "Requested...";
        }
    }

    private void Step(string id, bool down)
    {
        // -1 means no step in that direction and 0 means a free step back toward normal. For
        // example, stepping down from level 1 is free, but stepping down from level 0 is paid.
        var cost = BlackMarket.StepPrice(id, down);
        if (cost < 0)
        {
            _message = down
                ? (Ru ? "Реже уже некуда: этот сюрприз не выпадет." : "It already never rolls.")
                : (Ru ? "Чаще уже некуда." : "Already at the highest odds.");
            return;
        }
        if (SemiFunc.StatGetRunCurrency() < cost)
        { _message = Ru ? "Не хватает денег." : "Not enough money."; return; }

        if (SemiFunc.IsMasterClientOrSingleplayer())
            _message = Text(BlackMarket.TryStep(id, down));
        else
        {
            // Steps and toggles always target the surprise set, so kind 0 (Kind.Modifier) is sent
            // and the opcode carries the action.
            Networking.ModNetwork.Instance?.RequestBan(0, id, down ? Networking.ModNetwork.MarketStepDown : Networking.ModNetwork.MarketStepUp);
            _message = Ru ? "Запрос отправлен..." : "Requested...";
        }
    }

    private void Toggle(string id)
    {
        // Mirrors TryToggle's NothingToToggle case, so a client gets the hint without asking the
        // host.
        if (BlackMarket.OddsLevel(id) == 0)
        {
            _message = Ru
                ? "Сначала купите шанс: «−» реже, «+» чаще."
                : "Buy the odds first: - rarer, + more often.";
            return;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer())
            _message = Text(BlackMarket.TryToggle(id));
        else
        {
            Networking.ModNetwork.Instance?.RequestBan(0, id, Networking.ModNetwork.MarketToggle);
            _message = Ru ? "Запрос отправлен..." : "Requested...";
        }
    }

    private static string Text(BlackMarket.Result result) => result switch
    {
        BlackMarket.Result.Done => Ru ? "Готово." : "Done.",
        BlackMarket.Result.NoMoney => Ru ? "Не хватает денег." : "Not enough money.",
        BlackMarket.Result.Limit => Ru ? "Дальше некуда." : "Can't go further.",
        BlackMarket.Result.NothingToToggle => Ru ? "Нечего переключать." : "Nothing to switch.",
        _ => Ru ? "Сейчас нельзя." : "Can't do that now.",
    };

    // The current odds of a surprise, coloured by direction and struck out
    // while switched off.
    private static string OddsText(string id)
    {
        // Example: level 2 gives 1 + 0.5 × 2 = 2 and reads MORE ×2 in orange, level -1 reads RARER
        // ×0.5 in green, and level -3 gives 0 and reads NEVER.
        var level = BlackMarket.OddsLevel(id);
        var chance = BlackMarketRules.Multiplier(level);
        // The + binds tighter than ?:, so the number is added only in the rarer/more branch;
        // invariant culture keeps a dot as the decimal mark under a Russian locale.
        var level_text = level == 0 ? (Ru ? "ОБЫЧНО" : "NORMAL")
            : chance <= 0f ? (Ru ? "НИКОГДА" : "NEVER")
            : (level < 0 ? (Ru ? "РЕЖЕ ×" : "RARER ×")
                          : (Ru ? "ЧАЩЕ ×" : "MORE ×"))
              + chance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (level == 0) return "<color=#888888>" + level_text + "</color>";
        // Toggling leaves the stored level untouched, so a switched-off row still shows it, struck
        // out.
        if (!BlackMarket.OddsEnabled(id))
            return "<color=#777777><s>" + level_text + "</s> "
                   + (Ru ? "ВЫКЛ" : "OFF") + "</color>";
        return (level < 0 ? "<color=#7CFF7C>" : "<color=#ffb04a>") + level_text + "</color>";
    }

    // What the next step costs; a free step back toward normal says so.
    private static string StepText(string id, bool down)
    {
        var cost = BlackMarket.StepPrice(id, down);
        var sign = down ? "−" : "+";
        // A dimmed dash marks a limit, such as minus at level -3 or plus at level 3.
        if (cost < 0) return "<color=#555555>" + sign + " —</color>";
        if (cost == 0) return sign + (Ru ? " БЕСПЛ." : " FREE");
        return sign + " $" + cost + "K";
    }

    private string Build(List<string> ids)
    {
        var text = new StringBuilder();
        text.Append(Ru ? "<line-height=130%><size=54><color=#FF7060>ЧЁРНЫЙ РЫНОК</color></size>   ДЕНЬГИ: $" : "<line-height=130%><size=54><color=#FF7060>BLACK MARKET</color></size>   MONEY: $").Append(SemiFunc.StatGetRunCurrency()).Append("K\n\n");
        for (var i = 0; i < Tabs.Length; i++)
            text.Append(i == _tab ? "<color=#ffd24a>[" + TabNames[i] + "]</color> " : TabNames[i] + " ");
        text.Append("\n\n");

        // A window over the set, kept around the selection.
        var first = Mathf.Clamp(_index - 5, 0, Mathf.Max(0, ids.Count - 11));
        // Shows up to 11 rows starting five above the selection, clamped at both ends. With 30
        // ids, index 20 shows rows 15 to 25, index 2 shows 0 to 10, and index 28 shows 19 to 29; a
        // set of 11 or fewer fits whole.
        for (var i = first; i < Mathf.Min(ids.Count, first + 11); i++)
        {
            // If Describe fails, the name stays the raw id and the tier stays Mixed, so the row
            // still draws.
            BlackMarket.Describe(Tabs[_tab], ids[i], out var name, out var tier);
            name = Localization.ModifierText.T(name);
            // Each TextMeshPro pos tag moves the text to a fixed share of the width, which lines
            // the columns up across rows.
            if (Tabs[_tab] == BlackMarket.Kind.Modifier)
            {
                // - and + on separate sides so nothing is read as plus-minus.
                text.Append(i == _index ? "> " : "  ")
                    .Append("<color=").Append(TierColor(tier)).Append(">").Append(name.ToUpperInvariant()).Append("</color>")
                    .Append("<pos=50%>").Append(OddsText(ids[i]))
                    .Append("<pos=72%>").Append(StepText(ids[i], true))
                    .Append("<pos=86%>").Append(StepText(ids[i], false)).Append('\n');
            }
            else
            {
                var shown = BlackMarket.IsBanned(Tabs[_tab], ids[i]) ? (Ru ? "<color=#7CFF7C>ЗАБЛОКИРОВАНО</color>" : "<color=#7CFF7C>BLOCKED</color>") : "$" + BlackMarket.Price(Tabs[_tab], tier) + "K";
                var color = TierColor(tier);
                text.Append(i == _index ? "> " : "  ")
                    .Append("<color=").Append(color).Append(">").Append(name.ToUpperInvariant()).Append("</color>")
                    .Append("<pos=78%>").Append(shown).Append('\n');
            }
        }

        if (Tabs[_tab] == BlackMarket.Kind.Modifier)
            text.Append(Ru
                ? "\n<color=#888888>Влево/вправо — вкладка, вверх/вниз — выбор, «−» — реже, «+» — чаще (шаг назад к обычному бесплатно), Пробел/Enter — вкл/выкл купленное, "
                : "\n<color=#888888>Left/Right tab, Up/Down choose, - rarer, + more often (a step back to normal is free), Space/Enter switch it on/off, ");
        else
            text.Append(Ru
                ? "\n<color=#888888>Влево/вправо — вкладка, вверх/вниз — выбор, Enter — купить блокировку, "
                : "\n<color=#888888>Left/Right tab, Up/Down choose, Enter buys a block, ");
        text.Append(ModConfig.BlackMarketKey.Value).Append(Ru ? " — закрыть</color>" : " closes</color>");
        if (_message.Length > 0) text.Append("\n").Append(_message);
        return text.ToString();
    }

    /// <summary>
    /// VeryBad and any unlisted tier fall through to red.
    /// </summary>
    private static string TierColor(EconomyTier tier) => tier switch
    {
        EconomyTier.VeryGood => "#5dff8a",
        EconomyTier.Good => "#9be37a",
        EconomyTier.Mixed => "#dddddd",
        EconomyTier.Bad => "#ff9f5a",
        _ => "#ff5a5a",
    };

    private void Hide()
    {
        // Only deactivates; Ensure reuses the same object and label on the next open.
        if (_panel != null) _panel.SetActive(false);
    }

    // One native text object for the whole life of the panel. Only its label
    // changes while the menu navigates.
    private bool Ensure()
    {
        if (_panel != null && _label != null) return true;
        // When this returns null, _panel stays null and Ensure runs again on the next frame.
        _surface = NativeHudPanel.Fullscreen("IHM_BlackMarket");
        if (_surface == null) return false;

        _panel = _surface.gameObject;
        _label = _surface.Label("Market", 32f, TMPro.TextAlignmentOptions.TopLeft);
        // The text shrinks from 32 down to 22 when a long list or message would overflow.
        _label.enableAutoSizing = true;
        _label.fontSizeMin = 22f;
        _label.fontSizeMax = 32f;
        var rect = _label.rectTransform;
        // The anchors stretch the label over the whole panel, and the offsets inset it by 96 on
        // the left and right and 64 at the top and bottom.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(96f, 64f);
        rect.offsetMax = new Vector2(-96f, -64f);
        return true;
    }

    private void OnDestroy()
    {
        // Destroys the panel object that Ensure created, together with this component.
        if (_surface != null) Destroy(_surface.gameObject);
    }
}
