// Stand-in for the game's PlayerCosmetics: a body's worn cosmetics and their equipped colours, applied to its materials.
using System.Linq;
using UnityEngine;

public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead deathHead;
    public int[] cosmeticsEquipped = new int[0];
    public int[] colorsEquipped;
    public bool firstSetup = true;

    public void Awake()
    {
        if (playerAvatarVisuals == null) playerAvatarVisuals = GetComponentInParent<PlayerAvatarVisuals>();
        if (deathHead == null) deathHead = GetComponentInParent<PlayerDeathHead>();
    }

    // The local player's body puts on the equipped cosmetics and colours.
    public void Start()
    {
        MetaManager meta = MetaManager.instance;
        if (meta == null || playerAvatarVisuals == null || playerAvatarVisuals.playerAvatar == null || !playerAvatarVisuals.playerAvatar.isLocal)
            return;
        SetupCosmeticsLogic(meta.cosmeticEquipped.ToArray());
        SetupColorsLogic((int[])meta.colorsEquipped.Clone());
    }

    // Wears the cosmetics of these asset indexes in place of the ones worn so far.
    public void SetupCosmeticsLogic(int[] _cosmetics)
    {
        if (_cosmetics.SequenceEqual(cosmeticsEquipped)) return;
        cosmeticsEquipped = _cosmetics;
        foreach (Cosmetic worn in GetComponentsInChildren<Cosmetic>(true))
            Destroy(worn.gameObject);
        MetaManager meta = MetaManager.instance;
        foreach (int index in _cosmetics)
        {
            CosmeticAsset asset = meta != null && index >= 0 && index < meta.cosmeticAssets.Count ? meta.cosmeticAssets[index] : null;
            if (asset == null || asset.prefab == null || !asset.prefab.IsValid()) continue;
            Cosmetic cosmetic = Instantiate(asset.prefab.Prefab, transform).GetComponent<Cosmetic>();
            if (cosmetic == null) continue;
            cosmetic.playerCosmetics = this;
            cosmetic.Setup();
        }
    }

    public void SetupColorsLogic(int[] _colors)
    {
        colorsEquipped = _colors;
        firstSetup = false;
        int albedo = Shader.PropertyToID("_AlbedoColor");
        int emission = Shader.PropertyToID("_EmissionColor");
        foreach (PlayerMaterial material in GetComponentsInChildren<PlayerMaterial>(true))
        {
            int slot = (int)material.cosmeticType;
            if (_colors != null && slot >= 0 && slot < _colors.Length)
                material.ColorSet(albedo, emission, _colors[slot]);
        }
    }
}
