// Stand-in for the game's MenuManager: the open menu pages and closing them.
using System.Collections.Generic;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    public MenuPage currentMenuPage;
    public List<MenuPage> addedPagesOnTop = new List<MenuPage>();

    public void Awake()
    {
        instance = this;
    }

    public void PageOpen(MenuPage page)
    {
        if (page == null)
            return;
        page.pageUnderThisPage = currentMenuPage;
        page.PageStateSet(true);
        addedPagesOnTop.Add(page);
        currentMenuPage = page;
    }

    public void PageClose(MenuPageIndex menuPageIndex)
    {
        MenuPage page = addedPagesOnTop.Find(p => p != null && p.menuPageIndex == menuPageIndex);
        if (page == null)
            return;
        addedPagesOnTop.Remove(page);
        page.PageStateSet(false);
        if (currentMenuPage == page)
            currentMenuPage = page.pageUnderThisPage;
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in addedPagesOnTop)
        {
            if (page != null)
                page.PageStateSet(false);
        }
        addedPagesOnTop.Clear();
        currentMenuPage = null;
    }
}
