/*
 * Covers the network debug keys and the Photon id handling. F5 prints a Steam join link for the
 * lobby, F6 connects and joins a hidden test room, and F7 passes a room name from host to guest
 * through a shared temp file; the id suffix patch and the auto-join build on F7. The handshake
 * file at RoomFile is shared by every harness in the process, so Handshake sets it per test and
 * restores what was there before. A single press may only start a connection, so tests step a
 * frame and press again to continue from there.
 */
using System;
using System.IO;
using System.Linq;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Xunit;

namespace SunMirror.Tests
{
    public class NetworkKeyTests
    {
        const string Keys = "Debug/DebugKeys = true";
        /// <summary>
        /// One fixed path in the temp folder: the host's F7 writes it and the guest's F7 reads it.
        /// </summary>
        static readonly string RoomFile = Path.Combine(Path.GetTempPath(), "sunmirror_room.txt");
        /// <summary>
        /// Both harnesses in one process run under this one account, which is why host and guest
        /// start with the same user id.
        /// </summary>
        static string SteamId => SteamUser.Account.ToString();

        /// <summary>Sets the handshake file (null: none) for a test and puts the old one back after.</summary>
        sealed class Handshake : IDisposable
        {
            /// <summary>
            /// Read before the constructor changes the file, so Dispose can restore it, or delete
            /// it if none existed.
            /// </summary>
            readonly string _old = File.Exists(RoomFile) ? File.ReadAllText(RoomFile) : null;
            public Handshake(string content)
            {
                if (content == null) File.Delete(RoomFile); else File.WriteAllText(RoomFile, content);
                // The patch's flag lives as long as the process; each test starts with it clear.
                typeof(Plugin).Assembly.GetType("SunMirror.UserIdSuffixPatch")
                    .GetField("Applied", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
            }
            public void Dispose()
            {
                if (_old == null) File.Delete(RoomFile); else File.WriteAllText(RoomFile, _old);
            }
        }

        static T Service<T>() where T : GameService => GameHandler.GetService<T>();

        [Fact]
        public void F5_prints_the_steam_link_of_the_lobby_with_its_owner()
        {
            using var h = new Harness(true, Keys).Load();
            var lobby = Service<SteamLobbyHandler>();
            // A lobby owned by the given id; the printed link has to end with that owner.
            lobby.LobbySteamId = SteamMatchmaking.CreateLobby(new CSteamID(76561190000000042UL));
            h.Key("F5");
            Assert.True(h.Logged("[F5] лобби='" + lobby.CurrentLobbyID + "' вЛобби=True"));
            Assert.True(h.Logged("[F5] ССЫЛКА: steam://joinlobby/3527290/" + lobby.CurrentLobbyID + "/76561190000000042"));
        }

        [Theory]
        [InlineData(false, "[F5] Лобби ещё не создано.")]
        [InlineData(true, "[F5] SteamLobbyHandler недоступен.")]
        public void F5_without_a_lobby_or_its_service_prints_no_link(bool noService, string line)
        {
            using var h = new Harness(true, Keys).Load();
            // Either the host object of the lobby service is destroyed, or the lobby id is set to
            // Nil. The frame after it lets Unity carry out the deferred Destroy.
            if (noService) UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsByType<GameHandler>(UnityEngine.FindObjectsSortMode.None)[0].gameObject);
            else Service<SteamLobbyHandler>().LobbySteamId = CSteamID.Nil;
            h.Frames(1);
            h.Key("F5");
            Assert.True(h.Logged(line));
            Assert.False(h.Logged("ССЫЛКА"));
        }

        [Fact]
        public void F6_connects_first_then_joins_the_hidden_test_room_for_four()
        {
            // Built out of a room, so the first F6 has to connect before it can join.
            using var h = new Harness(false, Keys).Load();
            h.Key("F6");
            Assert.True(h.Logged("[F6] Photon до: состояние=Disconnected подключён=False вКомнате=False"));
            Assert.True(h.Logged("[F6] Нет соединения — ConnectUsingSettings()"));
            Assert.True(PhotonNetwork.IsConnected);
            Assert.False(PhotonNetwork.InRoom);
            h.Frames(1);
            h.Key("F6");
            Assert.True(h.Logged("[F6] JoinOrCreateRoom('SunMirrorTest') вернул True."));
            Assert.True(PhotonNetwork.InRoom);
            Room room = PhotonNetwork.CurrentRoom;
            // The room is named SunMirrorTest, holds four and is hidden from the room list.
            Assert.Equal(("SunMirrorTest", 4, false), (room.Name, room.MaxPlayers, room.IsVisible));
        }

