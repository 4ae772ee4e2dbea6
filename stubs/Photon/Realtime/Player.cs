// Stand-in for Photon Realtime's Player (Photon.Realtime): one actor in the room with its name and custom properties.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        private readonly Room _room;

        internal Player(Room room, int actorNumber, string nickName, bool isLocal)
        {
            _room = room;
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }

        public string NickName { get; set; }

        public string UserId { get; internal set; }

        public bool IsLocal { get; }

        public bool IsInactive { get; internal set; }

        public bool IsMasterClient => _room != null && _room.MasterClientId == ActorNumber;

        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null) return false;
            // expectedProperties is ignored and the change applies at once, while Photon sends it
            // to the server, which checks the expected values before updating.
            Room.Merge(CustomProperties, propertiesToSet);
            if (_room != null)
            {
                foreach (IInRoomCallbacks target in _room.Client.InRoomTargets())
                    target.OnPlayerPropertiesUpdate(this, propertiesToSet);
            }
            return true;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }
}
