// Stand-in for the Steam library's SteamMatchmaking (Steamworks): makes lobbies owned by the local user.
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private static ulong _lastLobbyId = 109775240000000000UL;

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100) =>
            Task.FromResult<Lobby?>(new Lobby(++_lastLobbyId));
    }
}
