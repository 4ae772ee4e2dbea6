// Stand-in for the game's MenuManager: the menu pages, opening them (Escape opens the escape page) and closing them.
using System.Collections.Generic;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    [System.Serializable]
    public class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public static MenuManager instance;

    public List<MenuPages> menuPages = new List<MenuPages>();
    public MenuPage currentMenuPage;
    public List<MenuPage> addedPagesOnTop = new List<MenuPage>();

    public void Awake()
    {
        instance = this;
    }

    // Escape opens the escape page while no page is open and the game director allows it.
    public void Update()
    {
        if (currentMenuPage == null && GameDirector.instance != null && GameDirector.instance.disableEscMenuTimer <= 0f
            && SemiFunc.InputDown(InputKey.Menu))
            PageOpen(MenuPageIndex.Escape);
    }

    // Opens a new copy of the page listed under the index.
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        MenuPages entry = menuPages.Find(p => p.menuPageIndex == menuPageIndex);
        if (entry == null)
            return null;
        MenuPage page = Instantiate(entry.menuPage, transform).GetComponent<MenuPage>();
        PageOpen(page);
        return page;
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
