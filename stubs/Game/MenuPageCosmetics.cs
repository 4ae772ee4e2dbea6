// Stand-in for the game's MenuPageCosmetics: the cosmetics page and whether its choices need saving.
using UnityEngine;

public class MenuPageCosmetics : MonoBehaviour
{
    public bool shouldSave;
}
