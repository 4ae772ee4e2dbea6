/*
 * Turns random rolls, timestamps and counts into challenge decisions and the bilingual texts shown
 * for them, and keeps no state of its own. Callers pick a kind with Kind, time it with Seconds,
 * Expired and Remaining, and size its goal with CullTarget, WaveSize, OfferingTarget or PropCount.
 * They then print Goal and Status lines built from Name and Money. MushroomPress scores one press
 * of the mushroom dance against bitmasks. MathQuestion, MathAnswer, ParseAnswer and FlagStatus
 * drive the flag challenge's chat quiz. Rolls go through Clamp01 first, so values below 0 or from
 * 1 up land inside the valid range.
 */
using System;
using System.Globalization;

namespace IncreaseHardMod.Challenges
{
    /// Pure challenge rules: timings, counts, rewards and texts.
    public static class ChallengeRules
    {
        /// <summary>
        /// Kind casts 0..KindCount-1 straight to ChallengeKind, so this count sets how many enum
        /// values a roll can reach.
        /// </summary>
        public const int KindCount = 11;
        public const float StartRadius = 2.0f;
        public const float PromptRadius = 3.5f;
        public const float EscortFollowRadius = 5.0f;
        public const float EscortSpeed = 2.4f;
        public const float EscortArriveRadius = 0.7f;
        public const float EscortMinPath = 25f, EscortMaxPath = 55f;
        public const float TargetHitRadius = 0.45f;
        public const float RootRadius = 6.0f;
        public const int MinProps = 6;
        public const int MaxProps = 10; // 6-10
        public const float CrateImpactSpeed = 4f; // m/s
        public const int WaveCount = 3;
        public const float WaveBreak = 5f;
        public const float VigilRadius = 4f;
        public const float VigilSeconds = 40f;
        public const int SparkCount = 8;
        public const float SparkRadius = 1.4f;
        public const float SparkMinDistance = 8f, SparkMaxDistance = 45f;
        public const float OfferingRadius = 3f;
        public const int MushroomCount = 7;
        public const int MushroomMinCount = 5;
        public const int MushroomRounds = 3;
        public const int MushroomMistakes = 3;
        public const float MushroomCapHeight = 0.55f;
        public const float MushroomCapRadius = 0.5f;
        public const float MushroomStep = 0.9f; // reachable from the floor or a cap
        public const float MushroomSpacing = 1.7f;
        public const float FlagPickupRadius = 1.4f;
        public const float FlagBaseRadius = 2.5f;
        public const float FlagDefendSeconds = 120f;
        public const float FlagWaveEvery = 30f;
        public const float FlagMinPath = 22f, FlagMaxPath = 50f;

        /// <summary>
        /// Roll 0.5 gives 5.5, truncated to kind 5. Roll 1.0 clamps to 0.999999, giving 10.99 and
        /// kind 10, so the last kind is reachable and index 11 never is.
        /// </summary>
        public static ChallengeKind Kind(double roll) =>
            (ChallengeKind)(byte)Math.Min(KindCount - 1, (int)(Clamp01(roll) * KindCount)); // a shrine challenge

        /// <summary>
        /// Any kind not listed gets the 45 s default. For Escort, walking the longest 55 m path at
        /// 2.4 m/s takes about 23 s, and the rest is slack.
        /// </summary>
        public static float Seconds(ChallengeKind kind) => kind switch
        {
            ChallengeKind.Escort => 135f, // path is 25-55 m at 2.4 m/s plus waiting spells
            ChallengeKind.Targets => 45f,
            ChallengeKind.Hunt => 150f,
            ChallengeKind.Cull => 150f,
            ChallengeKind.Waves => 240f,
            ChallengeKind.Vigil => 120f,
            ChallengeKind.Sparks => 120f,
            ChallengeKind.Offering => 180f,
            ChallengeKind.Mushrooms => 150f,
            ChallengeKind.Flag => 150f,
            _ => 45f,
        };

        /// Deaths fail the hunt family (the kill must be clean) and the monster
        /// waves, but never crates or escort.
        public static bool DeathFails(ChallengeKind kind) => kind switch
        {
            ChallengeKind.Hunt => true,
            ChallengeKind.Cull => true,
            ChallengeKind.Waves => true,
            _ => false,
        };

        /// <summary>
        /// Players are counted as at least 1: one player gives 5 kills, and five or more players
        /// hit the cap of 9.
        /// </summary>
        public static int CullTarget(int players) => Math.Min(9, 4 + Math.Max(1, players)); // 5-9

