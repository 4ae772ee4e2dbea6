// Stand-in for the game's MenuButtonPopUp: marks a menu button that opens a confirmation pop-up.
using UnityEngine;

public class MenuButtonPopUp : MonoBehaviour
{
}
