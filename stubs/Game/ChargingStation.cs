// Stand-in for the game's ChargingStation: the truck charger that refills item batteries in its area from its own charge.
using UnityEngine;

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;

    public Transform chargeArea;
    public float chargeAreaRadius = 1f;
    public float chargeFloat = 1f;
    public float chargeRate = 10f;
    public float batteryChargeCost = 0.01f;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        if (chargeArea == null) chargeArea = transform.Find("Charge Area");
        if (chargeArea == null) chargeArea = transform;
    }

    public void Update()
    {
        if (chargeFloat <= 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (Collider collider in Physics.OverlapSphere(chargeArea.position, chargeAreaRadius))
        {
            ItemBattery battery = collider.GetComponentInParent<ItemBattery>();
            if (battery == null || battery.isUnchargable || battery.batteryLife >= 100f) continue;
            float amount = Mathf.Min(chargeRate * Time.deltaTime, 100f - battery.batteryLife);
            battery.batteryLife += amount;
            battery.isCharging = true;
            chargeFloat = Mathf.Max(0f, chargeFloat - amount * batteryChargeCost);
            if (chargeFloat <= 0f) return;
        }
    }
}
