// Stand-in for the game's EnemyStateSpawn: the event raised when an enemy spawns.
using UnityEngine;
using UnityEngine.Events;

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}
