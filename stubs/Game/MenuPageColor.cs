// Stand-in for the game's MenuPageColor: the page choosing a colour for one cosmetic slot.
using UnityEngine;

public class MenuPageColor : MonoBehaviour
{
    public int colorKey = -1;
    public Transform colorButtonHolder;
    public MenuColorSelected menuColorSelected;
    public MenuPage menuPage;

    public void Start()
    {
        if (menuPage == null)
            menuPage = GetComponent<MenuPage>();
    }

    // The colour equipped in this page's slot, or -1.
    public int SelectedColorIDGet()
    {
        MetaManager meta = MetaManager.instance;
        if (meta == null || colorKey < 0 || colorKey >= meta.colorsEquipped.Length)
            return -1;
        return meta.colorsEquipped[colorKey];
    }
}
