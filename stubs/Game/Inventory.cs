// Stand-in for the game's Inventory: the local player's inventory slots.
using System.Collections.Generic;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public List<InventorySpot> inventorySpots = new List<InventorySpot>();

    public void Awake()
    {
        instance = this;
    }
}
