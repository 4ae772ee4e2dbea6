// Stand-in for the game's CameraZoom: eases the player camera's field of view, with timed overrides.
using UnityEngine;

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    public PlayerController PlayerController;
    public Camera cam;
    public float playerZoomDefault = 70f;
    public float zoomPrev = 70f;
    public float zoomNew = 70f;
    public float zoomLerp = 1f;
    public float zoomCurrent = 70f;

    public bool OverrideActive;
    public float OverrideZoom;
    public float OverrideZoomTimer;
    public float OverrideZoomSpeedIn = 1f;
    public float OverrideZoomSpeedOut = 1f;
    public int OverrideZoomPriority;
    public GameObject OverrideZoomObject;

    public void Awake()
    {
        Instance = this;
        cam = GetComponent<Camera>();
    }

    public void Start()
    {
        if (PlayerController == null) PlayerController = PlayerController.instance;
        zoomPrev = zoomNew = zoomCurrent = playerZoomDefault;
    }

    public void Update()
    {
        if (OverrideZoomTimer > 0f)
        {
            OverrideZoomTimer -= Time.deltaTime;
            if (!OverrideActive || zoomNew != OverrideZoom) ZoomTo(OverrideZoom);
            OverrideActive = true;
            zoomLerp = Mathf.Min(1f, zoomLerp + Time.deltaTime * OverrideZoomSpeedIn);
        }
        else
        {
            if (OverrideActive) ZoomTo(playerZoomDefault);
            OverrideActive = false;
            OverrideZoomPriority = 0;
            zoomLerp = Mathf.Min(1f, zoomLerp + Time.deltaTime * OverrideZoomSpeedOut);
        }
        zoomCurrent = Mathf.Lerp(zoomPrev, zoomNew, zoomLerp);
        if (cam != null) cam.fieldOfView = zoomCurrent;
    }

    private void ZoomTo(float zoom)
    {
        zoomPrev = zoomCurrent;
        zoomNew = zoom;
        zoomLerp = 0f;
    }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (OverrideZoomTimer > 0f && priority < OverrideZoomPriority) return;
        OverrideZoom = zoom;
        OverrideZoomTimer = time;
        OverrideZoomSpeedIn = speedIn;
        OverrideZoomSpeedOut = speedOut;
        OverrideZoomObject = obj;
        OverrideZoomPriority = priority;
    }
}
