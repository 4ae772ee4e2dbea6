// Stand-in for the game's LevelPoint: a navigation point of the level, its room and its links.
using System.Collections.Generic;
using UnityEngine;

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
    public bool Truck;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}
