// Stand-in for the game's box checker of a valuable box: finds grabbable objects inside a box at set intervals.
using System.Collections.Generic;
using UnityEngine;

public class ValuableBoxChecker : MonoBehaviour
{
    public class LayerCheck
    {
        public LayerMask layerMask;
        public float checkInterval = 0.25f;
        public float checkTimer;
    }

    public bool checkForValuableTypes = true;
    public Vector3 halfExtents = new Vector3(0.5f, 0.5f, 0.5f);
    public List<LayerCheck> layerMasksToCheck = new List<LayerCheck> { new LayerCheck() };

    // Answers the objects inside the box for every check whose interval has run out, or null.
    public List<PhysGrabObject> CheckDue()
    {
        List<PhysGrabObject> found = null;
        foreach (LayerCheck check in layerMasksToCheck)
        {
            check.checkTimer -= Time.deltaTime;
            if (check.checkTimer > 0f) continue;
            check.checkTimer = check.checkInterval;
            found = found ?? new List<PhysGrabObject>();
            foreach (Collider collider in Physics.OverlapBox(transform.position, halfExtents, transform.rotation))
            {
                PhysGrabObject target = collider.GetComponentInParent<PhysGrabObject>();
                if (target == null || found.Contains(target)) continue;
                if (checkForValuableTypes && target.GetComponent<ValuableObject>() == null) continue;
                found.Add(target);
            }
        }
        return found;
    }
}
