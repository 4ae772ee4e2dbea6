// Stand-in for the game's CurrencyUI: the HUD line with the run's money.
using UnityEngine;

public class CurrencyUI : SemiUI
{
    public static CurrencyUI instance;

    public int currentCurrency;

    protected override void SetupInstance()
    {
        instance = this;
    }

    public void FetchCurrency()
    {
        currentCurrency = SemiFunc.StatGetRunCurrency();
        if (uiText != null) uiText.text = "$" + currentCurrency + "K";
    }
}
