// Stand-in for the game's ItemBattery: an item's charge (0-100) split into bars.
using Photon.Pun;
using UnityEngine;

public class ItemBattery : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public ItemAttributes itemAttributes;
    public BatteryVisualLogic batteryVisualLogic;
    public Transform batteryTransform;

    public float batteryLife = 100f;
    public int batteryLifeInt;
    public int batteryBars = 6;
    public int currentBars;
    public int batteryLifeCountBarsPrev;
    public float batteryDrainRate = 1f;
    public bool isCharging;
    public bool autoDrain = true;
    public bool hasBatteryVisuals = true;
    public bool isUnchargable;
    public bool onlyShowWhenItemToggleIsOn;
    public float upOffset = 0.5f;
    public Color batteryColor = Color.white;
    public Color batteryColorMedium = Color.white;
    public float overrideBatteryShowTimer;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemAttributes = GetComponent<ItemAttributes>();
    }

    public void Start()
    {
        if (batteryVisualLogic == null) batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        if (batteryVisualLogic != null) batteryVisualLogic.itemBattery = this;
        if (itemAttributes != null && StatsManager.instance != null && !string.IsNullOrEmpty(itemAttributes.instanceName)
            && StatsManager.instance.itemStatBattery.TryGetValue(itemAttributes.instanceName, out int saved))
            batteryLife = saved;
        BatteryStateInitialize();
    }

    public void Update()
    {
        if (overrideBatteryShowTimer > 0f) overrideBatteryShowTimer -= Time.deltaTime;
        batteryLife = Mathf.Clamp(batteryLife, 0f, 100f);
        batteryLifeInt = BatteryBarsGet();
        if (batteryLifeInt != batteryLifeCountBarsPrev)
        {
            batteryLifeCountBarsPrev = batteryLifeInt;
            currentBars = batteryLifeInt;
        }
    }

    public int BatteryBarsGet()
    {
        if (batteryBars <= 0) return 0;
        return Mathf.CeilToInt(batteryLife / (100f / batteryBars) - 0.001f);
    }

    public void BatteryStateInitialize()
    {
        batteryLifeInt = BatteryBarsGet();
        currentBars = batteryLifeInt;
        batteryLifeCountBarsPrev = batteryLifeInt;
    }

    public void RemoveFullBar(int _bars)
    {
        if (batteryBars <= 0) return;
        batteryLife = Mathf.Max(0f, batteryLife - _bars * (100f / batteryBars));
        batteryLifeInt = BatteryBarsGet();
        BatteryFullPercentChange(batteryLifeInt, false, false);
    }

    // Drains twice the rate over the time given; callers size their rate for this.
    public void DrainContinuous(float _rate, float _time)
    {
        batteryLife = Mathf.Max(0f, batteryLife - _rate * 2f * _time);
    }

    public void OverrideBatteryShow(float _time)
    {
        overrideBatteryShowTimer = _time;
    }

    public void BatteryFullPercentChange(int _batteryLifeInt, bool charge, bool _forceUpdate)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(BatteryFullPercentChangeRPC), RpcTarget.All, _batteryLifeInt, charge);
        else BatteryFullPercentChangeRPC(_batteryLifeInt, charge, default);
    }

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool charge, PhotonMessageInfo _info)
    {
        batteryLifeInt = _batteryLifeInt;
        currentBars = _batteryLifeInt;
        if (!SemiFunc.IsMasterClientOrSingleplayer() && batteryBars > 0)
            batteryLife = _batteryLifeInt * (100f / batteryBars);
        isCharging = charge;
        if (batteryVisualLogic != null) batteryVisualLogic.BatteryBarsUpdate(_batteryLifeInt, false);
    }
}
