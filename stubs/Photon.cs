// Stand-in for the Photon networking API (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// There is no server here: PhotonNetwork keeps the client's connection and room state, an
// operation made in the wrong state is refused (and reported to OpResponseReceived), and an RPC
// runs the [PunRPC] method on this client when it is addressed to all or to the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Keeps the client's whole network state in static members that change at once, so calls must
    /// come in order: connect or go offline, then join a room, then send RPCs. PUN does these steps
    /// asynchronously and reports them through callbacks. Hashtable here is a plain dictionary, so
    /// reading a missing key throws, where Photon's Hashtable gives null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
    }
}

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol
    }

    public static class ErrorCode
    {
        public const int Ok = 0;
        public const int OperationNotAllowedInCurrentState = -3;
    }

    public static class OperationCode
    {
        public const byte JoinGame = 226;
    }

    public class AuthenticationValues
    {
        string _userId;
        public AuthenticationValues() { }
        public AuthenticationValues(string userId) { UserId = userId; }

        public string UserId
        {
            get => _userId;
            // Kept out of line so a patch on the setter sees every call.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _userId = value;
        }
    }

    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Always returns true and merges every key at once. PUN returns false for an empty table
        /// and, in a room, applies the change when the server sends it back.
        /// </summary>
        public bool SetCustomProperties(Hashtable props)
        {
            foreach (var kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true;
        public bool IsOpen = true;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class Room
    {
        public Room(string name, RoomOptions options)
        {
            Name = name;
            MaxPlayers = options?.MaxPlayers ?? 0;
            IsVisible = options?.IsVisible ?? true;
        }
        public string Name { get; }
        public int MaxPlayers { get; }
        public bool IsVisible { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        /// <summary>Stand-in only: another client's player entering this room.</summary>
        public void AddPlayer(Player p)
        {
            Players[p.ActorNumber] = p;
            if (MasterClientId == 0) MasterClientId = p.ActorNumber;
        }
    }

    public class AppSettings
    {
        public string FixedRegion;
        public string AppVersion = "";
    }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public class LoadBalancingClient
    {
        public event Action<OperationResponse> OpResponseReceived;
        internal void Respond(byte op, int code, string message) =>
            OpResponseReceived?.Invoke(new OperationResponse { OperationCode = op, ReturnCode = (short)code, DebugMessage = message });
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        static bool _offline;
        static int _nextActor = 1;

        public static ClientState NetworkClientState { get; private set; } = ClientState.PeerCreated;
        public static bool IsConnected => _offline || NetworkClientState == ClientState.ConnectedToMasterServer || NetworkClientState == ClientState.Joined;
        public static bool InRoom => CurrentRoom != null && NetworkClientState == ClientState.Joined;
        public static Room CurrentRoom { get; private set; }
        public static string CloudRegion { get; private set; }
        public static AuthenticationValues AuthValues { get; set; }
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static string GameVersion { get; set; } = "";
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player(-1, "", true);
        public static Player[] PlayerList => CurrentRoom?.Players.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray() ?? new Player[0];
        public static bool IsMasterClient => _offline || (InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);

        public static bool OfflineMode
        {
            get => _offline;
            set
            {
                if (value == _offline) return;
                _offline = value;
                CurrentRoom = null;
                NetworkClientState = value ? ClientState.ConnectedToMasterServer : ClientState.Disconnected;
            }
        }

        public static bool ConnectUsingSettings()
        {
            if (IsConnected) return false;
            if (AuthValues == null) AuthValues = new AuthenticationValues(Guid.NewGuid().ToString());
            LocalPlayer.UserId = AuthValues.UserId;
            // PUN goes through the name server and picks the best-pinging region when none is
            // fixed. Here the client is on the master server at once, and the region falls back to
            // eu.
            CloudRegion = string.IsNullOrEmpty(PhotonServerSettings.AppSettings.FixedRegion) ? "eu" : PhotonServerSettings.AppSettings.FixedRegion;
            NetworkClientState = ClientState.ConnectedToMasterServer;
            return true;
        }

        public static void Disconnect()
        {
            CurrentRoom = null;
            CloudRegion = null;
            NetworkClientState = ClientState.Disconnected;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby, string[] expectedUsers = null) =>
            Enter(OperationCode.JoinGame, roomName, options);

        /// <summary>
        /// Creates a room that does not exist yet, where PUN's JoinRoom fails on it.
        /// </summary>
        public static bool JoinRoom(string roomName, string[] expectedUsers = null) => Enter(OperationCode.JoinGame, roomName, null);

        static bool Enter(byte op, string roomName, RoomOptions options)
        {
            if (NetworkClientState != ClientState.ConnectedToMasterServer || string.IsNullOrEmpty(roomName))
            {
                NetworkingClient.Respond(op, ErrorCode.OperationNotAllowedInCurrentState, "Operation " + op + " (" + roomName + ") not allowed in state " + NetworkClientState);
                return false;
            }
            CurrentRoom = new Room(roomName, options);
            LocalPlayer.ActorNumber = _nextActor++;
            CurrentRoom.AddPlayer(LocalPlayer);
            NetworkClientState = ClientState.Joined;
            NetworkingClient.Respond(op, ErrorCode.Ok, "");
            return true;
        }

        internal static bool CanSend => InRoom || _offline;
    }

    public class PhotonView : MonoBehaviour
    {
        List<MonoBehaviour> _rpcTargets;

        public int ViewID { get; set; }
        public Player Owner { get; set; }
        /// <summary>
        /// With no owner this is always true, where in PUN a room object is only the master
        /// client's.
        /// </summary>
        public bool IsMine => Owner == null || Owner.IsLocal;

        public void RefreshRpcMonoBehaviourCache() => _rpcTargets = GetComponents<MonoBehaviour>().ToList();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.CanSend) { Debug.LogError("RPCs can only be sent in rooms. Call of \"" + methodName + "\" gets executed locally only, if at all."); return; }
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (local) Execute(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (!PhotonNetwork.CanSend) { Debug.LogError("RPCs can only be sent in rooms. Call of \"" + methodName + "\" gets executed locally only, if at all."); return; }
            if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters);
        }

        void Execute(string methodName, object[] args)
        {
            if (_rpcTargets == null) RefreshRpcMonoBehaviourCache();
            foreach (var mb in _rpcTargets)
            {
                if (mb == null) continue;
                MethodInfo m = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.GetCustomAttribute<PunRPC>() != null && Fits(x, args));
                if (m == null) continue;
                m.Invoke(mb, args);
                // Stops at the first match, where PUN invokes the method on every component of the
                // view that has it.
                return;
            }
            Debug.LogError("PhotonView with ID " + ViewID + " has no method \"" + methodName + "\" marked with the [PunRPC] attribute that takes these arguments.");
        }

        static bool Fits(MethodInfo m, object[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
                if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }
}
