// Stand-in for the game's MapToolController: the local player's handheld map, up or down.
using UnityEngine;

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;

    public bool Active;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        Active = SemiFunc.InputHold(InputKey.Map);
        if (Map.Instance != null) Map.Instance.Active = Active;
    }
}