        [Fact]
        public void F6_on_an_offline_client_switches_offline_off_and_connects()
        {
            using var h = new Harness(false, Keys).Load();
            // The plug-in turns offline mode off before connecting; the client ends at the master
            // server, not in a room.
            PhotonNetwork.OfflineMode = true;
            h.Key("F6");
            Assert.True(h.Logged("офлайн=True"));
            Assert.True(h.Logged("[F6] Клиент в офлайне — выключаю офлайн и подключаюсь."));
            Assert.True(h.Logged("[F6] Нет соединения — ConnectUsingSettings()"));
            Assert.False(PhotonNetwork.OfflineMode);
            Assert.Equal(ClientState.ConnectedToMasterServer, PhotonNetwork.NetworkClientState);
        }

        [Fact]
        public void F7_on_the_host_writes_its_room_and_the_guest_joins_it_under_its_own_id()
        {
            // There is no handshake file at the start, so the room name can only come from the
            // host.
            using var file = new Handshake(null);
            using (var host = new Harness(true, Keys).Load())
            {
                host.Key("F7");
                // The host writes the bare room name, with nothing around it, to the file.
                Assert.True(host.Logged("[F7] Я в комнате 'Island-7F3A' (игроков 2), регион 'eu'. Имя записано в " + RoomFile));
                Assert.Equal("Island-7F3A", File.ReadAllText(RoomFile));
            }
            using var h = new Harness(false, Keys).Load();
            // The guest connects through the game's connection state machine, starting with the
            // same user id as the host.
            h.Key("F7");
            Assert.True(h.Logged("[F7] Состояние -> JoinSpecificRoomState, комната 'Island-7F3A'"));
            Assert.True(h.Logged("[F7] Нет соединения — подключаюсь методом игры"));
            Assert.Equal(SteamId, PhotonNetwork.AuthValues.UserId);
            // Three more frame-and-press steps: the guest detects the clash with the host's id,
            // reconnects with the '-sm2' suffix, then joins the room.
            for (int i = 0; i < 3; i++) { h.Frames(1); h.Key("F7"); }
            Assert.True(h.Logged("[F7] UserId как у хоста ('" + SteamId + "'). Отключаюсь и зайду как '" + SteamId + "-sm2'."));
            Assert.True(h.Logged("[F7] Переподключаюсь со своим UserId '" + SteamId + "-sm2'"));
            Assert.True(h.Logged("[F7] JoinRoom('Island-7F3A') вернул True."));
            // The game's state machine holds the room and region that were read from the host.
            var state = Assert.IsType<JoinSpecificRoomState>(Service<ConnectionService>().StateMachine.CurrentState);
            Assert.Equal(("Island-7F3A", "eu"), (state.RoomName, state.RegionToJoin));
            Assert.Equal("Island-7F3A", PhotonNetwork.CurrentRoom?.Name);
            Assert.Equal(SteamId + "-sm2", PhotonNetwork.LocalPlayer.UserId);
        }

        [Theory]
        [InlineData(null, "[F7] Нет файла ")]
        [InlineData(" \n", "[F7] В файле пусто.")]
        public void F7_on_a_guest_without_a_room_name_does_not_connect(string content, string line)
        {
            // A missing file and a file holding only whitespace are both treated as having no room
            // name.
            using var file = new Handshake(content);
            using var h = new Harness(false, Keys).Load();
            h.Key("F7");
            Assert.True(h.Logged(line));
            Assert.False(h.Logged("JoinSpecificRoomState"));
            Assert.False(PhotonNetwork.IsConnected);
            // No state was ever entered, so the connection state machine has none.
            Assert.Null(Service<ConnectionService>().StateMachine.CurrentState);
        }

