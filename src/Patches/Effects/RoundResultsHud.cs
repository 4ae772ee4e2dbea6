/*
 * Shows the last level's per-player results as a fullscreen rich-text panel, reading
 * RoundStats.Results and RoundStats.ResultsSummary each frame. Update decides visibility from the
 * config toggle, the shared RoundStats.ResultsShownAt timestamp, the shop check and key presses; a
 * new timestamp resets dismissal, manual mode and the page. Ensure creates the panel surface
 * lazily the first time it must be shown. Build ranks a copy of the rows by Score, picks the MVP
 * and the biggest breaker, and pages the table eight rows at a time. OnDestroy removes the
 * surface's game object.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Fullscreen panel showing the per-player outcome of the last level. In the shop it stays
    /// hidden unless opened with the panel key; the panel key or Esc hides it (or it times out).
    /// </summary>
    internal sealed class RoundResultsHud : MonoBehaviour
    {
        /// <summary>
        /// Rows per table page; Update's page count and Build's footer both divide by it.
        /// </summary>
        private const int PageSize = 8;
        private static readonly Color Gold = new Color(1f, 0.85f, 0.2f);
        private GameObject _panel;
        private TextMeshProUGUI _label;
        private NativeHudPanel _surface;
        /// <summary>
        /// True keeps the panel hidden until the key reopens it or a new ResultsShownAt arrives.
        /// </summary>
        private bool _dismissed;
        /// <summary>
        /// Set only when the key opens the panel; it is what lets the panel stay visible in the
        /// shop.
        /// </summary>
        private bool _manual;
        private int _page;
        /// <summary>
        /// Last RoundStats.ResultsShownAt seen; a change means new results and resets the three
        /// fields below.
        /// </summary>
        private float _lastShownAt = -1f;

        private void Update()
        {
            var rows = RoundStats.Results;
            // With the feature off or no rows, the panel hides and key handling is skipped
            // entirely.
            if (!ModConfig.RoundResultsEnabled.Value || rows == null || rows.Count == 0)
            {
                Hide();
                return;
            }

            if (RoundStats.ResultsShownAt != _lastShownAt)
            {
                _lastShownAt = RoundStats.ResultsShownAt;
                _dismissed = false;
                _manual = false;
                _page = 0;
            }

            // In the shop the panel stays hidden unless opened with the key; the key toggles it
            // between the dismissed and shown states.
            if (RunManager.instance != null
                && RunManager.instance.levelCurrent != null
                && SemiFunc.RunIsShop()
                && !_manual)
            {
                // Re-applied every frame, so in the shop only a key-opened panel survives; once
                // key or Esc clears _manual, this line keeps it dismissed.
                _dismissed = true;
            }
            if (Input.GetKeyDown(ModConfig.RoundResultsKey.Value))
            {
                // The key reopens when the panel is dismissed or timed out, otherwise it closes
                // it; e.g. with RoundResultsSeconds 10, a press 12 s after ShownAt reopens it.
                if (_dismissed || Time.unscaledTime - RoundStats.ResultsShownAt > ModConfig.RoundResultsSeconds.Value)
                {
                    _dismissed = false;
                    _manual = true;
                    RoundStats.ResultsShownAt = Time.unscaledTime; // fresh countdown
                    // Syncing this keeps the next frame's change check from treating the new
                    // timestamp as new results, which would clear _manual and let the shop rule
                    // hide the panel again.
                    _lastShownAt = RoundStats.ResultsShownAt;
                }
                else
                {
                    _dismissed = true; // close early
                    _manual = false;
                }
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _dismissed = true; // close explicitly; don't reopen until the next level/toggle
                _manual = false;
            }

            // Ceiling division: 17 rows give (17 + 7) / 8 = 3 pages.
            int pages = Mathf.Max(1, (rows.Count + PageSize - 1) / PageSize);
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                _page = (_page + 1) % pages;
            }
            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                // Adding pages before subtracting keeps the modulo non-negative: page 0 of 3 wraps
                // to (0 + 3 - 1) % 3 = 2.
                _page = (_page + pages - 1) % pages;
            }

            // Ensure comes last, so the surface is only created once the panel actually has to
            // show.
            if (_dismissed
                || Time.unscaledTime - RoundStats.ResultsShownAt > ModConfig.RoundResultsSeconds.Value
                || !Ensure())
            {
                Hide();
                return;
            }
            _label.text = Build(rows, _page);
            _panel.SetActive(true);
            _surface.Fit();
        }

        private void Hide()
        {
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false when Fullscreen yields null; Update then hides the panel, and creation is
        /// retried on the next frame.
        /// </summary>
        private bool Ensure()
        {
            if (_panel != null && _label != null)
            {
                return true;
            }
            _surface = NativeHudPanel.Fullscreen("IHM_RoundResults");
            if (_surface == null)
            {
                return false;
            }
            _panel = _surface.gameObject;
            _label = _surface.Label("Results", 32f,
                TextAlignmentOptions.TopLeft);
            _label.enableAutoSizing = true;
            _label.fontSizeMin = 22f;
            _label.fontSizeMax = 32f;
            var rt = _label.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // With anchors stretched to the full parent, these offsets inset the label 96 px from
            // the sides and 64 px from top and bottom.
            rt.offsetMin = new Vector2(96f, 64f); // side margins
            rt.offsetMax = new Vector2(-96f, -64f);
            return true;
        }

        private static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        private static string Build(List<PlayerRoundStat> rows, int page)
        {
            var ranked = new List<PlayerRoundStat>(rows);
            // Descending by Score; sorting a copy leaves RoundStats.Results in its own order.
            ranked.Sort((a, b) => b.Score.CompareTo(a.Score));
            PlayerRoundStat mvp = null, oops = null;
            foreach (var row in ranked)
            {
                // MVP needs a positive score: Delivered 5000 with one death scores 4000 and
                // qualifies, while if every score is zero or negative there is no MVP.
                if (mvp == null && row.Score > 0)
                {
                    mvp = row; // ranked is score-sorted, so the first positive is the MVP
                }
                // Strict greater-than means ties keep the earlier, higher-scoring row.
                if (row.BrokenValue > 0 && (oops == null || row.BrokenValue > oops.BrokenValue))
                {
                    oops = row;
                }
            }

            var sb = new StringBuilder();
            bool ru = Localization.GameLanguage.Russian;
            sb.Append("<line-height=115%><size=54><color=#").Append(Hex(Gold)).Append(">")
                .Append(ru ? "ИТОГИ УРОВНЯ" : "LEVEL RESULTS").Append("</color></size>\n\n");
            var sum = RoundStats.ResultsSummary;
            if (sum != null)
            {
                if (ru)
                {
                    sb.Append($"ЦЕННОСТИ В НАЧАЛЕ УРОВНЯ: ${sum.InitialValue:N0}  ({sum.InitialCount} шт.)\n");
                    sb.Append($"НЕ СОБРАНО: {sum.RemainingCount} шт. / ${sum.RemainingValue:N0}\n");
                    sb.Append($"  ИЗ НИХ НЕ НАЙДЕНО: {sum.UnfoundCount} шт. / ${sum.UnfoundValue:N0}\n");
                    sb.Append($"ДОХОД ОТ ДУШ: ${sum.SoulIncome:N0}  |  СДАНО НА ${sum.SoulHaul:N0}\n\n");
                }
                else
                {
                    sb.Append($"LEVEL LOOT AT START: ${sum.InitialValue:N0}  ({sum.InitialCount} items)\n");
                    sb.Append($"LEFT UNCOLLECTED: {sum.RemainingCount} items / ${sum.RemainingValue:N0}\n");
                    sb.Append($"  UNFOUND (included above): {sum.UnfoundCount} items / ${sum.UnfoundValue:N0}\n");
                    sb.Append($"SOUL INCOME: ${sum.SoulIncome:N0}  |  Extracted value: ${sum.SoulHaul:N0}\n\n");
                }
            }

            if (mvp != null)
            {
                sb.Append($"<color=#7CFF7C>MVP: {Clean(mvp.Name)}</color>  {(ru ? "очки" : "score")} {mvp.Score:N0}\n");
            }
            if (oops != null)
            {
                sb.Append(ru
                    ? $"<color=#FF6B6B>ЧЕМПИОН ПО «УПС»: {Clean(oops.Name)}</color>  разбил на ${oops.BrokenValue:N0} ({oops.BrokenCount}x)\n"
                    : $"<color=#FF6B6B>OOPS CHAMP: {Clean(oops.Name)}</color>  broke ${oops.BrokenValue:N0} ({oops.BrokenCount}x)\n");
            }
            // The fallback line appears only when neither highlight was found.
            if (mvp == null && oops == null)
            {
                sb.Append(ru ? "В этот раз никто не выделился.\n" : "Nobody stood out this time.\n");
            }

            sb.Append(ru ? "\n<color=#AAAAAA>ИГРОК<pos=38%>СДАНО<pos=58%>РАЗБИТО<pos=76%>СМЕРТИ<pos=88%>ВОСКРЕШ.</color>\n" : "\n<color=#AAAAAA>PLAYER<pos=38%>HAULED<pos=58%>BROKEN<pos=76%>DIED<pos=88%>REVIVED</color>\n");
            // Clamping keeps start inside the list; with 10 rows, page 1 gives start 8 and end 10.
            int start = Mathf.Clamp(page * PageSize, 0, Mathf.Max(0, ranked.Count - 1));
            int end = Mathf.Min(ranked.Count, start + PageSize);
            for (int i = start; i < end; i++)
            {
                var row = ranked[i];
                sb.Append(Clean(row.Name))
                  .Append("<pos=38%>$").Append(row.Delivered.ToString("N0"))
                  .Append("<pos=58%>$").Append(row.BrokenValue.ToString("N0"))
                  .Append("<pos=76%>").Append(row.Deaths)
                  .Append("<pos=88%>").Append(row.Revives).Append('\n');
            }

            // Team totals sum every row, not just the rows on the current page.
            int team = 0, broke = 0, deaths = 0, revives = 0;
            foreach (var row in ranked)
            {
                team += row.Delivered;
                broke += row.BrokenValue;
                deaths += row.Deaths;
                revives += row.Revives;
            }
            sb.Append($"<color=#{Hex(Gold)}>{(ru ? "КОМАНДА" : "TEAM")}<pos=38%>${team:N0}<pos=58%>${broke:N0}<pos=76%>{deaths}<pos=88%>{revives}</color>\n");
            sb.Append($"\n<color=#BBBBBB>{ModConfig.RoundResultsKey.Value} / ESC  {(ru ? "ЗАКРЫТЬ" : "CLOSE")}");
            // The paging hint appears only when there is more than one page.
            if (rows.Count > PageSize)
            {
                sb.Append($"   PGUP / PGDN  {(ru ? "СТРАНИЦА" : "PAGE")} {page + 1}/{(rows.Count + PageSize - 1) / PageSize}");
            }
            sb.Append("</color>");
            return sb.ToString();
        }

        private void OnDestroy()
        {
            // The surface's game object is destroyed only if Ensure ever created it.
            if (_surface != null)
            {
                Destroy(_surface.gameObject);
            }
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }
            // Removing angle brackets stops a name from opening TextMeshPro rich-text tags, and
            // replacing line breaks keeps each player on one table row; names longer than 16
            // characters are then cut to 16.
            name = name.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
            return name.Length <= 16 ? name : name.Substring(0, 16);
        }
    }
}
