// Stand-in for the game's RunManagerPUN: tells the other players which level the run changed to.
using Photon.Pun;

public class RunManagerPUN : MonoBehaviourPun
{
    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        RunManager run = RunManager.instance;
        if (run == null)
            return;
        run.levelsCompleted = _levelsCompleted;
        run.allPlayersDead = _gameOver;
        foreach (Level level in run.levels)
        {
            if (level != null && level.name == _levelName)
                run.levelCurrent = level;
        }
        foreach (Level level in new[] { run.levelLobby, run.levelLobbyMenu, run.levelMainMenu, run.levelTutorial, run.levelRecording })
        {
            if (level != null && level.name == _levelName)
                run.levelCurrent = level;
        }
        foreach (Level level in run.levelShop)
        {
            if (level != null && level.name == _levelName)
                run.levelCurrent = level;
        }
        foreach (Level level in run.levelArena)
        {
            if (level != null && level.name == _levelName)
                run.levelCurrent = level;
        }
        run.levelIsShop = SemiFunc.IsLevelShop(run.levelCurrent);
    }
}
