// Stand-in for the game's ValuableDiscoverCustom: an object that can be discovered like a valuable.
using UnityEngine;

public class ValuableDiscoverCustom : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool discovered;

    public void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void Discover()
    {
        if (discovered) return;
        discovered = true;
        if (ValuableDiscover.instance != null) ValuableDiscover.instance.New(physGrabObject, ValuableDiscoverGraphic.State.Discover);
    }
}
