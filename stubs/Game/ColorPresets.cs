// Stand-in for the game's ColorPresets: an item's main, light and dark colours.
using UnityEngine;

public class ColorPresets : ScriptableObject
{
    public Color colorMain = Color.white;
    public Color colorLight = Color.white;
    public Color colorDark = Color.gray;

    public Color GetColorMain()
    {
        return colorMain;
    }

    public Color GetColorLight()
    {
        return colorLight;
    }

    public Color GetColorDark()
    {
        return colorDark;
    }
}
