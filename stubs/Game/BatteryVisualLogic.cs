// Stand-in for the game's BatteryVisualLogic: the bar display of one battery.
using UnityEngine;

public class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    public Transform batteryBarContainer;
    public int batteryBars = 6;
    public int currentBars;
    public float batteryPercent = 100f;
    public float targetScale = 1f;
    public float targetScaleOriginal = 1f;
    public Vector3 targetPositionOriginal;

    public void Awake()
    {
        targetScaleOriginal = transform.localScale.x;
        targetPositionOriginal = transform.localPosition;
        if (batteryBarContainer == null) batteryBarContainer = transform;
    }

    public void BatteryBarsSet()
    {
        if (itemBattery == null) return;
        batteryBars = itemBattery.batteryBars;
        currentBars = itemBattery.batteryLifeInt;
        batteryPercent = itemBattery.batteryLife;
    }

    public void BatteryBarsUpdate(int _bars, bool _force)
    {
        currentBars = _bars;
        if (batteryBars > 0) batteryPercent = 100f * _bars / batteryBars;
    }

    public void ResetOutro()
    {
        targetScale = targetScaleOriginal;
    }
}
