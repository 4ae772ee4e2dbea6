// Stand-in for the game's RunManager: the run's levels, the current level, moons and level changes.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType
    {
        Normal,
        RunLevel,
        Tutorial,
        LobbyMenu,
        MainMenu,
        Shop,
        Lobby,
        Recording,
        Arena
    }

    public static RunManager instance;

    public RunManagerPUN runManagerPUN;

    public List<Level> levels = new List<Level>();
    public List<Level> levelShop = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public Level levelLobby;
    public Level levelLobbyMenu;
    public Level levelMainMenu;
    public Level levelTutorial;
    public Level levelRecording;

    public Level levelCurrent;
    public Level levelPrevious;
    private Level previousRunLevel;
    public bool levelIsShop;

    public int levelsCompleted;
    public int saveLevel;
    public int loadLevel;
    public bool restarting;
    public bool allPlayersDead;

    public List<Moon> moons = new List<Moon>();
    public int moonLevel;

    public void Awake()
    {
        instance = this;
        moonLevel = CalculateMoonLevel(levelsCompleted);
    }

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        levelPrevious = levelCurrent;
        allPlayersDead = _levelFailed;
        if (_completedLevel)
            levelsCompleted++;

        switch (_changeLevelType)
        {
            case ChangeLevelType.RunLevel:
                SetRunLevel();
                break;
            case ChangeLevelType.LobbyMenu:
                levelCurrent = levelLobbyMenu;
                break;
            case ChangeLevelType.MainMenu:
                levelCurrent = levelMainMenu;
                break;
            case ChangeLevelType.Tutorial:
                levelCurrent = levelTutorial;
                break;
            case ChangeLevelType.Lobby:
                levelCurrent = levelLobby;
                break;
            case ChangeLevelType.Recording:
                levelCurrent = levelRecording;
                break;
            case ChangeLevelType.Shop:
                levelCurrent = levelShop.Count > 0 ? levelShop[0] : levelCurrent;
                break;
            case ChangeLevelType.Arena:
                levelCurrent = levelArena.Count > 0 ? levelArena[0] : levelCurrent;
                break;
            default:
                if (_levelFailed)
                    levelCurrent = levelArena.Count > 0 ? levelArena[0] : levelLobbyMenu;
                else if (_completedLevel && levels.Contains(levelCurrent) && levelShop.Count > 0)
                    levelCurrent = levelShop[0];
                else if (_completedLevel)
                    SetRunLevel();
                break;
        }

        levelIsShop = SemiFunc.IsLevelShop(levelCurrent);
        moonLevel = CalculateMoonLevel(levelsCompleted);
        // With the new level known, the save of a lost run is deleted.
        if (DataDirector.instance != null)
            DataDirector.instance.SaveDeleteCheck(false);
        if (SemiFunc.IsMasterClient() && runManagerPUN != null && levelCurrent != null)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, levelCurrent.name, levelsCompleted, allPlayersDead);
        // Each player's health is kept for the next level.
        if (StatsManager.instance != null)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player != null && player.playerHealth != null)
                    StatsManager.instance.SetPlayerHealth(player.steamID, player.playerHealth.health);
            }
        }
        // The level scene loads again and its generator builds the current level.
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public void SetRunLevel()
    {
        if (levels.Contains(levelCurrent))
            previousRunLevel = levelCurrent;
        var pool = new List<Level>();
        foreach (Level level in levels)
        {
            if (level != null && level != previousRunLevel)
                pool.Add(level);
        }
        if (pool.Count == 0)
            pool.AddRange(levels);
        if (pool.Count > 0)
            levelCurrent = pool[Random.Range(0, pool.Count)];
    }

    public int CalculateMoonLevel(int _levelsCompleted)
    {
        return Mathf.Clamp(_levelsCompleted / 5, 0, moons.Count);
    }

    public string MoonGetName(int _moonIndex)
    {
        Moon moon = MoonGet(_moonIndex);
        return moon != null ? moon.moonName : "";
    }

    public Texture MoonGetIcon(int _moonIndex)
    {
        Moon moon = MoonGet(_moonIndex);
        return moon != null ? moon.moonIcon : null;
    }

    public List<Moon.MoonAttribute> MoonGetAttributes(int _moonIndex)
    {
        Moon moon = MoonGet(_moonIndex);
        return moon != null ? moon.moonAttributes : new List<Moon.MoonAttribute>();
    }

    // Moon 0 is none; moon 1 is the first of the list.
    private Moon MoonGet(int _moonIndex)
    {
        if (_moonIndex < 1 || _moonIndex > moons.Count)
            return null;
        return moons[_moonIndex - 1];
    }
}
