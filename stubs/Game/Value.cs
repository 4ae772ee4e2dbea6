// Stand-in for the game's Value: an item's or valuable's price range.
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}
