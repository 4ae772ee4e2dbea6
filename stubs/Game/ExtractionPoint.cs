// Stand-in for the game's ExtractionPoint: an extraction point's states, the haul inside it and its payout.
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Success,
        Surplus,
        TaxReturn,
        Complete
    }

    public State currentState = State.Idle;
    public int haulCurrent;
    public int haulExtracted;
    public bool isShop;

    // Counts the valuables inside that join the haul list while active; at the goal it extracts them and pays out.
    public void Update()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null || !SemiFunc.IsMasterClientOrSingleplayer() || currentState != State.Active)
            return;
        if (isShop)
        {
            ShopBuy();
            return;
        }

        round.dollarHaulList.Clear();
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (valuable.roomVolumeCheck != null && valuable.roomVolumeCheck.inExtractionPoint)
                valuable.AddToDollarHaulList();
        }
        haulCurrent = 0;
        foreach (GameObject listed in round.dollarHaulList)
            haulCurrent += Mathf.RoundToInt(listed.GetComponent<ValuableObject>().dollarValueCurrent);
        round.currentHaul = haulCurrent;

        if (haulCurrent < round.extractionHaulGoal)
            return;
        StateSet(State.Success);
        DestroyAllPhysObjectsInHaulList();
        if (haulExtracted > round.extractionHaulGoal)
            StateSet(State.TaxReturn);
        StateSet(State.Complete);
    }

    public void StateSet(State newState)
    {
        currentState = newState;
        RoundDirector round = RoundDirector.instance;
        switch (newState)
        {
            case State.Active:
                haulExtracted = 0;
                if (round != null && !isShop)
                {
                    round.extractionPointActive = true;
                    round.extractionPointCurrent = this;
                    round.ExtractionPointsUpdate();
                }
                break;
            case State.TaxReturn:
                StateTaxReturn();
                break;
            case State.Complete:
                StateComplete();
                break;
        }
    }

    // The shop's point buys its shopping list when the run's money covers it, and waits again.
    public void ShopBuy()
    {
        ShopManager shop = ShopManager.instance;
        int cost = 0;
        foreach (ItemAttributes item in shop.shoppingList)
            cost += item.value;
        if (cost <= SemiFunc.StatGetRunCurrency())
        {
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - cost);
            foreach (ItemAttributes item in shop.shoppingList)
            {
                StatsManager.instance.ItemPurchase(item.item.name);
                Destroy(item.gameObject);
            }
            shop.shoppingList.Clear();
        }
        StateSet(State.Idle);
    }

    // Pays the goal's share of the haul into the run currency (in thousands) and closes the point.
    public void StateComplete()
    {
        RoundDirector round = RoundDirector.instance;
        int goal = round != null ? round.extractionHaulGoal : haulExtracted;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Mathf.Min(haulExtracted, goal) / 1000);
        if (round != null)
        {
            round.currentHaul = 0;
            round.ExtractionCompleted();
        }
    }

    // Pays what the haul brought in above the goal.
    public void StateTaxReturn()
    {
        RoundDirector round = RoundDirector.instance;
        int goal = round != null ? round.extractionHaulGoal : haulExtracted;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Mathf.Max(0, haulExtracted - goal) / 1000);
    }

    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null || round.dollarHaulList.Count == 0)
            return;
        GameObject first = round.dollarHaulList[0];
        round.dollarHaulList.RemoveAt(0);
        if (first == null)
            return;
        ValuableObject valuable = first.GetComponent<ValuableObject>();
        int value = valuable != null ? Mathf.RoundToInt(valuable.dollarValueCurrent) : 0;
        round.totalHaul += value;
        haulExtracted += value;
        Destroy(first);
    }

    public void DestroyAllPhysObjectsInHaulList()
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null)
            return;
        while (round.dollarHaulList.Count > 0)
            DestroyTheFirstPhysObjectsInHaulList();
        foreach (ItemValuableBox box in round.valuableBoxHaulList)
        {
            if (box == null)
                continue;
            int value = Mathf.RoundToInt(box.ExtractionValue);
            round.totalHaul += value;
            haulExtracted += value;
            box.OnExtracted();
        }
        round.valuableBoxHaulList.Clear();
    }
}
