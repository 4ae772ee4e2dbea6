// Stand-in for the game's MenuPageEsc: the escape menu page and its quit button.
using UnityEngine;

public class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;

    public MenuButton quitButton;

    public void Awake()
    {
        instance = this;
    }
}
