// Stand-in for the game's MenuButtonColor: a colour swatch button and the colour it stands for.
using UnityEngine;

public class MenuButtonColor : MonoBehaviour
{
    public int colorID;
}
