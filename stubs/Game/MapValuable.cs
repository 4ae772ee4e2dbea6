// Stand-in for the game's MapValuable: the map marker of one discovered valuable.
using UnityEngine;

public class MapValuable : MonoBehaviour
{
    public ValuableObject target;
    public Sprite spriteSmall;
    public Sprite spriteBig;
}
