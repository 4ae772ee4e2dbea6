// Stand-in for the game's CameraPosition: keeps the camera at the player's eye, unless overridden.
using UnityEngine;

public class CameraPosition : MonoBehaviour
{
    public Transform playerTransform;
    public Vector3 playerOffset = new Vector3(0f, 1.5f, 0f);
    public bool overridePositionActive;
    public float overridePositionTimer;
    public Vector3 overridePosition;

    public void Update()
    {
        if (overridePositionTimer > 0f)
        {
            overridePositionTimer -= Time.deltaTime;
            overridePositionActive = true;
            transform.position = overridePosition;
            return;
        }
        overridePositionActive = false;
        if (playerTransform == null && PlayerAvatar.instance != null) playerTransform = PlayerAvatar.instance.transform;
        if (playerTransform != null) transform.position = playerTransform.position + playerOffset;
    }

    public void OverridePosition(Vector3 _position, float _time)
    {
        overridePosition = _position;
        overridePositionTimer = _time;
    }
}
