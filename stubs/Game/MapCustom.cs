// Stand-in for the game's MapCustom: puts a custom marker for its object on the map.
using UnityEngine;

public class MapCustom : MonoBehaviour
{
    public Sprite sprite;
    public Color color = Color.white;
    public float fadeAlpha = 1f;
    public bool autoAdd = true;
    public MapCustomEntity mapCustomEntity;

    public void Start()
    {
        if (autoAdd) Add();
    }

    public void Add()
    {
        if (mapCustomEntity != null || Map.Instance == null) return;
        mapCustomEntity = Map.Instance.AddCustom(this, sprite, color);
    }

    public void OnDestroy()
    {
        if (mapCustomEntity != null) Destroy(mapCustomEntity.gameObject);
    }
}
