/*
 * Keeps a hosted multiplayer room joinable after a run has started. It reopens the Photon room and
 * the matching Steam lobby once level generation finishes, and closes both again during scene
 * changes. OpenRoom runs only on the master client in a generated level, shop or lobby scene. It
 * rewrites the Steam lobby's build, room and region data when they differ, and logs a warning once
 * per distinct reason when it cannot reopen the lobby. ReturnLobbyOwnership lets a non-host client
 * that ended up owning the Steam lobby hand it back to the host's Steam account. WaitForLobbyData
 * wraps the lobby-creation coroutine so a joining client waits up to eight seconds for that lobby
 * data before connecting.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using System.Collections;

namespace IncreaseHardMod.Patches.Effects
{
    internal static class LateJoinSession
    {
        /// <summary>
        /// Last Steam problem text logged by ReportSteamProblem. Identical consecutive problems are
        /// logged once, and a successful Steam reopen clears it so the same problem is reported
        /// again if it comes back.
        /// </summary>
        private static string _lastSteamProblem;

        internal static void OpenRoom(string reason)
        {
            // A missing singleton, a restart, an ungenerated level, a state other than Main or
            // Start, or a scene that is not a level, shop or lobby makes this a no-op, so callers
            // can call it at any time.
            if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                GameManager.instance == null || RunManager.instance == null || RunManager.instance.restarting ||
                GameDirector.instance == null || LevelGenerator.Instance == null ||
                !LevelGenerator.Instance.Generated ||
                (GameDirector.instance.currentState != GameDirector.gameState.Main &&
                 GameDirector.instance.currentState != GameDirector.gameState.Start) ||
                (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()))
            {
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }

            bool wasOpen = room.IsOpen;
            // connectRandom marks a public game. It decides both whether the Steam lobby is
            // unlocked as public and whether the Photon room is made visible below.
            bool publicLobby = GameManager.instance.connectRandom;
            SteamLobbyManager steam = SteamLobbyManager.instance;
            bool steamReopened = false;
            // Reopen Steam only when this client still owns the Steam lobby.
            if (!GameManager.instance.localTest && steam != null && SteamClient.IsValid)
            {
                if (steam.currentLobby.Id.IsValid && steam.currentLobby.IsOwnedBy(SteamClient.SteamId))
                {
                    string expectedBuild = DataDirector.instance?.PhotonVersionGet();
                    string roomRegion = PhotonNetwork.CloudRegion;
                    // Without the build, region or room name the lobby data would be incomplete,
                    // so the whole method returns before touching Steam or Photon; the Photon room
                    // stays as it was.
                    if (string.IsNullOrEmpty(expectedBuild) || string.IsNullOrEmpty(roomRegion) ||
                        string.IsNullOrEmpty(room.Name))
                    {
                        return;
                    }

                    // Reading the three keys first means SetLobbyData is only called when one of
                    // them differs from the current build, room name or region.
                    bool lobbyDataWasChanged =
                        steam.currentLobby.GetData("BuildName") != expectedBuild ||
                        steam.currentLobby.GetData("RoomName") != room.Name ||
                        steam.currentLobby.GetData("Region") != roomRegion;

                    if (lobbyDataWasChanged)
                    {
                        steam.SetLobbyData(room.Name);
                    }

                    // privateLobby equal to publicLobby means the lobby's privacy does not match
                    // the game's mode, e.g. privateLobby true in a public game, so UnlockLobby
                    // applies the wanted mode; otherwise only joinability is restored.
                    if (steam.privateLobby == publicLobby)
                    {
                        steam.UnlockLobby(publicLobby);
                    }
                    else
                    {
                        steam.currentLobby.SetJoinable(true);
                    }

                    // Logging only on a real change keeps repeated calls on an already open,
                    // up-to-date lobby silent.
                    if (!wasOpen || lobbyDataWasChanged)
                    {
                        Plugin.Log.LogInfo(
                            $"[LateJoin] Steam lobby {steam.currentLobby.Id}: room={room.Name}, " +
                            $"region={roomRegion}, version={expectedBuild}, public={publicLobby} ({reason}).");
                    }

                    _lastSteamProblem = null;
                    steamReopened = true;
                }
            }

            // Every path above that did not reopen Steam ends here. The Photon room is still
            // reopened below even when Steam could not be.
            if (!steamReopened)
            {
                ReportSteamProblem(steam);
            }

            if (!wasOpen)
            {
                PhotonNetwork.SetRoomOpen(true);
            }

            // Only public games force the room visible; a private game's visibility is left
            // unchanged.
            if (publicLobby && !room.IsVisible)
            {
                room.IsVisible = true;
            }

            if (!wasOpen)
            {
                Plugin.Log.LogInfo($"[LateJoin] Re-opened Photon room ({reason}).");
            }
        }

        /// <summary>
        /// Builds a reason text by checking the same conditions OpenRoom checks, in the same order,
        /// and logs it as a warning. Nothing is reported in local test mode.
        /// </summary>
        private static void ReportSteamProblem(SteamLobbyManager steam)
        {
            if (GameManager.instance.localTest)
            {
                return;
            }

            string problem;
            if (steam == null)
            {
                problem = "no Steam lobby manager";
            }
            else if (!SteamClient.IsValid)
            {
                problem = "Steam client offline";
            }
            else if (!steam.currentLobby.Id.IsValid)
            {
                problem = "the host has no Steam lobby";
            }
            else
            {
                Steamworks.Data.Lobby lobby = steam.currentLobby;
                // An owner id of 0 is taken to mean this client is no longer in the lobby; any
                // other id names another member as owner. The member loop also records whether
                // this client is still listed.
                ulong owner = lobby.Owner.Id;
                bool hostMember = false;
                int members = 0;
                foreach (Steamworks.Friend member in lobby.Members)
                {
                    members++;
                    if (member.Id == SteamClient.SteamId)
                    {
                        hostMember = true;
                    }
                }

                problem = owner == 0
                    ? $"the host is no longer in Steam lobby {lobby.Id} (members seen: {members})"
                    : $"Steam lobby {lobby.Id} is owned by {owner}, not the host (host member={hostMember}, members={members})";
            }

            // The same reason as the previous warning is skipped, so repeated reopen attempts
            // don't repeat the warning.
            if (problem == _lastSteamProblem)
            {
                return;
            }

            _lastSteamProblem = problem;
            Plugin.Log.LogWarning(
                "[LateJoin] Cannot reopen the Steam lobby: " + problem +
                ". New players will see 'lobby unavailable' until the owner is the host again.");
        }

        /// <summary>
        /// Runs on non-master clients only. If this client's Steam account owns the lobby, it finds
        /// the Photon master client's avatar, parses its steamID and transfers ownership to the
        /// lobby member with that id, so OpenRoom on the host can pass its ownership check again.
        /// </summary>
        internal static void ReturnLobbyOwnership()
        {
            if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                GameManager.instance == null || GameManager.instance.localTest)
            {
                return;
            }

            SteamLobbyManager steam = SteamLobbyManager.instance;
            if (steam == null || !SteamClient.IsValid || !steam.currentLobby.Id.IsValid ||
                !steam.currentLobby.IsOwnedBy(SteamClient.SteamId))
            {
                return;
            }

            Player host = PhotonNetwork.MasterClient;
            ulong hostSteamId = 0;
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            {
                // TryParse is reached only for the host's avatar and writes 0 on failure, so the
                // loop breaks only once a numeric id was parsed; otherwise hostSteamId ends at 0.
                if (avatar != null && avatar.photonView != null && avatar.photonView.Owner == host &&
                    ulong.TryParse(avatar.steamID, out hostSteamId))
                {
                    break;
                }
            }

            // No host avatar or no numeric Steam id means there is nothing to hand over.
            if (hostSteamId == 0)
            {
                return;
            }

            // If the host is not a lobby member, the loop ends without changing the owner.
            foreach (Steamworks.Friend member in steam.currentLobby.Members)
            {
                if (member.Id == hostSteamId)
                {
                    steam.currentLobby.Owner = member;
                    Plugin.Log.LogInfo(
                        $"[LateJoin] This client had become owner of Steam lobby {steam.currentLobby.Id}; " +
                        $"handed it back to the host {hostSteamId}.");
                    return;
                }
            }
        }

        /// <summary>
        /// Master-client counterpart of OpenRoom. It marks the Steam lobby unjoinable if this
        /// client owns it, then closes the Photon room. It logs on every call, even when both were
        /// already closed.
        /// </summary>
        internal static void CloseForTransition(string reason)
        {
            if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }

            SteamLobbyManager steam = SteamLobbyManager.instance;
            if (!GameManager.instance.localTest && steam != null && SteamClient.IsValid &&
                steam.currentLobby.Id.IsValid && steam.currentLobby.IsOwnedBy(SteamClient.SteamId))
            {
                steam.currentLobby.SetJoinable(false);
            }

            if (room.IsOpen)
            {
                PhotonNetwork.SetRoomOpen(false);
            }

            Plugin.Log.LogInfo($"[LateJoin] Closed admission during scene change ({reason}).");
        }

        /// <summary>
        /// Wraps another coroutine. For a client joining a private game through a Steam lobby it
        /// does not own, it polls the lobby until build, room and region data are all present, then
        /// yields the original coroutine so it runs after the wait.
        /// </summary>
        internal static IEnumerator WaitForLobbyData(IEnumerator connect)
        {
            SteamLobbyManager steam = SteamLobbyManager.instance;
            if (ModConfig.LateJoinEnabled.Value &&
                GameManager.instance != null && !GameManager.instance.connectRandom &&
                !GameManager.instance.localTest && steam != null && SteamClient.IsValid &&
                steam.currentLobby.Id.IsValid && !steam.currentLobby.IsOwnedBy(SteamClient.SteamId))
            {
                Steamworks.Data.Lobby lobby = steam.currentLobby;
                // Waits at most 8 seconds of real time. Refresh is requested at most once per
                // second, and the first pass refreshes at once because nextRefresh starts at 0.
                float deadline = UnityEngine.Time.realtimeSinceStartup + 8f;
                float nextRefresh = 0f;
                bool waited = false;

                while (string.IsNullOrEmpty(lobby.GetData("BuildName")) ||
                       string.IsNullOrEmpty(lobby.GetData("RoomName")) ||
                       string.IsNullOrEmpty(lobby.GetData("Region")))
                {
                    // If the lobby manager or the current lobby changed while waiting, the connect
                    // is abandoned and the wrapped coroutine never runs.
                    if (SteamLobbyManager.instance != steam || steam.currentLobby.Id != lobby.Id)
                    {
                        yield break;
                    }

                    if (UnityEngine.Time.realtimeSinceStartup >= deadline)
                    {
                        // On timeout this uses break rather than yield break, so the connect still
                        // runs with whatever data exists.
                        break;
                    }

                    if (UnityEngine.Time.realtimeSinceStartup >= nextRefresh)
                    {
                        lobby.Refresh();
                        nextRefresh = UnityEngine.Time.realtimeSinceStartup + 1f;
                    }

                    waited = true;
                    yield return null;
                }

                if (SteamLobbyManager.instance != steam || steam.currentLobby.Id != lobby.Id)
                {
                    yield break;
                }

                // Logs only when at least one frame was spent waiting.
                if (waited)
                {
                    Plugin.Log.LogInfo(
                        $"[LateJoin] Refreshed Steam lobby {lobby.Id}: room={lobby.GetData("RoomName")}, " +
                        $"region={lobby.GetData("Region")}, version={lobby.GetData("BuildName")}.");
                }
            }

            // Yielding the wrapped IEnumerator lets Unity run it as a nested coroutine; every path
            // that is not abandoned reaches this line.
            yield return connect;
        }
    }

    /// <summary>
    /// After level generation applies, the cache and battery late-join helpers are called first,
    /// then OpenRoom admits new players.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
    internal static class LateJoinReadyPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            LateJoinCache.LevelReady();
            LateJoinBattery.Begin();
            LateJoinSession.OpenRoom("generation complete");
        }
    }

    [HarmonyPatch(typeof(NetworkConnect), "CreateLobby")]
    internal static class LateJoinLobbyDataPatch
    {
        /// <summary>
        /// Replaces the returned coroutine with the waiting wrapper, so every CreateLobby call goes
        /// through WaitForLobbyData's checks first.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref IEnumerator __result)
        {
            __result = LateJoinSession.WaitForLobbyData(__result);
        }
    }
}
