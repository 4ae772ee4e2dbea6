// Stand-in for the game's EnemyFloaterHalloweenState: the floater's Halloween form and the spawn data that selects it.
using UnityEngine;

public class EnemyFloaterHalloweenState : MonoBehaviour
{
    public bool halloween;

    // Instantiation data for a spawned enemy: a floater is told whether to take its Halloween form;
    // any other prefab gets none.
    public static object[] SpawnData(PrefabRef prefabRef)
    {
        bool floater = prefabRef != null && prefabRef.Prefab != null
            && prefabRef.Prefab.GetComponentInChildren<EnemyFloaterHalloweenState>(true) != null;
        return floater ? new object[] { SemiFunc.GameEventIsHalloween() } : null;
    }
}
