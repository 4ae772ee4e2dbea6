/*
 * Runs a keyboard-driven courier command panel. Each frame Tick toggles it on the configured key,
 * rebuilds the current page's entries from live state, groups them into grid rows for arrow
 * movement, and applies Enter, the arrows and Backspace. Page builders turn the held item, perk
 * levels, the courier's info from CourierManager, gacha ownership and truck contents into entries
 * whose Pick or Step delegates send manager requests, switch pages or change local settings. After
 * input the page is built again, so the panel drawn by Render shows what a pick just changed.
 * Charge, store, fetch, teammate, cart, follow and head commands close the panel after sending;
 * backpack, dash, flight and setting rows leave it open.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Courier;

/// <summary>
/// The in-run courier panel. It is one screen with pages: rows are selected with the arrow keys
/// and picked with Enter, and the same key that opens it closes it.
/// </summary>
internal sealed class CourierMenu
{
    /// <summary>
    /// Backing out returns Look and Gacha to More and every other sub page to Main.
    /// </summary>
    private enum Page { Main, Truck, Ally, Look, Gacha, More, Backpack }

    /// <summary>One row: a command, a picker, or a link into a sub page.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// Decides the grid width in Rows: Row stands alone, Tile two, Card four, Link eight. The
        /// default Row gives one entry per line.
        /// </summary>
        public CourierItemKind Kind = CourierItemKind.Row;
        public string Text;
        public string Note;
        public bool Locked;
        public bool Active;
        public Sprite Icon;
        /// <summary>
        /// Runs on Enter only when Enabled is true and Step is null.
        /// </summary>
        public System.Action Pick;
        /// <summary>
        /// When set, the entry is a picker. Left and right call it with +1 or -1 instead of moving
        /// the cursor, and Enter calls it with +1. Enabled does not gate it, so each Step handler
        /// checks its own conditions, as LookPage's Apply does.
        /// </summary>
        public System.Action<int> Step;
        /// <summary>
        /// Gates only Pick, and the view gets it to draw the row as available or not.
        /// </summary>
        public bool Enabled = true;
    }

    /// <summary>
    /// Set by Tick's key toggle and cleared by Close. Line-level picks read it to know whether to
    /// draw.
    /// </summary>
    internal bool Open { get; private set; }

    private readonly CourierMenuView _view = new();
    private Page _page = Page.Main;
    /// <summary>
    /// Index into the flat entry list, not a row number. Tick clamps it to the list each frame
    /// because the list can shrink between frames.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Refreshed each Tick and non-null only on the main page, with a courier, on a level and with
    /// empty hands. MainPage falls back to it for the charge target.
    /// </summary>
    private PhysGrabObject _aimedChargeItem;

    /// <summary>
    /// Picks call this so the panel hides at once. Tick then sees Open false and skips rendering
    /// that frame.
    /// </summary>
    internal void Close()
    {
        Open = false;
        _view.Hide();
    }

    /// <summary>
    /// Call once per frame. The entry list built here serves input handling, and a second build
    /// after the input serves drawing.
    /// </summary>
    internal void Tick(CourierManager manager)
    {
        // With chat active, every key reaches the chat box, so toggling, navigation and back are
        // all ignored while the panel can stay open.
        bool chatting = ChatManager.instance != null && ChatManager.instance.chatActive;
        if (!chatting && Input.GetKeyDown(ModConfig.CourierMenuKey.Value))
        {
            // Each toggle restarts on the main page at the first entry, both when opening and when
            // closing.
            Open = !Open;
            _page = Page.Main;
            _cursor = 0;
            if (!Open) { _view.Hide(); return; }
        }
        if (!Open) return;

        // Without a live local avatar nothing on the panel applies, so it closes itself.
        if (PlayerAvatar.instance == null || PlayerAvatar.instance.isDisabled) { Close(); return; }

        _aimedChargeItem = _page == Page.Main && CourierGacha.HasCourier && SemiFunc.RunIsLevel()
                           && Held() == null
            ? AimedChargeItem()
            : null;

        var entries = Build(manager);
        // An empty page keeps the cursor at 0. Otherwise a cursor left past the end by a shorter
        // rebuilt list is pulled onto the last entry.
        _cursor = entries.Count == 0 ? 0 : Mathf.Clamp(_cursor, 0, entries.Count - 1);
        var rows = Rows(entries);
        Locate(rows, _cursor, out int row, out int col);
        // Null only when the page has no entries. The null-conditional checks below rely on this.
        Entry select = entries.Count > 0 ? entries[_cursor] : null;

        bool stepBack = false;
        if (!chatting && entries.Count > 0)
        {
            // Up and down wrap through the rows and keep the column where the target row is long
            // enough; see Pick.
            if (Input.GetKeyDown(KeyCode.DownArrow)) _cursor = Pick(rows, row + 1, col, rows.Count);
            else if (Input.GetKeyDown(KeyCode.UpArrow)) _cursor = Pick(rows, row - 1, col, rows.Count);
            else if (select?.Step != null && (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.LeftArrow)))
                select.Step(Input.GetKeyDown(KeyCode.RightArrow) ? 1 : -1);
            else if (Input.GetKeyDown(KeyCode.RightArrow) && col + 1 < rows[row].Count) _cursor = rows[row][col + 1];
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                // At the left edge of a row on a sub page, left acts as Backspace. On Main it does
                // nothing.
                if (col > 0) _cursor = rows[row][col - 1];
                else stepBack = _page != Page.Main;
            }
            else if (Input.GetKeyDown(KeyCode.Return))
            {
                if (select?.Step != null) select.Step(1);
                else if (select?.Enabled == true) select.Pick?.Invoke();
            }
        }

        // Backspace is ignored on Main. The page change runs after any Pick, so a Go from the same
        // frame is overridden only when back was also requested.
        if (!chatting && (stepBack || (_page != Page.Main && Input.GetKeyDown(KeyCode.Backspace))))
        {
            _page = _page is Page.Look or Page.Gacha ? Page.More : Page.Main;
            _cursor = 0;
        }

        // A pick that called Close leaves Open false here, and rendering would show the panel
        // again.
        if (!Open) return;   // a pick just closed the menu
        // Built again rather than reused, so toggled settings, page changes and pulled couriers
        // show in the same frame.
        Render(manager, Build(manager));
    }

    /// <summary>
    /// Every page change starts at the first entry, since the old index means nothing on the new
    /// page.
    /// </summary>
    private void Go(Page page) { _page = page; _cursor = 0; }

    /// <summary>
    /// The list as it is drawn: plain rows on their own, tiles two to a row, cards four to a row
    /// and links eight to a row.
    /// </summary>
    private static List<List<int>> Rows(List<Entry> entries)
    {
        // Consecutive entries of one kind fill a row up to its width, and a kind change always
        // starts a new row. The main page's six tiles and two links give rows [0,1], [2,3], [4,5],
        // [6,7].
        var rows = new List<List<int>>();
        List<int> row = null;
        CourierItemKind? kind = null;
        for (int i = 0; i < entries.Count; i++)
        {
            CourierItemKind k = entries[i].Kind;
            int width = k == CourierItemKind.Tile ? 2 : k == CourierItemKind.Card ? 4 : k == CourierItemKind.Link ? 8 : 1;
            if (row != null && kind == k && row.Count < width) { row.Add(i); continue; }
            row = new List<int>();
            rows.Add(row);
            kind = k;
            row.Add(i);
        }
        return rows;
    }

    /// <summary>
    /// Falls back to the top-left cell when the index is in no row, which happens only with no
    /// entries.
    /// </summary>
    private static void Locate(List<List<int>> rows, int index, out int row, out int col)
    {
        for (row = 0; row < rows.Count; row++)
        {
            col = rows[row].IndexOf(index);
            if (col >= 0) return;
        }
        row = 0; col = 0;
    }

    private static int Pick(List<List<int>> rows, int row, int col, int count)
    {
        // Wraps in both directions. With 4 rows, row -1 becomes ((-1 % 4) + 4) % 4 = 3, and row 4
        // becomes 0.
        row = ((row % count) + count) % count;
        var r = rows[row];
        // A column past a shorter row's end lands on its last cell. Moving down from column 1 of
        // [4,5] to a one-entry row gives that row's only entry.
        return r[Mathf.Clamp(col, 0, r.Count - 1)];
    }

    private void Render(CourierManager manager, List<Entry> entries)
    {
        // A missing entry for the local actor yields a default info, so health, pack and status
        // read as zeros and false.
        var info = manager.Infos.TryGetValue(CourierManager.LocalActor, out var found) ? found : default;
        // Only the low four bits of the packed look are used as the animal index for the title and
        // portrait.
        int look = CourierLook.Local & 15;
        string type = CourierLook.Name(look).ToUpperInvariant();
        bool owns = CourierGacha.HasCourier;

        var header = new CourierMenuView.Header
        {
            Title = _page switch
            {
                Page.Truck => CourierManager.L("FROM THE TRUCK", "ИЗ МАШИНЫ"),
                Page.Ally => CourierManager.L("TO A TEAMMATE", "СОЮЗНИКУ"),
                Page.Look => CourierManager.L("APPEARANCE", "ВНЕШНИЙ ВИД"),
                Page.Gacha => CourierManager.L("COURIER GACHA", "ГАЧА КУРЬЕРОВ"),
                Page.More => CourierManager.L("MORE", "ДОПОЛНИТЕЛЬНО"),
                Page.Backpack => CourierManager.L("BACKPACK", "РЮКЗАК"),
                _ => owns ? CourierManager.L("COURIER · " + type, "КУРЬЕР · " + type) : CourierManager.L("COURIER", "КУРЬЕР"),
            },
            Portrait = owns ? CourierPortraits.Get(look) : null,
            Status = !owns ? CourierManager.L("NO COURIER YET", "КУРЬЕРА ЕЩЁ НЕТ")
                   : info.Down ? CourierManager.L($"KNOCKED OUT · {Mathf.CeilToInt(info.DownLeft)} S", $"ВЫБИТ · {Mathf.CeilToInt(info.DownLeft)} С")
                   : JobText(info.Job),
            StatusColor = info.Down ? HudStyle.Bad : HudStyle.Info,
            Health = owns ? $"{Mathf.CeilToInt(info.Hp)}/{Mathf.CeilToInt(info.MaxHp)}" : null,
            Pack = owns ? $"{(info.Stash ?? new string[0]).Length}/{Mathf.Max(1, info.Slots)}" : null,
            Coins = _page == Page.Gacha || !owns
                ? CourierManager.L($"COINS {CourierGacha.Coins}   HALVES {CourierGacha.Halves}/2", $"МОНЕТЫ {CourierGacha.Coins}   ПОЛОВИНКИ {CourierGacha.Halves}/2")
                : null,
            Hint = Hint(_page != Page.Main),
        };

        var rows = new List<CourierMenuView.Item>();
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            rows.Add(new CourierMenuView.Item
            {
                Kind = e.Kind, Text = e.Text, Note = e.Note, Icon = e.Icon,
                Enabled = e.Enabled, Locked = e.Locked, Active = e.Active, Selected = i == _cursor
            });
        }
        // An empty page still draws one disabled placeholder row, so the panel never collapses.
        if (rows.Count == 0)
            rows.Add(new CourierMenuView.Item { Text = CourierManager.L("NOTHING HERE", "ЗДЕСЬ ПУСТО"), Enabled = false });

        // Long pages of plain rows scroll, so the panel keeps one size. Short ones never scroll.
        int first = rows.Count > 11 && rows.TrueForAll(x => x.Kind == CourierItemKind.Row)
            ? Mathf.Clamp(_cursor - 5, 0, rows.Count - 11)
            : 0;
        _view.Show(header, rows, first);
    }

    /// <summary>The key hints shown on the panel.</summary>
    private static string Hint(bool back)
    {
        // Uses the configured key's name, so the hint follows any rebinding.
        string key = ModConfig.CourierMenuKey.Value.ToString().ToUpperInvariant();
        string gold = HudStyle.Hex(HudStyle.Title);
        // Unity rich-text colour tags wrap each key name in the title colour. The Backspace hint
        // is added only on sub pages.
        if (!GameLanguage.Russian)
            return $"<color={gold}>{key}</color> close   <color={gold}>↑↓←→</color> select   <color={gold}>ENTER</color> command"
                   + (back ? $"   <color={gold}>BACKSPACE</color> back" : "");
        return $"<color={gold}>{key}</color> — закрыть   <color={gold}>↑↓←→</color> — выбрать   <color={gold}>ENTER</color> — команда"
               + (back ? $"   <color={gold}>BACKSPACE</color> — назад" : "");
    }

    /// <summary>
    /// Any job without its own case, including an idle one, reads as following.
    /// </summary>
    private static string JobText(CourierJob job) => job switch
    {
        CourierJob.Charge => CourierManager.L("CHARGING", "ЗАРЯЖАЕТ"),
        CourierJob.Fetch => CourierManager.L("FETCHING", "НЕСЁТ ИЗ МАШИНЫ"),
        CourierJob.Ally => CourierManager.L("DELIVERING", "ДОСТАВЛЯЕТ"),
        CourierJob.Cart => CourierManager.L("TOWING A C.A.R.T.", "ТАЩИТ ТЕЛЕЖКУ"),
        CourierJob.Store => CourierManager.L("HEADING TO THE TRUCK", "НЕСЁТ В МАШИНУ"),
        CourierJob.Head => CourierManager.L("RETRIEVING A HEAD", "ЗАБИРАЕТ ГОЛОВУ"),
        CourierJob.Soul => CourierManager.L("COLLECTING A SOUL", "НЕСЁТ ДУШУ В ТЕЛЕЖКУ"),
        _ => CourierManager.L("FOLLOWING", "СЛЕДУЕТ"),
    };

    /// <summary>
    /// Unknown values fall to the main page, matching the default page.
    /// </summary>
    private List<Entry> Build(CourierManager m) => _page switch
    {
        Page.Truck => TruckPage(m),
        Page.Ally => AllyPage(m),
        Page.Look => LookPage(m),
        Page.Gacha => GachaPage(m),
        Page.More => MorePage(m),
        Page.Backpack => BackpackPage(m),
        _ => MainPage(m),
    };

    // ---- helpers --------------------------------------------------------------------

    private static PhysGrabObject Held()
    {
        // Returns the object the local player is grabbing right now, or null when nothing is
        // grabbed or no avatar exists.
        var grabber = PlayerAvatar.instance != null ? PlayerAvatar.instance.physGrabber : null;
        return grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
    }

    /// <summary>The loose item the player is aiming at, if nobody is holding it.</summary>
    private static PhysGrabObject AimedChargeItem()
    {
        // Casts from the centre of the active camera's view out to the charge range. Anything hit
        // counts if a parent carries a PhysGrabObject that nobody is grabbing. Whether it has a
        // battery is checked later in MainPage.
        var camera = Patches.Effects.PingController.ActiveCamera();
        if (camera == null) return null;
        if (!Patches.Effects.PingController.TryAim(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f)), CourierRules.ChargeTargetRange, out var hit)) return null;
        var item = hit.collider.GetComponentInParent<PhysGrabObject>();
        return item != null && !item.grabbed ? item : null;
    }

    /// <summary>
    /// Perk level of the named skill node for the local player. A value above 0 unlocks the
    /// matching entry.
    /// </summary>
    private static int Lv(string node) => IncreaseHardMod.Skills.SkillEffects.LocalLevel(node);

    private List<Entry> MainPage(CourierManager m)
    {
        var rows = new List<Entry>();
        bool level = SemiFunc.RunIsLevel();

        // Without a courier the page is only a disabled hint and a plain link to the gacha, so
        // none of the commands below can be sent.
        if (!CourierGacha.HasCourier)
        {
            rows.Add(new Entry { Text = CourierManager.L("PULL THE GACHA TO GET A COURIER", "КРУТИТЕ ГАЧУ, ЧТОБЫ ПОЛУЧИТЬ КУРЬЕРА"), Enabled = false });
            rows.Add(new Entry
            {
                Text = CourierManager.L("GACHA", "ГАЧА") + " ›", Note = CourierManager.L($"{CourierGacha.Coins} COINS", $"МОНЕТ: {CourierGacha.Coins}"),
                Pick = () => Go(Page.Gacha)
            });
            return rows;
        }

        const string onlyOnLevel = "LEVELS ONLY";
        const string onlyOnLevelRu = "ТОЛЬКО НА УРОВНЕ";
        var chargeHeld = Held();
        // A held item takes priority over the aimed one as the charge target.
        var chargeTarget = chargeHeld ?? _aimedChargeItem;
        var chargeBattery = chargeTarget != null ? chargeTarget.GetComponent<ItemBattery>() : null;
        // 0 stands for no usable target: no battery, or no photon view to name it in the request.
        int chargeView = chargeBattery != null && chargeTarget.photonView != null ? chargeTarget.photonView.ViewID : 0;
        // The request's last argument is 1 when the target is the aimed loose item rather than the
        // held one.
        bool chargePickUp = chargeHeld == null;
        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.Bolt,
            Text = CourierManager.L("CHARGE", "ЗАРЯДИТЬ"),
            Note = !level ? CourierManager.L(onlyOnLevel, onlyOnLevelRu)
                   : chargeBattery == null ? CourierManager.L("AIM AT A BATTERY", "НАВЕДИТЕСЬ НА БАТАРЕЮ")
                   : $"{Mathf.RoundToInt(chargeBattery.batteryLife)}%",
            Enabled = level && chargeView != 0 && chargeBattery.batteryLife < 100f,
            Pick = () => { m.Request(CourierManager.Op.Charge, chargeView, chargePickUp ? 1 : 0); Close(); }
        });
        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.Crate,
            Text = CourierManager.L("FROM TRUCK", "ИЗ МАШИНЫ"), Note = level ? "" : CourierManager.L(onlyOnLevel, onlyOnLevelRu),
            Enabled = level, Pick = () => Go(Page.Truck)
        });

        var held = Held();
        // The held item's view ID is captured now, so the Pick sends the item held when the list
        // was built this frame.
        int heldView = held != null && held.photonView != null ? held.photonView.ViewID : 0;
        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.Store,
            Text = CourierManager.L("TO TRUCK", "В МАШИНУ"),
            Note = !level ? CourierManager.L(onlyOnLevel, onlyOnLevelRu) : heldView == 0 ? CourierManager.L("HOLD AN ITEM", "ВОЗЬМИТЕ ВЕЩЬ") : "",
            Enabled = level && heldView != 0,
            Pick = () => { m.Request(CourierManager.Op.Store, heldView, 0); Close(); }
        });

        bool ally = Lv("IHM_ST_CourierAlly") > 0;
        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.People,
            Text = CourierManager.L("TEAMMATE", "СОЮЗНИКУ"), Locked = !ally,
            Note = !ally ? CourierManager.L("PERK", "ПЕРК") : held == null ? CourierManager.L("HOLD AN ITEM", "ВОЗЬМИТЕ ВЕЩЬ") : "",
            Enabled = ally && level && held != null,
            Pick = () => Go(Page.Ally)
        });

        bool cart = Lv("IHM_ST_CourierCart") > 0;
        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.Cart,
            Text = CourierManager.L("C.A.R.T.", "ТЕЛЕЖКА"), Locked = !cart,
            Note = cart ? (level ? "" : CourierManager.L(onlyOnLevel, onlyOnLevelRu)) : CourierManager.L("PERK", "ПЕРК"),
            Enabled = cart && level,
            Pick = () => { m.Request(CourierManager.Op.Cart, 0, 0); Close(); }
        });

        rows.Add(new Entry
        {
            Kind = CourierItemKind.Tile, Icon = CourierIcons.Backpack,
            Text = CourierManager.L("BACKPACK", "РЮКЗАК"), Pick = () => Go(Page.Backpack)
        });
        rows.Add(new Entry { Kind = CourierItemKind.Link, Text = CourierManager.L("MORE", "ДОПОЛНИТЕЛЬНО"), Pick = () => Go(Page.More) });
        // Sends a follow request and closes; it has no level or perk condition.
        rows.Add(new Entry { Kind = CourierItemKind.Link, Text = CourierManager.L("FOLLOW ME", "КО МНЕ"), Pick = () => { m.Request(CourierManager.Op.Follow, 0, 0); Close(); } });
        return rows;
    }

    private List<Entry> MorePage(CourierManager m)
    {
        var list = new List<Entry>();
        // Default info when no entry exists for the local actor, so DashLeft is 0 and Flying is
        // false.
        var info = m.Infos.TryGetValue(CourierManager.LocalActor, out var mi) ? mi : default;
        bool level = SemiFunc.RunIsLevel();

        // Adds a perk-gated command that needs a level, sends its op with no arguments and closes
        // the panel.
        void Command(string perk, CourierManager.Op op, string text)
        {
            bool has = Lv(perk) > 0;
            list.Add(new Entry
            {
                Text = text, Locked = !has,
                Note = !has ? CourierManager.L("PERK", "ПЕРК") : !level ? CourierManager.L("LEVELS ONLY", "ТОЛЬКО НА УРОВНЕ") : "",
                Enabled = has && level,
                Pick = () => { m.Request(op, 0, 0); Close(); }
            });
        }
        Command("IHM_ST_CourierHeadTrail", CourierManager.Op.HeadTrail, CourierManager.L("SHOW THE PATH TO A HEAD", "ПОКАЗАТЬ ПУТЬ К ГОЛОВЕ"));
        Command("IHM_ST_CourierHeadFetch", CourierManager.Op.HeadFetch, CourierManager.L("BRING A HEAD", "ПРИНЕСТИ ГОЛОВУ"));

        // Dash is usable only once its cooldown is zero. The panel stays open, so the countdown
        // stays visible after a dash.
        bool dash = Lv("IHM_ST_CourierDash") > 0;
        list.Add(new Entry
        {
            Text = CourierManager.L("DASH", "РЫВОК"), Locked = !dash,
            Note = !dash ? CourierManager.L("PERK", "ПЕРК")
                 : info.DashLeft > 0 ? $"{Mathf.CeilToInt(info.DashLeft)} S" : CourierManager.L("READY", "ГОТОВ"),
            Enabled = dash && info.DashLeft <= 0,
            Pick = () => m.Request(CourierManager.Op.Dash, 0, 0)
        });

        bool fly = Lv("IHM_ST_CourierFlight") > 0;
        list.Add(new Entry
        {
            Text = CourierManager.L("FLIGHT", "ПОЛЁТ"), Locked = !fly,
            Note = !fly ? CourierManager.L("PERK", "ПЕРК") : info.Flying ? CourierManager.L("ON", "ВКЛ") : CourierManager.L("OFF", "ВЫКЛ"),
            Enabled = fly,
            Pick = () => m.Request(CourierManager.Op.Fly, info.Flying ? 0 : 1, 0)
        });

        Toggle(list, ModConfig.CourierDangerIcon, CourierManager.L("DANGER ICON", "ЗНАК ОПАСНОСТИ"));
        Toggle(list, ModConfig.CourierDangerSound, CourierManager.L("DANGER SOUND", "ЗВУК ОПАСНОСТИ"));

        list.Add(new Entry
        {
            Text = CourierManager.L("GACHA", "ГАЧА") + " ›", Note = CourierManager.L($"{CourierGacha.Coins} COINS", $"МОНЕТ: {CourierGacha.Coins}"),
            Pick = () => Go(Page.Gacha)
        });
        list.Add(new Entry { Text = CourierManager.L("APPEARANCE", "ВНЕШНИЙ ВИД") + " ›", Pick = () => Go(Page.Look) });
        return list;
    }

    /// <summary>
    /// A Step of any sign flips the setting, so left, right and Enter all toggle it.
    /// </summary>
    private static void Toggle(List<Entry> list, ConfigEntry<bool> setting, string text)
    {
        list.Add(new Entry
        {
            Text = text,
            Note = setting.Value ? CourierManager.L("ON", "ВКЛ") : CourierManager.L("OFF", "ВЫКЛ"),
            Step = _ => { setting.Value = !setting.Value; }
        });
    }

    private List<Entry> BackpackPage(CourierManager m)
    {
        var rows = new List<Entry>();
        var info = m.Infos.TryGetValue(CourierManager.LocalActor, out var found) ? found : default;
        bool level = SemiFunc.RunIsLevel();
        var held = Held();
        string[] stash = info.Stash ?? new string[0];
        // Slots is treated as at least 1, so a default info still allows one item.
        int slots = Mathf.Max(1, info.Slots);

        rows.Add(new Entry
        {
            Text = CourierManager.L("PUT MY ITEM IN", "УБРАТЬ ПРЕДМЕТ"),
            Note = held == null ? CourierManager.L($"HOLD AN ITEM · {stash.Length}/{slots}", $"ВОЗЬМИТЕ ПРЕДМЕТ · {stash.Length}/{slots}")
                                : $"{stash.Length}/{slots}",
            Enabled = level && held != null && stash.Length < slots,
            Pick = () => m.Request(CourierManager.Op.Stash, held.photonView.ViewID, 0)
        });

        for (int i = 0; i < stash.Length; i++)
        {
            // Copied because a for loop's variable is shared by all lambdas. Without the copy
            // every take-out row would send stash.Length.
            int index = i;
            rows.Add(new Entry
            {
                Text = CourierManager.L("TAKE OUT: ", "ДОСТАТЬ: ") + stash[i].ToUpperInvariant(),
                Pick = () => m.Request(CourierManager.Op.Unstash, index, 0)
            });
        }
        return rows;
    }

    private List<Entry> TruckPage(CourierManager m)
    {
        var rows = new List<Entry>();
        // Carry limit from the load perk level. Heavier items are listed but disabled.
        float capacity = CourierRules.MaxLoad(Lv("IHM_ST_CourierLoad"));
        // Scan order is unsorted, so which items make the 24-row cap can vary between frames.
        foreach (var item in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (rows.Count >= 24) break;
            var phy = item.GetComponent<PhysGrabObject>();
            var room = item.GetComponent<RoomVolumeCheck>();
            // Only loose items inside the truck volume qualify; held ones are skipped.
            if (phy == null || room == null || !room.inTruck || phy.grabbed) continue;
            if (item.GetComponent<ValuableObject>() != null) continue;
            if (item.GetComponent<PhysGrabCart>() != null) continue;   // moved as a whole, not carried
            if (phy.photonView == null) continue;
            float mass = phy.rb != null ? phy.rb.mass : 0f;
            int view = phy.photonView.ViewID;
            // The 0.01 tolerance lets an item whose mass equals the limit pass despite float
            // rounding. With a limit of 2, a mass of 2.005 fits and 2.02 does not.
            bool fits = mass <= capacity + 0.01f;
            rows.Add(new Entry
            {
                Text = IncreaseHardMod.Quests.QuestRewards.Label(item.item).ToUpperInvariant(),
                Note = fits ? $"{mass:0.#} KG" : CourierManager.L($"{mass:0.#} KG · TOO HEAVY", $"{mass:0.#} КГ · ТЯЖЕЛО"),
                Enabled = fits,
                Pick = () => { m.Request(CourierManager.Op.Fetch, view, 0); Close(); }
            });
        }
        return rows;
    }

    private List<Entry> AllyPage(CourierManager m)
    {
        var rows = new List<Entry>();
        var held = Held();
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        // The page is empty without a player list or a held item, which renders the NOTHING HERE
        // row.
        if (players == null || held == null) return rows;

        foreach (var avatar in players)
        {
            // Skips null, disabled and local avatars, so only other active players are offered.
            if (avatar == null || avatar == PlayerAvatar.instance || avatar.isDisabled) continue;
            int actor = CourierManager.ActorOf(avatar);
            int view = held.photonView.ViewID;
            float distance = Vector3.Distance(avatar.transform.position, PlayerAvatar.instance.transform.position);
            // An empty name falls back to PLAYER. Distance is whole metres from the local player.
            string who = string.IsNullOrEmpty(avatar.playerName) ? "PLAYER" : avatar.playerName;
            rows.Add(new Entry
            {
                Text = who.ToUpperInvariant(), Note = $"{distance:0} M",
                Pick = () => { m.Request(CourierManager.Op.Ally, view, actor); Close(); }
            });
        }
        return rows;
    }

    private List<Entry> LookPage(CourierManager m)
    {
        CourierRules.UnpackLook(CourierLook.Local, out int animal, out int main, out int second, out int accent);
        // Checked once per build, so every row and its Step agree on whether restyling is allowed
        // this frame.
        bool here = CanRestyle();

        // Arrows around the value signal a picker. Away from the truck the value is replaced by
        // where restyling works.
        string Value(string v) => here ? "< " + v + " >" : CourierManager.L("AT THE TRUCK", "У МАШИНЫ");
        void Apply(int a, int x, int y, int z)
        {
            if (!here) return;
            // Repacks all four parts, so one Step changes one part and keeps the rest.
            CourierLook.Local = CourierRules.PackLook(a, x, y, z);
        }

        return new List<Entry>
        {
            new Entry { Text = CourierManager.L("ANIMAL", "ЖИВОТНОЕ"), Note = Value(CourierLook.Name(animal).ToUpperInvariant()),
                        Enabled = here, Step = s => Apply(NextOwned(animal, s), main, second, accent) },
            new Entry { Text = CourierManager.L("MAIN COLOUR", "ОСНОВНОЙ ЦВЕТ"), Note = Value(CourierLook.SwatchName(main).ToUpperInvariant()),
                        Enabled = here, Step = s => Apply(animal, CourierRules.NextSwatch(main, s), second, accent) },
            new Entry { Text = CourierManager.L("SECOND COLOUR", "ДОП. ЦВЕТ"), Note = Value(CourierLook.SwatchName(second).ToUpperInvariant()),
                        Enabled = here, Step = s => Apply(animal, main, CourierRules.NextSwatch(second, s), accent) },
            new Entry { Text = CourierManager.L("ACCESSORIES", "АКСЕССУАРЫ"), Note = Value(CourierLook.SwatchName(accent).ToUpperInvariant()),
                        Enabled = here, Step = s => Apply(animal, main, second, CourierRules.NextSwatch(accent, s)) },
        };
    }

    private List<Entry> GachaPage(CourierManager m)
    {
        var rows = new List<Entry>
        {
            new Entry
            {
                Text = CourierManager.L("PULL (1 COIN)", "КРУТИТЬ (1 МОНЕТА)"),
                Note = CourierGacha.Coins > 0 ? CourierManager.L($"{CourierGacha.Coins} COINS", $"МОНЕТ: {CourierGacha.Coins}")
                                              : CourierManager.L("FIND COINS ON LEVELS", "МОНЕТЫ НАХОДЯТСЯ НА УРОВНЯХ"),
                Enabled = CourierGacha.Coins > 0,
                Pick = Pull
            }
        };

        // Weights are summed so each card shows its share. Weights 6, 3 and 1 would give 60%, 30%
        // and 10%; rounding can make the shown values miss 100 in total.
        int total = 0;
        foreach (int w in CourierRules.GachaWeights) total += w;
        for (int i = 0; i < CourierRules.Animals; i++)
        {
            int chance = Mathf.RoundToInt(100f * CourierRules.GachaWeights[i] / total);
            bool owned = CourierGacha.Owns(i);
            // Active means owned, a courier exists and the animal is in the look's low four bits.
            bool active = owned && CourierGacha.HasCourier && (CourierLook.Local & 15) == i;
            int animal = i;
            rows.Add(new Entry
            {
                Kind = CourierItemKind.Card, Icon = CourierPortraits.Get(i),
                Text = CourierLook.Name(i).ToUpperInvariant(),
                Note = owned ? (active ? CourierManager.L("ACTIVE", "АКТИВЕН") : CourierManager.L("OWNED", "ЕСТЬ")) : $"{chance}%",
                Locked = !owned, Active = active, Enabled = owned,
                Pick = () =>
                {
                    if (active) return;
                    CourierRules.UnpackLook(CourierLook.Local, out _, out int x, out int y, out int z);
                    CourierLook.Local = CourierRules.PackLook(animal, x, y, z);
                }
            });
        }
        return rows;
    }

    private static void Pull()
    {
        // A failed pull, for example with no coins, shows nothing. A new animal gets a longer
        // title-coloured toast, while a duplicate reports half a coin.
        if (!CourierGacha.TryPull(out int pulled, out bool fresh)) return;
        string name = CourierLook.Name(pulled).ToUpperInvariant();
        if (fresh)
        {
            HudNotify.Toast(CourierManager.L($"NEW COURIER: {name}!", $"НОВЫЙ КУРЬЕР: {name}!"), HudStyle.Title, 5f, "courier_gacha");
        }
        else
        {
            HudNotify.Toast(CourierManager.L($"DUPLICATE {name}: +1/2 COIN", $"ПОВТОР {name}: +1/2 МОНЕТЫ"), HudStyle.Info, 4f, "courier_gacha");
        }
        // Both toasts have fired by this point. Any exception from the audio cues is swallowed, so
        // a failed sound cannot undo or interrupt the pull.
        try
        {
            var at = PlayerAvatar.instance.transform.position;
            IncreaseHardMod.Visuals.ItemAudio.Cue("courier_find", 0.5f).Play(at, 1f, 1f, 1f, 1f);
            IncreaseHardMod.Visuals.ItemAudio.Cue("courier_" + CourierLook.Voice(pulled) + "_happy1", 0.55f).Play(at, 1f, 1f, 1f, 1f);
        }
        catch { }
    }

    /// <summary>
    /// Walks in the step's direction with wraparound until it finds an owned animal. With five
    /// animals, at 3 stepping +1 and owning only 1 and 3, it tries 4, then 0, then 1 and returns 1.
    /// </summary>
    private static int NextOwned(int animal, int step)
    {
        for (int i = 1; i <= CourierRules.Animals; i++)
        {
            int next = ((animal + step * i) % CourierRules.Animals + CourierRules.Animals) % CourierRules.Animals;
            if (CourierGacha.Owns(next)) return next;
        }
        // When no other animal is owned, the loop ends back on the start, or this returns it
        // unchanged.
        return animal;
    }

    private static bool CanRestyle()
    {
        // Lobby and shop always allow restyling. On a level it needs the truck volume or nearness
        // to the truck.
        if (SemiFunc.RunIsLobby() || SemiFunc.RunIsShop()) return true;
        var avatar = PlayerAvatar.instance;
        var room = avatar != null ? avatar.GetComponent<RoomVolumeCheck>() : null;
        if (room != null && room.inTruck) return true;
        try
        {
            var level = LevelGenerator.Instance;
            var truck = level != null && level.LevelPathTruck != null ? level.LevelPathTruck.transform.position : Vector3.zero;
            // A zero position stands for no truck found, so it never counts as near. Within 10
            // units of the truck path's position counts as at the truck, and any exception counts
            // as not.
            return avatar != null && truck != Vector3.zero && Vector3.Distance(avatar.transform.position, truck) < 10f;
        }
        catch { return false; }
    }
}
