// Stand-in for the game's Map: the in-game map and the markers placed on it.
using System.Collections.Generic;
using UnityEngine;

public class Map : MonoBehaviour
{
    public static Map Instance;

    public bool Active;
    public GameObject ActiveParent;
    public GameObject OverLayerParent;
    public GameObject ValuableObject;
    public GameObject CustomObject;
    public List<MapValuable> MapValuables = new List<MapValuable>();
    public List<MapCustomEntity> MapCustomEntities = new List<MapCustomEntity>();

    public void Awake()
    {
        Instance = this;
        if (OverLayerParent == null) OverLayerParent = gameObject;
    }

    public void AddValuable(ValuableObject _valuable)
    {
        if (_valuable == null) return;
        GameObject marker = ValuableObject != null
            ? Instantiate(ValuableObject, OverLayerParent.transform)
            : new GameObject("Map Valuable");
        if (ValuableObject == null) marker.transform.SetParent(OverLayerParent.transform, false);
        MapValuable mapValuable = marker.GetComponent<MapValuable>();
        if (mapValuable == null) mapValuable = marker.AddComponent<MapValuable>();
        mapValuable.target = _valuable;
        marker.transform.position = _valuable.transform.position;
        MapValuables.Add(mapValuable);
    }

    public MapCustomEntity AddCustom(MapCustom _custom, Sprite _sprite, Color _color)
    {
        GameObject marker = CustomObject != null
            ? Instantiate(CustomObject, OverLayerParent.transform)
            : new GameObject("Map Custom");
        if (CustomObject == null) marker.transform.SetParent(OverLayerParent.transform, false);
        MapCustomEntity entity = marker.GetComponent<MapCustomEntity>();
        if (entity == null) entity = marker.AddComponent<MapCustomEntity>();
        if (entity.spriteRenderer == null) entity.spriteRenderer = marker.AddComponent<SpriteRenderer>();
        entity.spriteRenderer.sprite = _sprite;
        entity.spriteRenderer.color = _color;
        entity.mapCustom = _custom;
        marker.transform.position = _custom.transform.position;
        MapCustomEntities.Add(entity);
        return entity;
    }
}
