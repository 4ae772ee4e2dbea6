// Stand-in for REPOLib's Cosmetics module (REPOLib.Modules): adds cosmetics to the game's cosmetic list.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Cosmetics
    {
        private static readonly List<CosmeticAsset> _cosmetics = new List<CosmeticAsset>();

        // Answers the registered asset, or null for a missing asset, one without a prefab or an
        // asset id already registered.
        public static CosmeticAsset RegisterCosmetic(CosmeticAsset cosmeticAsset)
        {
            GameHooks.Ensure();
            if (cosmeticAsset == null || cosmeticAsset.prefab == null
                || _cosmetics.Exists(c => c.assetId == cosmeticAsset.assetId))
                return null;
            _cosmetics.Add(cosmeticAsset);
            AddToGame();
            return cosmeticAsset;
        }

        // Puts every registered cosmetic into the live MetaManager's cosmetic list.
        internal static void AddToGame()
        {
            var meta = MetaManager.instance;
            if (meta == null)
                return;
            foreach (var cosmetic in _cosmetics)
                if (!meta.cosmeticAssets.Contains(cosmetic))
                    meta.cosmeticAssets.Add(cosmetic);
        }
    }
}