        [Fact]
        public void UserId_suffix_marks_every_id_the_client_sets_and_the_guest_joins_without_reconnecting()
        {
            using var file = new Handshake("SunMirrorTest");
            using var h = new Harness(false, Keys, "Debug/PhotonUserIdSuffix = -sm2").Load();
            Assert.True(h.Logged("Идентификатор Photon получит приписку '-sm2'"));
            // The patched constructor appends the suffix only once: 'abc' gets it, and 'abc-sm2'
            // is left as it is.
            Assert.Equal(new[] { "abc-sm2", "abc-sm2" }, new[] { "abc", "abc-sm2" }.Select(id => new AuthenticationValues(id).UserId));
            h.Key("F7");
            h.Frames(1);
            h.Key("F7");
            // The suffix is already in place, so the guest joins without the
            // disconnect-and-reconnect round.
            Assert.True(h.Logged("[F7] Приписка уже поставлена патчем. AuthValues='" + SteamId + "-sm2', LocalPlayer.UserId='" + SteamId + "-sm2'."));
            Assert.False(h.Logged("Отключаюсь"));
            Assert.True(h.Logged("[F7] JoinRoom('SunMirrorTest') вернул True."));
            Assert.True(PhotonNetwork.InRoom);
        }

        [Fact]
        public void Without_a_suffix_ids_stay_as_set()
        {
            using var file = new Handshake(null);
            using var h = new Harness(false, Keys, "Debug/PhotonUserIdSuffix = ").Load();
            Assert.False(h.Logged("приписку"));
            // An empty suffix leaves ids untouched and logs no notice.
            Assert.Equal("abc", new AuthenticationValues("abc").UserId);
        }

        [Fact]
        public void AutoJoin_waits_20_s_then_joins_the_handshake_room_step_by_step()
        {
            using var file = new Handshake("SunMirrorTest");
            using var h = new Harness(false, "Debug/AutoJoinHandshakeRoom = true").Load();
            // Auto-join waits 20 s, which is 1200 frames: nothing is logged at 1190, and the first
            // report appears by 1205.
            h.Frames(1190);
            Assert.False(h.Logged("[AUTOJOIN]"));
            h.Frames(15);
            Assert.True(h.Logged("[AUTOJOIN] не в комнате, состояние=Disconnected"));
            Assert.True(h.Logged("[F7] Нет соединения — подключаюсь методом игры"));
            // By about 36 s, four not-in-room reports have been logged and the join has gone
            // through step by step.
            h.Seconds(16);
            Assert.Equal(4, h.Count("[AUTOJOIN] не в комнате"));
            Assert.True(h.Logged("[F7] JoinRoom('SunMirrorTest') вернул True."));
            Assert.Equal("SunMirrorTest", PhotonNetwork.CurrentRoom?.Name);
            h.Seconds(10);
            // Once inside, the report names the room and its player count.
            Assert.True(h.Logged("[AUTOJOIN] в комнате 'SunMirrorTest', игроков 1"));
        }

        [Fact]
        public void AutoJoin_logs_a_refused_operation_once_after_it_subscribes_even_after_a_reload()
        {
            string[] settings = { Keys, "Debug/AutoJoinHandshakeRoom = true" };
            // A first plug-in runs 21 s in a room and is then unloaded, to check that a reload
            // leaves no second subscription behind.
            using (var first = new Harness(true, settings).Load()) first.Seconds(21);
            using var h = new Harness(true, settings).Load();
            h.Key("F6");
            // Before the auto-join delay has passed, the refusal handler is not subscribed, so
            // nothing is logged.
            Assert.False(h.Logged("[PHOTON]"));
            h.Seconds(20);
            h.Key("F6");
            Assert.True(h.Logged("[F6] JoinOrCreateRoom('SunMirrorTest') вернул False."));
            // Already in a room, JoinOrCreateRoom is refused, and the refusal is logged exactly
            // once despite the earlier plug-in.
            Assert.Equal(1, h.Count("[PHOTON] операция 226: отказ, код=-3"));
        }
    }
}
