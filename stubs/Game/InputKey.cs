// Stand-in for the game's InputKey: the actions a key can be bound to.
public enum InputKey
{
    Interact,
    MouseRight,
    Sprint,
    Jump,
    Inventory1,
    Inventory2,
    Inventory3,
    Map,
    Menu,
    Grab
}
