// Stand-in for the game's ItemGunLaser: a handheld laser that fires while toggled on.
using UnityEngine;

public class ItemGunLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public float range = 10f;

    public void Awake()
    {
        if (semiLaser == null) semiLaser = GetComponentInChildren<SemiLaser>(true);
        itemToggle = GetComponent<ItemToggle>();
        itemBattery = GetComponent<ItemBattery>();
    }

    public void Update()
    {
        bool firing = itemToggle != null && itemToggle.toggleState && (itemBattery == null || itemBattery.batteryLife > 0f);
        if (semiLaser == null) return;
        if (firing) semiLaser.LaserActive(transform.position, transform.position + transform.forward * range);
        else semiLaser.isActive = false;
    }
}
