// Stand-in for the game's ItemMelee: a melee weapon that swings while held and wears with hits.
using Photon.Pun;
using UnityEngine;

public class ItemMelee : MonoBehaviour
{
    public enum State
    {
        Idle,
        Swing
    }

    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public ItemBattery itemBattery;
    public HurtCollider hurtCollider;
    public State currentState;
    public float stateTimer;
    public float swingTime = 0.4f;
    public float swingSpeedThreshold = 4f;
    public float durabilityDrain = 5f;
    public float durabilityDrainOnEnemiesAndPVP = 10f;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemBattery = GetComponent<ItemBattery>();
    }

    public void Update()
    {
        if (currentState == State.Swing)
        {
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f) StateSet(State.Idle);
        }
        if (SemiFunc.IsMasterClientOrSingleplayer()) SwingDetectionLogic();
    }

    public void SwingDetectionLogic()
    {
        if (physGrabObject == null || !physGrabObject.grabbed || physGrabObject.rb == null) return;
        if (physGrabObject.rb.linearVelocity.magnitude >= swingSpeedThreshold) StateSet(State.Swing);
    }

    public void StateSet(State _newState)
    {
        if (_newState == currentState) return;
        currentState = _newState;
        stateTimer = _newState == State.Swing ? swingTime : 0f;
        if (hurtCollider != null) hurtCollider.gameObject.SetActive(_newState == State.Swing);
    }

    [PunRPC]
    public void SwingHitRPC(bool durabilityLoss)
    {
        if (durabilityLoss && itemBattery != null)
            itemBattery.batteryLife = Mathf.Max(0f, itemBattery.batteryLife - durabilityDrain);
    }

    [PunRPC]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit)
    {
        if (itemBattery != null)
            itemBattery.batteryLife = Mathf.Max(0f, itemBattery.batteryLife - durabilityDrainOnEnemiesAndPVP);
    }
}
