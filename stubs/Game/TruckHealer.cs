// Stand-in for the game's TruckHealer: heals the players who reach the truck at the end of a level.
using UnityEngine;

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;

    public void Awake()
    {
        instance = this;
    }
}
