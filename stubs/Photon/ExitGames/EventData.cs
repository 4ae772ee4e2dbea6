// Stand-in for Photon's EventData (ExitGames.Client.Photon): one received event with its code, sender and content.
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }

        public int Sender { get; set; }

        public object CustomData { get; set; }

        public override string ToString() => "Event " + Code + " from " + Sender;
    }
}
