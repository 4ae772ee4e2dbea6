// Stand-in for the game's LobbyMenuOpen: opens the lobby menu page once the menu is ready.
using UnityEngine;

public class LobbyMenuOpen : MonoBehaviour
{
    public MenuPage lobbyPage;

    private bool _opened;

    public void Update()
    {
        if (_opened || MenuManager.instance == null || lobbyPage == null)
            return;
        MenuManager.instance.PageOpen(lobbyPage);
        _opened = true;
    }
}
