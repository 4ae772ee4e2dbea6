// Stand-in for the game's EnemyRigidbody: an enemy's physical body following its target, grabbed by players, stunned by strong grabs.
using UnityEngine;
using UnityEngine.Events;

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public Transform followTarget;

    public bool gravity = true;
    public bool grabStun = true;
    public GrabForce grabForceNeeded;
    public bool grabbed;
    public float grabStrengthTimer;
    public float mountedGrabOverrideTimer;
    public float notMovingTimer;
    public float timeSinceStun;
    public float followSpeed = 5f;

    public UnityEvent onGrabbed = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    public UnityEvent onTouchPlayer = new UnityEvent();
    public PlayerAvatar onTouchPlayerAvatar;
    public UnityEvent onTouchPlayerGrabbedObject = new UnityEvent();
    public PlayerAvatar onTouchPlayerGrabbedObjectAvatar;

    private float _followTargetPhysicsTimer;
    private float _customGravityTimer;
    private float _followPositionDisableTimer;
    private float _followPositionOverrideTimer;
    private float _followPositionOverrideSpeed;

    public void Awake()
    {
        if (rb == null)
            rb = GetComponent<Rigidbody>();
        if (physGrabObject == null)
            physGrabObject = GetComponent<PhysGrabObject>();
        if (impactDetector == null)
            impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (enemy == null)
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            enemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : null;
        }
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        grabStrengthTimer = Mathf.Max(0f, grabStrengthTimer - dt);
        mountedGrabOverrideTimer = Mathf.Max(0f, mountedGrabOverrideTimer - dt);
        _followTargetPhysicsTimer = Mathf.Max(0f, _followTargetPhysicsTimer - dt);
        _customGravityTimer = Mathf.Max(0f, _customGravityTimer - dt);
        _followPositionDisableTimer = Mathf.Max(0f, _followPositionDisableTimer - dt);
        _followPositionOverrideTimer = Mathf.Max(0f, _followPositionOverrideTimer - dt);

        bool stunned = enemy != null && enemy.IsStunned();
        timeSinceStun = stunned ? 0f : timeSinceStun + dt;

        // Grabs: the first grab raises the event; enough grab strength stuns the enemy.
        bool nowGrabbed = physGrabObject != null && physGrabObject.playerGrabbing.Count > 0;
        if (nowGrabbed && !grabbed)
        {
            PhysGrabber grabber = physGrabObject.playerGrabbing[0];
            onGrabbedPlayerAvatar = grabber != null ? grabber.playerAvatar : null;
            onGrabbed.Invoke();
        }
        grabbed = nowGrabbed;
        if (grabbed && grabStun && grabForceNeeded != null && enemy != null && enemy.HasStateStunned)
        {
            float strength = 0f;
            foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
            {
                if (grabber != null)
                    strength += grabber.grabStrength;
            }
            if (strength >= grabForceNeeded.amount)
            {
                grabStrengthTimer = 0.1f;
                enemy.StateStunned.Set(0.1f);
            }
        }

        if (rb == null)
            return;

        // Follows the target unless stunned, grabbed hard or told not to.
        bool follow = followTarget != null && !stunned && _followTargetPhysicsTimer <= 0f && _followPositionDisableTimer <= 0f
            && grabStrengthTimer <= 0f;
        if (follow)
        {
            float speed = _followPositionOverrideTimer > 0f ? _followPositionOverrideSpeed : followSpeed;
            Vector3 next = Vector3.MoveTowards(rb.position, followTarget.position, speed * dt);
            notMovingTimer = Vector3.Distance(next, rb.position) < 0.001f ? notMovingTimer + dt : 0f;
            rb.MovePosition(next);
        }
        if (gravity && _customGravityTimer <= 0f && !rb.isKinematic)
            rb.AddForce(Physics.gravity, ForceMode.Acceleration);
    }

    public void DeactivateFollowTargetPhysics(float time)
    {
        _followTargetPhysicsTimer = Mathf.Max(_followTargetPhysicsTimer, time);
    }

    public void DeactivateCustomGravity(float time)
    {
        _customGravityTimer = Mathf.Max(_customGravityTimer, time);
    }

    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        _followPositionOverrideTimer = time;
        _followPositionOverrideSpeed = speed;
    }

    public void DisableFollowPosition(float time, float resetSpeed)
    {
        _followPositionDisableTimer = Mathf.Max(_followPositionDisableTimer, time);
    }

    // Impacts on the body hurt the enemy by the health's damage for that impact.
    public void LightImpact()
    {
        ImpactHurt(enemy != null && enemy.HasHealth ? enemy.Health.impactLightDamage : 0);
    }

    public void MediumImpact()
    {
        ImpactHurt(enemy != null && enemy.HasHealth ? enemy.Health.impactMediumDamage : 0);
    }

    public void HeavyImpact()
    {
        ImpactHurt(enemy != null && enemy.HasHealth ? enemy.Health.impactHeavyDamage : 0);
    }

    private void ImpactHurt(int damage)
    {
        if (damage > 0 && enemy.Health.impactHurt && SemiFunc.IsMasterClientOrSingleplayer())
            enemy.Health.Hurt(damage, Vector3.zero);
    }

    // Makes every grabbing player let go.
    public void GrabRelease(bool _sync, float _time)
    {
        if (physGrabObject == null)
            return;
        foreach (PhysGrabber grabber in physGrabObject.playerGrabbing.ToArray())
        {
            if (grabber != null)
                grabber.ReleaseObject(-1, _time);
        }
        grabbed = false;
    }
}
