// Stand-in for the game's ItemOrb: an orb that affects targets within its radius while active.
using UnityEngine;

public class ItemOrb : MonoBehaviour
{
    public enum State
    {
        Orb,
        Active
    }

    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public State currentState;
    public bool itemActive;
    public float orbRadius = 1f;
    public float orbRadiusOriginal = 1f;
    public float batteryDrainRate = 1f;
    public bool targetValuables;
    public bool targetNonValuables;
    public bool targetEnemies;
    public bool targetPlayers;
    public Texture2D orbIcon;

    public void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        itemBattery = GetComponent<ItemBattery>();
    }

    public void Update()
    {
        itemActive = itemToggle != null && itemToggle.toggleState && (itemBattery == null || itemBattery.batteryLife > 0f);
        currentState = itemActive ? State.Active : State.Orb;
        orbRadius = orbRadiusOriginal;
        if (itemActive && itemBattery != null)
            itemBattery.DrainContinuous(batteryDrainRate, Time.deltaTime);
    }
}
