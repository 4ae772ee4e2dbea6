/*
 * Runs the local skill tree screen: each frame Update reads input, opens or closes the tree, holds
 * player controls while it is open, sends clicks to SkillStore requests and redraws the
 * HudTreeView. Draw reads the loadout fresh on every call and rebuilds node layout only when
 * _builtPage differs from _page. Pages, names, tab labels and accents are parallel arrays indexed
 * by _page. Refund and trade-off reset need a second click inside a 3-second window. A separate
 * hint pass, run before the open checks, shows one toast per shop or lobby visit when points are
 * unspent.
 */
using System.Collections.Generic;
using System.Text;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Patches.Effects;
using UnityEngine;
using static IncreaseHardMod.Hud.HudStyle;

namespace IncreaseHardMod.Skills;

/// <summary>
/// Skill tree screen: one local screen, drawn by HudTreeView, bought with
/// SkillStore.RequestBuy. Opened with its key or through Open().
/// </summary>
internal sealed class SkillTreeScreen : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this object, so IsOpen
    /// reads false once the screen is gone.
    /// </summary>
    private static SkillTreeScreen _instance;
    /// <summary>
    /// Set by Open() and cleared by Update on every frame, whether or not the tree opened. A
    /// request made while CanOpen is false is dropped, not queued.
    /// </summary>
    private static bool _openRequested;

    /// <summary>
    /// Owns the HUD objects for the tree; OnDestroy destroys them.
    /// </summary>
    private readonly HudTreeView _view = new("IHM Skill Tree");
    private bool _open;
    /// <summary>
    /// Index into Pages, PageNames, PageNamesRu, TabLabels and Accents at once, so all five arrays
    /// must keep the same order and length (seven entries each).
    /// </summary>
    private int _page;
    /// <summary>
    /// Page whose nodes are currently built in _view. The value -1 matches no page and forces the
    /// next Draw to rebuild; SetOpen(true) uses it.
    /// </summary>
    private int _builtPage = -1;
    /// <summary>
    /// Unscaled time until which a second REFUND click confirms; 0 means not armed.
    /// </summary>
    private float _refundArmedUntil;
    /// <summary>
    /// Same armed window as the refund, for RESET TRADE-OFFS.
    /// </summary>
    private float _tradeArmedUntil;
    /// <summary>
    /// True once the hint check has run for the visit named by _hintLevel, whether or not a toast
    /// was shown.
    /// </summary>
    private bool _hinted;
    /// <summary>
    /// Key of the current visit: level name plus levels completed, or null outside the shop and
    /// lobby.
    /// </summary>
    private string _hintLevel;

    // The screen lists pages in this order, with their English and Russian names.
    private static readonly SkillPage[] Pages = { SkillPage.Recon, SkillPage.Combat,
        SkillPage.Survival, SkillPage.Utility, SkillPage.Arsenal, SkillPage.Contracts,
        SkillPage.Courier };
    /// <summary>
    /// Page titles for the header, picked by _page; the Russian list below must stay in the same
    /// order.
    /// </summary>
    private static readonly string[] PageNames = { "RECON", "COMBAT", "SURVIVAL", "UTILITY", "ARSENAL", "CONTRACTS", "COURIER" };
    private static readonly string[] PageNamesRu = { "РАЗВЕДКА", "БОЙ", "ВЫЖИВАНИЕ", "СНАРЯЖЕНИЕ", "АРСЕНАЛ", "КОНТРАКТЫ", "КУРЬЕР" };
    /// <summary>
    /// Tab labels shown in order; they match the number keys Alpha1 + i handled in Update.
    /// </summary>
    private static readonly string[] TabLabels = { "1", "2", "3", "4", "5", "6", "7" };

    // The tint that tells the pages apart.
    private static readonly Color[] Accents =
    {
        new(0.35f, 0.9f, 1.0f), new(1.0f, 0.42f, 0.32f), new(0.3f, 1.0f, 0.78f),
        new(0.82f, 0.5f, 1.0f), new(1.0f, 0.84f, 0.3f), new(1.0f, 0.62f, 0.85f),
        new(0.62f, 1.0f, 0.38f)
    };

    // Group headings shown above each branch of a page.
    private static readonly Dictionary<string, string> GroupNames = new()
    {
        ["Map"] = "MAP", ["Ping"] = "PING", ["Flashlight"] = "FLASHLIGHT", ["Vision"] = "VISION",
        ["Damage"] = "DAMAGE", ["Guns"] = "GUN CHARGES", ["Tech"] = "TECH",
        ["Survival"] = "SURVIVAL", ["Gear"] = "GEAR", ["Support"] = "SUPPORT",
        ["Weapons"] = "WEAPONS", ["Status"] = "STATUS EFFECTS", ["Grenades"] = "GRENADES",
        ["Contracts"] = "EARNED FROM SPECIAL CONTRACTS",
        ["Instincts"] = "INSTINCTS · SHORT BUFFS FROM CONTRACTS",
        ["TradeOffs1"] = "TRADE-OFFS I · PICK ONE", ["TradeOffs2"] = "TRADE-OFFS II · PICK ONE",
        ["TradeOffs3"] = "TRADE-OFFS III · PICK ONE"
    };

    /// <summary>
    /// Same keys as GroupNames. A branch missing from the chosen dictionary falls back to its own
    /// key in upper case in Draw.
    /// </summary>
    private static readonly Dictionary<string, string> GroupNamesRu = new()
    {
        ["Map"] = "КАРТА", ["Ping"] = "ПИНГ", ["Flashlight"] = "ФОНАРЬ", ["Vision"] = "ОБЗОР",
        ["Damage"] = "УРОН", ["Guns"] = "ЗАРЯДЫ ОРУЖИЯ", ["Tech"] = "ТЕХНИКА",
        ["Survival"] = "ВЫЖИВАНИЕ", ["Gear"] = "СНАРЯЖЕНИЕ", ["Support"] = "ПОДДЕРЖКА",
        ["Weapons"] = "ОРУЖИЕ", ["Status"] = "ЭФФЕКТЫ", ["Grenades"] = "ГРАНАТЫ",
        ["Contracts"] = "НАГРАДЫ ЗА ОСОБЫЕ КОНТРАКТЫ",
        ["Instincts"] = "ИНСТИНКТЫ · КОРОТКИЕ БАФФЫ ЗА КОНТРАКТЫ",
        ["TradeOffs1"] = "КОМПРОМИССЫ I · ОДИН НА ВЫБОР",
        ["TradeOffs2"] = "КОМПРОМИССЫ II · ОДИН НА ВЫБОР",
        ["TradeOffs3"] = "КОМПРОМИССЫ III · ОДИН НА ВЫБОР"
    };

    // The page's bonus line, e.g. " · BONUS +2/5 VITALITY (3 TO NEXT)".
    private static string PageBonusText(SkillLoadout loadout, SkillPage page)
    {
        // Returns an empty string when the page has no bonus stats or the SkillPageBonuses switch
        // is off.
        string[] stats = SectionBonusRules.Stats(page);
        if (stats.Length == 0 || !ModConfig.SkillPageBonuses.Value)
            return "";
        int spent = SkillRules.PageSpent(loadout, page);
        int toNext = SectionBonusRules.ToNext(page, spent);
        // Each stat shows current levels over max for the points spent on the page. Two stats are
        // joined with " & " in English.
        string parts = string.Join(Ru ? " и " : " & ", System.Array.ConvertAll(stats, st =>
            $"+{SectionBonusRules.Levels(st, spent)}/{SectionBonusRules.MaxLevel(st)} {SectionBonusRules.StatName(st, Ru).ToUpperInvariant()}"));
        // A positive ToNext shows how many more points are needed; zero or less shows the max tag.
        // The nested ternaries choose the language inside each branch.
        string tail = toNext > 0 ? Ru ? $" (ЕЩЁ {toNext})" : $" ({toNext} TO NEXT)" : Ru ? " (МАКС.)" : " (MAX)";
        return (Ru ? " · БОНУС " : " · BONUS ") + parts + tail;
    }

    /// <summary>
    /// Read on every call, so a language change shows on the next draw. Pages built earlier keep
    /// their group titles until rebuilt.
    /// </summary>
    private static bool Ru => SkillText.Russian;

    private static string L(string en, string ru) => Ru ? ru : en;

    // Word for a point count: English "1 point / N points", Russian plural rules
    // (очко / очка / очков).
    private static string Points(int n, bool upper = false)
    {
        string w;
        if (Ru)
        {
            // Russian plural by last digits: 1 and 21 take очко; 11 takes очков; 2, 3, 4 and 22
            // take очка; 12–14, 5 and 0 take очков. Abs makes negatives follow the same rule.
            int r10 = System.Math.Abs(n) % 10, r100 = System.Math.Abs(n) % 100;
            w = r10 == 1 && r100 != 11 ? "очко"
                : r10 >= 2 && r10 <= 4 && (r100 < 12 || r100 > 14) ? "очка" : "очков";
        }
        else
        {
            // Only exactly 1 is singular, so 0 and negative counts read "points".
            w = n == 1 ? "point" : "points";
        }
        return upper ? w.ToUpperInvariant() : w;
    }

    /// <summary>
    /// False when no screen exists, so callers need no null check.
    /// </summary>
    internal static bool IsOpen => _instance != null && _instance._open;

    /// <summary>Open the tree from outside.</summary>
    internal static void Open() => _openRequested = true;

    /// <summary>
    /// The most recently awakened screen becomes the instance.
    /// </summary>
    private void Awake() => _instance = this;

    private void OnDestroy()
    {
        // Destroys the view's HUD objects before the instance is released.
        _view.Destroy();
        if (_instance == this)
            _instance = null;
    }

    // The tree opens in a level, the shop and the lobby.
    private static bool CanOpen()
    {
        // Both the upgrade feature and a local avatar are required, since Draw reads the local
        // player's loadout.
        if (!ModConfig.PlayerUpgradesEnabled.Value || SemiFunc.PlayerAvatarLocal() == null)
            return false;
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
            return false;
        // Typing in the chat must not open the tree.
        return ChatManager.instance == null || !ChatManager.instance.chatActive;
    }

    // Another menu (the stock Esc menu) is open: the key must not open the tree on top of it.
    private static bool MenuOpen => MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;

    private void Update()
    {
        // Runs before the open checks on every frame; Hint itself returns at once while the tree
        // is open.
        Hint();

        // Read once per frame. The same press opens a closed tree, or closes an open one, but
        // never both, because the closed branch returns.
        bool keyPressed = Input.GetKeyDown(ModConfig.SkillTreeKey.Value);
        if (!_open)
        {
            // Open() bypasses the MenuOpen check but still needs CanOpen.
            if ((_openRequested || (keyPressed && !MenuOpen)) && CanOpen())
                SetOpen(true);
            _openRequested = false;
            return;
        }
        // Clears a request made while open, so it cannot reopen the tree right after it closes.
        _openRequested = false;

        // Closes when the context is lost (for example the chat opens or the run leaves a level,
        // shop or lobby), on the toggle key or on Escape.
        if (!CanOpen() || keyPressed || Input.GetKeyDown(KeyCode.Escape))
        {
            SetOpen(false);
            return;
        }
        // Each lock lasts 0.1 s and is renewed here every open frame, so controls come back
        // shortly after closing.
        HoldPlayer();

        // Number keys pick a page; Q / E step through them.
        for (int i = 0; i < Pages.Length; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                _page = i;
        // Keeps _page in range before the wrap arithmetic below.
        _page = Mathf.Clamp(_page, 0, Pages.Length - 1);
        // Adding Length - 1 steps back without a negative modulo: from page 0 this gives (0 + 6) %
        // 7 = 6.
        if (Input.GetKeyDown(KeyCode.Q)) _page = (_page + Pages.Length - 1) % Pages.Length;
        // Steps forward and wraps from the last page to 0.
        if (Input.GetKeyDown(KeyCode.E)) _page = (_page + 1) % Pages.Length;

        // Updates hover state from the mouse before Click and the right-click check read it.
        _view.Tick(Input.mousePosition);
        if (Input.GetMouseButtonDown(0))
            Click();

        // Right-clicking Wide view toggles it without closing the tree.
        if (Input.GetMouseButtonDown(1) && _view.HoveredNode == "IHM_ST_WideView")
            WideView.Toggle();

        // Redrawn every open frame so the pulse, armed labels and hover colours stay current.
        Draw();
    }

    // Switch the tree on or off. Opening rebuilds the page; closing keeps the Esc menu
    // shut for a moment so the closing key does not open it.
    private void SetOpen(bool open)
    {
        _open = open;
        if (open)
        {
            // Forces a rebuild, since the page or language may have changed while the tree was
            // closed.
            _builtPage = -1;
            _view.Show();
            Draw();
        }
        else
        {
            _view.Hide();
            // Blocks the Esc menu briefly, so the Escape press that closed the tree does not also
            // open it.
            HoldEsc();
        }
    }

    // Hold the mouse and movement, so clicks go to the tree instead of the game and the
    // stock Esc menu does not open on top of it.
    private static void HoldPlayer()
    {
        // Unlocks the cursor for 0.1 s; Update renews this every frame.
        SemiFunc.CursorUnlock(0.1f);
        if (MenuCursor.instance != null)
            MenuCursor.instance.OverrideHide(0.1f);
        if (InputManager.instance != null)
        {
            InputManager.instance.DisableMovement(0.1f);
            InputManager.instance.DisableAiming(0.1f);
        }
        if (PlayerController.instance != null)
            PlayerController.instance.InputDisable(0.1f);
        HoldEsc();
    }

    // Keep the game's Esc menu shut borrowing GameDirector's own short cooldown.
    private static void HoldEsc()
    {
        // Max keeps a longer timer already set by the game from being shortened to 0.25 s.
        if (GameDirector.instance != null)
            GameDirector.instance.disableEscMenuTimer = Mathf.Max(GameDirector.instance.disableEscMenuTimer, 0.25f);
    }

    // A click does at most one thing: switch the page, press REFUND / RESET / CLOSE, or buy.
    private void Click()
    {
        // Checks run in this order: tab, then buttons 0–2, then node. The button indices follow
        // the label order in SetButtons in Draw.
        if (_view.HoveredTab >= 0)
        {
            _page = _view.HoveredTab;
            return;
        }
        if (_view.HoveredButton == 0) { Refund(); return; }
        if (_view.HoveredButton == 1) { ResetTradeOffs(); return; }
        if (_view.HoveredButton == 2) { SetOpen(false); return; }
        string hovered = _view.HoveredNode;
        // Null means the click landed on no node.
        if (hovered == null)
            return;
        switch (hovered)
        {
            // Once owned, Beam colour clicks cycle to the next colour, wrapping at
            // BeamColours.Length, instead of buying. While unowned the guard fails and the click
            // falls through to a buy.
            case "IHM_ST_BeamColour" when SkillEffects.LocalHas("IHM_ST_BeamColour"):
                SkillEffects.ChooseBeamColour((SkillEffects.BeamColourIndex(SemiFunc.PlayerAvatarLocal()) + 1) % SkillEffects.BeamColours.Length);
                break;
            // At max level, Wide view clicks toggle it; below max they buy the next level.
            case "IHM_ST_WideView" when SkillEffects.LocalLevel("IHM_ST_WideView") >= SkillCatalog.Find("IHM_ST_WideView").MaxLevel:
                WideView.Toggle();
                break;
            default:
                // Asks for one level; the store decides whether the buy goes through, and the
                // screen does not check the result.
                SkillStore.RequestBuy(hovered, 1);
                break;
        }
    }

    // Refunding throws spent points away, so it takes a second click. SkillRespecCost
    // adds a price.
    private void Refund()
    {
        // The first click arms a 3-second window and the second inside it confirms. For example, a
        // click at t = 10 arms until 13, a click at 12 respecs, and a click at 14 would only
        // re-arm.
        if (Time.unscaledTime > _refundArmedUntil)
        {
            _refundArmedUntil = Time.unscaledTime + 3.0f;
            return;
        }
        // Disarms so a third click starts over instead of repeating the respec.
        _refundArmedUntil = 0.0f;
        SkillStore.RequestRespec();
    }

    // Same two-click guard as the refund (resetting the trade-off commitment, not the
    // whole build). SkillTradeOffResetCost adds a price.
    private void ResetTradeOffs()
    {
        // First click arms a 3-second window; a second click inside it sends the reset.
        if (Time.unscaledTime > _tradeArmedUntil)
        {
            _tradeArmedUntil = Time.unscaledTime + 3.0f;
            return;
        }
        // Disarms so a further click must arm again.
        _tradeArmedUntil = 0.0f;
        SkillStore.RequestTradeOffReset();
    }

    // One draw pass: page layout, selected-tab highlight, node colours, counters,
    // tooltip, buttons. Read-only against the store.
    private void Draw()
    {
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        // The loadout is fetched on every draw, so point counts and levels follow store changes
        // without a rebuild.
        SkillLoadout loadout = SkillStore.LoadoutOf(local != null ? local.steamID : null);
        // The accent and the page come from the same _page index.
        Color accent = Accents[_page];
        SkillPage page = Pages[_page];

        // The visible page's nodes and connectors are built once per page switch.
        if (_builtPage != _page)
        {
            var items = new List<HudTreeItem>();
            foreach (SkillNode node in SkillCatalog.All)
            {
                if (node.Page != page)
                    continue;
                // Only the first requirement is drawn as a connector; the tooltip lists every
                // requirement.
                string link = node.Requires.Length > 0 ? node.Requires[0] : null;
                items.Add(new HudTreeItem(node.Id, link, node.Branch));
            }
            var groups = Ru ? GroupNamesRu : GroupNames;
            // Items go in catalog order. The title function maps a branch key to its heading in
            // the current language.
            _view.BuildPage(items, node =>
                groups.TryGetValue(node, out string title) ? title : node.ToUpperInvariant(), accent, 2);
            _builtPage = _page;
        }

        // Buying works at the shop and in the truck; elsewhere the page only previews.
        bool canSpend = SkillStore.SpendAllowedHere();
        // Whether spending is allowed here picks both the hint text and, in Tooltip, the wording
        // of buyable nodes.
        string hint = canSpend
            ? (Ru ? "НАЖМИТЕ НА НАВЫК, ЧТОБЫ ИЗУЧИТЬ" : "CLICK A PERK TO LEARN IT")
            : (Ru ? "ТОЛЬКО ПРОСМОТР: ОЧКИ ТРАТЯТСЯ В МАГАЗИНЕ ИЛИ ГРУЗОВИКЕ" : "VIEW ONLY: SPEND POINTS IN THE SHOP OR TRUCK");
        // The right header shows available points with the matching plural word, plus the earned
        // total in smaller grey text.
        _view.SetHeader(
            Ru ? "ДЕРЕВО НАВЫКОВ" : "SKILL TREE",
            $"{(Ru ? "СТРАНИЦА" : "PAGE")} {_page + 1}/{Pages.Length} · {(Ru ? PageNamesRu[_page] : PageNames[_page])}{PageBonusText(loadout, page)}   ·   {hint}",
            $"{loadout.Available} {Points(loadout.Available, true)}  <size=70%><color=#BBBBBB>({(Ru ? "ПОЛУЧЕНО" : "EARNED")} {loadout.Earned})</color></size>");
        _view.SetTabs(TabLabels, _page, accent);

        // Pulse for the border of perks that can be bought right now.
        float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5.0f);

        // The pulse above runs from 0.5 to 1.0 with a period of about 1.26 s (2π / 5). Node looks
        // are rebuilt on every pass, unlike the layout.
        foreach (SkillNode node in SkillCatalog.All)
        {
            if (node.Page != page)
                continue;
            int level = loadout.Level(node.Id);
            BuyBlock block = SkillRules.CanBuy(loadout, node.Id, 1);
            // Grey means blocked by a prerequisite or a trade-off rule. NotEnoughPoints, QuestOnly
            // and Maxed nodes keep their page colours.
            bool linedUp = block is BuyBlock.MissingPrerequisite or BuyBlock.GateNotMet
                or BuyBlock.NeedLowerTier or BuyBlock.TierTaken;
            // Maxed comes from the level alone, not from the buy check.
            bool maxed = level >= node.MaxLevel;
            bool spendable = block == BuyBlock.None;
            bool hovered = _view.HoveredNode == node.Id;

            // The beam colour node names the chosen colour; the others show their level.
            string value = node.Id == "IHM_ST_BeamColour" && level > 0
                ? SkillEffects.BeamColourNames[SkillEffects.BeamColourIndex(local)].ToUpperInvariant()
                : $"[{level}/{node.MaxLevel}]";
            // Flags an owned Wide view that is switched off, so its value shows OFF and is greyed
            // below.
            bool wideOff = node.Id == "IHM_ST_WideView" && level > 0 && !WideView.Enabled;
            if (wideOff)
                value += L(" OFF", " ВЫКЛ");
            // A locked trade-off shows the page's progress towards its gate, e.g. 3/5.
            if (node.Tier > 0 && level == 0 && block == BuyBlock.GateNotMet)
                value = $"{SkillRules.PageSpent(loadout, node.Page)}/{TradeOffRules.Gate(node.Page, node.Tier)}";

            HudTreeLook look = new()
            {
                Name = SkillText.Name(node), Value = value, Linked = level > 0
            };
            // Style priority is maxed, then owned, then locked, then open. A node with levels is
            // never grey, even when its next level is blocked.
            if (maxed)
            {
                // Maxed: page colour border and bright fill.
                look.Edge = accent;
                // Component-wise multiply: a three-value accent has alpha 1, so the fill alpha is
                // 0.95 and each channel is scaled to 38 %.
                look.Fill = accent * new Color(0.38f, 0.38f, 0.38f, 0.95f);
                look.Text = Color.white;
                look.ValueColour = Title;
            }
            else if (level > 0)
            {
                // A level in hand: page colour border, dark fill.
                look.Edge = accent;
                look.Fill = accent * new Color(0.2f, 0.2f, 0.2f, 0.95f);
                look.Text = Color.white;
                look.ValueColour = Color.white;
            }
            else if (linedUp)
            {
                // Locked by a prerequisite or a trade-off rule: grey.
                look.Edge = new Color(0.35f, 0.35f, 0.35f, 0.9f);
                look.Fill = new Color(0.05f, 0.05f, 0.05f, 0.95f);
                look.Text = new Color(0.5f, 0.5f, 0.5f);
                look.ValueColour = look.Text;
            }
            else
            {
                // Open but not bought: dimmed page colour.
                look.Edge = accent * new Color(0.7f, 0.7f, 0.7f, 1.0f);
                look.Fill = new Color(0.06f, 0.06f, 0.07f, 0.95f);
                look.Text = new Color(0.85f, 0.85f, 0.85f);
                look.ValueColour = look.Text;
            }
            // Applied after the style, so the OFF state greys the value even on a maxed node.
            if (wideOff) look.ValueColour = new Color(0.6f, 0.6f, 0.6f);
            // Only nodes buyable right now, in a place that allows spending and not maxed, pulse.
            // They are lerped 17.5 % to 35 % toward white.
            if (spendable && canSpend && !maxed)
                look.Edge = Color.Lerp(look.Edge, Color.white, 0.35f * pulse);
            // Hover is applied last, so it overrides the pulse and every state colour.
            if (hovered)
            {
                look.Edge = Color.white;
                look.Fill = Color.Lerp(look.Fill, accent, 0.25f);
            }
            _view.SetNode(node.Id, look);
        }

        _view.SetTooltip(Tooltip(loadout, canSpend));

        // Read from the same timers that Refund and ResetTradeOffs arm, so the labels switch the
        // moment a window opens or runs out.
        bool armed = Time.unscaledTime < _refundArmedUntil;
        bool tradeArmed = Time.unscaledTime < _tradeArmedUntil;
        // A negative configured cost counts as 0, which drops the price from the label.
        int respecCost = Mathf.Max(0, ModConfig.SkillRespecCost.Value);
        int tradeCost = Mathf.Max(0, ModConfig.SkillTradeOffResetCost.Value);
        // Order matters: index 0 is refund, 1 is trade-off reset and 2 is close, matching the
        // HoveredButton checks in Click.
        _view.SetButtons(
            new[]
            {
                armed ? (Ru ? "НАЖМИТЕ ЕЩЁ РАЗ ДЛЯ СБРОСА" : "CLICK AGAIN TO REFUND")
                      : respecCost > 0 ? $"{(Ru ? "СБРОСИТЬ ВСЁ" : "REFUND ALL")} (${respecCost}K)" : (Ru ? "СБРОСИТЬ ВСЁ" : "REFUND ALL"),
                tradeArmed ? (Ru ? "НАЖМИТЕ ЕЩЁ РАЗ ДЛЯ СБРОСА" : "CLICK AGAIN TO RESET")
                      : tradeCost > 0 ? $"{(Ru ? "СБРОСИТЬ КОМПРОМИССЫ" : "RESET TRADE-OFFS")} (${tradeCost}K)" : (Ru ? "СБРОСИТЬ КОМПРОМИССЫ" : "RESET TRADE-OFFS"),
                Ru ? "ЗАКРЫТЬ  [K]" : "CLOSE  [K]"
            },
            new[]
            {
                armed ? Bad : Caution, tradeArmed ? Bad : Caution, new Color(0.8f, 0.8f, 0.8f)
            });
    }

    private string Tooltip(SkillLoadout loadout, bool canSpend)
    {
        // When no node is hovered or found, general help is shown instead.
        SkillNode node = SkillCatalog.Find(_view.HoveredNode);
        if (node == null)
            return Ru
                ? "<color=#BBBBBB>Наведите на навык, чтобы узнать, что он делает. Очки дают «Очко навыка» в магазине и выполненные задания. 1-7 / Q / E меняют страницу.</color>"
                : "<color=#BBBBBB>Hover a perk to see what it does. Points come from the shop's Skill Point and from finished quests. 1-7 / Q / E change page.</color>";
        int level = loadout.Level(node.Id);
        var sb = new StringBuilder();
        sb.Append("<color=#FFD966>").Append(SkillText.Name(node).ToUpperInvariant()).Append("</color>  [")
          .Append(level).Append('/').Append(node.MaxLevel).Append("]   ")
          .Append(SkillText.Describe(node.Id)).Append('\n');
        // The cost line is chosen in this order: quest-only, then trade-off tier, then regular
        // per-level cost.
        if (node.QuestOnly)
        {
            sb.Append(Ru ? "<color=#BBBBBB>Не за очки: каждый выполненный особый контракт даёт один уровень"
                : "<color=#BBBBBB>Not for points: each finished special contract gives one level");
        }
        else if (node.Tier > 0)
        {
            // Tiers above 1 also need a pick from the tier below.
            sb.Append(Ru
                ? $"<color=#BBBBBB>Компромисс, уровень {node.Tier}: {node.Cost} {Points(node.Cost)}, один выбор на уровень. Нужно {TradeOffRules.Gate(node.Page, node.Tier)} очков в навыках страницы{(node.Tier > 1 ? $" и выбор уровня {node.Tier - 1}" : "")}"
                : $"<color=#BBBBBB>Trade-off tier {node.Tier}: {node.Cost}{(node.Cost == 1 ? " point" : " points")}, one pick per tier. Needs {TradeOffRules.Gate(node.Page, node.Tier)} points in this page's perks{(node.Tier > 1 ? $" and a tier {node.Tier - 1} pick" : "")}");
        }
        else
        {
            sb.Append((Ru ? "<color=#BBBBBB>Цена: " : "<color=#BBBBBB>Cost: ") + $"{node.Cost} {Points(node.Cost)}{(node.MaxLevel > 1 ? (Ru ? " за уровень" : " per level") : "")}");
        }
        // Lists every requirement and falls back to the raw id when the catalog has no such node.
        foreach (string req in node.Requires)
        {
            SkillNode parent = SkillCatalog.Find(req);
            sb.Append(Ru ? "   ·   Нужно: " : "   ·   Needs: ").Append(parent != null ? SkillText.Name(parent) : req);
        }
        sb.Append("</color>   ");
        if (node.Id == "IHM_ST_WideView" && level > 0)
        {
            sb.Append(WideView.Enabled
                ? L("<color=#80E6FF>On: right-click to turn off</color>   ", "<color=#80E6FF>Включено: правый клик выключает</color>   ")
                : L("<color=#BBBBBB>Off: right-click to turn on</color>   ", "<color=#BBBBBB>Выключено: правый клик включает</color>   "));
        }
        string block;
        // Uses the same buy check as Draw, so the tooltip reason matches the node colour.
        switch (SkillRules.CanBuy(loadout, node.Id, 1))
        {
            case BuyBlock.None:
                block = canSpend ? (Ru ? "<color=#80FF80>Нажмите, чтобы изучить</color>" : "<color=#80FF80>Click to learn</color>") : (Ru ? "<color=#FFCC4D>Изучается в магазине или грузовике</color>" : "<color=#FFCC4D>Learn it in the shop or truck</color>");
                break;
            case BuyBlock.Maxed:
                // Wide view and Beam colour stay clickable when maxed, so their text names the
                // click action instead of a plain max tag.
                block = node.Id == "IHM_ST_WideView"
                    ? (Ru ? "<color=#FFD966>Максимум: нажмите, чтобы переключить</color>" : "<color=#FFD966>Maxed: click to switch</color>")
                    : node.Id == "IHM_ST_BeamColour"
                        ? (Ru ? "<color=#80E6FF>Нажмите, чтобы сменить цвет</color>" : "<color=#80E6FF>Click to change colour</color>")
                        : (Ru ? "<color=#FFD966>Максимум</color>" : "<color=#FFD966>Maxed</color>");
                break;
            case BuyBlock.MissingPrerequisite:
                block = Ru ? "<color=#FF7373>Закрыто: сначала изучите предыдущий навык</color>" : "<color=#FF7373>Locked: learn the perk before it first</color>";
                break;
            case BuyBlock.NotEnoughPoints:
                block = Ru ? "<color=#FF7373>Не хватает очков</color>" : "<color=#FF7373>Not enough points</color>";
                break;
            case BuyBlock.QuestOnly:
                block = Ru ? "<color=#FF9ED8>Выполните особый КОНТРАКТ, чтобы получить уровень</color>" : "<color=#FF9ED8>Finish a special CONTRACT quest to earn a level</color>";
                break;
            case BuyBlock.GateNotMet:
            {
                int spent = SkillRules.PageSpent(loadout, node.Page);
                int gate = TradeOffRules.Gate(node.Page, node.Tier);
                block = Ru
                    ? $"<color=#FF7373>Закрыто: {spent}/{gate} очков на этой странице</color>"
                    : $"<color=#FF7373>Locked: {spent}/{gate} points in this page</color>";
                break;
            }
            case BuyBlock.NeedLowerTier:
                block = Ru ? "<color=#FF7373>Закрыто: сначала выберите компромисс уровнем ниже</color>" : "<color=#FF7373>Locked: pick a trade-off from the tier below first</color>";
                break;
            case BuyBlock.TierTaken:
                block = Ru ? "<color=#FFCC4D>На этом уровне уже выбран другой компромисс: СБРОСИТЬ КОМПРОМИССЫ, чтобы поменять</color>" : "<color=#FFCC4D>You hold another trade-off on this tier: RESET TRADE-OFFS to swap</color>";
                break;
            // Any other block result adds no status text.
            default: block = ""; break;
        }
        return sb.Append(block).ToString();
    }

    // Once per shop or lobby visit, a toast reminds the player of unspent points.
    private void Hint()
    {
        // Skipped while the tree is open or upgrades are off; _hintLevel is not updated in that
        // case.
        if (!ModConfig.PlayerUpgradesEnabled.Value || _open) return;
        string level = null;
        // The key is null outside the shop and lobby, or if reading the run state throws.
        try { if (SemiFunc.RunIsShop() || SemiFunc.RunIsLobby()) level = RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name + RunManager.instance.levelsCompleted : null; } catch { }
        // A new key starts a new visit. Because levelsCompleted is appended, the same shop after
        // one more completed level counts as a different visit.
        if (level != _hintLevel) { _hintLevel = level; _hinted = false; }
        // Waits until the store and the level HUD are ready; until then the check repeats each
        // frame without using up the hint.
        if (level == null || _hinted || !SkillStore.Ready || !LevelInfoHud_Ready()) return;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        int avail = local != null ? SkillStore.LoadoutOf(local.steamID).Available : 0;
        // Marked before the point check, so a visit with zero points also uses up its hint.
        _hinted = true;
        if (avail <= 0) return;
        string key = ModConfig.SkillTreeKey.Value.ToString();
        // The toast shows for 5 seconds under the id "skills.hint" and names the configured key.
        HudNotify.Toast(Ru ? $"Можно потратить {avail} {Points(avail)} навыков: нажмите {key}" : $"{avail} skill point{(avail == 1 ? "" : "s")} to spend: press {key}", Good, 5f, "skills.hint");
    }

    /// <summary>
    /// Reads the readiness flag of the level info HUD.
    /// </summary>
    private static bool LevelInfoHud_Ready() => LevelInfoHud.GameplayReady;
}
