// Stand-in for the game's CameraOverlay: the camera that draws the HUD overlay.
using UnityEngine;

public class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;

    public Camera overlayCamera;

    public void Awake()
    {
        instance = this;
        if (overlayCamera == null) overlayCamera = GetComponent<Camera>();
    }
}
