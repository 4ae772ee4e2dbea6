// Stand-in for the game's TruckSafetySpawnPoint: the safe point in the truck where players are put back.
using UnityEngine;

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    public void Awake()
    {
        instance = this;
    }
}
