/*
 * Holds the courier look tables: creature keys, localized creature names, color swatches and their
 * names, and the packed look saved in config. The index into Keys is a creature's identity. The
 * gacha ownership bits and the packed look both use it, so the order of Keys must stay fixed.
 */
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Courier
{
    internal static class CourierLook
    {
        internal static readonly string[] Keys =
        {
            "penguin", "chicken", "cat", "owl", "beaver", "sheep", "cow", "dog",
            "fairy", "devil", "angel", "dragon", "mermaid", "skeleton", "elemental", "phoenix"
        };

        /// <summary>
        /// Out-of-range indices are clamped to the nearest valid key instead of throwing.
        /// </summary>
        internal static string Voice(int animal) => Keys[Mathf.Clamp(animal, 0, Keys.Length - 1)];

        private static readonly string[] NamesEn =
        {
            "Penguin", "Chicken", "Cat", "Owl", "Beaver", "Sheep", "Cow", "Dog",
            "Fairy", "Little Devil", "Little Angel", "Dragon", "Little Mermaid",
            "Skeleton", "Elemental", "Phoenix"
        };
        /// <summary>
        /// NamesEn and NamesRu run parallel to Keys, in the same order.
        /// </summary>
        private static readonly string[] NamesRu =
        {
            "Пингвин", "Курочка", "Котик", "Сова", "Бобёр", "Овечка", "Коровка", "Собачка",
            "Фея", "Чертёнок", "Ангелочек", "Дракончик", "Русалочка", "Скелет", "Элементаль", "Феникс"
        };
        internal static string Name(int animal) =>
            (Localization.GameLanguage.Russian ? NamesRu : NamesEn)[Mathf.Clamp(animal, 0, Keys.Length - 1)];

        /// <summary>
        /// Twelve swatch slots. SwatchEn and SwatchRu give their names in the same order.
        /// </summary>
        internal static readonly Color[] Swatches =
        {
            new Color(0.93f, 0.89f, 0.80f), new Color(0.98f, 0.80f, 0.22f),
            new Color(0.96f, 0.50f, 0.16f), new Color(0.85f, 0.20f, 0.18f),
            new Color(0.92f, 0.45f, 0.70f), new Color(0.55f, 0.35f, 0.85f),
            new Color(0.25f, 0.45f, 0.90f), new Color(0.35f, 0.80f, 0.85f),
            new Color(0.45f, 0.85f, 0.55f), new Color(0.45f, 0.70f, 0.20f),
            new Color(0.17f, 0.17f, 0.19f), new Color(0.45f, 0.30f, 0.18f)
        };
        private static readonly string[] SwatchEn =
            { "Cream", "Yellow", "Orange", "Red", "Pink", "Violet", "Blue", "Cyan", "Mint", "Green", "Charcoal", "Brown" };
        private static readonly string[] SwatchRu =
        {
            "Кремовый", "Жёлтый", "Оранжевый", "Красный", "Розовый", "Фиолетовый",
            "Синий", "Голубой", "Мятный", "Зелёный", "Графит", "Коричневый"
        };
        /// <summary>
        /// CourierRules.DefaultSwatch reads as the natural color. Other slots clamp into the table.
        /// </summary>
        internal static string SwatchName(int slot) =>
            slot == CourierRules.DefaultSwatch
                ? (Localization.GameLanguage.Russian ? "Родной" : "Natural")
                : (Localization.GameLanguage.Russian ? SwatchRu : SwatchEn)[
                    Mathf.Clamp(slot, 0, Swatches.Length - 1)];
        /// <summary>
        /// Any slot outside 0 to 11, for example -1 or 12, falls back to the creature's natural
        /// color.
        /// </summary>
        internal static Color Resolve(int slot, Color natural) =>
            slot >= 0 && slot < Swatches.Length ? Swatches[slot] : natural;

        internal static int Local
        {
            get => ModConfig.CourierLook.Value;
            // Writes only when the value differs, so assigning the same packed look leaves the
            // config value untouched.
            set { if (ModConfig.CourierLook.Value != value) ModConfig.CourierLook.Value = value; }
        }
    }
}
