// Stand-in for the game's MenuPageIndex: the menu pages that can be opened.
public enum MenuPageIndex
{
    Main,
    Escape,
    Settings,
    Lobby,
    Color,
    Cosmetics
}
