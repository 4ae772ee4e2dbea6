// Stand-in for the game's CameraGlitch: the screen glitch played when the player is hurt.
using UnityEngine;

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    public float glitchTimer;

    public void Awake()
    {
        Instance = this;
    }

    public void Update()
    {
        if (glitchTimer > 0f) glitchTimer -= Time.deltaTime;
    }

    public void PlayShortHurt()
    {
        glitchTimer = Mathf.Max(glitchTimer, 0.2f);
    }

    public void PlayLongHurt()
    {
        glitchTimer = Mathf.Max(glitchTimer, 0.6f);
    }
}
