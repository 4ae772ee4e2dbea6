// Stand-in for the game's EnemyValuable: marks a valuable as a soul dropped by an enemy.
using UnityEngine;

public class EnemyValuable : MonoBehaviour
{
}
