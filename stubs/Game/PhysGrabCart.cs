// Stand-in for the game's PhysGrabCart: a cart that carries objects and is steered by who pulls it.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public List<Transform> grabMesh = new List<Transform>();
    public List<PhysGrabObject> physGrabInCart = new List<PhysGrabObject>();
    public bool cartBeingPulled;
    public float cartSteerSpeed = 3f;

    public void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
    }

    public void FixedUpdate()
    {
        physGrabInCart.RemoveAll(item => item == null);
        cartBeingPulled = physGrabObject != null && physGrabObject.grabbed;
        if (cartBeingPulled) CartSteer();
    }

    public void CartSteer()
    {
        if (rb == null || physGrabObject == null || physGrabObject.playerGrabbing.Count == 0) return;
        PhysGrabber grabber = physGrabObject.playerGrabbing[0];
        Vector3 towards = grabber.transform.position - transform.position;
        towards.y = 0f;
        if (towards.sqrMagnitude > 1f)
            rb.linearVelocity = new Vector3(towards.normalized.x * cartSteerSpeed, rb.linearVelocity.y, towards.normalized.z * cartSteerSpeed);
    }
}
