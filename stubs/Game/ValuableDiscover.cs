// Stand-in for the game's ValuableDiscover: shows the discovery marker over newly found valuables.
using System.Collections.Generic;
using UnityEngine;

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;

    public List<ValuableDiscoverGraphic> graphics = new List<ValuableDiscoverGraphic>();

    public void Awake()
    {
        instance = this;
    }

    public void New(PhysGrabObject _target, ValuableDiscoverGraphic.State _state)
    {
        GameObject holder = new GameObject("Valuable Discover Graphic");
        holder.transform.SetParent(transform, false);
        ValuableDiscoverGraphic graphic = holder.AddComponent<ValuableDiscoverGraphic>();
        graphic.target = _target;
        graphic.state = _state;
        graphics.Add(graphic);
    }
}
