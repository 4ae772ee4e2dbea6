// Stand-in for the game's ValuableVolume: a spot in the level where a valuable of a given size spawns.
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
    public enum Type
    {
        Tiny,
        Small,
        Medium,
        Big,
        Wide,
        Tall,
        VeryTall
    }

    public Type VolumeType;
    public Vector3 halfExtents = new Vector3(0.25f, 0.25f, 0.25f);

    public Collider[] OverlapBoxCheck(LayerMask _mask)
    {
        return Physics.OverlapBox(transform.position, halfExtents, transform.rotation, _mask);
    }
}
