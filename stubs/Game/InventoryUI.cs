// Stand-in for the game's InventoryUI: lays the inventory slots out along the HUD.
using UnityEngine;

public class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;

    public float itemWidth;
    public float slotCenterX;
    public float spacing = 60f;

    public void Awake()
    {
        instance = this;
    }

    public void LayoutSetup()
    {
        int count = Inventory.instance != null ? Inventory.instance.inventorySpots.Count : 0;
        itemWidth = spacing;
        slotCenterX = 0f;
        for (int i = 0; i < count; i++)
        {
            InventorySpot spot = Inventory.instance.inventorySpots[i];
            if (spot != null) spot.LayoutOffsetSet((i - (count - 1) / 2f) * itemWidth);
        }
    }

    public void LayoutUpdate()
    {
        if (Inventory.instance == null) return;
        foreach (InventorySpot spot in Inventory.instance.inventorySpots)
        {
            if (spot == null) continue;
            Vector3 position = spot.transform.localPosition;
            position.x = slotCenterX + spot.layoutOffsetX;
            spot.transform.localPosition = position;
            spot.appliedLayoutOffsetX = spot.layoutOffsetX;
        }
    }
}
