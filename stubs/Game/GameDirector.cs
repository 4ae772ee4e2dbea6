// Stand-in for the game's GameDirector: the players of the level, the game state and the main camera.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Start,
        Main,
        Outro,
        End,
        EndWait,
        Death
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public Camera MainCamera;
    public CameraShake CameraShake;
    public CameraShake CameraImpact;
    public float disableEscMenuTimer;

    public void Awake()
    {
        instance = this;
        if (MainCamera == null)
            MainCamera = Camera.main;
    }

    // The generated level puts the director in Start; it runs from the next frame.
    public void Update()
    {
        if (disableEscMenuTimer > 0f)
            disableEscMenuTimer -= Time.deltaTime;

        if (currentState == gameState.Start)
            currentState = gameState.Main;
    }
}
