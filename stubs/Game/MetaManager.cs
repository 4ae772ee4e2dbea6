// Stand-in for the game's MetaManager: the player's colours, cosmetics (owned and equipped) and cosmetic tokens.
using System.Collections.Generic;
using UnityEngine;

public class MetaManager : MonoBehaviour
{
    [System.Serializable]
    public class ColorEntry
    {
        public Color color;
    }

    public static MetaManager instance;

    public List<ColorEntry> colors = new List<ColorEntry>();
    public int[] colorsEquipped = new int[System.Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length];
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<int> cosmeticUnlocks = new List<int>();
    public List<int> cosmeticEquipped = new List<int>();
    public Dictionary<SemiFunc.Rarity, int> cosmeticTokens = new Dictionary<SemiFunc.Rarity, int>();

    public void Awake()
    {
        instance = this;
    }

    public void CosmeticColorSet(int _index, int _colorID)
    {
        if (_index < 0 || _index >= colorsEquipped.Length)
            return;
        colorsEquipped[_index] = _colorID;
        CosmeticPlayerUpdateLocal(true, true);
    }

    // Unlocks the asset; false when it is unknown or already owned.
    public bool CosmeticUnlock(CosmeticAsset _asset)
    {
        int index = cosmeticAssets.IndexOf(_asset);
        if (index < 0 || cosmeticUnlocks.Contains(index))
            return false;
        cosmeticUnlocks.Add(index);
        return true;
    }

    public void CosmeticTokenAdd(SemiFunc.Rarity _rarity)
    {
        cosmeticTokens[_rarity] = cosmeticTokens.TryGetValue(_rarity, out int count) ? count + 1 : 1;
    }

    // Puts the equipped cosmetics and colours on the local player.
    public void CosmeticPlayerUpdateLocal(bool _sync, bool _colors)
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.playerCosmetics == null)
            return;
        local.playerCosmetics.SetupCosmeticsLogic(cosmeticEquipped.ToArray());
        local.playerCosmetics.SetupColorsLogic((int[])colorsEquipped.Clone());
    }
}
