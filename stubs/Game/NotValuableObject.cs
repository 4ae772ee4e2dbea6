// Stand-in for the game's NotValuableObject: a breakable non-valuable item that loses health on impacts.
using UnityEngine;

public class NotValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool hasHealth = true;
    public int healthMax = 100;
    public int healthCurrent = 100;
    public int healthLossOnBreakLight = 10;
    public int healthLossOnBreakMedium = 20;
    public int healthLossOnBreakHeavy = 50;

    public void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        healthCurrent = healthMax;
    }

    public void Impact(PhysGrabObjectImpactDetector.ImpactState _impactState)
    {
        if (!hasHealth) return;
        int loss = _impactState == PhysGrabObjectImpactDetector.ImpactState.Heavy ? healthLossOnBreakHeavy
            : _impactState == PhysGrabObjectImpactDetector.ImpactState.Medium ? healthLossOnBreakMedium
            : _impactState == PhysGrabObjectImpactDetector.ImpactState.Light ? healthLossOnBreakLight : 0;
        healthCurrent -= loss;
        if (healthCurrent > 0) return;
        PhysGrabObjectImpactDetector detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null) detector.DestroyObject(true, false);
        else Destroy(gameObject);
    }
}
