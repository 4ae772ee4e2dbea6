// Stand-in for the game's PhysGrabObject: a grabbable physics body, who grabs it and its timed overrides.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;

    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public bool grabbed;
    public bool grabbedLocal;
    public bool dead;
    public bool spawned;

    public bool isValuable;
    public bool isNonValuable;
    public bool isEnemy;
    public bool isPlayer;
    public bool isCart;
    public bool isMelee;
    public bool isGun;

    public List<Transform> colliders = new List<Transform>();
    public Vector3 midPoint;
    public Vector3 midPointOffset;
    public Vector3 centerPoint;
    public Vector3 boundingBox = Vector3.one;
    public Vector3 spawnTorque;
    public float massOriginal;

    public float grabDisableTimer;
    public float overrideZeroGravityTimer;
    public float overrideIndestructibleTimer;
    public float overrideGrabForceZeroTimer;
    public float overrideBreakEffectsTimer;
    public float overrideDeactivateTimer;
    public float overrideDragTimer;
    public float overrideDrag;
    public float overrideAngularDragTimer;
    public float overrideAngularDrag;
    public float overrideMassTimer;
    public float overrideMass;
    public float freezeForcesTimer;

    // What a deactivation switched off, to switch back on.
    private readonly List<Collider> _deactivatedColliders = new List<Collider>();
    private readonly List<Renderer> _deactivatedRenderers = new List<Renderer>();

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        UpdatePoints();
    }

    public void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        isValuable = GetComponent<ValuableObject>() != null;
        isNonValuable = GetComponent<NotValuableObject>() != null;
        isCart = GetComponent<PhysGrabCart>() != null;
        if (rb != null && massOriginal <= 0f) massOriginal = rb.mass;
        spawned = true;
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        grabDisableTimer = Mathf.Max(0f, grabDisableTimer - dt);
        overrideZeroGravityTimer = Mathf.Max(0f, overrideZeroGravityTimer - dt);
        overrideIndestructibleTimer = Mathf.Max(0f, overrideIndestructibleTimer - dt);
        overrideGrabForceZeroTimer = Mathf.Max(0f, overrideGrabForceZeroTimer - dt);
        overrideBreakEffectsTimer = Mathf.Max(0f, overrideBreakEffectsTimer - dt);
        overrideDeactivateTimer = Mathf.Max(0f, overrideDeactivateTimer - dt);
        if (overrideDeactivateTimer <= 0f)
            Activate();
        overrideDragTimer = Mathf.Max(0f, overrideDragTimer - dt);
        overrideAngularDragTimer = Mathf.Max(0f, overrideAngularDragTimer - dt);
        overrideMassTimer = Mathf.Max(0f, overrideMassTimer - dt);
        freezeForcesTimer = Mathf.Max(0f, freezeForcesTimer - dt);

        playerGrabbing.RemoveAll(grabber => grabber == null);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Exists(grabber => grabber.isLocal);
        if (grabbed)
        {
            lastPlayerGrabbing = playerGrabbing[0].playerAvatar;
            PhysicsGrabbingManipulation();
        }
        if (rb != null)
        {
            rb.useGravity = overrideZeroGravityTimer <= 0f;
            rb.mass = overrideMassTimer > 0f ? overrideMass : (massOriginal > 0f ? massOriginal : rb.mass);
        }
        UpdatePoints();
    }

    public void PhysicsGrabbingManipulation()
    {
        if (overrideGrabForceZeroTimer > 0f || rb == null) return;
        foreach (PhysGrabber grabber in playerGrabbing)
            rb.AddForce((grabber.physGrabPointPullerPosition - midPoint) * grabber.grabStrength, ForceMode.Acceleration);
    }

    private void UpdatePoints()
    {
        midPoint = transform.TransformPoint(midPointOffset);
        centerPoint = midPoint;
    }

    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.position = _position;
        transform.rotation = _rotation;
        if (rb != null)
        {
            rb.position = _position;
            rb.rotation = _rotation;
        }
        UpdatePoints();
    }

    public void OverrideZeroGravity(float time = 0.1f)
    {
        overrideZeroGravityTimer = time;
    }

    public void OverrideIndestructible(float time = 0.1f)
    {
        overrideIndestructibleTimer = time;
    }

    public void OverrideGrabDisable(float time)
    {
        grabDisableTimer = time;
    }

    public void OverrideGrabForceZero()
    {
        overrideGrabForceZeroTimer = 0.1f;
    }

    public void OverrideBreakEffects(float _time)
    {
        overrideBreakEffectsTimer = _time;
    }

    public void OverrideDeactivate(float _time = 0.1f)
    {
        overrideDeactivateTimer = _time;
        Deactivate();
    }

    public void OverrideDeactivateReset()
    {
        overrideDeactivateTimer = 0f;
        Activate();
    }

    // Takes the object out of the world: its grabbers let go, its colliders and renderers go off.
    private void Deactivate()
    {
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            grabber.ReleaseObject(photonView != null ? photonView.ViewID : -1);
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled) continue;
            collider.enabled = false;
            _deactivatedColliders.Add(collider);
        }
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            renderer.enabled = false;
            _deactivatedRenderers.Add(renderer);
        }
    }

    private void Activate()
    {
        foreach (Collider collider in _deactivatedColliders)
            if (collider != null) collider.enabled = true;
        foreach (Renderer renderer in _deactivatedRenderers)
            if (renderer != null) renderer.enabled = true;
        _deactivatedColliders.Clear();
        _deactivatedRenderers.Clear();
    }

    public void OverrideDrag(float value, float time = 0.1f)
    {
        overrideDrag = value;
        overrideDragTimer = time;
    }

    public void OverrideAngularDrag(float value, float time = 0.1f)
    {
        overrideAngularDrag = value;
        overrideAngularDragTimer = time;
    }

    public void OverrideMass(float value, float time = 0.1f)
    {
        overrideMass = value;
        overrideMassTimer = time;
    }

    public void FreezeForces(float _time, Vector3 _velocity, Vector3 _angularVelocity)
    {
        freezeForcesTimer = _time;
        if (rb != null)
        {
            rb.linearVelocity = _velocity;
            rb.angularVelocity = _angularVelocity;
        }
    }

    public void DestroyPhysGrabObject()
    {
        dead = true;
        Destroy(gameObject);
    }
}
