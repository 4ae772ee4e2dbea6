// Stand-in for the game's ItemDrone: a drone that locks its magnet onto a target while active.
using UnityEngine;

public class ItemDrone : MonoBehaviour
{
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public bool itemActivated;
    public bool magnetActive;
    public Transform magnetTarget;
    public PhysGrabObject magnetTargetPhysGrabObject;
    public Rigidbody magnetTargetRigidbody;
    public PlayerAvatar playerAvatarTarget;
    public PlayerTumble playerTumbleTarget;
    public PlayerAvatar droneOwner;
    public Vector3 rayHitPosition;
    public float batteryDrainRate = 1f;
    public bool targetIsEnemy;
    public bool targetValuables;
    public bool targetNonValuables;
    public bool targetEnemies;
    public bool targetPlayers;
    public Texture2D droneIcon;

    public void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        itemBattery = GetComponent<ItemBattery>();
    }

    public void Update()
    {
        itemActivated = itemToggle != null && itemToggle.toggleState && (itemBattery == null || itemBattery.batteryLife > 0f);
        if (itemActivated && itemToggle != null) droneOwner = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        magnetActive = itemActivated && magnetTarget != null;
        if (!itemActivated)
        {
            magnetTarget = null;
            magnetTargetPhysGrabObject = null;
            magnetTargetRigidbody = null;
            playerAvatarTarget = null;
            playerTumbleTarget = null;
            targetIsEnemy = false;
        }
        if (itemActivated && itemBattery != null)
            itemBattery.DrainContinuous(batteryDrainRate, Time.deltaTime);
    }
}
