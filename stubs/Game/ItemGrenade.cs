// Stand-in for the game's ItemGrenade: a grenade armed by its toggle that detonates when its fuse runs out.
using UnityEngine;
using UnityEngine.Events;

public class ItemGrenade : MonoBehaviour
{
    public ItemToggle itemToggle;
    public PlayerAvatar activatorPlayerAvatar;
    public bool isActive;
    public float tickTime = 3f;
    public float tickTimer;
    public UnityEvent onDetonate = new UnityEvent();
    public Sound soundTick = new Sound();

    public void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    public void Update()
    {
        if (!isActive && itemToggle != null && itemToggle.toggleState)
        {
            isActive = true;
            tickTimer = 0f;
            activatorPlayerAvatar = SemiFunc.IsMultiplayer()
                ? SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)
                : PlayerAvatar.instance;
        }
        if (!isActive) return;
        tickTimer += Time.deltaTime;
        if (tickTimer >= tickTime && SemiFunc.IsMasterClientOrSingleplayer()) Detonate();
    }

    public void Detonate()
    {
        isActive = false;
        onDetonate?.Invoke();
        Destroy(gameObject);
    }
}
