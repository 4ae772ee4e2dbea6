// Stand-in for the game's ItemValuableBox: a box that absorbs valuables found inside it and holds their value.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ItemValuableBox : MonoBehaviour
{
    public enum State
    {
        Idle,
        Filling,
        On,
        Full,
        Open,
        Extracted
    }

    public PhotonView photonView;
    public ValuableBoxChecker boxChecker;
    public State currentState;
    public float CurrentValue;
    public float ExtractionValue;
    public float valueLimit = 10000f;
    public ValuableVolume.Type typeLimit = ValuableVolume.Type.Big;
    public List<PhysGrabObject> validObjectsInBox = new List<PhysGrabObject>();
    public List<PhysGrabObject> activeAbsorptions = new List<PhysGrabObject>();

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (boxChecker == null) boxChecker = GetComponentInChildren<ValuableBoxChecker>(true);
    }

    public void Update()
    {
        activeAbsorptions.RemoveAll(target => target == null || !target.gameObject.activeSelf);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || boxChecker == null || (int)currentState > (int)State.Full) return;
        List<PhysGrabObject> found = boxChecker.CheckDue();
        if (found != null && found.Count > 0) OnObjectsFound(found);
    }

    public void OnObjectsFound(List<PhysGrabObject> foundObjects)
    {
        foreach (PhysGrabObject target in foundObjects)
        {
            if (target == null || target.dead || validObjectsInBox.Contains(target)) continue;
            ValuableObject valuable = target.GetComponent<ValuableObject>();
            if (valuable == null || valuable.volumeType > typeLimit) continue;
            if (CurrentValue + valuable.dollarValueCurrent > valueLimit)
            {
                currentState = State.Full;
                continue;
            }
            validObjectsInBox.Add(target);
            currentState = State.Filling;
            StartAbsorbLocal(target);
        }
    }

    public void StartAbsorbLocal(PhysGrabObject target)
    {
        activeAbsorptions.Add(target);
        ValuableObject valuable = target.GetComponent<ValuableObject>();
        if (valuable != null) UpdateValue(CurrentValue + valuable.dollarValueCurrent);
        target.gameObject.SetActive(false);
        currentState = State.On;
    }

    public void UpdateValue(float newValue)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(UpdateValueRPC), RpcTarget.All, newValue);
        else UpdateValueRPC(newValue);
    }

    [PunRPC]
    public void UpdateValueRPC(float newValue)
    {
        CurrentValue = newValue;
    }

    public void StateOpen()
    {
        currentState = State.Open;
        foreach (PhysGrabObject target in validObjectsInBox)
            if (target != null) target.gameObject.SetActive(true);
        validObjectsInBox.Clear();
        activeAbsorptions.Clear();
        UpdateValue(0f);
    }

    public void OnExtracted()
    {
        ExtractionValue = CurrentValue;
        currentState = State.Extracted;
    }
}
