// Stand-in for the game's PhysGrabber: a player's grab beam, what it looks at and holds, and its overcharge.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public Camera playerCamera;
    public bool isLocal;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Collider grabbedPhysGrabObjectCollider;
    public ItemAttributes currentlyLookingAtItemAttributes;
    public Vector3 physGrabPointPullerPosition;
    public Transform physGrabPoint;
    public float initialPressTimer;

    public float grabRange = 4f;
    public float grabStrength = 1f;
    public float throwStrength;

    public byte physGrabBeamOverCharge;
    public float physGrabBeamOverChargeFloat;
    public float physGrabBeamOverChargeTimer;
    public float physGrabBeamOverchargeDecreaseCooldown;

    public Transform overrideGrabPointTransform;
    public float overrideGrabPointTimer;
    public float overrideDisableGrabLookAtTimer;
    public float grabDisableTimer;
    public float overridePhysGrabForcesDisableTimer;

    private Vector3 _grabLocalPoint;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (!SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine))
        {
            isLocal = true;
            instance = this;
        }
    }

    public void Start()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (playerCamera == null && isLocal) playerCamera = Camera.main;
        StartCoroutine(LateStart());
    }

    public IEnumerator LateStart()
    {
        yield return null;
        physGrabBeamOverChargeFloat = 0f;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        overrideGrabPointTimer = Mathf.Max(0f, overrideGrabPointTimer - dt);
        overrideDisableGrabLookAtTimer = Mathf.Max(0f, overrideDisableGrabLookAtTimer - dt);
        grabDisableTimer = Mathf.Max(0f, grabDisableTimer - dt);
        overridePhysGrabForcesDisableTimer = Mathf.Max(0f, overridePhysGrabForcesDisableTimer - dt);
        if (grabbed) initialPressTimer += dt;
        else initialPressTimer = 0f;
        if (grabbed && grabDisableTimer > 0f) ReleaseObject(-1, grabDisableTimer);
        if (isLocal) RayCheck(SemiFunc.InputHold(InputKey.Grab));
        if (grabbed && grabbedPhysGrabObject != null && physGrabPoint != null)
            physGrabPoint.position = grabbedPhysGrabObject.transform.TransformPoint(_grabLocalPoint);
        if (grabbed && grabbedPhysGrabObject != null)
            physGrabPointPullerPosition = overrideGrabPointTimer > 0f && overrideGrabPointTransform != null
                ? overrideGrabPointTransform.position
                : transform.position + transform.forward * Mathf.Min(grabRange, 2f);
        PhysGrabOverChargeLogic();
    }

    // What the player looks at within reach, which finds a valuable; holding the grab input grabs it, letting go releases it.
    public void RayCheck(bool _grab)
    {
        if (grabbed && (!_grab || grabbedPhysGrabObject == null || grabbedPhysGrabObject.grabDisableTimer > 0f)) ReleaseObject(-1);
        currentlyLookingAtItemAttributes = null;
        if (playerCamera == null) return;
        Transform eye = playerCamera.transform;
        foreach (RaycastHit hit in Physics.RaycastAll(eye.position, eye.forward, grabRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (target == null) return;
            currentlyLookingAtItemAttributes = target.GetComponent<ItemAttributes>();
            // A valuable looked at within reach is found.
            ValuableObject valuable = target.GetComponent<ValuableObject>();
            if (valuable != null) valuable.Discover(ValuableDiscoverGraphic.State.Discover);
            if (_grab && !grabbed && grabDisableTimer <= 0f && target.grabDisableTimer <= 0f)
            {
                grabbed = true;
                grabbedPhysGrabObject = target;
                grabbedPhysGrabObjectCollider = hit.collider;
                _grabLocalPoint = target.transform.InverseTransformPoint(hit.point);
                target.playerGrabbing.Add(this);
            }
            return;
        }
    }

    public void PhysGrabOverCharge(float _amount, float _multiplier = 1f)
    {
        physGrabBeamOverChargeFloat = Mathf.Clamp01(physGrabBeamOverChargeFloat + _amount * _multiplier * Time.deltaTime);
        physGrabBeamOverChargeTimer = 0.2f;
        physGrabBeamOverchargeDecreaseCooldown = 1.5f;
        physGrabBeamOverCharge = (byte)(physGrabBeamOverChargeFloat * 200f);
    }

    public void PhysGrabOverChargeLogic()
    {
        if (physGrabBeamOverChargeTimer > 0f)
        {
            physGrabBeamOverChargeTimer -= Time.deltaTime;
            return;
        }
        if (physGrabBeamOverchargeDecreaseCooldown > 0f)
        {
            physGrabBeamOverchargeDecreaseCooldown -= Time.deltaTime;
            return;
        }
        physGrabBeamOverChargeFloat = Mathf.Max(0f, physGrabBeamOverChargeFloat - 0.1f * Time.deltaTime);
        physGrabBeamOverCharge = (byte)(physGrabBeamOverChargeFloat * 200f);
    }

    public void OverrideGrabPoint(Transform grabPoint)
    {
        overrideGrabPointTransform = grabPoint;
        overrideGrabPointTimer = 0.1f;
    }

    public void OverrideDisableGrabLookAt(float time)
    {
        overrideDisableGrabLookAtTimer = time;
    }

    public void OverrideGrabDisable(float time)
    {
        grabDisableTimer = time;
    }

    public void OverridePhysGrabForcesDisable(float _time)
    {
        overridePhysGrabForcesDisableTimer = _time;
    }

    public void OverrideGrabRelease(int photonViewID, float _disableTimer)
    {
        if (grabbedPhysGrabObject == null) return;
        if (photonViewID != -1 && (grabbedPhysGrabObject.photonView == null || grabbedPhysGrabObject.photonView.ViewID != photonViewID)) return;
        ReleaseObject(photonViewID, _disableTimer);
        OverrideGrabDisable(_disableTimer);
    }

    public void ReleaseObject(int photonViewID, float _disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedPhysGrabObjectCollider = null;
    }

    [PunRPC]
    public void ReleaseObjectRPC(bool physGrabEnded, float _disableTimer, int photonViewID)
    {
        ReleaseObject(photonViewID, _disableTimer);
    }
}
