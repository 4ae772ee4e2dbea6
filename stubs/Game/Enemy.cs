// Stand-in for the game's Enemy: an enemy's core, its parts (health, body, agent, vision, states) and its target.
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public PhotonView PhotonView;
    public bool MasterClient = true;

    public EnemyState CurrentState = EnemyState.Idle;
    public Transform CenterTransform;
    public Transform CustomValuableSpawnTransform;

    public bool HasHealth;
    public EnemyHealth Health;
    public bool HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasVision;
    public EnemyVision Vision;
    public bool HasStateSpawn;
    public EnemyStateSpawn StateSpawn;
    public bool HasStateDespawn;
    public EnemyStateDespawn StateDespawn;
    public bool HasStateInvestigate;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public bool HasStateChase;
    public EnemyStateChase StateChase;

    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public float ChaseTimer;
    public float DisableChaseTimer;
    public float FreezeTimer;

    // Set on each spawn; SemiFunc.EnemySpawn answers true once for it.
    public bool FirstSpawnPending;

    // Walks toward the targeted player at the given speed: the chase step of several enemies' states.
    public void MoveToTarget(float speed)
    {
        if (!HasNavMeshAgent || TargetPlayerAvatar == null)
            return;
        NavMeshAgent.SetDestination(TargetPlayerAvatar.transform.position);
        NavMeshAgent.OverrideAgent(speed, NavMeshAgent.DefaultAcceleration, 0.2f);
    }

    public void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        PhotonView = GetComponent<PhotonView>();
        GameObject root = EnemyParent != null ? EnemyParent.gameObject : gameObject;
        Health = root.GetComponentInChildren<EnemyHealth>(true);
        HasHealth = Health != null;
        Rigidbody = root.GetComponentInChildren<EnemyRigidbody>(true);
        HasRigidbody = Rigidbody != null;
        NavMeshAgent = root.GetComponentInChildren<EnemyNavMeshAgent>(true);
        HasNavMeshAgent = NavMeshAgent != null;
        Vision = root.GetComponentInChildren<EnemyVision>(true);
        HasVision = Vision != null;
        StateSpawn = root.GetComponentInChildren<EnemyStateSpawn>(true);
        HasStateSpawn = StateSpawn != null;
        StateDespawn = root.GetComponentInChildren<EnemyStateDespawn>(true);
        HasStateDespawn = StateDespawn != null;
        StateInvestigate = root.GetComponentInChildren<EnemyStateInvestigate>(true);
        HasStateInvestigate = StateInvestigate != null;
        StateStunned = root.GetComponentInChildren<EnemyStateStunned>(true);
        HasStateStunned = StateStunned != null;
        StateChase = root.GetComponentInChildren<EnemyStateChase>(true);
        HasStateChase = StateChase != null;
        if (CenterTransform == null)
            CenterTransform = transform;
    }

    public void Update()
    {
        if (ChaseTimer > 0f)
            ChaseTimer -= Time.deltaTime;
        if (DisableChaseTimer > 0f)
            DisableChaseTimer -= Time.deltaTime;
        if (FreezeTimer > 0f)
            FreezeTimer -= Time.deltaTime;
    }

    public bool IsStunned()
    {
        return HasStateStunned && StateStunned.stunTimer > 0f;
    }

    public void Freeze(float time)
    {
        FreezeTimer = Mathf.Max(FreezeTimer, time);
    }

    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (playerAvatar == null || DisableChaseTimer > 0f)
            return;
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar.photonView != null ? playerAvatar.photonView.ViewID : 0;
        CurrentState = EnemyState.ChaseBegin;
        SetChaseTimer();
    }

    public void SetChaseTimer()
    {
        ChaseTimer = 0.5f;
    }

    // Moves the whole enemy (core, body and agent) to the position.
    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (HasRigidbody)
        {
            Rigidbody.transform.position = position;
            if (Rigidbody.rb != null)
                Rigidbody.rb.position = position;
        }
        if (HasNavMeshAgent)
            NavMeshAgent.Warp(position);
    }
}
