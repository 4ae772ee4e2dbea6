// Stand-in for the game's ItemUpgradeDeathHeadBattery: marks the death-head battery upgrade item.
using UnityEngine;

public class ItemUpgradeDeathHeadBattery : MonoBehaviour
{
}
