// Stand-in for Photon's PhotonPeer (ExitGames.Client.Photon): the connection's round-trip and resend statistics.
namespace ExitGames.Client.Photon
{
    public class PhotonPeer
    {
        // An offline peer sends nothing over the wire, so its statistics stay zero.
        public int RoundTripTime { get; internal set; }

        public int RoundTripTimeVariance { get; internal set; }

        public int ResentReliableCommands { get; internal set; }
    }
}
