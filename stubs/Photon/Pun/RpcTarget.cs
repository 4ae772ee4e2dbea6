// Stand-in for PUN's RpcTarget, PunRPC and PhotonMessageInfo (Photon.Pun): who runs an RPC and what the method is told.
using System;
using Photon.Realtime;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        private readonly int _timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            _timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)_timeInt / 1000.0;

        public int SentServerTimestamp => _timeInt;

        public override string ToString() => "[PhotonMessageInfo: Sender='" + Sender + "' Senttime=" + SentServerTime + "]";
    }
}
