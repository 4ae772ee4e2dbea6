// Stand-in for Photon Realtime's Room (Photon.Realtime): the joined room, its players, properties and event cache.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Room
    {
        internal Room(LoadBalancingClient client, string name)
        {
            Client = client;
            Name = name;
        }

        internal LoadBalancingClient Client { get; }

        // What the server would replay to a joining player: instantiations, buffered RPCs and
        // events raised with AddToRoomCache.
        internal List<CachedEvent> EventCache { get; } = new List<CachedEvent>();

        public string Name { get; }

        /// <summary>
        /// Only the local field changes here, while Photon's setter also sends the change to the
        /// server.
        /// </summary>
        public bool IsOpen { get; set; } = true;

        public bool IsVisible { get; set; } = true;

        public int MaxPlayers { get; set; }

        public int MasterClientId { get; internal set; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        public Hashtable CustomProperties { get; } = new Hashtable();

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (id <= 0 && findMaster) id = MasterClientId;
            return Players.TryGetValue(id, out Player player) ? player : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null) return false;
            // expectedProperties is ignored and callbacks run at once, while Photon applies the
            // change only after the server accepts it.
            Merge(CustomProperties, propertiesToSet);
            foreach (IInRoomCallbacks target in Client.InRoomTargets())
                target.OnRoomPropertiesUpdate(propertiesToSet);
            return true;
        }

        // A null value removes the key, like Photon does.
        internal static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> entry in changes)
            {
                if (entry.Value == null) target.Remove(entry.Key);
                else target[entry.Key] = entry.Value;
            }
        }

        public override string ToString() => "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," +
                                             (IsOpen ? "open" : "closed") + " " + PlayerCount + "/" + MaxPlayers;
    }

    internal sealed class CachedEvent
    {
        public byte Code;
        public int ActorNumber;
        public object Content;
    }
}
