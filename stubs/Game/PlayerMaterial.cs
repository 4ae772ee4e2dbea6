// Stand-in for the game's PlayerMaterial: one tintable material of a player or cosmetic.
using UnityEngine;

public class PlayerMaterial : MonoBehaviour
{
    public enum TintType
    {
        Color,
        Emission
    }

    public Cosmetic cosmetic;
    public SemiFunc.CosmeticType cosmeticType;
    public Material material;
    public bool tintable = true;
    public TintType tintType;
    public int colorIndex = -1;

    public void Awake()
    {
        if (cosmetic == null) cosmetic = GetComponentInParent<Cosmetic>();
        Renderer meshRenderer = GetComponent<Renderer>();
        if (material == null && meshRenderer != null) material = meshRenderer.material;
    }

    public void ColorSet(int _albedoColor, int _emissionColor, int _colorIndex)
    {
        colorIndex = _colorIndex;
        if (!tintable || material == null || MetaManager.instance == null) return;
        if (_colorIndex < 0 || _colorIndex >= MetaManager.instance.colors.Count) return;
        Color color = MetaManager.instance.colors[_colorIndex].color;
        material.SetColor(tintType == TintType.Emission ? _emissionColor : _albedoColor, color);
    }
}
