// Stand-in for the game's EnemyVision: which players an enemy has seen, and the event raised when it sees one.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public Transform VisionTransform;
    public float VisionDistance = 20f;
    public float VisionDistanceClose = 5f;
    public float VisionDistanceCloseCrouch = 2f;
    public float DisableTimer;

    // By player view id: whether the player is seen now, and how many times it was seen.
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();

    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    public int onVisionTriggeredID;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponent<Enemy>();
        if (VisionTransform == null)
            VisionTransform = transform;
    }

    public void Start()
    {
        StartCoroutine(Vision());
    }

    // Looks for every player twice a second and triggers on those in range and in sight;
    // crouching players are seen only closer, crawling ones closer still.
    public System.Collections.IEnumerator Vision()
    {
        while (true)
        {
            if (DisableTimer > 0f)
                DisableTimer -= 0.5f;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null || player.photonView == null)
                    continue;
                int id = player.photonView.ViewID;
                if (!VisionTriggered.ContainsKey(id))
                    VisionTriggered[id] = false;
                if (!VisionsTriggered.ContainsKey(id))
                    VisionsTriggered[id] = 0;
                float range = player.isCrawling ? VisionDistanceCloseCrouch
                    : player.isCrouching ? VisionDistanceClose
                    : VisionDistance;
                Vector3 eye = VisionTransform.position;
                Vector3 target = player.transform.position + Vector3.up;
                bool seen = DisableTimer <= 0f && !player.isDisabled
                    && Vector3.Distance(eye, target) <= range
                    && !Obstructed(eye, target, player);
                if (seen)
                    VisionTrigger(id, player, false, false);
                else
                    VisionTriggered[id] = false;
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    // Whether anything but the player's own colliders stands between the eye and the player.
    private bool Obstructed(Vector3 eye, Vector3 target, PlayerAvatar player)
    {
        Vector3 line = target - eye;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, line, line.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != player)
                return true;
        }
        return false;
    }

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        VisionTriggered[playerID] = true;
        VisionsTriggered[playerID] = VisionsTriggered.TryGetValue(playerID, out int count) ? count + 1 : 1;
        onVisionTriggeredID = playerID;
        onVisionTriggeredPlayer = player;
        onVisionTriggered.Invoke();
    }
}
