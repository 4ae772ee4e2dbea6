// Stand-in for the Steam library's Lobby (Steamworks.Data): a lobby id whose owner, members and data are kept per id.
using System.Collections.Generic;

namespace Steamworks.Data
{
    public struct Lobby
    {
        private static readonly Dictionary<ulong, State> Lobbies = new Dictionary<ulong, State>();

        // Host hook: makes the lobby with this id; a new lobby is joinable, owned by the local user,
        // who is its only member. The default Lobby (id 0) is no lobby.
        public Lobby(SteamId id)
        {
            Id = id;
            if (id.IsValid && !Lobbies.ContainsKey(id.Value))
            {
                var owner = new Friend(SteamClient.SteamId);
                var state = new State { Owner = owner, Joinable = true };
                state.Members.Add(owner);
                Lobbies[id.Value] = state;
            }
        }

        public SteamId Id { get; }

        public Friend Owner
        {
            get => Current?.Owner ?? default;
            set
            {
                if (Current != null)
                {
                    Current.Owner = value;
                }
            }
        }

        public IEnumerable<Friend> Members => Current?.Members ?? new List<Friend>();

        // Host hook: whether the lobby takes joiners, as SetJoinable last left it.
        public bool Joinable => Current?.Joinable ?? false;

        private State Current => Lobbies.TryGetValue(Id.Value, out State state) ? state : null;

        public bool IsOwnedBy(SteamId k) => Owner.Id.Value == k.Value;

        public string GetData(string key) =>
            Current != null && Current.Data.TryGetValue(key, out string value) ? value : "";

        public bool SetData(string key, string value)
        {
            if (Current == null)
            {
                return false;
            }

            Current.Data[key] = value;
            return true;
        }

        public bool SetJoinable(bool b)
        {
            if (Current == null)
            {
                return false;
            }

            Current.Joinable = b;
            return true;
        }

        // Host hook: another player joins the lobby.
        public void AddMember(Friend member)
        {
            if (Current != null && !Current.Members.Contains(member))
            {
                Current.Members.Add(member);
            }
        }

        // Lobby data is kept here, so a refresh has nothing new to fetch.
        public void Refresh()
        {
        }

        public override string ToString() => Id.ToString();

        private sealed class State
        {
            public Friend Owner;
            public bool Joinable;
            public readonly List<Friend> Members = new List<Friend>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }
    }
}
