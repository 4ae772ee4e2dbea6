// Stand-in for the game's ValuableDiscoverGraphic: one discovery marker and its kind.
using UnityEngine;

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State
    {
        Discover,
        Reminder,
        Bad
    }

    public PhysGrabObject target;
    public State state;
}
