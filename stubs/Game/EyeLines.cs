// Stand-in for the game's EyeLines: a hypnosis line from a gumball valuable to one player.
using UnityEngine;

public class EyeLines : MonoBehaviour
{
    public PlayerAvatar targetPlayer;
    public bool isActive;

    public void InitializeLine(PlayerAvatar _player)
    {
        targetPlayer = _player;
    }

    public void SetIsActive(bool _active)
    {
        isActive = _active;
    }
}
