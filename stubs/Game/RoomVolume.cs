// Stand-in for the game's RoomVolume: a room's trigger volume and what kind of room it is.
using UnityEngine;

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public bool priorityVolume;
    public int priority;
}
