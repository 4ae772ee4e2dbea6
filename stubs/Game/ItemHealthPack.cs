// Stand-in for the game's ItemHealthPack: heals the player who switches it on, once.
using UnityEngine;

public class ItemHealthPack : MonoBehaviour
{
    public ItemToggle itemToggle;
    public int healAmount = 25;
    public bool used;

    public void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    public void Update()
    {
        if (used || itemToggle == null || !itemToggle.toggleState || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar player = SemiFunc.IsMultiplayer()
            ? SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)
            : PlayerAvatar.instance;
        if (player == null || player.playerHealth == null) return;
        used = true;
        player.playerHealth.HealOther(healAmount, true);
    }
}
