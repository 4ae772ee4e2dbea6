// Stand-in for the game's ItemVehicle: a drivable item that carries a valuable box.
using UnityEngine;

public class ItemVehicle : MonoBehaviour
{
    public ItemValuableBox valuableBox;

    public void Awake()
    {
        if (valuableBox == null) valuableBox = GetComponentInChildren<ItemValuableBox>(true);
    }
}
