// Stand-in for the game's ValuableObject: a valuable's dollar value, presets and discovery.
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    public ValuableVolume.Type volumeType = ValuableVolume.Type.Small;
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public ValuableDebugMeshes debugValuableMeshes;

    public float dollarValueOriginal = 100f;
    public float dollarValueCurrent = 100f;
    public bool dollarValueSet;
    public int dollarValueOverride;
    public bool discovered;
    public bool inStartRoom;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    public void Start()
    {
        if (ValuableDirector.instance != null && !ValuableDirector.instance.valuableList.Contains(this))
            ValuableDirector.instance.valuableList.Add(this);
        if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    public void OnDestroy()
    {
        if (ValuableDirector.instance != null) ValuableDirector.instance.valuableList.Remove(this);
    }

    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        if (dollarValueOverride != 0) dollarValueOriginal = dollarValueOverride;
        else if (valuePreset != null) dollarValueOriginal = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax) / 100f) * 100f;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(DollarValueSetRPC), RpcTarget.Others, dollarValueCurrent);
    }

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    public void Discover(ValuableDiscoverGraphic.State _state)
    {
        if (discovered) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(DiscoverRPC), RpcTarget.All);
        else DiscoverRPC();
        if (ValuableDiscover.instance != null) ValuableDiscover.instance.New(physGrabObject, _state);
    }

    [PunRPC]
    public void DiscoverRPC()
    {
        discovered = true;
        if (Map.Instance != null) Map.Instance.AddValuable(this);
    }

    public void AddToDollarHaulList()
    {
        if (RoundDirector.instance != null && !RoundDirector.instance.dollarHaulList.Contains(gameObject))
            RoundDirector.instance.dollarHaulList.Add(gameObject);
    }
}
