// Stand-in for the game's PlayerVoiceChat: a player's voice, its loudness and pitch override.
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;

    public PlayerAvatar playerAvatar;
    public AudioLowPassLogic lowPassLogic;
    public AudioLowPassLogic lowPassLogicTTS;
    public bool isTalking;
    public float clipLoudness;

    public bool overridePitchIsActive;
    public float overridePitchMultiplierTarget = 1f;
    public float overridePitchMultiplier = 1f;
    public float overridePitchSpeedIn;
    public float overridePitchSpeedOut;
    public float overridePitchTimer;

    public void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    public void Start()
    {
        if (playerAvatar != null && playerAvatar.isLocal) instance = this;
        if (playerAvatar != null) playerAvatar.voiceChat = this;
    }

    public void Update()
    {
        isTalking = clipLoudness > 0.005f;
    }

    public void FixedUpdate()
    {
        if (overridePitchTimer > 0f)
        {
            overridePitchTimer -= Time.fixedDeltaTime;
            overridePitchMultiplier = Mathf.Lerp(overridePitchMultiplier, overridePitchMultiplierTarget, Time.fixedDeltaTime / Mathf.Max(0.01f, overridePitchSpeedIn));
        }
        else
        {
            overridePitchIsActive = false;
            overridePitchMultiplier = Mathf.Lerp(overridePitchMultiplier, 1f, Time.fixedDeltaTime / Mathf.Max(0.01f, overridePitchSpeedOut));
        }
    }

    public void OverridePitch(float _multiplier, float _timeIn, float _timeOut, float _overrideTimer, float _pitchOscillation, float _pitchOscillationSpeed)
    {
        overridePitchIsActive = true;
        overridePitchMultiplierTarget = _multiplier;
        overridePitchSpeedIn = _timeIn;
        overridePitchSpeedOut = _timeOut;
        overridePitchTimer = _overrideTimer;
    }
}
