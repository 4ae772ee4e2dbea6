// Stand-in for the game's GameManager: single- or multiplayer mode and the lobby's player cap.
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    // 0 is singleplayer, 1 is multiplayer.
    public int gameMode;
    public bool localTest;
    public bool connectRandom;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 6;

    public void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer()
    {
        return instance != null && instance.gameMode == 1;
    }

    public void SetMaxPlayers(int _target)
    {
        maxPlayers = Mathf.Clamp(_target, 1, maxPlayersPhoton);
    }
}
