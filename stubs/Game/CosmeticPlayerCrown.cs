// Stand-in for the game's CosmeticPlayerCrown: the point on a hat where the crown sits.
using UnityEngine;

public class CosmeticPlayerCrown : MonoBehaviour
{
    public Transform targetMain;
    public int priority;
}
