// Stand-in for the game's EnemyValuable: marks a valuable as a soul dropped by an enemy, which explodes when it breaks.
using UnityEngine;

public class EnemyValuable : MonoBehaviour
{
    public GameObject explosionPrefab;

    public void Start()
    {
        PhysGrabObjectImpactDetector detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null)
            detector.onDestroy.AddListener(Explode);
    }

    // The soul's blast, where it broke.
    public void Explode()
    {
        if (explosionPrefab != null)
            Instantiate(explosionPrefab, transform.position, Quaternion.identity);
    }
}
