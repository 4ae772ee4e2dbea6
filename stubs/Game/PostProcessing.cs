// Stand-in for the game's PostProcessing: timed overrides of the vignette, contrast and saturation, highest priority first.
using UnityEngine;

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    public Color vignetteColor = Color.black;
    public float vignetteIntensity;
    public float vignetteSmoothness;
    public float contrast;
    public float saturation;

    private float _vignetteTimer;
    private int _vignettePriority;
    private float _contrastTimer;
    private int _contrastPriority;
    private float _saturationTimer;
    private int _saturationPriority;

    public void Awake()
    {
        Instance = this;
    }

    // An override lasts its time; when it runs out the value goes back to neutral.
    public void Update()
    {
        float dt = Time.deltaTime;
        if (_vignetteTimer > 0f && (_vignetteTimer -= dt) <= 0f)
        {
            vignetteIntensity = 0f;
            _vignettePriority = 0;
        }
        if (_contrastTimer > 0f && (_contrastTimer -= dt) <= 0f)
        {
            contrast = 0f;
            _contrastPriority = 0;
        }
        if (_saturationTimer > 0f && (_saturationTimer -= dt) <= 0f)
        {
            saturation = 0f;
            _saturationPriority = 0;
        }
    }

    public void VignetteOverride(Color _color, float _intensity, float _smoothness, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority = 0)
    {
        if (_vignetteTimer > 0f && _priority < _vignettePriority)
            return;
        vignetteColor = _color;
        vignetteIntensity = _intensity;
        vignetteSmoothness = _smoothness;
        _vignetteTimer = _time;
        _vignettePriority = _priority;
    }

    public void ContrastOverride(float _amount, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority = 0)
    {
        if (_contrastTimer > 0f && _priority < _contrastPriority)
            return;
        contrast = _amount;
        _contrastTimer = _time;
        _contrastPriority = _priority;
    }

    public void SaturationOverride(float _amount, float _speedIn, float _speedOut, float _time, GameObject _obj, int _priority = 0)
    {
        if (_saturationTimer > 0f && _priority < _saturationPriority)
            return;
        saturation = _amount;
        _saturationTimer = _time;
        _saturationPriority = _priority;
    }
}
