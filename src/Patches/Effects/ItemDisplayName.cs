/*
 * Picks a readable item name by trying the cached name, then the item's name, then the attributes'
 * name, and skips blank values, N/A, unresolved ITEM. keys and missing-translation text. If none
 * of these pass, it cleans the object name instead. A Harmony postfix on RefreshLocalizations
 * writes the result back into cachedItemName.
 */
using HarmonyLib;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Resolves inventory labels from every localization/prefab source before falling back to a cleaned object name.
/// </summary>
internal static class ItemDisplayName
{
    internal static string Get(ItemAttributes attributes)
    {
        if (IsDisplayName(attributes.cachedItemName))
            return attributes.cachedItemName;

        var item = attributes.item;
        if (item != null && IsDisplayName(item.itemName))
            return item.itemName;

        if (IsDisplayName(attributes.itemName))
            return attributes.itemName;

        // For example, "Item Gun(Clone)" becomes "Gun", and a name that cleans down to nothing
        // returns "Item".
        var name = attributes.name ?? string.Empty;
        var cloneIndex = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (cloneIndex >= 0)
            name = name.Substring(0, cloneIndex);
        if (name.StartsWith("Item ", System.StringComparison.Ordinal))
            name = name.Substring("Item ".Length);
        name = name.Trim();
        return IsDisplayName(name) ? name : "Item";
    }

    private static bool IsDisplayName(string name)
    {
        return !string.IsNullOrWhiteSpace(name)
               && !name.Equals("N/A", System.StringComparison.OrdinalIgnoreCase)
               && !name.StartsWith("ITEM.", System.StringComparison.Ordinal)
               && !name.StartsWith("No translation found for ", System.StringComparison.Ordinal);
    }

    [HarmonyPatch(typeof(ItemAttributes), "RefreshLocalizations")]
    private static class RefreshLocalizations
    {
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance)
        {
            // Get checks cachedItemName first, so a valid cached name survives each refresh
            // unchanged.
            __instance.cachedItemName = ItemDisplayName.Get(__instance);
        }
    }
}
