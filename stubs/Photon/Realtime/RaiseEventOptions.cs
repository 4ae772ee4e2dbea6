// Stand-in for Photon Realtime's RaiseEventOptions (Photon.Realtime): who receives an event and how it is cached.
namespace Photon.Realtime
{
    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }
}
