// Stand-in for the game's CosmeticCustomCondition: conditions that hide or unlock a cosmetic.
using UnityEngine;

public class CosmeticCustomCondition : MonoBehaviour
{
    public enum Type
    {
        None
    }

    public Type type;
}
