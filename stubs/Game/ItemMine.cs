// Stand-in for the game's ItemMine: marks a mine item.
using UnityEngine;

public class ItemMine : MonoBehaviour
{
}
