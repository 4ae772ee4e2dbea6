// Stand-in for the game's SemiFunc: static helpers answering from the run, the players, the enemies and Photon.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType
    {
        drone,
        orb,
        cart,
        item_upgrade,
        player_upgrade,
        power_crystal,
        grenade,
        melee,
        healthPack,
        gun,
        tracker,
        mine,
        pocket_cart,
        tool,
        cart_cannon,
        cart_laser,
        launcher
    }

    public enum itemVolume
    {
        small,
        medium,
        large,
        large_wide,
        large_high,
        large_plus,
        upgrade,
        healthPack
    }

    public enum itemSecretShopType
    {
        none,
        shop_attic
    }

    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary
    }

    public enum CosmeticType
    {
        MainColour,
        Hat,
        Head,
        HeadBottom,
        Hair,
        Ears,
        FaceTop,
        FaceSide,
        FaceBottom,
        Glasses,
        Mask,
        BodyTop,
        BodyBottom,
        ArmLeft,
        ArmRight,
        LegLeft,
        LegRight,
        Special
    }

    // --- network ---

    public static bool IsMultiplayer()
    {
        return GameManager.Multiplayer();
    }

    public static bool IsMasterClient()
    {
        return IsMultiplayer() && PhotonNetwork.IsMasterClient;
    }

    public static bool IsNotMasterClient()
    {
        return IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    }

    public static bool MasterOnlyRPC(PhotonMessageInfo _info)
    {
        return !IsMultiplayer() || _info.Sender == PhotonNetwork.MasterClient;
    }

    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView)
    {
        if (!IsMultiplayer())
            return true;
        return _info.Sender == PhotonNetwork.MasterClient || (_photonView != null && _info.Sender == _photonView.Owner);
    }

    // --- run ---

    public static bool IsLevelShop(Level _level)
    {
        return _level != null && RunManager.instance != null && RunManager.instance.levelShop.Contains(_level);
    }

    public static bool RunIsLevel()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levels.Contains(run.levelCurrent);
    }

    public static bool RunIsShop()
    {
        RunManager run = RunManager.instance;
        return run != null && IsLevelShop(run.levelCurrent);
    }

    public static bool RunIsArena()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelArena.Contains(run.levelCurrent);
    }

    public static bool RunIsLobby()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent == run.levelLobby;
    }

    public static bool RunIsLobbyMenu()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent == run.levelLobbyMenu;
    }

    public static bool MenuLevel()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null
            && (run.levelCurrent == run.levelMainMenu || run.levelCurrent == run.levelLobbyMenu);
    }

    public static int MoonLevel()
    {
        return RunManager.instance != null ? RunManager.instance.moonLevel : 0;
    }

    // Ramps from 0 to 1 over the run: the second tier after 5 completed levels, the third after 10.
    public static float RunGetDifficultyMultiplier2()
    {
        return RunManager.instance != null ? Mathf.Clamp01((RunManager.instance.levelsCompleted - 5) / 5f) : 0f;
    }

    public static float RunGetDifficultyMultiplier3()
    {
        return RunManager.instance != null ? Mathf.Clamp01((RunManager.instance.levelsCompleted - 10) / 5f) : 0f;
    }

    public static bool GameEventIsHalloween()
    {
        return false;
    }

    // --- stats ---

    public static int StatGetRunCurrency()
    {
        return StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue("currency", out int value) ? value : 0;
    }

    public static void StatSetRunCurrency(int value)
    {
        if (StatsManager.instance != null)
            StatsManager.instance.runStats["currency"] = value;
    }

    public static void StatSetSaveLevel(int value)
    {
        if (StatsManager.instance != null)
            StatsManager.instance.runStats["saveLevel"] = value;
        if (RunManager.instance != null)
            RunManager.instance.saveLevel = value;
    }

    public static int StatGetItemsPurchased(string _itemName)
    {
        return StatsManager.instance != null ? StatsManager.instance.GetItemPurchased(_itemName) : 0;
    }

    public static void StatSetBattery(string itemName, int value)
    {
        if (StatsManager.instance != null)
            StatsManager.instance.SetItemBattery(itemName, value);
    }

    public static void SaveFileSave()
    {
        if (StatsManager.instance != null)
            StatsManager.instance.SaveFileSave();
    }

    public static void SaveFileDelete(string saveFileName)
    {
        if (StatsManager.instance != null)
            StatsManager.instance.SaveFileDelete(saveFileName);
    }

    // --- players ---

    public static List<PlayerAvatar> PlayerGetList()
    {
        return GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    }

    public static PlayerAvatar PlayerAvatarLocal()
    {
        return PlayerAvatar.instance;
    }

    public static string PlayerGetName(PlayerAvatar player)
    {
        return player != null ? player.playerName : "";
    }

    public static string PlayerGetSteamID(PlayerAvatar player)
    {
        return player != null ? player.steamID : null;
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.ViewID == photonID)
                return player;
        }
        return null;
    }

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string _steamID)
    {
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player != null && player.steamID == _steamID)
                return player;
        }
        return null;
    }

    // --- enemies ---

    public static int EnemyGetIndex(Enemy _enemy)
    {
        if (_enemy == null || EnemyDirector.instance == null)
            return -1;
        return EnemyDirector.instance.enemiesSpawned.IndexOf(_enemy.EnemyParent);
    }

    public static Enemy EnemyGetFromIndex(int _enemyIndex)
    {
        if (EnemyDirector.instance == null || _enemyIndex < 0 || _enemyIndex >= EnemyDirector.instance.enemiesSpawned.Count)
            return null;
        EnemyParent parent = EnemyDirector.instance.enemiesSpawned[_enemyIndex];
        return parent != null ? parent.Enemy : null;
    }

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
    {
        if (EnemyDirector.instance != null)
            EnemyDirector.instance.SetInvestigate(position, range, pathfindOnly);
    }

    // True once, on the first frame after the enemy was spawned.
    public static bool EnemySpawn(Enemy enemy)
    {
        if (enemy == null || !enemy.FirstSpawnPending)
            return false;
        enemy.FirstSpawnPending = false;
        return true;
    }

    public static bool EnemyForceLeave(Enemy enemy)
    {
        return enemy != null && enemy.EnemyParent != null && enemy.EnemyParent.forceLeave;
    }

    public static bool EnemySpawnIdlePause()
    {
        return EnemyDirector.instance != null && EnemyDirector.instance.spawnIdlePauseTimer > 0f;
    }

    public static bool EnemyRoamPoint(Enemy enemy, ref Vector3 point)
    {
        if (enemy == null)
            return false;
        LevelPoint best = LevelPointGetWithin(enemy.transform.position, 5f, 15f);
        if (best == null)
            return false;
        point = best.transform.position;
        return true;
    }

    public static bool EnemyLeavePoint(Enemy enemy, ref Vector3 point)
    {
        if (enemy == null)
            return false;
        LevelPoint best = LevelPointGetPlayerDistance(enemy.transform.position, 30f, 50f, false)
            ?? LevelPointGetFurthestFromPlayer(enemy.transform.position, 5f);
        if (best == null)
            return false;
        point = best.transform.position;
        return true;
    }

    // --- level points ---

    public static List<LevelPoint> LevelPointsGetAll()
    {
        return LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : new List<LevelPoint>();
    }

    public static List<LevelPoint> LevelPointsGetInStartRoom()
    {
        var points = new List<LevelPoint>();
        foreach (LevelPoint point in LevelPointsGetAll())
        {
            if (point != null && point.inStartRoom)
                points.Add(point);
        }
        return points;
    }

    // A random level point whose distance to the nearest player lies between the two limits.
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 _position, float _minDistance, float _maxDistance, bool _startRoomOnly = false)
    {
        var candidates = new List<LevelPoint>();
        foreach (LevelPoint point in LevelPointsGetAll())
        {
            if (point == null || (_startRoomOnly && !point.inStartRoom))
                continue;
            float distance = NearestPlayerDistance(point.transform.position);
            if (distance >= _minDistance && distance <= _maxDistance)
                candidates.Add(point);
        }
        return candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
    }

    // The level point furthest from every player, among those at least the given distance from the position.
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 _position, float _minDistance)
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (LevelPoint point in LevelPointsGetAll())
        {
            if (point == null || Vector3.Distance(point.transform.position, _position) < _minDistance)
                continue;
            float distance = NearestPlayerDistance(point.transform.position);
            if (distance > bestDistance)
            {
                bestDistance = distance;
                best = point;
            }
        }
        return best;
    }

    private static LevelPoint LevelPointGetWithin(Vector3 _position, float _minDistance, float _maxDistance)
    {
        var candidates = new List<LevelPoint>();
        foreach (LevelPoint point in LevelPointsGetAll())
        {
            if (point == null)
                continue;
            float distance = Vector3.Distance(point.transform.position, _position);
            if (distance >= _minDistance && distance <= _maxDistance)
                candidates.Add(point);
        }
        return candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
    }

    private static float NearestPlayerDistance(Vector3 position)
    {
        float nearest = float.MaxValue;
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player != null && !player.isDisabled)
                nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, position));
        }
        return nearest;
    }

    // --- extraction points ---

    public static ExtractionPoint ExtractionPointGetNearest(Vector3 position)
    {
        return ExtractionPointNearest(position, false);
    }

    public static ExtractionPoint ExtractionPointGetNearestNotActivated(Vector3 position)
    {
        return ExtractionPointNearest(position, true);
    }

    private static ExtractionPoint ExtractionPointNearest(Vector3 position, bool notActivated)
    {
        if (RoundDirector.instance == null)
            return null;
        ExtractionPoint best = null;
        float bestDistance = float.MaxValue;
        foreach (GameObject pointObject in RoundDirector.instance.extractionPointList)
        {
            ExtractionPoint point = pointObject != null ? pointObject.GetComponent<ExtractionPoint>() : null;
            if (point == null || (notActivated && point.currentState != ExtractionPoint.State.Idle))
                continue;
            float distance = Vector3.Distance(point.transform.position, position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = point;
            }
        }
        return best;
    }

    // --- layers ---

    public static LayerMask LayerMaskGetVisionObstruct()
    {
        return LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
    }

    public static LayerMask LayerMaskGetPhysGrabObject()
    {
        return LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
    }

    // --- input and UI ---

    public static bool InputDown(InputKey key)
    {
        return InputManager.instance != null && InputManager.instance.KeyDown(key);
    }

    public static bool InputHold(InputKey key)
    {
        return InputManager.instance != null && InputManager.instance.KeyHold(key);
    }

    public static bool NoTextInputsActive()
    {
        return ChatManager.instance == null || !ChatManager.instance.chatActive;
    }

    // Replaces each "[action]" tag with the name of its bound key.
    public static string InputDisplayReplaceTags(string _text, string _prefix = "", string _suffix = "")
    {
        if (string.IsNullOrEmpty(_text) || InputManager.instance == null)
            return _text;
        foreach (InputKey key in System.Enum.GetValues(typeof(InputKey)))
        {
            string tag = "[" + key.ToString().ToLowerInvariant() + "]";
            if (_text.Contains(tag))
                _text = _text.Replace(tag, _prefix + InputManager.instance.InputDisplayGet(key) + _suffix);
        }
        return _text;
    }

    public static string DollarGetString(int value)
    {
        return value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
    {
        // This stub only logs the message and ignores both colours and the time, unlike the game,
        // which shows the text on screen as focus text.
        Debug.Log("[FocusText] " + message);
    }

    public static void UIItemInfoText(ItemAttributes itemAttributes, string message)
    {
        if (itemAttributes != null)
            Debug.Log("[ItemInfo] " + message);
    }

    // The cursor is never drawn here; unlocking has nothing to change.
    public static void CursorUnlock(float _time)
    {
    }

    // The grab beam is never drawn here; its alpha has nothing to change.
    public static void PhysGrabberLocalChangeAlpha(float _alpha)
    {
    }
}