        /// <summary>
        /// Example: wave 1 with 3 players gives 2 monsters, and wave 3 with 4 players gives 4
        /// (capped). Wave 0 alone still gives 1.
        /// </summary>
        public static int WaveSize(int wave, int players) =>
            Math.Max(1, Math.Min(4, wave + (players >= 3 ? 1 : 0)));

        /// The shrine money challenge: 15% of the level value, rounded to $500
        /// and clamped $2,000-$20,000.
        public static int OfferingTarget(double levelValue)
        {
            // Example: a level value of 100,000 gives 15,000, which is 30 steps of 500, so
            // $15,000. Math.Round's default rounds exact halves to the even step, so 2.5 steps
            // becomes 2.
            var raw = Math.Round(Math.Max(0, levelValue) * 0.15 / 500) * 500;
            // A negative level value is treated as 0 and then raised to the $2,000 floor.
            return (int)Math.Max(2000, Math.Min(20000, raw));
        }

        /// <summary>
        /// Examples: 999 gives "$999", 1500 gives "$1.5K", 15000 gives "$15K", and 12345 gives
        /// "$12.3K" because "0.#" keeps one decimal.
        /// </summary>
        public static string Money(int dollars) => dollars < 1000
            ? "$" + dollars
            : "$" + (dollars / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";

        /// <summary>
        /// The range 6..10 holds 5 values. Roll 0.5 gives 2.49, so 8 props. A clamped top roll
        /// gives 4.99, so 10. The extra 0.999999 factor pushes an exact boundary such as roll 0.2
        /// (1.0) down to 0, so 6 props.
        /// </summary>
        public static int PropCount(double roll) =>
            MinProps + (int)(Clamp01(roll) * (MaxProps - MinProps + 1) * 0.999999);

        /// <summary>
        /// The comparison uses &gt;=, so reaching the limit exactly counts as expired, which is
        /// also when Remaining reaches 0.
        /// </summary>
        public static bool Expired(float startedAt, float now, ChallengeKind kind) =>
            now - startedAt >= Seconds(kind);

        /// <summary>
        /// Clamped at zero so the status clock never shows negative time after expiry.
        /// </summary>
        public static float Remaining(float startedAt, float now, ChallengeKind kind) =>
            Math.Max(0f, Seconds(kind) - (now - startedAt));

        /// <summary>
        /// A total of zero or less never counts as done, so an empty goal cannot complete at once.
        /// </summary>
        public static bool Done(int progress, int total) => total > 0 && progress >= total;

        public static ChallengeReward Reward(double roll, bool costumes = false)
        {
            // Without costumes the result is 1..3, and with costumes it is 1..4; value 0 is never
            // produced. Example: roll 0.7 gives 2.1 or 2.8, both truncated to 2, so reward 3
            // either way.
            var options = costumes ? 4 : 3;
            return (ChallengeReward)(byte)(1 + Math.Min(options - 1, (int)(Clamp01(roll) * options)));
        }

        /// The dance grows by one every round: 3 lit first.
        public static int MushroomLength(int round) => 2 + Math.Max(1, round);

        /// One press against the expected sequence: right index, wrong index or
        /// none at all. previous/occupied are bitmasks over the mushroom set;
        /// showing suppresses mistakes (the demo lights mushrooms too).
        internal static int MushroomPress(int previous, int occupied, int expected, bool showing)
        {
            // Only bits set now and not in the previous mask count, so a mushroom that stays
            // occupied is pressed once. Example: previous 0b0001 and occupied 0b0101 give pressed
            // 0b0100.
            var pressed = occupied & ~previous;
            // While the demo is showing, every press returns -1 and none of them is scored.
            if (showing || pressed == 0)
                return -1;
            // If several mushrooms are pressed in the same step and one is the expected one, that
            // one wins.
            if ((pressed & (1 << expected)) != 0)
                return expected;
            // Otherwise the lowest newly pressed index is returned, which differs from expected.
            // Bits at MushroomCount or above are never checked and yield -1.
            for (int i = 0; i < MushroomCount; i++)
                if ((pressed & (1 << i)) != 0)
                    return i;
            return -1;
        }

        /// Sums, differences, and small multiplications. Subtraction is ordered
        /// descending - no negative answers.
        public static (int a, int b, int op) MathQuestion(double opRoll, double aRoll, double bRoll)
        {
            // op 0 is a sum, 1 a difference and 2 a product; a roll of 1 clamps to op 2.
            var op = Math.Min(2, (int)(Clamp01(opRoll) * 3));
            if (op == 2)
                return (12 + (int)(Clamp01(aRoll) * 87), 3 + (int)(Clamp01(bRoll) * 7), 2);
            // Sums and differences use two three-digit numbers, 100..999.
            int a = 100 + (int)(Clamp01(aRoll) * 900), b = 100 + (int)(Clamp01(bRoll) * 900);
            // Swapping keeps a >= b, so MathAnswer's a - b is never negative.
            if (op == 1 && b > a)
                (a, b) = (b, a);
            return (a, b, op);
        }

        public static int MathAnswer(int a, int b, int op) =>
            op == 2 ? a * b : op == 1 ? a - b : a + b;

        public static string MathText(int a, int b, int op) =>
            a + (op == 2 ? " x " : op == 1 ? " - " : " + ") + b;

        /// Takes the first number in a reply: "17", "ответ 17" and "17!"
        /// all land; an answer with no digit at all is ignored, not scored.
        public static int? ParseAnswer(string message)
        {
            // Null, empty or over-long messages are not answers at all, and null is returned.
            if (string.IsNullOrEmpty(message) || message.Length > 64)
                return null;
            int i = -1;
            for (int j = 0; j < message.Length; j++)
                if (char.IsDigit(message[j])) { i = j; break; }
            if (i < 0)
                return null;
            // Only a minus sign right before the first digit makes the answer negative: "x-5"
            // gives -5, but "- 5" gives 5.
            var negative = i > 0 && message[i - 1] == '-';
            int start = i;
            // At most 7 digits are read, so the value stays at or under 9,999,999 and fits an int.
            // "12345678" parses as 1234567, and "ответ 17!" as 17.
            while (i < message.Length && i - start < 7 && char.IsDigit(message[i]))
                i++;
            var value = int.Parse(message.Substring(start, i - start), CultureInfo.InvariantCulture);
            return negative ? -value : value;
        }

        public static string FlagStatus(int stage, string question, int carried, float remaining, bool russian)
        {
            // Ceiling keeps the last fraction visible: 0.2 s shows "0:01" and 75.5 s shows "1:16".
            int seconds = (int)Math.Ceiling(Math.Max(0f, remaining));
            var clock = seconds / 60 + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
            var name = Name(ChallengeKind.Flag, russian).ToUpperInvariant();
            // Stage 0 is the chat quiz, stage 1 the flag pickup and carry, and any other stage the
            // holding phase.
            if (stage == 0)
                return russian
                    ? name + "  " + question + " = ?  (ответ в чат)  " + clock
                    : name + "  " + question + " = ?  (answer in chat)  " + clock;
            if (stage == 1)
                return carried != 0
                    ? (russian ? name + "  НЕСИТЕ ФЛАГ К БАЗЕ  " : name + "  CARRY THE FLAG TO ITS BASE  ") + clock
                    : (russian ? name + "  ВОЗЬМИТЕ ФЛАГ  " : name + "  PICK UP THE FLAG  ") + clock;
            return (russian ? name + "  УДЕРЖИВАЙТЕ  " : name + "  HOLD IT  ") + clock;
        }

        /// <summary>
        /// The default branch names the crate challenge, so any kind not listed here shows as
        /// "Smash".
        /// </summary>
        public static string Name(ChallengeKind kind, bool russian) => kind switch
        {
            ChallengeKind.Mushrooms => russian ? "Грибная тропа" : "Mushroom Path",
            ChallengeKind.Flag => russian ? "Захват флага" : "Capture the Flag",
            ChallengeKind.Escort => russian ? "Проводи огонька" : "Wisp Escort",
            ChallengeKind.Targets => russian ? "Стрельба по мишеням" : "Target Practice",
            ChallengeKind.Hunt => russian ? "Охота" : "Hunt",
            ChallengeKind.Cull => russian ? "Зачистка" : "Cull",
            ChallengeKind.Waves => russian ? "Волны монстров" : "Monster Waves",
            ChallengeKind.Vigil => russian ? "Бдение" : "Vigil",
            ChallengeKind.Sparks => russian ? "Сбор искр" : "Spark Hunt",
            ChallengeKind.Offering => russian ? "Подношение" : "Offering",
            _ => russian ? "Разгром" : "Smash",
        };

        /// <summary>
        /// The meaning of total depends on the kind: rounds, targets, monsters, waves, seconds,
        /// sparks, dollars or crates. Hunt and Flag ignore it.
        /// </summary>
        public static string Goal(ChallengeKind kind, int total, bool russian) => kind switch
        {
            ChallengeKind.Mushrooms => russian
                ? $"Запомните, какие грибы светятся, и прыгайте по ним в том же порядке; {total} раунда, {MushroomMistakes} ошибки — провал"
                : $"Watch which mushrooms light up, then jump on them in the same order; {total} rounds, {MushroomMistakes} mistakes fail it",
            ChallengeKind.Flag => russian
                ? "Напишите ответ в чат, отнесите флаг на базу и удержите его 2 минуты; никто не должен умереть"
                : "Type the answer in chat, carry the flag to its base and hold it for 2 minutes; nobody may die",
            ChallengeKind.Escort => russian
                ? "Держитесь рядом с огоньком, пока он не доберётся домой"
                : "Stay near the wisp until it reaches its home",
            ChallengeKind.Targets => russian
                ? $"Подстрелите все мишени ({total}), не сходя с места; оружие не тратит заряд"
                : $"Shoot all {total} targets without moving; guns use no battery",
            ChallengeKind.Hunt => russian
                ? "Убейте отмеченного монстра; никто не должен умереть"
                : "Kill the marked monster; nobody may die",
            ChallengeKind.Cull => russian
                ? $"Убейте {total} монстров; никто не должен умереть"
                : $"Kill {total} monsters; nobody may die",
            ChallengeKind.Waves => russian
                ? $"Отбейте {total} волны монстров у святилища; никто не должен умереть"
                : $"Beat {total} monster waves at the shrine; nobody may die",
            ChallengeKind.Vigil => russian
                ? $"Стойте в кругу у святилища {total} с; монстров тянет на свет"
                : $"Stand in the shrine's ring for {total} s; the light draws monsters",
            ChallengeKind.Sparks => russian
                ? $"Соберите все искры ({total}) по уровню"
                : $"Collect all {total} sparks around the level",
            ChallengeKind.Offering => russian
                ? "Принесите добычу на " + Money(total) + " в круг у святилища"
                : "Bring " + Money(total) + " of loot into the shrine's ring",
            _ => russian
                ? $"Разбейте все ящики ({total}): удар, выстрел, кувырок или бросок"
                : $"Break all {total} crates: hit, shoot, tumble or throw",
        };

        public static string Status(ChallengeKind kind, int progress, int total, float remaining, bool russian)
        {
            int seconds = (int)Math.Ceiling(Math.Max(0f, remaining));
            var clock = seconds / 60 + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
            // Waves and Mushrooms show the current wave or round as progress + 1, capped at total.
            // Example: progress 1 of 3 shows "WAVE 2/3". Other kinds show the completed count, and
            // Escort shows only the clock.
            var count = kind switch
            {
                ChallengeKind.Escort => "",
                ChallengeKind.Waves => "  " + (russian ? "ВОЛНА" : "WAVE") + " " + Math.Min(progress + 1, total) + "/" + total,
                ChallengeKind.Offering => "  " + Money(Math.Max(0, progress)) + "/" + Money(total),
                ChallengeKind.Mushrooms => "  " + (russian ? "РАУНД" : "ROUND") + " " + Math.Min(progress + 1, total) + "/" + total,
                _ => "  " + Math.Min(progress, total) + "/" + total,
            };
            return Name(kind, russian).ToUpperInvariant() + count + "  " + clock;
        }

        /// <summary>
        /// An unknown reward value gives an empty string.
        /// </summary>
        public static string RewardText(ChallengeReward reward, bool russian) => reward switch
        {
            ChallengeReward.SkillPoint => russian ? "+1 очко навыков всем" : "+1 skill point for everyone",
            ChallengeReward.Upgrade => russian ? "улучшение у святилища" : "an upgrade at the shrine",
            ChallengeReward.Cosmetic => russian ? "коробка косметики у святилища" : "a cosmetic box at the shrine",
            ChallengeReward.Costume => russian ? "часть костюма всем" : "a costume piece for everyone",
            _ => "",
        };

        /// <summary>
        /// The upper bound sits just below 1, so roll × N stays under N and truncation never
        /// produces index N.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : v > 0.999999 ? 0.999999 : v;
    }
}
