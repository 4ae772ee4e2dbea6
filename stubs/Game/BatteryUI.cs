// Stand-in for the game's BatteryUI: the HUD battery of the held item.
using UnityEngine;

public class BatteryUI : MonoBehaviour
{
    public static BatteryUI instance;

    public BatteryVisualLogic batteryVisualLogic;

    public void Awake()
    {
        instance = this;
        if (batteryVisualLogic == null) batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
    }
}
