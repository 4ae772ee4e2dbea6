// Stand-in for the game's RoundDirector: the level's haul goal, the extraction points and the haul so far.
using System.Collections.Generic;
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int haulGoal;
    public int haulGoalMax;
    public int currentHaul;
    public int totalHaul;
    public int extractionHaulGoal;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<ItemValuableBox> valuableBoxHaulList = new List<ItemValuableBox>();

    private bool _roundStarted;

    public void Awake()
    {
        instance = this;
    }

    // Once a run level is generated, the round starts from the value of the valuables placed in it.
    public void Update()
    {
        if (_roundStarted || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel())
            return;
        _roundStarted = true;
        extractionPointList.Clear();
        foreach (ExtractionPoint point in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            extractionPointList.Add(point.gameObject);
        float total = 0f;
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            total += valuable.dollarValueCurrent;
        StartRoundLogic(Mathf.RoundToInt(total));
    }

    public void StartRoundLogic(int value)
    {
        haulGoalMax = value;
        haulGoal = Mathf.RoundToInt(value * 0.7f);
        extractionPointsCompleted = 0;
        allExtractionPointsCompleted = false;
    }

    // Splits the remaining goal over the extraction points not yet completed, when a point takes its goal.
    public void ExtractionPointsUpdate()
    {
        int left = Mathf.Max(1, extractionPointList.Count - extractionPointsCompleted);
        extractionHaulGoal = Mathf.CeilToInt(Mathf.Max(0, haulGoal - totalHaul) / (float)left);
    }

    public void ExtractionCompleted()
    {
        extractionPointsCompleted++;
        extractionPointActive = false;
        extractionPointCurrent = null;
        allExtractionPointsCompleted = extractionPointsCompleted >= extractionPointList.Count;
        ExtractionPointsUpdate();
    }
}
