// Stand-in for the game's services (global namespace, Peak.Network): GameHandler's service list,
// the Steam lobby handler, the connection state machine, the network connect path and the saved
// player looks.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

public abstract class GameService { }

public class GameHandler : MonoBehaviour
{
    static GameHandler _instance;
    readonly List<GameService> _services = new List<GameService>();

    void Awake() => _instance = this;

    /// <summary>Stand-in only: how the host registers a service.</summary>
    public void AddService(GameService service) => _services.Add(service);

    public static T GetService<T>() where T : GameService =>
        _instance != null ? _instance._services.OfType<T>().FirstOrDefault() : null;
}

public class SteamLobbyHandler : GameService
{
    /// <summary>The lobby this client is in; Nil before one is made or joined.</summary>
    public CSteamID LobbySteamId { get; set; } = CSteamID.Nil;
    public string CurrentLobbyID => LobbySteamId.m_SteamID.ToString();
    public bool InSteamLobby() => LobbySteamId.m_SteamID != 0;
}

public class CharacterCustomizationData
{
    public int currentSkin, currentOutfit, currentHat, currentEyes, currentMouth;
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

public class PersistentPlayerDataService : GameService
{
    readonly Dictionary<Player, PersistentPlayerData> _data = new Dictionary<Player, PersistentPlayerData>();
    public void SetPlayerData(Player player, PersistentPlayerData data) => _data[player] = data;
    public PersistentPlayerData GetPlayerData(Player player) =>
        player != null && _data.TryGetValue(player, out PersistentPlayerData d) ? d : null;
}

namespace Peak.Network
{
    public abstract class ConnectionState
    {
        public virtual void Enter() { }
    }

    public class JoinSpecificRoomState : ConnectionState
    {
        public string RoomName;
        public string RegionToJoin;
    }

    public class ConnectionStateMachine
    {
        readonly Dictionary<System.Type, ConnectionState> _states = new Dictionary<System.Type, ConnectionState>();
        public ConnectionState CurrentState { get; private set; }

        public T SwitchState<T>(bool forceRestart) where T : ConnectionState, new()
        {
            if (CurrentState is T same && !forceRestart) return same;
            if (!_states.TryGetValue(typeof(T), out ConnectionState s)) _states[typeof(T)] = s = new T();
            CurrentState = s;
            s.Enter();
            return (T)s;
        }
    }

    public class ConnectionService : GameService
    {
        public ConnectionStateMachine StateMachine = new ConnectionStateMachine();
    }

    public static class NetworkingUtilities
    {
        // The game's connect path: the Steam account names the Photon user.
        public static void ConnectToNetwork(string region, bool offline)
        {
            if (offline) { PhotonNetwork.OfflineMode = true; return; }
            if (!string.IsNullOrEmpty(region)) PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = region;
            if (PhotonNetwork.AuthValues == null) PhotonNetwork.AuthValues = new AuthenticationValues();
            if (string.IsNullOrEmpty(PhotonNetwork.AuthValues.UserId)) PhotonNetwork.AuthValues.UserId = SteamUser.GetSteamID().ToString();
            PhotonNetwork.ConnectUsingSettings();
        }
    }
}
