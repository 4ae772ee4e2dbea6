/*
 * Produces the player-facing text for quests. When the game language is Russian, titles are
 * rebuilt from the objective, target and parameter, with plural forms chosen by the Russian number
 * rule. Otherwise the quest's stored English Title is shown. Stat and tier names follow the same
 * switch, falling back to the English labels in QuestModels.
 */
using System.Globalization;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Skills;

namespace IncreaseHardMod.Quests;

internal static class QuestText
{
    internal static bool Russian => GameLanguage.Russian;

    internal static string Title(ActiveQuest q)
    {
        if (q == null) return "";
        // Outside Russian, the stored Title is shown as is.
        if (!Russian) return q.Title ?? "";
        string ru = Ru(q);
        // An objective with no Russian wording yields "", so the English Title is shown instead.
        if (string.IsNullOrEmpty(ru)) return q.Title ?? "";
        // Special quests get a contract prefix.
        return q.Special ? "КОНТРАКТ: " + ru : ru;
    }

    internal static string Plural(int n, string one, string few, string many)
    {
        // Picks the form from the last one and last two digits. For example, 1 and 21 take one;
        // 2–4 and 22–24 take few; 5–20, including 11–14, take many.
        int a = System.Math.Abs(n) % 10, b = System.Math.Abs(n) % 100;
        if (a == 1 && b != 11) return one;
        return a >= 2 && a <= 4 && !(b >= 12 && b <= 14) ? few : many;
    }

    internal static string Stat(StatKind s) => Russian ? s switch
    {
        StatKind.Health => "Здоровье", StatKind.Stamina => "Выносливость", StatKind.SprintSpeed => "Скорость бега",
        StatKind.GrabStrength => "Сила захвата", StatKind.GrabRange => "Дальность захвата",
        StatKind.ThrowStrength => "Сила броска", StatKind.ExtraJump => "Доп. прыжок", StatKind.TumbleLaunch => "Бросок кувырком", _ => s.ToString(),
    } : StatKindInfo.Label(s);

    internal static string Tier(UpgradeTier t) => Russian ? t switch
    {
        UpgradeTier.Useless => "базовое", UpgradeTier.Mid => "обычное", UpgradeTier.Useful => "редкое", UpgradeTier.Power => "мощное", _ => t.ToString(),
    } : UpgradeTierInfo.Label(t);

    /// <summary>
    /// An index that is not in the catalog gets a generic contract-perk name.
    /// </summary>
    internal static string PerkName(int perk)
    {
        SkillNode n = SkillCatalog.QuestPerk(perk);
        return n != null ? SkillText.Name(n) : (Russian ? "перк контракта" : "contract perk");
    }

