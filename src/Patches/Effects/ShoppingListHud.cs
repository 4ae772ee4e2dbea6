/*
 * Shows a top-right list panel during shop runs that groups the shop's shopping list by item
 * display name. Each row has a count, a summed value and a category colour, and a footer compares
 * the total with the shop's currency. Each Update decides visibility, rebuilds the rows from
 * scratch through Aggregate and refreshes the footer. The panel is created lazily on first show
 * and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    internal sealed class ShoppingListHud : MonoBehaviour
    {
        /// <summary>
        /// _rows keeps the order in which names first appear, while _byName finds a name's row;
        /// Aggregate clears both every frame.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<HudListRow> _lines = new List<HudListRow>();
        private readonly Dictionary<string, Row> _byName = new Dictionary<string, Row>();
        private HudListPanel _list;

        private void Update()
        {
            var shop = ShopManager.instance;
            // The panel shows only when enabled, during a shop run, with the level menu closed and
            // a non-empty shopping list; otherwise an existing panel is hidden.
            bool show = ModConfig.ShoppingListEnabled.Value &&
                        SafeRunIsShop() &&
                        shop != null &&
                        !LevelInfoHud.MenuOpen &&
                        shop.shoppingList != null &&
                        shop.shoppingList.Count > 0;
            if (!show) { _list?.Hide(); return; }

            if (_list == null)
                _list = new HudListPanel("shopping", HudCorner.TopRight, 100, 460f) { PageKeys = false };
            bool ru = GameLanguage.Russian;
            _list.Title = ru ? "СПИСОК ПОКУПОК" : "SHOPPING LIST";
            Aggregate(shop);
            // Example: two items named X worth 3 each become the row "2x X" with "$6K", and 6 is
            // added to sum.
            int sum = 0;
            _lines.Clear();
            foreach (var r in _rows)
            {
                _lines.Add(new HudListRow(string.Format("{0}x {1}", r.Count, r.Name),
                    string.Format("${0:N0}K", r.Sum), r.Color));
                sum += r.Sum;
            }
            _list.SetRows(_lines);
            // A budget of -1 means the currency could not be read. The footer then shows only the
            // total in the good colour. Example: a sum of 12 against a budget of 10 is shown as
            // "TOTAL  $12K / $10K" in the bad colour.
            int budget = SafeCurrency(shop);
            _list.FooterColor = budget < 0 || sum <= budget ? HudStyle.Good : HudStyle.Bad;
            string total = ru ? "ИТОГО" : "TOTAL";
            _list.Footer = budget >= 0
                ? string.Format("{0}  ${1:N0}K / ${2:N0}K", total, sum, budget)
                : string.Format("{0}  ${1:N0}K", total, sum);
            _list.Show();
        }

        private void OnDestroy()
        {
            _list?.Destroy();
        }

        private sealed class Row
        {
            public string Name;
            public int Count;
            public int Sum;
            public Color Color;
        }

        private void Aggregate(ShopManager shop)
        {
            _rows.Clear();
            _byName.Clear();
            foreach (var attr in shop.shoppingList)
            {
                if (attr == null) continue;
                var name = ItemDisplayName.Get(attr);
                // Items with the same display name share one row even if their types differ, and
                // the row keeps the colour of the first such item.
                if (!_byName.TryGetValue(name, out var r))
                {
                    r = new Row { Name = name, Color = ColorFor(attr) };
                    _byName[name] = r;
                    _rows.Add(r);
                }
                r.Count++;
                r.Sum += attr.value;
            }
        }

        /// <summary>
        /// Items without Item data, and any type not listed, are shown in white.
        /// </summary>
        private static Color ColorFor(ItemAttributes attr)
        {
            if (attr.item == null) return Color.white;
            switch (attr.item.itemType)
            {
                case SemiFunc.itemType.healthPack: return new Color(1.0f, 0.45f, 0.55f);
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.player_upgrade: return new Color(0.5f, 0.8f, 1.0f);
                case SemiFunc.itemType.power_crystal: return new Color(0.75f, 0.55f, 1.0f);
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.mine:
                case SemiFunc.itemType.cart_laser: return new Color(1.0f, 0.6f, 0.3f);
                case SemiFunc.itemType.gun:
                case SemiFunc.itemType.melee: return new Color(1.0f, 0.8f, 0.35f);
                case SemiFunc.itemType.tracker:
                case SemiFunc.itemType.tool: return new Color(0.5f, 1.0f, 0.7f);
                case SemiFunc.itemType.drone:
                case SemiFunc.itemType.orb: return new Color(0.6f, 0.9f, 0.95f);
                case SemiFunc.itemType.cart:
                case SemiFunc.itemType.pocket_cart: return new Color(0.8f, 0.8f, 0.8f);
                case SemiFunc.itemType.cart_cannon: return new Color(0.9f, 0.85f, 0.6f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Returns -1 when the currency read throws, which Update treats as no known budget.
        /// </summary>
        private static int SafeCurrency(ShopManager shop)
        {
            try { return shop.totalCurrency; } catch { return -1; }
        }

        /// <summary>
        /// Any exception from RunIsShop counts as not being in a shop, which hides the panel.
        /// </summary>
        private static bool SafeRunIsShop()
        {
            try { return SemiFunc.RunIsShop(); } catch { return false; }
        }
    }
}
