// Stand-in for PUN's PhotonNetwork (Photon.Pun): this process is the one player and master client of an offline room.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // Keys of an instantiation event (code 202) and of a buffered RPC (code 200) in the room cache.
        private const byte PrefabKey = 0, PositionKey = 1, RotationKey = 2, GroupKey = 3, ViewIdsKey = 4,
            DataKey = 5, TimeKey = 6, InstantiationIdKey = 7, RoomObjectKey = 8;
        private const byte RpcViewKey = 0, RpcMethodKey = 3, RpcArgsKey = 4;
        private const byte InstantiationEvent = 202, RpcEvent = 200;
        private const int MaxViewIds = 1000;

        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastViewSubId;

        /// <summary>
        /// Unlike PUN, where PhotonNetwork starts disconnected and outside any room, this stub is
        /// already joined to an offline room from first use, as that room's only player and its
        /// master client.
        /// </summary>
        static PhotonNetwork()
        {
            NetworkingClient = new LoadBalancingClient();
            StartOfflineRoom();
        }

        public static LoadBalancingClient NetworkingClient { get; }

        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>
        /// PUN defaults OfflineMode to false, while this stub starts it at true.
        /// </summary>
        public static bool OfflineMode { get; set; } = true;

        public static bool IsMessageQueueRunning { get; set; } = true;

        public static bool AutomaticallySyncScene { get; set; }

        public static bool IsConnected => NetworkingClient.State != ClientState.PeerCreated && NetworkingClient.State != ClientState.Disconnected;

        /// <summary>
        /// PUN answers false during transitional states such as joining or leaving a room, while
        /// this stub answers exactly as IsConnected does.
        /// </summary>
        public static bool IsConnectedAndReady => IsConnected;

        public static bool InRoom => NetworkingClient.InRoom;

        public static ClientState NetworkClientState => NetworkingClient.State;

        public static string CloudRegion => NetworkingClient.CloudRegion;

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        /// <summary>
        /// PUN answers true whenever OfflineMode is set, while this stub ignores OfflineMode and
        /// compares the local player with the room's master, so it gives false after
        /// SetOfflineMaster hands the master role to another actor.
        /// </summary>
        public static bool IsMasterClient => MasterClient != null && MasterClient == LocalPlayer;

        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        // Offline, the server clock is the game clock.
        public static double Time => UnityEngine.Time.timeAsDouble;

        public static int ServerTimestamp => (int)(uint)(Time * 1000.0);

        public static IEnumerable<PhotonView> PhotonViewCollection => Views.Values.ToList();

        // Host hook: (re)starts the offline room with this process as actor 1 and master client,
        // clearing room state, and tells the matchmaking callbacks it was created and joined. The
        // room is also started on first use of PhotonNetwork, without callbacks.
        public static void StartOfflineRoom(string nickName = "")
        {
            var room = new Room(NetworkingClient, "OfflineRoom") { MasterClientId = 1 };
            var local = new Player(room, 1, nickName, true);
            room.Players[1] = local;
            NetworkingClient.CurrentRoom = room;
            NetworkingClient.LocalPlayer = local;
            NetworkingClient.State = ClientState.Joined;
            foreach (IMatchmakingCallbacks target in NetworkingClient.Targets<IMatchmakingCallbacks>())
            {
                target.OnCreatedRoom();
                target.OnJoinedRoom();
            }
        }

        // Host hook: hands the offline room's master client to another actor, adding that player
        // when missing, so this process plays a guest; 1 makes it the master again.
        public static void SetOfflineMaster(int actorNumber)
        {
            if (!CurrentRoom.Players.ContainsKey(actorNumber))
                CurrentRoom.Players[actorNumber] = new Player(CurrentRoom, actorNumber, "", false);
            CurrentRoom.MasterClientId = actorNumber;
        }

        public static int GetPing() => NetworkingClient.LoadBalancingPeer.RoundTripTime;

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);

        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        // Nothing is queued: every operation of the offline room takes effect when it is made.
        public static void SendAllOutgoingCommands()
        {
        }

        public static void SetRoomOpen(bool open)
        {
            if (CurrentRoom != null) CurrentRoom.IsOpen = open;
        }

        /// <summary>
        /// PUN loads the scene asynchronously and pauses the message queue while it loads, while
        /// this stub loads it at once and leaves IsMessageQueueRunning as it is.
        /// </summary>
        public static void LoadLevel(string levelName) => SceneManager.LoadScene(levelName);

        public static PhotonView GetPhotonView(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        internal static void RegisterView(PhotonView view)
        {
            if (view.ViewID == 0) return;
            Views[view.ViewID] = view;
            view.removedFromLocalViewList = false;
        }

        internal static void UnregisterView(PhotonView view)
        {
            if (Views.TryGetValue(view.ViewID, out PhotonView held) && ReferenceEquals(held, view)) Views.Remove(view.ViewID);
        }

        // Ids of an owner run from owner * 1000 + 1 to owner * 1000 + 999; id 0 is never given.
        internal static int AllocateViewID(int ownerId)
        {
            for (int step = 1; step < MaxViewIds; step++)
            {
                int subId = (_lastViewSubId + step) % MaxViewIds;
                if (subId == 0) continue;
                int id = ownerId * MaxViewIds + subId;
                if (GetPhotonView(id) != null) continue;
                _lastViewSubId = subId;
                return id;
            }
            throw new System.Exception("AllocateViewID() failed: all " + (MaxViewIds - 1) + " view ids of owner " + ownerId + " are in use.");
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            InstantiateAndCache(prefabName, position, rotation, group, data, false);

        /// <summary>
        /// PUN creates room objects only on the master client and returns null for any other
        /// player, while this stub creates one for the local player even when it plays a guest.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            InstantiateAndCache(prefabName, position, rotation, group, data, true);

        private static GameObject InstantiateAndCache(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, bool roomObject)
        {
            if (!InRoom) return null;
            var instantiation = new Hashtable
            {
                [PrefabKey] = prefabName, [PositionKey] = position, [RotationKey] = rotation, [GroupKey] = group,
                [DataKey] = data, [TimeKey] = ServerTimestamp, [RoomObjectKey] = roomObject,
            };
            GameObject go = Spawn(instantiation, LocalPlayer);
            if (go != null)
                CurrentRoom.EventCache.Add(new CachedEvent { Code = InstantiationEvent, ActorNumber = LocalPlayer.ActorNumber, Content = instantiation });
            return go;
        }

        // Spawns what an instantiation event describes, as sent by creator.
        public static GameObject NetworkInstantiate(Hashtable networkEvent, Player creator) => Spawn(networkEvent, creator);

        // Clones the prefab inactive, gives its views their ids, owner and data, then activates
        // it so its scripts wake with them set. View ids missing from the event are allocated and
        // written into it.
        private static GameObject Spawn(Hashtable networkEvent, Player creator)
        {
            var prefabName = (string)networkEvent[PrefabKey];
            var position = networkEvent[PositionKey] is Vector3 p ? p : Vector3.zero;
            var rotation = networkEvent[RotationKey] is Quaternion r ? r : Quaternion.identity;
            bool roomObject = networkEvent[RoomObjectKey] is bool b && b;
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            int ownerId = roomObject ? 0 : creator != null ? creator.ActorNumber : 0;
            if (!(networkEvent[ViewIdsKey] is int[] viewIds) || viewIds.Length != views.Length)
            {
                viewIds = new int[views.Length];
                for (int i = 0; i < views.Length; i++)
                {
                    views[i].ViewID = 0;
                    viewIds[i] = AllocateViewID(ownerId);
                }
                networkEvent[ViewIdsKey] = viewIds;
            }
            if (viewIds.Length > 0) networkEvent[InstantiationIdKey] = viewIds[0];
            for (int i = 0; i < views.Length; i++)
            {
                PhotonView view = views[i];
                view.ViewID = viewIds[i];
                view.SetOwner(ownerId);
                view.CreatorActorNr = roomObject ? 0 : ownerId;
                view.InstantiationId = viewIds[0];
                view.InstantiationData = networkEvent[DataKey] as object[];
                view.Group = networkEvent[GroupKey] is byte g ? g : (byte)0;
                view.isRuntimeInstantiated = true;
            }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        // Removes the object's instantiation and buffered RPCs from the room cache, forgets its
        // views and destroys it.
        public static void Destroy(GameObject targetGo)
        {
            // PUN refuses, with an error, to network-destroy an object whose view the local client
            // neither controls nor is master for, while this stub destroys it whoever owns it.
            if (targetGo == null) return;
            foreach (PhotonView view in targetGo.GetComponentsInChildren<PhotonView>(true))
            {
                if (CurrentRoom != null)
                {
                    if (view.isRuntimeInstantiated)
                        NetworkingClient.RemoveFromCache(InstantiationEvent, new Hashtable { [InstantiationIdKey] = view.InstantiationId });
                    NetworkingClient.RemoveFromCache(RpcEvent, new Hashtable { [RpcViewKey] = view.ViewID });
                }
                LocalCleanPhotonView(view);
            }
            PrefabPool.Destroy(targetGo);
        }

        // Forgets a view that is going away, whether by PhotonNetwork.Destroy or by its OnDestroy.
        internal static void LocalCleanPhotonView(PhotonView view)
        {
            view.removedFromLocalViewList = true;
            UnregisterView(view);
        }

        public static void LocalCleanupAnythingInstantiated(bool destroyInstantiatedGameObjects)
        {
            var spawned = new HashSet<GameObject>();
            foreach (PhotonView view in Views.Values.ToList())
            {
                if (view == null || !view.isRuntimeInstantiated) continue;
                spawned.Add(view.gameObject);
                LocalCleanPhotonView(view);
            }
            if (!destroyInstantiatedGameObjects) return;
            foreach (GameObject go in spawned) PrefabPool.Destroy(go);
        }

        internal static void BufferRpc(PhotonView view, string methodName, object[] parameters)
        {
            if (CurrentRoom == null) return;
            var rpc = new Hashtable { [RpcViewKey] = view.ViewID, [RpcMethodKey] = methodName, [RpcArgsKey] = parameters };
            CurrentRoom.EventCache.Add(new CachedEvent { Code = RpcEvent, ActorNumber = LocalPlayer.ActorNumber, Content = rpc });
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            CurrentRoom?.EventCache.RemoveAll(cached =>
                cached.Code == RpcEvent && cached.Content is Hashtable rpc &&
                (viewId == 0 || Equals(rpc[RpcViewKey], viewId)) &&
                (methodName == null || Equals(rpc[RpcMethodKey], methodName)) &&
                (callersActorNumbers == null || callersActorNumbers.Contains(cached.ActorNumber)));
        }
    }
}
