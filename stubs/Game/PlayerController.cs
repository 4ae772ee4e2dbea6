// Stand-in for the game's PlayerController: the local player's movement values, stamina and overrides.
using System.Collections;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public Collider col;

    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float EnergySprintDrain = 1f;
    public float EnergyRegen = 5f;

    public float MoveSpeed = 1f;
    public float SprintSpeed = 3f;
    public float SprintSpeedUpgrades;
    public float CrouchSpeed = 0.5f;
    public float playerOriginalMoveSpeed = 1f;
    public float playerOriginalSprintSpeed = 3f;
    public float playerOriginalCrouchSpeed = 0.5f;

    public int JumpExtra;
    public bool JumpImpulse;
    public float JumpInputBuffer;
    public Vector3 VelocityImpulse;

    public bool sprinting;
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;
    public float overrideJumpCooldownTimer;
    public float inputDisableTimer;
    public float kinematicTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (col == null) col = GetComponent<Collider>();
        if (playerAvatarScript == null) playerAvatarScript = GetComponentInParent<PlayerAvatar>();
        if (playerAvatarScript == null) playerAvatarScript = PlayerAvatar.instance;
        StartCoroutine(LateStart());
    }

    public IEnumerator LateStart()
    {
        yield return null;
        EnergyCurrent = EnergyStart;
    }

    public void FixedUpdate()
    {
        if (overrideSpeedTimer > 0f) overrideSpeedTimer -= Time.fixedDeltaTime;
        else overrideSpeedMultiplier = 1f;
        if (overrideJumpCooldownTimer > 0f) overrideJumpCooldownTimer -= Time.fixedDeltaTime;
        if (inputDisableTimer > 0f) inputDisableTimer -= Time.fixedDeltaTime;
        if (kinematicTimer > 0f) kinematicTimer -= Time.fixedDeltaTime;
        if (rb != null) rb.isKinematic = kinematicTimer > 0f;

        sprinting = inputDisableTimer <= 0f && EnergyCurrent > 0f && SemiFunc.InputHold(InputKey.Sprint);
        if (sprinting)
        {
            EnergyCurrent -= EnergySprintDrain * Time.fixedDeltaTime;
            if (EnergyCurrent < 0f) EnergyCurrent = 0f;
        }
        else if (EnergyCurrent < EnergyStart)
        {
            EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + EnergyRegen * Time.fixedDeltaTime);
        }

        if (rb != null && VelocityImpulse != Vector3.zero)
        {
            rb.AddForce(VelocityImpulse, ForceMode.Impulse);
            VelocityImpulse = Vector3.zero;
        }
    }

    public void ForceImpulse(Vector3 force)
    {
        if (rb != null) rb.AddForce(force, ForceMode.Impulse);
    }

    public void InputDisable(float time)
    {
        inputDisableTimer = Mathf.Max(inputDisableTimer, time);
    }

    public void Kinematic(float time)
    {
        kinematicTimer = Mathf.Max(kinematicTimer, time);
    }

    public void OverrideJumpCooldown(float _time)
    {
        overrideJumpCooldownTimer = Mathf.Max(overrideJumpCooldownTimer, _time);
    }

    public void OverrideSpeed(float _speedMulti, float _time, float _priority = -1f)
    {
        overrideSpeedMultiplier = _speedMulti;
        overrideSpeedTimer = _time;
    }
}
