// Stand-in for the game's SpectateCamera: the dead player's camera, following others or their own head, which it can make jump.
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Normal,
        Head
    }

    public static SpectateCamera instance;

    // A dead player's camera starts on their own head.
    public State currentState = State.Head;
    public PlayerAvatar player;
    public float headEnergy = 1f;
    public bool headEnergyEnough = true;
    public float headEnergyPauseTimer;
    public float headJumpForce = 4f;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (currentState != State.Head) return;
        HeadEnergyLogic();
        if (headEnergyEnough && SemiFunc.InputDown(InputKey.Jump)) HeadJump();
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

    // The watched head jumps; a jump takes a quarter of the head's energy.
    public void HeadJump()
    {
        if (player == null || player.playerDeathHead == null) return;
        player.playerDeathHead.spectatedJumpForce = headJumpForce;
        headEnergy = Mathf.Max(0f, headEnergy - 0.25f);
        headEnergyEnough = headEnergy >= 0.25f;
    }
}