    /// <summary>Game clock as m:ss.</summary>
    private static string Clock(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

    /// <summary>
    /// Formats dollars in thousands with at most one decimal. For example, 12500 gives "$12.5K" and
    /// 12000 gives "$12K". Invariant culture keeps the decimal point a dot.
    /// </summary>
    private static string K(int dollars) => "$" + (dollars / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";

    private static string Ru(ActiveQuest q)
    {
        // Every count in the text is the quest's Target.
        int n = q.Target;
        string m = Plural(n, "монстра", "монстров", "монстров");
        string v = Plural(n, "ценность", "ценности", "ценностей");
        switch (q.Objective)
        {
            case ObjectiveType.KillAny: return $"Убейте {n} {m}";
            case ObjectiveType.MeleeKill: return $"Убейте {n} {m} в ближнем бою";
            case ObjectiveType.GunKill: return $"Застрелите {n} {m}";
            case ObjectiveType.HandKill: return $"Убейте {n} {m} голыми руками";
            case ObjectiveType.KillType: return $"Убейте {n} {m} вида «{Localization.EnemyText.Name(q.Param)}»";
            case ObjectiveType.KillTier:
                // Param 0..2 maps to weak, medium and strong. Any other number shows as level
                // tier+1, so "3" becomes level 4; an unparsable Param becomes -1 and shows as
                // level 0.
                int tier = int.TryParse(q.Param, out int t) ? t : -1;
                string ts = tier switch { 0 => "слабых", 1 => "средних", 2 => "сильных", _ => $"уровня {tier + 1}" };
                return $"Убейте {n} {ts} {m}";
            case ObjectiveType.PitKill: return $"Столкните {n} {m} в пропасть";
            case ObjectiveType.StunEnemies: return $"Оглушите {n} {m}";
            case ObjectiveType.NoGunKills: return "Пройдите уровень, никого не застрелив";
            case ObjectiveType.NoDamage: return "Пройдите уровень без урона";
            // The target here is the number of deaths allowed; 0 selects the stricter wording.
            case ObjectiveType.NoDeaths: return n > 0 ? $"Пройдите уровень. Допустимо смертей: {n}" : "Пройдите уровень без смертей";
            // The target is a dollar amount, shown through K.
            case ObjectiveType.ReachHaul: return "Сдайте добычу на сумму " + K(n);
            case ObjectiveType.IntactExtract: return $"Сдайте {n} {v} без повреждений";
            case ObjectiveType.ExtractCount: return $"Сдайте {n} {v}";
            case ObjectiveType.HighValueExtract:
                // A numeric Param is the minimum value per item; otherwise a generic "expensive
                // valuable" wording is used.
                return int.TryParse(q.Param, out int minV) ? $"Сдайте {n} {v} стоимостью от {K(minV)} за штуку" : $"Сдайте {n} {Plural(n, "дорогую ценность", "дорогие ценности", "дорогих ценностей")}";
            case ObjectiveType.SoulExtract: return $"Сдайте {n} {Plural(n, "душу", "души", "душ")} монстров";
            case ObjectiveType.Revive: return n == 1 ? "Воскресите павшего напарника" : $"Воскресите {n} {Plural(n, "павшего напарника", "павших напарников", "павших напарников")}";
            case ObjectiveType.MoonRitual: return n == 1 ? "Луна судит: заслужите её одобрение у точки сдачи" : $"Луна судит: заслужите её одобрение у {n} точек сдачи";
            case ObjectiveType.ExtractionRush: return "Закройте все точки сдачи за " + Clock(n);
            // A numeric Param is the time window in seconds; without one the kills only have to
            // come in a row.
            case ObjectiveType.HatTrick: return int.TryParse(q.Param, out int trickSeconds) ? $"Хет-трик: убейте {n} {m} за {trickSeconds} с" : $"Хет-трик: убейте {n} {m} подряд";
            case ObjectiveType.CrownJewel:
                // The item name and price are taken back out of the English Title. For example,
                // "extract the Vase ($12.5K)" gives "Vase ($12.5K)"; without a match a generic
                // phrase is used.
                var match = System.Text.RegularExpressions.Regex.Match(q.Title ?? "", @"extract the (.+) \((\$[0-9.]+K)\)");
                string jewel = match.Success ? match.Groups[1].Value + " (" + match.Groups[2].Value + ")" : "самую ценную вещь";
                // A Param of "100" means no damage at all; any other value uses the 75%-of-value
                // wording.
                return q.Param == "100" ? "Жемчужина: сдайте " + jewel + " без единой царапины" : "Жемчужина: сдайте " + jewel + ", сохранив 75% стоимости";
            case ObjectiveType.FastOpener: return "Быстрый старт: закройте первую точку сдачи за " + Clock(n);
            case ObjectiveType.LightsOut: return "Без света: исследуйте уровень без фонарей в общей сложности " + Clock(n);
            case ObjectiveType.Oops: return "Упс! Разбейте ценности на сумму " + K(n);
            case ObjectiveType.RagdollOlympics: return $"Олимпиада кувырков: кувыркнитесь {n} {Plural(n, "раз", "раза", "раз")}";
            case ObjectiveType.TalkItOut:
                // More than one player picks the voice-chat wording; a null player list counts as
                // a solo game.
                bool teammates = (SemiFunc.PlayerGetList()?.Count ?? 1) > 1;
                return teammates ? $"Выговоритесь: наберите {n} с разговора в голосовом чате" : $"Выговоритесь: поговорите сами с собой {n} с (это совершенно нормально)";
            case ObjectiveType.Ballerina: return "Балерина: покружитесь 5 раз за 6 секунд";
            case ObjectiveType.PayRespects: return "Почтите память: присядьте на 3 с на месте гибели монстра";
            case ObjectiveType.MonsterHugger: return $"Обнимашки с монстром: постойте вплотную к живому монстру {n} с";
            // An empty result makes Title fall back to the English text.
            default: return "";
        }
    }
}
