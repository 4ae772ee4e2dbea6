// Stand-in for the game's SpawnPoint: where a player is placed when the level starts.
using UnityEngine;

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}
