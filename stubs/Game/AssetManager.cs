// Stand-in for the game's AssetManager: shared prefabs, here the souls enemies drop.
using UnityEngine;

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public GameObject enemyValuableSmall;
    public GameObject enemyValuableMedium;
    public GameObject enemyValuableBig;

    public void Awake()
    {
        instance = this;
    }
}
