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
        if (itemActivated && magnetTarget == null) MagnetTargetFind();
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

    // Locks the magnet onto the nearest thing within reach that the drone may target.
    public void MagnetTargetFind()
    {
        float nearest = 3f;
        foreach (Collider hit in Physics.OverlapSphere(transform.position, nearest, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject target = hit.GetComponentInParent<PhysGrabObject>();
            if (target == null || target.transform.IsChildOf(transform)) continue;
            PlayerAvatar player = target.GetComponent<PlayerAvatar>();
            bool enemy = target.GetComponent<EnemyRigidbody>() != null;
            bool allowed = player != null ? targetPlayers : enemy ? targetEnemies
                : target.GetComponent<ValuableObject>() != null ? targetValuables : targetNonValuables;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (!allowed || distance >= nearest) continue;
            nearest = distance;
            magnetTarget = target.transform;
            magnetTargetPhysGrabObject = player == null ? target : null;
            magnetTargetRigidbody = target.rb;
            playerAvatarTarget = player;
            targetIsEnemy = enemy;
            rayHitPosition = Vector3.zero;
        }
    }
}
