// Stand-in for the game's ItemUpgradeMapPlayerCount: marks the map player-count upgrade item.
using UnityEngine;

public class ItemUpgradeMapPlayerCount : MonoBehaviour
{
}
