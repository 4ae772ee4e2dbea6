// Stand-in for the game's PlayerExpressionsUI: the menu avatar used to preview expressions and cosmetics.
using UnityEngine;

public class PlayerExpressionsUI : MonoBehaviour
{
    public static PlayerExpressionsUI instance;

    public PlayerAvatarVisuals playerAvatarVisuals;

    public void Awake()
    {
        instance = this;
        if (playerAvatarVisuals == null) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
    }
}
