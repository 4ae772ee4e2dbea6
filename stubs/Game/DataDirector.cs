// Stand-in for the game's DataDirector: player settings and the check that deletes a lost run's save.
using System.Collections.Generic;
using UnityEngine;

public class DataDirector : MonoBehaviour
{
    public enum Setting
    {
        RunsPlayed,
        MasterVolume,
        MusicVolume,
        SfxVolume
    }

    public static DataDirector instance;

    public string photonVersion = "1";

    public Dictionary<Setting, int> settings = new Dictionary<Setting, int>();

    public void Awake()
    {
        instance = this;
    }

    public int SettingValueFetch(Setting setting)
    {
        return settings.TryGetValue(setting, out int value) ? value : 0;
    }

    public string PhotonVersionGet()
    {
        return photonVersion;
    }

    // Deletes the current save when the run is lost: an arena, every player dead on a run level,
    // or leaving before any level was completed.
    public void SaveDeleteCheck(bool _leaveGame)
    {
        RunManager run = RunManager.instance;
        if (run == null || StatsManager.instance == null)
            return;
        Level previous = run.levelPrevious;
        if (previous == run.levelTutorial || previous == run.levelMainMenu || previous == run.levelRecording)
            return;
        bool delete = SemiFunc.RunIsArena()
            || (run.allPlayersDead && previous != run.levelLobbyMenu && previous != run.levelLobby && !SemiFunc.IsLevelShop(previous))
            || (_leaveGame && run.levelsCompleted == 0);
        if (delete)
            SemiFunc.SaveFileDelete(StatsManager.instance.saveFileCurrent);
    }
}
