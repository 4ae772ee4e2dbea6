// Stand-in for the game's PlayerDeathHead: the head a dead player leaves behind.
using Photon.Pun;
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PlayerCosmetics playerCosmetics;

    public bool setup;
    public bool triggered;
    public float triggeredTimer;
    public float outsideLevelTimer;
    public float spectatedJumpForce;
    public bool overrideSpectated;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
    }

    public void Start()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (playerAvatar != null)
        {
            playerAvatar.playerDeathHead = this;
            setup = true;
        }
    }

    public void Update()
    {
        if (triggeredTimer > 0f) triggeredTimer -= Time.deltaTime;
    }

    public void FixedUpdate()
    {
        if (spectatedJumpForce <= 0f) return;
        if (physGrabObject != null && physGrabObject.rb != null)
            physGrabObject.rb.AddForce(Vector3.up * spectatedJumpForce, ForceMode.Impulse);
        spectatedJumpForce = 0f;
    }
}
