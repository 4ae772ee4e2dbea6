// Stand-in for the game's PlayerAvatarVisuals: the visible body of a player (or the menu avatar).
using UnityEngine;

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    public Transform attachPointTopHeadMiddle;
    public bool isMenuAvatar;

    public void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    public void Start()
    {
        if (playerCosmetics == null) playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
        if (attachPointTopHeadMiddle == null) attachPointTopHeadMiddle = transform;
    }
}
