// Stand-in for the game's PlayerCosmetics: a body's equipped cosmetic colours, applied to its materials.
using UnityEngine;

public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead deathHead;
    public int[] colorsEquipped;
    public bool firstSetup = true;

    public void Awake()
    {
        if (playerAvatarVisuals == null) playerAvatarVisuals = GetComponentInParent<PlayerAvatarVisuals>();
        if (deathHead == null) deathHead = GetComponentInParent<PlayerDeathHead>();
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
