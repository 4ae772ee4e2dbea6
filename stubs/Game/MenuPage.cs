// Stand-in for the game's MenuPage: an open menu page, which page it is and the page under it.
using UnityEngine;

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public MenuPage pageUnderThisPage;

    public void PageStateSet(bool _open)
    {
        gameObject.SetActive(_open);
    }
}
