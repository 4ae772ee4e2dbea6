// Stand-in for the game's MapCustomEntity: the map marker of one MapCustom.
using UnityEngine;

public class MapCustomEntity : MonoBehaviour
{
    public MapCustom mapCustom;
    public SpriteRenderer spriteRenderer;

    public void Update()
    {
        if (mapCustom != null) transform.position = mapCustom.transform.position;
    }
}
