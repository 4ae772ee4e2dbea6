// Stand-in for Photon Realtime's LoadBalancingClient (Photon.Realtime): the client's state, room, callbacks and events.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        private readonly List<object> _callbackTargets = new List<object>();

        public event Action<EventData> EventReceived;

        public ClientState State { get; set; } = ClientState.PeerCreated;

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public string CloudRegion { get; set; }

        public Room CurrentRoom { get; internal set; }

        public Player LocalPlayer { get; internal set; }

        public bool InRoom => CurrentRoom != null && State == ClientState.Joined;

        public void AddCallbackTarget(object target)
        {
            if (target != null && !_callbackTargets.Contains(target)) _callbackTargets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => _callbackTargets.Remove(target);

        internal List<T> Targets<T>() => _callbackTargets.OfType<T>().ToList();

        internal List<IInRoomCallbacks> InRoomTargets() => Targets<IInRoomCallbacks>();

        // This player is the whole room: an event reaches it when its receivers include it, and
        // the room cache keeps what a later joiner would be sent.
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            // InterestGroup and sendOptions are ignored here, while Photon delivers only to
            // clients subscribed to a nonzero interest group and sends with the chosen
            // reliability.
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            int sender = LocalPlayer.ActorNumber;
            switch (options.CachingOption)
            {
                case EventCaching.RemoveFromRoomCache:
                case EventCaching.RemoveFromRoomCacheForActorsLeft:
                    RemoveFromCache(eventCode, customEventContent as Hashtable);
                    return true;
                case EventCaching.AddToRoomCache:
                case EventCaching.AddToRoomCacheGlobal:
                    CurrentRoom.EventCache.Add(new CachedEvent { Code = eventCode, ActorNumber = sender, Content = customEventContent });
                    break;
            }
            bool reachesMe = options.TargetActors != null
                ? Array.IndexOf(options.TargetActors, sender) >= 0
                : options.Receivers != ReceiverGroup.Others;
            // The event is delivered synchronously within this call, while Photon dispatches
            // received events later, when the client services its incoming queue.
            if (reachesMe) OnEvent(new EventData { Code = eventCode, Sender = sender, CustomData = customEventContent });
            return true;
        }

        // Removes the cached events of that code whose content holds every key/value of the filter.
        internal void RemoveFromCache(byte eventCode, Hashtable filter)
        {
            CurrentRoom.EventCache.RemoveAll(cached => cached.Code == eventCode && Matches(cached.Content as Hashtable, filter));
        }

        private static bool Matches(Hashtable content, Hashtable filter)
        {
            if (filter == null) return true;
            if (content == null) return false;
            foreach (KeyValuePair<object, object> entry in filter)
                if (!Equals(content[entry.Key], entry.Value)) return false;
            return true;
        }

        private void OnEvent(EventData photonEvent)
        {
            foreach (IOnEventCallback target in Targets<IOnEventCallback>())
                target.OnEvent(photonEvent);
            EventReceived?.Invoke(photonEvent);
        }
    }
}
