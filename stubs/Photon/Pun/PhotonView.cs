// Stand-in for PUN's PhotonView (Photon.Pun): a networked object's id, owner, instantiation data and RPCs.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private int _viewId;
        [System.NonSerialized] private MonoBehaviour[] _rpcMonoBehaviours;

        public byte Group;
        public object[] InstantiationData;
        public List<Component> ObservedComponents = new List<Component>();
        public bool isRuntimeInstantiated;
        internal bool removedFromLocalViewList;

        public int ViewID
        {
            get => _viewId;
            set
            {
                PhotonNetwork.UnregisterView(this);
                _viewId = value;
                PhotonNetwork.RegisterView(this);
            }
        }

        public int OwnerActorNr { get; private set; }

        public int CreatorActorNr { get; internal set; }

        public int InstantiationId { get; internal set; }

        public bool IsRoomView => CreatorActorNr == 0;

        // A view without an owner belongs to the room and so to the master client.
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr, true);

        /// <summary>
        /// PUN lets the master client control a view while its owner is inactive or has left, so
        /// its Controller can differ from its Owner, while in this stub it never does.
        /// </summary>
        public Player Controller => Owner;

        public int ControllerActorNr => Owner != null ? Owner.ActorNumber : 0;

        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool AmOwner => IsMine;

        // A view placed in a scene gets its id the way the editor would give it one; a copy made
        // by Instantiate carries its source's id and gets a fresh one.
        private void Awake()
        {
            PhotonView holder = PhotonNetwork.GetPhotonView(_viewId);
            if (_viewId == 0 || (holder != null && holder != this))
                ViewID = PhotonNetwork.AllocateViewID(0);
            else
                PhotonNetwork.RegisterView(this);
        }

        private void OnDestroy()
        {
            if (!removedFromLocalViewList) PhotonNetwork.LocalCleanPhotonView(this);
        }

        internal void SetOwner(int actorNumber) => OwnerActorNr = actorNumber;

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner != null ? newOwner.ActorNumber : 0);

        public void TransferOwnership(int newOwnerId) => OwnerActorNr = newOwnerId;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer)
                PhotonNetwork.BufferRpc(this, methodName, parameters);
            if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered)
                ExecuteRpc(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal) ExecuteRpc(methodName, parameters);
        }

        // RPCs go to the scripts found when the cache was last filled; scripts added later need a
        // refresh.
        public void RefreshRpcMonoBehaviourCache() => _rpcMonoBehaviours = GetComponents<MonoBehaviour>();

        // Runs every [PunRPC] method of that name on this GameObject's scripts whose parameters
        // take the arguments, a trailing PhotonMessageInfo getting this player's info.
        internal void ExecuteRpc(string methodName, object[] parameters)
        {
            object[] args = parameters ?? new object[0];
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
            if (_rpcMonoBehaviours == null || _rpcMonoBehaviours.Any(script => script != null && script.gameObject != gameObject))
                RefreshRpcMonoBehaviourCache();
            // PUN logs an error when no script on the object has a matching [PunRPC] method, while
            // this stub then calls nothing and reports nothing, so a misspelt name fails silently.
            foreach (MonoBehaviour script in _rpcMonoBehaviours)
            {
                if (script == null) continue;
                MethodInfo method = FindRpc(script.GetType(), methodName, args, out bool withInfo);
                if (method == null) continue;
                object[] call = withInfo ? args.Concat(new object[] { info }).ToArray() : args;
                try
                {
                    method.Invoke(script, call);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }

        private static MethodInfo FindRpc(System.Type type, string methodName, object[] args, out bool withInfo)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(flags))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] ps = method.GetParameters();
                    withInfo = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (ps.Length != args.Length && !withInfo) continue;
                    bool fits = true;
                    for (int i = 0; i < args.Length && fits; i++)
                    {
                        System.Type p = ps[i].ParameterType;
                        fits = args[i] == null ? !p.IsValueType || System.Nullable.GetUnderlyingType(p) != null : p.IsInstanceOfType(args[i]);
                    }
                    if (fits) return method;
                }
            }
            withInfo = false;
            return null;
        }

        public static PhotonView Get(Component component) => component != null ? component.GetComponentInParent<PhotonView>() : null;

        public static PhotonView Get(GameObject gameObj) => gameObj != null ? gameObj.GetComponentInParent<PhotonView>() : null;

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public override string ToString() => "View " + ViewID + " on " + (gameObject != null ? gameObject.name : "null") +
                                             (IsRoomView ? " (scene)" : "");
    }
}
