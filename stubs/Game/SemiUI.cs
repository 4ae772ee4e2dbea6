// Stand-in for the game's SemiUI: the base of the HUD elements, a text that can hide and shake.
using TMPro;
using UnityEngine;

public class SemiUI : MonoBehaviour
{
    public TextMeshProUGUI uiText;
    public bool isHidden;
    public float hideTimer;
    public Vector3 originalScale = Vector3.one;
    public float SpringShakeX;
    public float SpringShakeY;

    public void Awake()
    {
        if (uiText == null) uiText = GetComponent<TextMeshProUGUI>();
        originalScale = transform.localScale;
    }

    public void Start()
    {
        SetupInstance();
    }

    protected virtual void SetupInstance()
    {
    }

    public virtual void Update()
    {
        if (hideTimer > 0f) hideTimer -= Time.deltaTime;
        isHidden = hideTimer > 0f;
    }

    public void Hide()
    {
        hideTimer = 0.1f;
    }
}
