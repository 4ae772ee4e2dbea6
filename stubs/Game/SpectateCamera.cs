// Stand-in for the game's SpectateCamera: the dead player's camera, following others or their own head.
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Normal,
        Head
    }

    public static SpectateCamera instance;

    public State currentState;
    public PlayerAvatar player;
    public float headEnergy = 1f;
    public bool headEnergyEnough = true;
    public float headEnergyPauseTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (currentState == State.Head) HeadEnergyLogic();
    }

    public bool CheckState(State _state)
    {
        return currentState == _state;
    }

    public void HeadEnergyLogic()
    {
        if (headEnergyPauseTimer > 0f)
        {
            headEnergyPauseTimer -= Time.deltaTime;
            return;
        }
        headEnergyEnough = headEnergy >= 0.25f;
    }
}
