// Stand-in for the game's Steam client library (Steamworks): a signed-in local user with a fixed id.
namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid => true;

        public static SteamId SteamId => new SteamId { Value = 76561190000000001UL };
    }

    public struct SteamId
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public static implicit operator ulong(SteamId value) => value.Value;

        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        public override string ToString() => Id.ToString();
    }
}
