// Stand-in for the game's FlashlightController: a player's flashlight, lit while the player is active.
using UnityEngine;

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public Light spotlight;
    public Light halo;
    public MeshRenderer mesh;
    public bool LightActive = true;
    public float baseIntensity = 1f;

    public void Start()
    {
        if (PlayerAvatar == null) PlayerAvatar = GetComponentInParent<PlayerAvatar>();
        if (spotlight == null) spotlight = GetComponentInChildren<Light>(true);
        if (mesh == null) mesh = GetComponentInChildren<MeshRenderer>(true);
        if (spotlight != null) baseIntensity = spotlight.intensity;
    }

    // The light is set anew every frame: on or off, at its base intensity.
    public void Update()
    {
        LightActive = PlayerAvatar != null && !PlayerAvatar.isDisabled && !PlayerAvatar.isTumbling;
        if (spotlight == null) return;
        spotlight.enabled = LightActive;
        spotlight.intensity = baseIntensity;
    }
}
