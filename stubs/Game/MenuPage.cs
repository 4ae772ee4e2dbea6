// Stand-in for the game's MenuPage: an open menu page, which page it is and the page under it.
using UnityEngine;

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public MenuPage pageUnderThisPage;

    // An opened page shows; a closed page goes.
    public void PageStateSet(bool _open)
    {
        if (_open)
            gameObject.SetActive(true);
        else
            Destroy(gameObject);
    }
}
