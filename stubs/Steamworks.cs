// Stand-in for Steamworks.NET: lobby ids and the matchmaking call that tells a lobby's owner.
// Lobbies exist only as the host creates them here.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        static readonly Dictionary<ulong, CSteamID> _owners = new Dictionary<ulong, CSteamID>();
        static ulong _next = 109775240000000000UL;

        /// <summary>Stand-in only: a lobby made by the given owner.</summary>
        public static CSteamID CreateLobby(CSteamID owner)
        {
            var lobby = new CSteamID(++_next);
            _owners[lobby.m_SteamID] = owner;
            return lobby;
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby) =>
            _owners.TryGetValue(lobby.m_SteamID, out CSteamID owner) ? owner : CSteamID.Nil;
    }
}

namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>Stand-in only: the Steam account this client runs under.</summary>
        public static CSteamID Account { get; set; } = new CSteamID(76561190000000001UL);
        public static CSteamID GetSteamID() => Account;
    }
}
