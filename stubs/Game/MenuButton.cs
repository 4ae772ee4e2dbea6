// Stand-in for the game's MenuButton: a menu button's label, colours and size.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MenuButton : MonoBehaviour
{
    public TextMeshProUGUI buttonText;
    public string buttonTextString;
    public RectTransform rectTransform;
    public Selectable menuSelectableElement;
    public MenuButtonPopUp menuButtonPopUp;
    public Color colorNormal = Color.gray;
    public Color colorHover = Color.white;
    public bool disabled;
    public bool originalAutoSizing = true;
    public float originalFontSize = 24f;
    public Vector3 originalButtonPosition;

    public void Awake()
    {
        if (rectTransform == null)
            rectTransform = transform as RectTransform;
        if (buttonText == null)
            buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (menuSelectableElement == null)
            menuSelectableElement = GetComponent<Selectable>();
        originalButtonPosition = transform.localPosition;
    }

    // Sizes the button to its label: about half the font size per character, one font size high.
    public void ResizeToText()
    {
        if (rectTransform == null)
            return;
        string text = buttonText != null ? buttonText.text : buttonTextString;
        float width = (text ?? "").Length * originalFontSize * 0.5f;
        rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
    }
}
