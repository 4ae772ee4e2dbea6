// Stand-in for the game's InventorySpot: one HUD inventory slot and the item it holds.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventorySpot : MonoBehaviour
{
    public enum SpotState
    {
        Idle,
        Occupied
    }

    public int inventorySpotIndex;
    public SpotState currentState;
    public ItemEquippable CurrentItem;
    public bool stateStart = true;

    public Image inventoryIcon;
    public TextMeshProUGUI noItem;
    public BatteryVisualLogic batteryVisualLogic;
    public List<GameObject> doNotDisable = new List<GameObject>();

    public Vector2 showPosition;
    public Vector2 hidePosition;
    public Vector3 originalScale = Vector3.one;
    public float layoutOffsetX;
    public float appliedLayoutOffsetX;

    public void Start()
    {
        originalScale = transform.localScale;
        if (Inventory.instance == null || Inventory.instance.inventorySpots.Contains(this)) return;
        List<InventorySpot> spots = Inventory.instance.inventorySpots;
        spots.RemoveAll(spot => spot == null);
        int at = spots.FindIndex(spot => spot != null && spot.inventorySpotIndex > inventorySpotIndex);
        if (at < 0) spots.Add(this);
        else spots.Insert(at, this);
    }

    public void Update()
    {
        SpotState state = IsOccupied() ? SpotState.Occupied : SpotState.Idle;
        if (state != currentState)
        {
            currentState = state;
            stateStart = true;
        }
    }

    public bool IsOccupied()
    {
        return CurrentItem != null;
    }

    public void HandleInput()
    {
        if (IsOccupied())
        {
            ItemEquippable item = CurrentItem;
            item.RPC_UpdateItemState((int)ItemEquippable.ItemState.Ground, inventorySpotIndex, item.ownerPlayerId, default);
        }
        else
        {
            // The item the local player holds goes into the empty spot.
            PhysGrabber grabber = PhysGrabber.instance;
            ItemEquippable held = grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject != null
                ? grabber.grabbedPhysGrabObject.GetComponent<ItemEquippable>() : null;
            if (held != null)
                held.RequestEquip(inventorySpotIndex, grabber.photonView.ViewID);
        }
    }

    public void LayoutOffsetSet(float _offset)
    {
        layoutOffsetX = _offset;
    }
}
