// Stand-in for the game's StatsUI: the HUD list of the local player's upgrades.
using System.Text;
using TMPro;
using UnityEngine;

public class StatsUI : SemiUI
{
    public static StatsUI instance;

    public TextMeshProUGUI Text;
    public TextMeshProUGUI textNumbers;
    public TextMeshProUGUI upgradesHeader;

    protected override void SetupInstance()
    {
        instance = this;
    }

    public void Fetch()
    {
        StatsManager stats = StatsManager.instance;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (stats == null || local == null) return;
        StringBuilder names = new StringBuilder();
        StringBuilder numbers = new StringBuilder();
        foreach (var entry in stats.dictionaryOfDictionaries)
        {
            if (!entry.Key.StartsWith("playerUpgrade")) continue;
            if (!entry.Value.TryGetValue(local.steamID, out int level) || level <= 0) continue;
            names.AppendLine(GetUpgradeDisplayName(entry.Key));
            numbers.AppendLine(level.ToString());
        }
        if (Text != null) Text.text = names.ToString();
        if (textNumbers != null) textNumbers.text = numbers.ToString();
    }

    public string GetUpgradeDisplayName(string key)
    {
        string name = key.StartsWith("playerUpgrade") ? key.Substring("playerUpgrade".Length) : key;
        return name.ToUpperInvariant();
    }
}
