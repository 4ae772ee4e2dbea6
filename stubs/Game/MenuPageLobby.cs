// Stand-in for the game's MenuPageLobby: the lobby page listing the players.
using UnityEngine;

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
