/*
 * Debug helpers and test tools for the plugin. They log Steam and Photon network state, join a
 * hidden test room, and pass a host's room name to a second client on the same machine through a
 * file in the temp folder. They also spawn a bot that faces the player and wears the player's
 * look, apply the blind effect to the nearest player, and report scene and frame-time statistics.
 * The room handshake runs in steps: AutoJoinLoop calls DebugRoomHandshake every five seconds while
 * the client is idle and outside a room, and each call moves the connection one step forward.
 * Shared fields such as _blinds, _guestUserId, _handshakeRegion and the frame counters are read
 * and changed here and by the rest of the partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using UnityEngine.InputSystem;
using Peak.Network;
namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Exposes the constants from PluginInfo so other code can read the plugin name and version
        /// through Plugin.
        /// </summary>
        public static string Name => PluginInfo.Name;
        public static string Version => PluginInfo.Version;

        // Печатает steam-ссылку на текущее лобби.
        private void DebugLobbyLink()
        {
            // The outer catch logs any failure, so a missing service or Steam error only writes a
            // warning and the game keeps running.
            try
            {
                SteamLobbyHandler lob = GameHandler.GetService<SteamLobbyHandler>();
                if (lob == null) { Log.LogWarning("[F5] SteamLobbyHandler недоступен."); return; }
                string id = lob.CurrentLobbyID;
                bool inSteam = lob.InSteamLobby();
                Log.LogWarning("[F5] лобби='" + id + "' вЛобби=" + inSteam);
                // An empty ID or "0" is treated as no lobby, so the link is only built once a real
                // lobby ID exists.
                if (string.IsNullOrEmpty(id) || id == "0") { Log.LogWarning("[F5] Лобби ещё не создано."); return; }
                ulong owner = 0;
                // The owner lookup has its own try, so if it fails the link is still printed with
                // the owner left at 0.
                try { owner = SteamMatchmaking.GetLobbyOwner(lob.LobbySteamId).m_SteamID; }
                catch (Exception e) { Log.LogWarning("[F5] владелец лобби: " + e.Message); }
                Log.LogWarning("[F5] ССЫЛКА: steam://joinlobby/3527290/" + id + "/" + owner);
            }
            catch (Exception e) { Log.LogWarning("[F5] не вышло: " + e.GetType().Name + ": " + e.Message); }
        }

        // Отладка: заходит в тестовую комнату, чтобы не трогать чужую партию.
        private void DebugJoinTestRoom()
        {
            Log.LogWarning("[F6] Photon до: состояние=" + PhotonNetwork.NetworkClientState + " "
                + "подключён=" + PhotonNetwork.IsConnected + " вКомнате=" + PhotonNetwork.InRoom + " "
                + "офлайн=" + PhotonNetwork.OfflineMode + " "
                + "комната='" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "нет") + "' "
                + "игроков=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0));
            // Если клиент остался в офлайне — выключаем офлайн.
            if (PhotonNetwork.OfflineMode)
            {
                Log.LogWarning("[F6] Клиент в офлайне — выключаю офлайн и подключаюсь.");
                PhotonNetwork.OfflineMode = false;
            }
            try
            {
                // The first press only starts a connection and returns; the room is joined on a
                // later press, once IsConnected is true.
                if (!PhotonNetwork.IsConnected)
                {
                    Log.LogWarning("[F6] Нет соединения — ConnectUsingSettings(), жми F6 ещё раз через пару секунд.");
                    PhotonNetwork.ConnectUsingSettings();
                    return;
                }
                // IsVisible = false keeps the room out of public lobby listings, so only clients
                // that know the fixed name can join.
                RoomOptions opts = new RoomOptions { MaxPlayers = 4, IsVisible = false, IsOpen = true };
                // The bool only says whether the request went out; the actual join or create
                // result comes back later through Photon callbacks and OnPhotonOpResponse.
                bool ok = PhotonNetwork.JoinOrCreateRoom("SunMirrorTest", opts, TypedLobby.Default, null);
                Log.LogWarning("[F6] JoinOrCreateRoom('SunMirrorTest') вернул " + ok + ".");
            }
            catch (Exception e) { Log.LogWarning("[F6] не вышло: " + e.GetType().Name + ": " + e.Message); }
        }

        // Файл, через который хост передаёт имя своей комнаты другим клиентам на этой машине.
        private static string RoomHandshakeFile
        { get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sunmirror_room.txt"); } }

        /// <summary>
        /// Photon raises this for every operation response, and only non-Ok return codes are
        /// logged, so refused joins show up in the log with their code and message.
        /// </summary>
        private void OnPhotonOpResponse(OperationResponse r)
        {
            if (r.ReturnCode != ErrorCode.Ok)
                Log.LogWarning("[PHOTON] операция " + r.OperationCode + ": отказ, код=" + r.ReturnCode + ", сообщение='" + r.DebugMessage + "'");
        }

        // Автовход: пока клиент не в комнате, пробует войти в комнату хоста.
        private IEnumerator AutoJoinLoop()
        {
            // Real-time waits are used so the loop keeps its pace even when Time.timeScale
            // changes.
            yield return new WaitForSecondsRealtime(20f);  // ждём, пока игра поднимется в лобби
            // подписываемся на ответы Photon, чтобы видеть отказы операций в журнале
            if (PhotonNetwork.NetworkingClient != null)
                PhotonNetwork.NetworkingClient.OpResponseReceived += OnPhotonOpResponse;
            // Counts only the passes made while in a room, which sets how often the in-room status
            // is logged.
            int tick = 0;
            while (true)
            {
                if (!PhotonNetwork.InRoom)
                {
                    ClientState st = PhotonNetwork.NetworkClientState;
                    // The handshake is only retried in these resting states, so a connect or join
                    // that is still in progress is not interrupted by a new attempt.
                    bool idle = st == ClientState.Disconnected || st == ClientState.ConnectedToMasterServer
                        || st == ClientState.PeerCreated;
                    if (idle)
                    {
                        Log.LogWarning("[AUTOJOIN] не в комнате, состояние=" + st);
                        DebugRoomHandshake();
                    }
                    yield return new WaitForSecondsRealtime(5f);
                    continue;
                }
                // Even ticks only: with a 5 s wait per pass, the in-room status is logged about
                // every 10 s.
                if (tick++ % 2 == 0)
                {
                    Character ch = Character.localCharacter;
                    Log.LogWarning("[AUTOJOIN] в комнате '" + PhotonNetwork.CurrentRoom.Name + "', "
                        + "игроков " + PhotonNetwork.CurrentRoom.PlayerCount + ", "
                        + "свой персонаж=" + (ch != null ? "есть" : "нет") + ", сцена '" + SceneManager.GetActiveScene().name + "'");
                }
                yield return new WaitForSecondsRealtime(5f);
            }
        }

        /// <summary>
        /// Either publishes this client's room name (host) or walks a guest client toward that
        /// room, one stage per call. A guest stage that starts a reconnect or disconnect returns
        /// early, and the next call from AutoJoinLoop or a repeated key press continues from the
        /// new state.
        /// </summary>
        private void DebugRoomHandshake()
        {
            try
            {
                // Хост в комнате — записываем имя комнаты в файл.
                if (PhotonNetwork.InRoom && !_autoJoinRoom.Value)
                {
                    // Host branch: only taken when auto-join is off, so a client set up as a guest
                    // never overwrites the file with its own room.
                    string here = PhotonNetwork.CurrentRoom.Name;
                    System.IO.File.WriteAllText(RoomHandshakeFile, here);
                    Log.LogWarning("[F7] Я в комнате '" + here + "' (игроков " + PhotonNetwork.CurrentRoom.PlayerCount + "), "
                        + "регион '" + PhotonNetwork.CloudRegion + "'. Имя записано в " + RoomHandshakeFile);
                    return;
                }
                if (!System.IO.File.Exists(RoomHandshakeFile))
                {
                    Log.LogWarning("[F7] Нет файла " + RoomHandshakeFile + " — сначала нажми F7 на хосте, уже начавшем забег.");
                    return;
                }
                // Trim removes a trailing newline or spaces that would otherwise make the room
                // name not match.
                string roomName = System.IO.File.ReadAllText(RoomHandshakeFile).Trim();
                if (string.IsNullOrEmpty(roomName))
                {
                    Log.LogWarning("[F7] В файле пусто.");
                    return;
                }
                ConnectionService conn = GameHandler.GetService<ConnectionService>();
                if (conn == null) { Log.LogWarning("[F7] ConnectionService недоступен."); return; }

                // Переводим подключение игры в состояние входа в конкретную комнату.
                conn.StateMachine.SwitchState<JoinSpecificRoomState>(false);
                // The cast checks that the switch really took effect; if another state is current,
                // the handshake stops here.
                JoinSpecificRoomState st = conn.StateMachine.CurrentState as JoinSpecificRoomState;
                if (st != null)
                {
                    st.RoomName = roomName;
                    // запоминаем регион, пока он известен, чтобы после переподключения войти в тот же
                    if (!string.IsNullOrEmpty(PhotonNetwork.CloudRegion))
                        _handshakeRegion = PhotonNetwork.CloudRegion;
                    // The current region wins; once disconnected, CloudRegion is empty and the
                    // region saved on an earlier call is used instead.
                    st.RegionToJoin = !string.IsNullOrEmpty(PhotonNetwork.CloudRegion)
                        ? PhotonNetwork.CloudRegion : _handshakeRegion;
                    Log.LogWarning("[F7] Состояние -> JoinSpecificRoomState, комната '" + roomName
                        + "', регион '" + st.RegionToJoin + "'.");
                }
                else { Log.LogWarning("[F7] Не удалось переключить состояние подключения."); return; }

                // Offline mode is turned off before connecting, since the code below needs a real
                // server connection.
                if (PhotonNetwork.OfflineMode)
                {
                    Log.LogWarning("[F7] Клиент в офлайне — выключаю офлайн.");
                    PhotonNetwork.OfflineMode = false;
                }
                if (!PhotonNetwork.IsConnected)
                {
                    // Нет соединения: подключаемся методом игры; если свой UserId уже выбран — под ним.
                    if (_guestUserId == null)
                    {
                        Log.LogWarning("[F7] Нет соединения — подключаюсь методом игры NetworkingUtilities.ConnectToNetwork().");
                        // The first connection uses the game's own connect path with its normal
                        // credentials; the UserId is checked on the next call once connected.
                        NetworkingUtilities.ConnectToNetwork(null, false);
                    }
                    else
                    {
                        // ставим свой UserId явно
                        if (PhotonNetwork.AuthValues != null) PhotonNetwork.AuthValues.UserId = _guestUserId;
                        else PhotonNetwork.AuthValues = new AuthenticationValues(_guestUserId);
                        // The nickname separates this guest from the host in the room's player
                        // list.
                        PhotonNetwork.NickName = "SunMirror-гость";
                        // Запомненный регион прибиваем для этого подключения
                        if (!string.IsNullOrEmpty(_handshakeRegion))
                        {
                            // FixedRegion is set on the shared server settings, so this and later
                            // connections go to the host's region instead of the one picked by
                            // best ping; the setting stays after this call.
                            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = _handshakeRegion;
                            Log.LogWarning("[F7] Регион прибит к '" + _handshakeRegion + "'.");
                        }
                        Log.LogWarning("[F7] Переподключаюсь со своим UserId '" + _guestUserId + "' (аутентификация="
                            + (PhotonNetwork.AuthValues != null ? "игры" : "своя") + ").");
                        NetworkingUtilities.ConnectToNetwork(null, false);
                    }
                    // Connecting is asynchronous, so the join waits for a later call when
                    // IsConnected is true.
                    return;
                }
                if (_guestUserId == null)
                {
                    // UserId совпадает с хостовым: если патч приписки не применён —
                    // отключаемся и заходим под своим UserId.
                    string hostId = PhotonNetwork.AuthValues != null ? PhotonNetwork.AuthValues.UserId : "guest";
                    // When the suffix patch is applied, the current ID is kept as the guest ID and
                    // the join goes ahead on this call with no reconnect.
                    if (UserIdSuffixPatch.Applied)
                    {
                        _guestUserId = hostId;
                        Log.LogWarning("[F7] Приписка уже поставлена патчем. AuthValues='" + hostId + "', LocalPlayer.UserId='" + PhotonNetwork.LocalPlayer?.UserId + "'. Вхожу без перезахода.");
                    }
                    else
                    {
                        _guestUserId = hostId + "-sm2";
                        Log.LogWarning("[F7] UserId как у хоста ('" + hostId + "'). Отключаюсь и зайду как '" + _guestUserId + "'.");
                        // After this disconnect the client reaches the Disconnected state, and
                        // AutoJoinLoop's next pass reconnects with _guestUserId through the branch
                        // above.
                        PhotonNetwork.Disconnect();
                        return; // повторное F7 после переподключения
                    }
                }
                // Logs the version and region values because a client with a different AppVersion
                // or region cannot find the host's room.
                Log.LogWarning("[F7] GameVersion='" + PhotonNetwork.GameVersion + "' AppVersion='" + PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion + "' регион='" + PhotonNetwork.CloudRegion + "' UserId='" + PhotonNetwork.AuthValues?.UserId + "'");
                bool ok = PhotonNetwork.JoinRoom(roomName);
                Log.LogWarning("[F7] JoinRoom('" + roomName + "') вернул " + ok + ". Состояние=" + PhotonNetwork.NetworkClientState);
            }
            catch (Exception e) { Log.LogWarning("[F7] не вышло: " + e.GetType().Name + ": " + e.Message); }
        }

        // для быстрой проверки эффект снимается если жертва мертвая
        private void DebugKillVictim()
        {
            // Takes the first blinded character, other than the local one, that the dictionary
            // enumeration yields. The effect on the victim is then watched in the log after the
            // kill.
            Character victim = null;
            foreach (KeyValuePair<Character, BlindState> kv in _blinds)
                if (kv.Key != null && kv.Key != Character.localCharacter) { victim = kv.Key; break; }
            if (victim == null) { Log.LogWarning("[F12] Нет ослеплённой жертвы, кроме тебя самого."); return; }
            Log.LogWarning("[F12] Убиваю ослеплённого '" + victim.name + "' — смотрим, снимется ли эффект.");
            // Calls the character's death handler directly, and any exception from it is logged
            // rather than thrown.
            try { victim.RPCA_SetDead(); }
            catch (Exception e) { Log.LogWarning("[F12] RPCA_SetDead: " + e.Message); }
        }

        // собирает весь стенд из одной кнопки:
        // зеркало, полдень, бот.
        // Сам ничего ни на кого не направляет.
        private void SetupTestBench()
        {
            // Order matters: the item is given first, then the time is set to noon so there is
            // sunlight, and last the bot is spawned as a target.
            Log.LogWarning("[F4] Собираю стенд: зеркало, полдень, бот.");
            GiveBinoculars();
            DebugNoon();
            DebugSpawnBot();
            Log.LogWarning("[F4] Готово. F3 — ослепить ближайшего, прицеливаться не нужно.");
        }

        // Demo: keeps the beam on the nearest living player within range and turns us towards them.
        private void TickAutoBlind(Character me)
        {
            // bestD starts at the configured range, so only players strictly closer than it count.
            // Example: range 10 with players at 12 m and 7 m picks the 7 m one, and a player at
            // exactly 10 m is skipped.
            if (!_autoBlind.Value || me == null) return;
            Character target = null;
            float bestD = _autoBlindRange.Value;
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (c == null || c == me) continue;
                CharacterData d = c.data;
                // Dead and fully passed-out characters are skipped, so the beam moves on to the
                // next living player.
                if (d == null || d.dead || d.fullyPassedOut) continue;
                float dist = Vector3.Distance(c.Center, me.Center);
                if (dist >= bestD) continue;
                bestD = dist;
                target = c;
            }
            if (target == null) return;
            Vector3 to = target.Center - me.Center;
            // The direction is flattened so the character only turns around the vertical axis and
            // does not tilt toward a target higher or lower.
            to.y = 0f;
            // A near-zero vector (target straight above or below) is skipped, because LookRotation
            // cannot build a rotation from it.
            if (to.sqrMagnitude > 0.0001f)
            {
                to.Normalize();
                me.transform.rotation = Quaternion.LookRotation(to);
                if (me.data != null)
                {
                    // The look direction fields are set along with the transform so the
                    // character's aim matches where the body now faces.
                    me.data.lookDirection = to;
                    me.data.lookDirection_Flat = to;
                }
            }
            // log only when the target switches
            if (target != _autoBlindLast)
            {
                _autoBlindLast = target;
                Log.LogWarning("[AUTO] Держу луч на '" + target.name + "' (" + bestD.ToString("0.0") + " м). "
                    + "Зеркало в руках: " + (_holdingMirror ? "да" : "НЕТ — нажми F4 на этом клиенте") + ".");
                // The emote plays only when the target changes, not on every call.
                if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value)) PlayVictimEmote(target, _emoteName.Value);
            }
            // Sent on every call with the linger time, so the blind is refreshed for as long as
            // the target stays nearest and in range.
            SendBlind(target, _beamLinger.Value);
        }

        // Ослепляет ближайшего живого игрока без луча — для проверки вида.
        private void DebugBlindNearest()
        {
            Character me = Character.localCharacter;
            if (me == null) { Log.LogWarning("[F3] Нет своего персонажа."); return; }
            Character best = null;
            // Unlike TickAutoBlind, there is no range limit: any living player in the scene can be
            // picked, however far away.
            float bestD = float.MaxValue;
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (c == null || c == me) continue;
                CharacterData d = c.data;
                if (d == null || d.dead || d.fullyPassedOut) continue;
                float dist = Vector3.Distance(c.Center, me.Center);
                if (dist >= bestD) continue;
                bestD = dist;
                best = c;
            }
            if (best == null) { Log.LogWarning("[F3] Рядом никого нет — поставь бота клавишей F11 или F4."); return; }
            if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value)) PlayVictimEmote(best, _emoteName.Value);
            SendBlind(best, _beamLinger.Value);
            Log.LogWarning("[F3] Ослеплён '" + best.name + "' в " + bestD.ToString("0.0") + " м (без луча, для проверки вида).");
        }

        // Спавнит бота в четырёх метрах перед нами — для проверки зеркала и луча.
        private void DebugSpawnBot()
        {
            BotSpawner spawner = UnityEngine.Object.FindFirstObjectByType<BotSpawner>();
            Character me = Character.localCharacter;
            if (spawner == null || me == null) { Log.LogWarning("[F11] BotSpawner или персонаж не найдены."); return; }
            Camera cam = Camera.main;
            // The camera's forward is used so the bot appears where the player is looking, falling
            // back to the body's forward when there is no main camera.
            Vector3 fwd = cam != null ? cam.transform.forward : me.transform.forward;
            fwd.y = 0f;
            // When looking straight up or down, the flattened vector is near zero, so the body's
            // forward is used instead.
            if (fwd.sqrMagnitude < 0.0001f) fwd = me.transform.forward;
            // Example: Center (0, 1, 0) facing +Z gives a spawn point at (0, 1, 4).
            Vector3 where = me.Center + fwd.normalized * 4f;
            spawner.SpawnBot(where);
            // The bot is not found straight after SpawnBot, so a coroutine searches for it near
            // the spawn point over the next frames.
            StartCoroutine(FaceNewBot(where, me));
            Log.LogWarning("[F11] Бот заспавнен у " + where + ".");
        }

        // Ждёт появления бота у точки спавна, поворачивает его лицом к игроку,
        // делает болванчиком и одевает как игрока.
        private IEnumerator FaceNewBot(Vector3 where, Character me)
        {
            // Up to ten tries 0.2 s apart, about 2 s of scaled game time; WaitForSeconds pauses if
            // Time.timeScale is zero.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                yield return new WaitForSeconds(0.2f);
                Character bot = null;
                // Only bots within 6 m of the spawn point count, and the nearest one is taken, so
                // an older bot farther away is not picked.
                float best = 6f;
                foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                {
                    if (c == null || !c.isBot) continue;
                    float d = Vector3.Distance(c.Center, where);
                    if (d >= best) continue;
                    best = d;
                    bot = c;
                }
                if (bot == null) continue;
                Vector3 to = me.Center - bot.Center;
                to.y = 0f;
                // If the bot stands exactly on the player horizontally, there is no direction to
                // face, and the coroutine stops without changing the bot.
                if (to.sqrMagnitude < 0.0001f) yield break;
                bot.transform.rotation = Quaternion.LookRotation(to.normalized);
                // The component is added only once, because ProbeNetwork treats more than one
                // SunMirrorDummy per character as leftovers.
                if (!HasOurComponent(bot.gameObject, "SunMirrorDummy"))
                    bot.gameObject.AddComponent<SunMirrorDummy>();
                CopyLookToBot(bot);
                Log.LogWarning("[F11] Болванчик '" + bot.name + "' поставлен лицом к игроку (попытка " + (attempt + 1) + ").");
                yield break;
            }
            Log.LogWarning("[F11] Бот рядом с точкой спавна не нашёлся — развернуть не смог.");
        }

        // Одевает бота в сохранённую внешность своего игрока.
        private void CopyLookToBot(Character bot)
        {
            try
            {
                CharacterCustomization cc = bot.refs?.customization;
                if (cc == null) { Log.LogWarning("[F11] У бота нет CharacterCustomization."); return; }
                PersistentPlayerDataService svc = GameHandler.GetService<PersistentPlayerDataService>();
                // The look is read from the local player's saved data, so the bot wears what this
                // client has chosen.
                PersistentPlayerData pd = svc?.GetPlayerData(PhotonNetwork.LocalPlayer);
                if (pd == null) { Log.LogWarning("[F11] Свои настройки внешности не нашлись."); return; }
                // Both flags are cleared first so that the player data applied next is actually
                // shown instead of ignored or replaced by a debug colour.
                cc.ignorePlayerCosmetics = false;
                cc.useDebugColor = false;
                cc.OnPlayerDataChange(pd);
                CharacterCustomizationData d = pd.customizationData;
                Log.LogWarning("[F11] Бот одет как игрок: кожа=" + d.currentSkin + " наряд=" + d.currentOutfit + " "
                    + "шляпа=" + d.currentHat + " глаза=" + d.currentEyes + " рот=" + d.currentMouth + ".");
            }
            catch (Exception e) { Log.LogWarning("[F11] Внешность бота: " + e.GetType().Name + ": " + e.Message); }
        }

        // Дамп состояния сети и замер производительности
        private void ProbeNetwork()
        {
            // Only the first spawner's botPrefab is checked when reporting whether a prefab is
            // set.
            BotSpawner[] spawners = UnityEngine.Object.FindObjectsByType<BotSpawner>(FindObjectsSortMode.None);
            Character[] characters = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            Log.LogWarning("[NET] BotSpawner в сцене: " + spawners.Length + "; "
                + "botPrefab задан: " + (spawners.Length > 0 && spawners[0].botPrefab != null));
            Log.LogWarning("[NET] Character в сцене: " + characters.Length);
            foreach (Character c in characters)
                Log.LogWarning("[NET]   '" + c.name + "' isBot=" + c.isBot + " IsLocal=" + c.IsLocal + " "
                    + "viewID=" + (c.photonView != null ? c.photonView.ViewID : -1));
            Log.LogWarning("[NET] PhotonNetwork: InRoom=" + PhotonNetwork.InRoom + " "
                + "IsMaster=" + PhotonNetwork.IsMasterClient + " Offline=" + PhotonNetwork.OfflineMode + " "
                + "игроков=" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0));
            // считаем наши компоненты в сцене, чтобы заметить лишние копии
            int netReceivers = 0, dummies = 0;
            // Inactive objects are included, and types are matched by name, so disabled or extra
            // copies of the plugin's components are still counted.
            foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (m == null) continue;
                string n = m.GetType().Name;
                if (n == "SunMirrorNet") netReceivers++;
                else if (n == "SunMirrorDummy") dummies++;
            }
            Log.LogWarning("[NET] наших компонентов в сцене: SunMirrorNet=" + netReceivers + ", SunMirrorDummy=" + dummies
                + " (персонажей " + Character.AllCharacters.Count + " — больше одного на персонажа это мусор)");
            // The frames > 0 check avoids dividing by zero when the probe runs again before any
            // frame has been measured.
            if (_fpsFrames > 0)
            {
                // _fpsAccum holds seconds and _selfMs holds milliseconds. Example: 120 frames with
                // 2.0 s accumulated gives 16.67 ms (60 fps), and 12 ms of our time gives 0.1 ms
                // per frame, which is 0.6%.
                float msPerFrame = _fpsAccum / _fpsFrames * 1000f;
                float ownMs = _selfMs / _fpsFrames;
                Log.LogWarning("[PERF] кадр " + msPerFrame.ToString("0.00") + " мс (" + (1000f / msPerFrame).ToString("0") + " fps), "
                    + "из них наш Update " + ownMs.ToString("0.000") + " мс (" + (ownMs / msPerFrame * 100f).ToString("0.0") + "%), "
                    + "замер по " + _fpsFrames + " кадрам; ослеплено " + _blinds.Count + ", зеркало в руках " + _holdingMirror);
                // The counters are reset so each report covers only the frames since the previous
                // probe.
                _fpsAccum = 0f;
                _fpsFrames = 0;
                _selfMs = 0f;
            }
        }

        // Печатает список ртов персонажа — имена для настройки.
        private void DumpMouths()
        {
            // The null-conditional returns null when the Customization singleton is not available
            // yet, and that case gets its own warning.
            CustomizationOption[] mouths = Zorro.Core.Singleton<Customization>.Instance?.mouths;
            if (mouths == null) { Log.LogWarning("[N] Customization.mouths недоступен."); return; }
            Log.LogWarning("[N] === рты (" + mouths.Length + " шт.), имя вписывать в Emote/BlindMouthName ===");
            for (int i = 0; i < mouths.Length; i++)
            {
                CustomizationOption opt = mouths[i];
                if (opt == null) continue;
                // {0,2} right-aligns the index to two characters so the list lines up, and blank
                // options are marked.
                Log.LogWarning(string.Format("[N]   {0,2}: '{1}' текстура='{2}'", i, opt.name, opt.texture != null ? opt.texture.name : "НЕТ")
                    + (opt.isBlank ? " (пустой)" : ""));
            }
        }

        private void SelfRagdollTest()
        {
            Character me = Character.localCharacter;
            if (me == null)
            {
                Log.LogInfo("SelfTest: no local character.");
                return;
            }
            LogEmotesOnce();
            // Both timestamps are set before the emote plays, so the checks that read them accept
            // an emote on the player's own character during the demo.
            _lastLocalHitTime = Time.time;   // keeps the emote spoof guard "satisfied" during the demo
            _selfDemoUntil = Time.time + _stunDelay.Value;   // accept the self emote for the demo window
            if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                PlayVictimEmote(me, _emoteName.Value);
            // Applied straight to the local character with StartOrRefreshBlind, not through
            // SendBlind, and lasting the stun delay.
            StartOrRefreshBlind(me, _stunDelay.Value);
            Log.LogInfo("SelfTest: blind on self (no fall).");
        }

        // Один раз печатает список доступных эмоций.
        private void LogEmotesOnce()
        {
            if (_emotesLogged) return;
            // The flag is set before the try, so a failed listing is not retried on later calls
            // either.
            _emotesLogged = true;
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, which
                // is where emote wheel data lives.
                EmoteWheelData[] all = Resources.FindObjectsOfTypeAll<EmoteWheelData>();
                Log.LogInfo($"=== Available emotes ({all.Length}) ===");
                foreach (EmoteWheelData e in all)
                    Log.LogInfo("  emoteName='" + e.emoteName + "'  localized='" + SafeLocalize(e.emoteName) + "'  anim='" + e.anim + "'");
            }
            catch (Exception ex) { Log.LogWarning($"Emote listing failed: {ex.Message}"); }
        }

        // Точка крепления предмета: кость кисти; иначе штатный маунт предмета;
        // иначе камера; в крайнем случае сам персонаж.
        private static Transform GetHandAnchor(Character me)
        {
            // Each fallback is used only when the one before it is missing; the character's own
            // transform is always there as the last resort.
            Transform hand = FindHandBone(me);
            if (hand != null) return hand;
            Character.CharacterRefs refs = me.refs;
            if (refs != null && refs.animationItemTransform != null) return refs.animationItemTransform;
            if (Camera.main != null) return Camera.main.transform;
            return me.transform;
        }

        // Ищет кость кисти, пропуская пальцы, IK-цели и одежду. Правая кисть предпочтительнее левой.
        private static Transform FindHandBone(Character me)
        {
            Transform right = null, left = null, anyHand = null;
            // GetComponentsInChildren returns the root and its children depth-first, so among
            // equal matches the first one in the hierarchy wins.
            foreach (Transform t in me.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                // Exclusions run first, so names like "LeftHandIKTarget" or "hand_finger_01" are
                // dropped even though they contain "hand".
                if (n.Contains("ik") || n.Contains("target") || n.Contains("upper") || n.Contains("shirt") || n.Contains("finger") || n.Contains("thumb")) continue;
                bool isHand = n.Contains("hand") || n.Contains("wrist") || n.Contains("palm");
                if (!isHand) continue;
                if (anyHand == null) anyHand = t;
                // Side comes from substrings after lowercasing. Example: "Hand_R" becomes
                // "hand_r", which contains "_r", so it is taken as the right hand.
                if (n.Contains("_r") || n.Contains(".r") || n.Contains("right")) { if (right == null) right = t; }
                else if (n.Contains("_l") || n.Contains(".l") || n.Contains("left")) { if (left == null) left = t; }
            }
            return right ?? left ?? anyHand;
        }

        // Centres the model on its root and scales its largest side to targetSize.
        private static void RecenterAndScale(GameObject root, float targetSize)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                Log.LogWarning("Model has no renderers!");
                return;
            }
            // The bounds start from the first renderer and grow to hold the rest, giving one
            // world-space box around the whole model.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);
            // The box centre is turned into root-local space, and moving every direct child by
            // that offset puts the model's centre on the root.
            Vector3 offset = root.transform.InverseTransformPoint(bounds.center);
            foreach (Transform child in root.transform)
                child.localPosition -= offset;
            float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The scale is multiplied, not replaced. Example: largest side 2 m with target 0.5
            // multiplies the current scale by 0.25. Near-zero sizes are skipped to avoid a huge
            // factor.
            if (largest > 0.0001f)
                root.transform.localScale *= targetSize / largest;
            Log.LogInfo($"Model bounds size={bounds.size}, renderers={renderers.Length}, scaled to ~{targetSize}m.");
        }

        // Makes the mirror materials look like polished metal with a faint glow.
        private static void TuneMirrorMaterial(GameObject root)
        {
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>())
            {
                // sharedMaterial is edited, so the change reaches every renderer using the same
                // material, not only this one.
                Material mat = mr.sharedMaterial;
                if (mat == null || !mat.name.ToUpperInvariant().Contains("MIRROR")) continue;
                // Both _BaseColor and _Color (and both smoothness names) are set, so the tuning
                // works with either shader property set; missing properties are skipped.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.82f, 0.84f, 0.88f, 1f));
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.82f, 0.84f, 0.88f, 1f));
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.85f);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.9f);
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.9f);
                if (mat.HasProperty("_SpecularHighlights")) mat.SetFloat("_SpecularHighlights", 1f);
                if (mat.HasProperty("_EmissionColor"))
                {
                    // The emission keyword must be on, or the emission colour set next has no
                    // visible effect.
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", new Color(0.85f, 0.87f, 0.9f) * 0.25f);
                }
            }
        }
    }
}
