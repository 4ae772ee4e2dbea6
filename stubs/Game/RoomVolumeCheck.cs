// Stand-in for the game's RoomVolumeCheck: which room volumes an object stands in.
using System.Collections.Generic;
using UnityEngine;

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inTruck;
    public bool inExtractionPoint;
    public Vector3 CheckPosition;
    public Vector3 currentSize = Vector3.one;

    // Refreshes the rooms the object stands in as it moves.
    public void Update()
    {
        CheckSet();
    }

    // Finds the room volumes overlapping the object's box and sets the truck and extraction flags.
    public void CheckSet()
    {
        CurrentRooms.Clear();
        inTruck = false;
        inExtractionPoint = false;
        Collider[] hits = Physics.OverlapBox(transform.position + transform.rotation * CheckPosition, currentSize * 0.5f,
            transform.rotation, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
        foreach (Collider hit in hits)
        {
            RoomVolume room = hit.GetComponentInParent<RoomVolume>();
            if (room == null || CurrentRooms.Contains(room))
                continue;
            CurrentRooms.Add(room);
            inTruck |= room.Truck;
            inExtractionPoint |= room.Extraction;
        }
    }
}
