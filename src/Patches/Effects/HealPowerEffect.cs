using HarmonyLib;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Scales each heal by the player's Healing modifier. While a truck heal is in progress
/// the truck multiplier applies instead, which adds the truck upgrade's heal multiplier
/// when truck upgrades are enabled. A multiplier of 1 leaves the heal untouched.
/// </summary>
[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Heal))]
internal static class HealPowerEffect
{
    // Set only for the duration of FinalHealRPC.
    internal static bool InTruckHeal;

    /// <summary>
    /// Clamping at zero keeps a negative modifier from turning a heal into damage. The worst case
    /// is a heal of 0.
    /// </summary>
    private static float Modifier =>
        Mathf.Max(0f, StatModifiers.Mult(StatAxis.Healing));

    /// <summary>
    /// The multiplier for truck heals: the Healing modifier, times the truck upgrade's heal
    /// multiplier when truck upgrades are enabled.
    /// </summary>
    internal static float TruckMultiplier =>
        Modifier * (ModConfig.TruckUpgradesEnabled.Value
            ? TruckUpgrades.HealMultiplier
            : 1f);

    /// <summary>
    /// A truck heal uses TruckMultiplier in place of Modifier, so the Healing modifier is never
    /// applied twice.
    /// </summary>
    internal static float Multiplier => InTruckHeal ? TruckMultiplier : Modifier;

    /// <summary>
    /// Heals the target by the given amount without applying the multiplier.
    /// </summary>
    internal static void HealRegeneration(PlayerHealth target, int amount)
    {
        // Restoring the previous target in finally keeps nested calls correct and clears the
        // exemption even if Heal throws.
        PlayerHealth prev = _regenerationTarget;
        _regenerationTarget = target;
        try { target.Heal(amount, false); }
        finally { _regenerationTarget = prev; }
    }

    private static PlayerHealth _regenerationTarget;

    /// <summary>
    /// ceil(amount × multiplier), shared by the heal and the displayed "+N" so both agree.
    /// The small epsilon keeps exact products exact despite float drift.
    /// </summary>
    internal static int Scale(int amount, float multiplier) =>
        Mathf.CeilToInt(amount * multiplier - 0.0001f);

    [HarmonyPrefix]
    private static void Prefix(PlayerHealth __instance, ref int healAmount)
    {
        // Regeneration heals skip scaling only for the target set in HealRegeneration. Zero or
        // negative amounts pass through unscaled.
        if (healAmount <= 0 || __instance == _regenerationTarget) return;
        float m = Multiplier;
        // At a multiplier of 1 the amount is left alone, so Scale's rounding never changes a plain
        // heal.
        if (Mathf.Approximately(m, 1f)) return;
        healAmount = Scale(healAmount, m);
    }
}

/// <summary>
/// Rewrites the "+N" inside the green color tags of truck heal messages so the displayed
/// amount matches the scaled heal. Only messages containing "{truck}{check}" are touched,
/// and only the first match is replaced.
/// </summary>
[HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.MessageSendCustom))]
internal static class TaxmanHealLine
{
    // Group 1 is the opening tag and plus sign, group 2 the number, group 3 the closing tag.
    private static readonly System.Text.RegularExpressions.Regex HealNumber =
        new(@"(<color=#00FF00>\+)(\d+)(</color>)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Scales the heal number; null, non-matching or identity cases pass through unchanged.</summary>
    internal static string Rewrite(string message, float multiplier)
    {
        // Messages without "{truck}{check}" are left untouched, even when they contain a green
        // "+N".
        if (string.IsNullOrEmpty(message) ||
            !message.Contains("{truck}{check}") || Mathf.Approximately(multiplier, 1f))
            return message;
        // Only the first "+N" is rewritten, and it passes through the same Scale as the heal, so
        // the shown number matches what the player receives. For example, +25 at 1.5 shows +38.
        return HealNumber.Replace(message,
            m => m.Groups[1].Value
                 + HealPowerEffect.Scale(int.Parse(m.Groups[2].Value), multiplier)
                 + m.Groups[3].Value,
            1);
    }

    [HarmonyPrefix]
    private static void Prefix(ref string message) =>
        message = Rewrite(message, HealPowerEffect.TruckMultiplier);
}

/// <summary>
/// Marks the duration of FinalHealRPC so heals inside it use the truck multiplier.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.FinalHealRPC))]
internal static class TruckHealScope
{
    [HarmonyPrefix]
    private static void Prefix() => HealPowerEffect.InTruckHeal = true;

    /// <summary>
    /// The finalizer runs even when FinalHealRPC throws, so the flag cannot stay set and scale
    /// later ordinary heals with the truck multiplier.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer() => HealPowerEffect.InTruckHeal = false;
}
