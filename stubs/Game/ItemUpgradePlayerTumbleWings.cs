// Stand-in for the game's ItemUpgradePlayerTumbleWings: marks the tumble-wings upgrade item.
using UnityEngine;

public class ItemUpgradePlayerTumbleWings : MonoBehaviour
{
}
