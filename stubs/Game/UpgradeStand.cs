// Stand-in for the game's UpgradeStand: picks an upgrade for its slot, weighted by how often each is already shown.
using System.Collections.Generic;
using UnityEngine;

public class UpgradeStand : MonoBehaviour
{
    // Picks an upgrade other than the excluded one; upgrades shown or chosen more often weigh less,
    // and on a second attempt the already shown ones are skipped.
    public Item GetWeightedUpgradeExcluding(Item excludeItem, Dictionary<string, int> displayedCounts, Dictionary<string, int> selectedDuringReroll, bool secondAttempt)
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null)
            return null;
        var candidates = new List<Item>();
        var weights = new List<float>();
        float total = 0f;
        foreach (Item item in shop.potentialItemUpgrades)
        {
            if (item == null || item == excludeItem || candidates.Contains(item))
                continue;
            int shown = displayedCounts != null && displayedCounts.TryGetValue(item.name, out int d) ? d : 0;
            int chosen = selectedDuringReroll != null && selectedDuringReroll.TryGetValue(item.name, out int c) ? c : 0;
            if (secondAttempt && shown > 0)
                continue;
            float weight = 1f / (1 + shown + chosen);
            candidates.Add(item);
            weights.Add(weight);
            total += weight;
        }
        if (candidates.Count == 0)
            return null;
        float roll = Random.Range(0f, total);
        for (int i = 0; i < candidates.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0f)
                return candidates[i];
        }
        return candidates[candidates.Count - 1];
    }
}
