// Stand-in for the game's PlayerAvatar: one player's body, state flags and life/death flow.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName = "Player";
    public string steamID = "";

    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool spawned;
    public bool isTumbling;
    public bool isCrawling;
    public bool isCrouching;
    public bool isSprinting;
    public bool isGrounded = true;
    public bool spectating;
    public bool finalHeal;
    public int finalHealAmount = 25;

    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public FlashlightController flashlightController;
    public PlayerLocalCamera localCamera;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerVoiceChat voiceChat;
    public RoomVolumeCheck RoomVolumeCheck;
    public Rigidbody rb;
    public Vector3 rbVelocityRaw;

    public Vector3 clientCameraPosition;
    public Quaternion clientCameraRotation = Quaternion.identity;
    public bool clientCameraStateValid;

    public float fallDamageResetTimer;
    public Vector3 outOfBoundsCameraTarget;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (!SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine))
        {
            isLocal = true;
            instance = this;
        }
    }

    public void Start()
    {
        if (playerHealth == null) playerHealth = GetComponentInChildren<PlayerHealth>();
        if (physGrabber == null) physGrabber = GetComponentInChildren<PhysGrabber>();
        if (tumble == null) tumble = GetComponentInChildren<PlayerTumble>(true);
        if (playerAvatarVisuals == null) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        if (playerCosmetics == null) playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
        if (flashlightController == null) flashlightController = GetComponentInChildren<FlashlightController>(true);
        if (localCamera == null) localCamera = GetComponentInChildren<PlayerLocalCamera>(true);
        if (playerAvatarCollision == null) playerAvatarCollision = GetComponentInChildren<PlayerAvatarCollision>(true);
        if (PlayerVisionTarget == null) PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        if (voiceChat == null) voiceChat = GetComponentInChildren<PlayerVoiceChat>(true);
        if (RoomVolumeCheck == null) RoomVolumeCheck = GetComponentInChildren<RoomVolumeCheck>(true);
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
            GameDirector.instance.PlayerList.Add(this);
        StartCoroutine(LateStart());
    }

    public IEnumerator LateStart()
    {
        yield return null;
        spawned = true;
    }

    public void Update()
    {
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.deltaTime;
        if (rb != null) rbVelocityRaw = rb.linearVelocity;
        if (isLocal)
        {
            clientCameraPosition = transform.position + Vector3.up * 1.5f;
            clientCameraRotation = transform.rotation;
            clientCameraStateValid = true;
        }
    }

    public void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool debug)
    {
        transform.position = position;
        transform.rotation = rotation;
        isDisabled = false;
        spawned = true;
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (playerDeathHead != null) playerDeathHead.triggered = true;
        if (isLocal) SetSpectate();
    }

    // The dead local player watches through the spectate camera.
    public void SetSpectate()
    {
        spectating = true;
        if (SpectateCamera.instance == null)
            new GameObject("Spectate Camera").AddComponent<SpectateCamera>().player = this;
    }

    public void Revive(bool _revivedByTruck)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ReviveRPC), RpcTarget.All, _revivedByTruck);
        else ReviveRPC(_revivedByTruck);
    }

    [PunRPC]
    public void ReviveRPC(bool _revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
        if (playerHealth != null)
            playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : Mathf.Max(1, playerHealth.health);
        if (playerDeathHead != null) playerDeathHead.triggered = false;
        if (!isLocal) return;
        spectating = false;
        if (SpectateCamera.instance != null) Destroy(SpectateCamera.instance.gameObject);
    }

    [PunRPC]
    public void FinalHealRPC()
    {
        finalHeal = true;
        if (playerHealth != null) playerHealth.Heal(finalHealAmount, true);
        if (isLocal && TruckScreenText.instance != null)
            TruckScreenText.instance.MessageSendCustom("", "{truck}{check} " + playerName + " <color=#00FF00>+" + finalHealAmount + "</color>");
    }

    public void Footstep()
    {
        SemiFunc.EnemyInvestigate(transform.position, 5f);
    }

    [PunRPC]
    public void LandRPC()
    {
        isGrounded = true;
        SemiFunc.EnemyInvestigate(transform.position, 10f);
    }

    public void ChatMessageSend(string _message)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ChatMessageSendRPC), RpcTarget.All, _message);
        else ChatMessageSendRPC(_message, default);
    }

    [PunRPC]
    public void ChatMessageSendRPC(string _message, PhotonMessageInfo _info)
    {
    }

    public void FallDamageResetSet(float _time)
    {
        fallDamageResetTimer = _time;
    }

    public void OutOfBoundsCameraTransition(Vector3 _position)
    {
        outOfBoundsCameraTarget = _position;
    }
}
