// Stand-in for the game's LevelUI: the HUD heading with the level name, task counter and moon.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelUI : SemiUI
{
    public static LevelUI instance;

    public TextMeshProUGUI textNumber;
    public GameObject objectMoon;
    public TextMeshProUGUI textMoon;
    public RawImage iconMoon;
    public Transform transformOffset;
    public bool fetch = true;
    public int moonLevel = -1;

    protected override void SetupInstance()
    {
        instance = this;
    }

    public override void Update()
    {
        base.Update();
        if (!fetch) return;
        RunManager run = RunManager.instance;
        if (run == null || run.levelCurrent == null) return;
        if (uiText != null) uiText.text = run.levelCurrent.NarrativeName;
        fetch = false;
    }
}
