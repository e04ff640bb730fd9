/*
 * Debug and test helpers for the mod's blinding effect. There are dumps of loadable prefabs and
 * sound names, and a per-frame upkeep for every character in _blinds. RestoreBlind is the single
 * teardown path, shared by expiry, death, RestoreAllBlinds and EmergencyUnstick. Networking
 * helpers get a second client into the same Photon room: one client writes its room name to a temp
 * file, another reads it and joins, and AutoJoinLoop retries this every five seconds. Test-bench
 * helpers spawn a bot, turn it toward the player, dress it like the player and blind or kill the
 * nearest target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Loads every GameObject under Resources and keeps each distinct name once. It filters
        /// names by the '|'-separated terms in _prefabFilter, matching as a case-insensitive
        /// substring. It then keeps only names that Resources.Load can resolve on their own. For
        /// example, with filter "explo|spore" a prefab named "BigExplosion" matches through
        /// "explo".
        /// </summary>
        private void DumpPrefabs()
        {
            var watch = Stopwatch.StartNew();
            GameObject[] found;
            // LoadAll can throw on broken assets; in that case the dump is abandoned with a
            // warning rather than breaking the caller.
            try { found = Resources.LoadAll<GameObject>(""); }
            catch (Exception e)
            {
                Log.LogWarning("[G] Не удалось перечислить ресурсы: " + e.Message);
                return;
            }

            // A null filter becomes an empty string. An empty term, from an empty filter or a
            // trailing '|' as in "explo|", matches every prefab at the check below.
            string[] terms = (_prefabFilter.Value ?? "").Split('|');
            var ok = new List<string>();
            var seen = new HashSet<string>();
            int matched = 0;
            foreach (var go in found)
            {
                // HashSet.Add returns false for a repeated name, so only the first object with a
                // name is examined, and seen.Count is the number of distinct names reported in the
                // summary.
                if (go == null || !seen.Add(go.name)) continue;

                bool match = terms.Length == 0;
                foreach (string t in terms)
                {
                    string term = t.Trim();
                    if (term.Length == 0) { match = true; break; }
                    if (go.name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
                }
                if (!match) continue;
                matched++;

                // Resources.Load takes a path relative to a Resources folder, so prefabs stored in
                // subfolders usually fail this bare-name lookup. They count as matched but are not
                // listed.
                if (Resources.Load<GameObject>(go.name) != null) ok.Add(go.name);
            }
            ok.Sort();

            watch.Stop();
            Log.LogWarning($"[G] === префабы: всего в ресурсах {seen.Count}, " +
                           $"под фильтр '{_prefabFilter.Value}' подошло {matched}, " +
                           $"из них создаются по имени {ok.Count} (за {watch.ElapsedMilliseconds} мс) ===");
            foreach (string n in ok) Log.LogInfo("  prefab='" + n + "'");

            if (ok.Count == 0)
                Log.LogWarning("[G] Ни одного пригодного. Поменяй Debug/PrefabDumpFilter — например на explo, spore, light, flash, star.");
        }

        /// <summary>
        /// Lists the names of all SFX_Instance objects Unity has loaded, including assets not
        /// placed in a scene. The names are sorted so a value can be copied into the sound-name
        /// config.
        /// </summary>
        private void DumpSfx()
        {
            var all = Resources.FindObjectsOfTypeAll<SFX_Instance>();
            var names = new List<string>();
            foreach (var sfx in all)
                if (sfx != null) names.Add(sfx.name);
            names.Sort();
            Log.LogWarning("[N] === звуки игры (" + names.Count + " шт.), имя вписывать в Emote/BlindSfxName ===");
            foreach (string n in names) Log.LogInfo("  sfx='" + n + "'");
        }

        /// <summary>
        /// Runs once per frame for all blinded characters. It ends expired or dead victims' blinds,
        /// advances per-victim charge and keeps the victim rooted, posed and wearing forced eyes.
        /// </summary>
        private void TickBlind()
        {
            if (_blinds.Count == 0) return;

            // Keys are copied into a reusable list first because RestoreBlind removes entries from
            // _blinds, which would break enumeration of the dictionary itself.
            var scratch = _blindScratch;
            scratch.Clear();
            foreach (var kv in _blinds) scratch.Add(kv.Key);

            foreach (var ch in scratch)
            {
                // A destroyed Unity object compares equal to null but still works as a dictionary
                // key, so its entry is removed here without running the restore path; the view is
                // unlocked unless the current local character is still blinded.
                if (ch == null)
                {
                    _blinds.Remove(ch);
                    if (Character.localCharacter == null || !_blinds.ContainsKey(Character.localCharacter)) _lockLook = false;
                    continue;
                }
                // An entry may already be gone from _blinds since the snapshot was taken, so a
                // missing entry is skipped instead of throwing.
                if (!_blinds.TryGetValue(ch, out var st)) continue;

                // Expiry is tested before the dead or passed-out check, so an expired blind on a
                // dead victim is restored without the extra log line.
                bool expired = Time.time >= st.until;
                bool victimOut = false;
                CharacterData vd = ch.data;
                if (vd == null || vd.dead || vd.fullyPassedOut) victimOut = true;

                if (expired) { RestoreBlind(ch); continue; }
                if (victimOut)
                {
                    Log.LogInfo("Blind снят с '" + ch.name + "': персонаж умер или потерял сознание.");
                    RestoreBlind(ch);
                    continue;
                }


                // The victim's key gains this frame's deltaTime of charge. When TryFireCap returns
                // true, the rest of this frame's upkeep for that victim is skipped.
                int key = VictimKey(ch);
                AddCharge(key, Time.deltaTime);
                if (TryFireCap(ch, key)) continue;

                Wobble(ch, st);

                // The passed-out eye texture is forced again every frame so other customization
                // updates cannot overwrite it. RestoreBlind puts back forcePresetEyes from
                // st.forcePrev and the saved face textures.
                CharacterCustomization cc = ch.GetComponentInChildren<CharacterCustomization>();
                if (cc != null)
                {
                    if (cc.passedOutEyes != null)
                    {
                        cc.forcePresetEyes = true;
                        cc.CurrentEyeTexture = cc.passedOutEyes;
                        ApplyEyeTexture(cc, cc.passedOutEyes, null);
                        ApplyMouthTexture(cc, null);
                    }

                    Animator anim = cc.PlayerAnimator;
                    // Alternation needs an interval above 0.05 s and a non-empty second emote.
                    // With an interval of 2, the pose switches between st.emoteState and _emoteB
                    // every 2 seconds.
                    bool swap = _emoteSwapEvery.Value > 0.05f && !string.IsNullOrEmpty(_emoteB.Value);
                    if (swap && Time.time >= st.nextEmoteAt)
                    {
                        st.nextEmoteAt = Time.time + _emoteSwapEvery.Value;
                        st.emoteOnB = !st.emoteOnB;
                    }
                    string emoteNow = (swap && st.emoteOnB) ? _emoteB.Value : st.emoteState;
                    // The pose is held only after _poseFreezeDelay seconds since st.emoteStarted,
                    // letting the emote play naturally first. After that the animator is replayed
                    // at a computed normalized time every frame.
                    if (anim != null && !string.IsNullOrEmpty(emoteNow)
                        && (Time.time - st.emoteStarted) >= _poseFreezeDelay.Value)
                    {
                        anim.speed = 1f;
                        anim.SetBool("Emote", true);
                        // In loop mode the frame is freezeAt + span·PingPong(t·speed, 1); with
                        // freezeAt 0.4 and span 0.2 it sweeps 0.4 to 0.6 and back. In swing mode
                        // it is freezeAt ± swing on a sine wave. Clamp01 keeps either result
                        // inside the clip.
                        float frame = _poseLoop.Value
                            ? Mathf.Clamp01(_poseFreezeAt.Value + _poseLoopSpan.Value * Mathf.PingPong(Time.time * _poseLoopSpeed.Value, 1f))
                            : Mathf.Clamp01(_poseFreezeAt.Value + _poseSwing.Value * Mathf.Sin(Time.time * _poseSwingSpeed.Value));
                        anim.Play(emoteNow, 0, frame);
                        // posePinned makes the pose description log once per blind instead of
                        // every frame.
                        if (!st.posePinned)
                        {
                            st.posePinned = true;
                            Log.LogInfo("Поза '" + ch.name + "': " +
                                (_poseLoop.Value
                                    ? $"клип по кругу {_poseFreezeAt.Value:0.00}..{_poseFreezeAt.Value + _poseLoopSpan.Value:0.00}, скорость {_poseLoopSpeed.Value:0.0}"
                                    : $"кадр {_poseFreezeAt.Value:0.00} ± {_poseSwing.Value:0.00}") +
                                (swap ? $", чередование с '{_emoteB.Value}' каждые {_emoteSwapEvery.Value:0.0} с" : ""));
                        }
                    }
                }

                // Movement is zeroed every frame to keep the victim rooted. The original value is
                // kept in st.moveModPrev and restored by RestoreBlind.
                if (st.mv != null) st.mv.movementModifier = 0f;

                // Unless the config allows the game's own blind on the local player, it is
                // stripped every frame so only the mod's effect remains.
                if (ch == Character.localCharacter && !_nativeBlindOnSelf.Value)
                    ClearNativeBlind(ch);
            }
        }

        /// <summary>
        /// Removes the game's native blind in three independent layers: the Blind affliction, the
        /// "BLIND" status screen through illegalStatusAction, and the blind renderer. Each of the
        /// first two has its own try so one failure does not stop the others.
        /// </summary>
        private void ClearNativeBlind(Character c)
        {
            if (c == null) return;

            try
            {
                CharacterAfflictions aff = c.refs?.afflictions;
                if (aff != null) aff.RemoveAffliction(Affliction.AfflictionType.Blind);
            }
            catch (Exception e) { Log.LogWarning("RemoveAffliction(Blind): " + e.Message); }

            try { c.illegalStatusAction?.Invoke("BLIND", 0f); }
            catch (Exception e) { Log.LogWarning("clear BLIND screen: " + e.Message); }

            Renderer br = c.refs?.customization?.refs?.blindRenderer;
            if (br != null)
            {
                // Each flag is written only when it differs, so repeated per-frame calls do not
                // keep toggling the renderer.
                if (br.gameObject.activeSelf) br.gameObject.SetActive(false);
                if (br.enabled) br.enabled = false;
            }
        }

        /// <summary>
        /// Ends one victim's blind: unroots, switches off the shared spiral-eyes and shake effects,
        /// and restores eyes, face textures, animator, movement and view lock. The entry is removed
        /// first, so a second call for the same victim returns at the guard.
        /// </summary>
        private void RestoreBlind(Character victim)
        {
            if (victim == null || !_blinds.TryGetValue(victim, out BlindState st)) return;
            _blinds.Remove(victim);

            UnrootVictim(victim);
            SpiralEyesForEveryone(victim, false);
            ShakeOff(victim);

            CharacterCustomization vcc = victim.GetComponentInChildren<CharacterCustomization>();
            if (vcc != null) vcc.forcePresetEyes = st.forcePrev;
            RestoreFaceTextures(st.faceBackup);
            ClearNativeBlind(victim);
            if (vcc != null && vcc.PlayerAnimator != null)
            {
                vcc.PlayerAnimator.speed = 1f;
                vcc.PlayerAnimator.SetBool("Emote", false);
            }
            if (st.mv != null) st.mv.movementModifier = st.moveModPrev;
            if (victim == Character.localCharacter) _lockLook = false;

            // Starts a cooldown of half the configured value and only ever extends an existing
            // one. For example, with _cooldown 10 the key is blocked for 5 s unless a later
            // deadline is already stored.
            if (_cooldown.Value > 0f)
            {
                int key = VictimKey(victim);
                float until = Time.time + _cooldown.Value * 0.5f;
                if (!_cooldownUntil.TryGetValue(key, out float cd) || cd < until)
                    _cooldownUntil[key] = until;
            }

            Log.LogInfo($"Blind RESTORE '{victim.name}' (осталось целей: {_blinds.Count})");
        }

        /// <summary>
        /// Restores every blind using the same snapshot pattern as TickBlind, because RestoreBlind
        /// mutates _blinds.
        /// </summary>
        private void RestoreAllBlinds()
        {
            if (_blinds.Count == 0) return;
            var scratch = _blindScratch;
            scratch.Clear();
            foreach (var kv in _blinds) scratch.Add(kv.Key);
            foreach (var ch in scratch) RestoreBlind(ch);
        }

        /// <summary>
        /// Recovery for the local player. It resets movement only when stuck at or below zero and
        /// animator speed only when exactly zero, then releases forced eyes, restores every blind,
        /// clears the native blind and unlocks the view.
        /// </summary>
        private void EmergencyUnstick()
        {
            Character c = Character.localCharacter;
            if (c == null) return;

            CharacterMovement mv = c.GetComponentInChildren<CharacterMovement>();
            if (mv != null && mv.movementModifier <= 0f)
            {
                mv.movementModifier = 1f;
                Log.LogInfo("EmergencyUnstick: movementModifier forced back to 1.");
            }
            CharacterCustomization cc = c.GetComponentInChildren<CharacterCustomization>();
            if (cc != null)
            {
                if (cc.PlayerAnimator != null && cc.PlayerAnimator.speed == 0f)
                {
                    cc.PlayerAnimator.speed = 1f;
                    Log.LogInfo("EmergencyUnstick: анимация разморожена.");
                }
                cc.forcePresetEyes = false;
            }
            RestoreAllBlinds();

            ClearNativeBlind(c);

            _lockLook = false;
            Log.LogWarning("[U] EmergencyUnstick: нативное ослепление снято (аффликция + пелена + " +
                           "звёздочки), движение и анимация возвращены.");
        }

        /// <summary>
        /// Triggers the airport check-in kiosk's start with argument 0 and does nothing outside a
        /// scene containing a kiosk.
        /// </summary>
        private void DebugBoardFlight()
        {
            AirportCheckInKiosk kiosk = FindFirstObjectByType<AirportCheckInKiosk>();
            if (kiosk == null) { Log.LogWarning("[P] Киоск регистрации не найден — мы не в аэропорту."); return; }
            Log.LogWarning("[P] Вылет на остров: AirportCheckInKiosk.StartGame(0).");
            kiosk.StartGame(0);
        }

        /// <summary>
        /// Sets the day-night clock to 12 and clears the local character's statuses. The status
        /// clear is skipped when there is no local character.
        /// </summary>
        private void DebugNoon()
        {
            DayNightManager dnm = DayNightManager.instance;
            if (dnm == null) { Log.LogWarning("[M] DayNightManager не найден."); return; }
            dnm.timeOfDay = 12f;

            Character c = Character.localCharacter;
            CharacterAfflictions aff = c?.refs?.afflictions;
            if (aff != null)
                try { aff.ClearAllStatus(false, false); }
                catch (Exception e) { Log.LogWarning("[M] ClearAllStatus: " + e.Message); }

            Log.LogWarning($"[M] Полдень (isDay={dnm.isDay}) + статусы сняты.");
        }

        /// <summary>
        /// Logs a Steam join link built from the app number, the current lobby id and the lobby
        /// owner's SteamID. The id "0" or an empty id means no lobby exists yet.
        /// </summary>
        private void DebugLobbyLink()
        {
            try
            {
                SteamLobbyHandler lobby = GameHandler.GetService<SteamLobbyHandler>();
                if (lobby == null) { Log.LogWarning("[F5] SteamLobbyHandler недоступен."); return; }

                string id = lobby.CurrentLobbyID;
                bool inLobby = lobby.InSteamLobby();
                Log.LogWarning($"[F5] лобби='{id}' вЛобби={inLobby}");
                if (string.IsNullOrEmpty(id) || id == "0")
                {
                    Log.LogWarning("[F5] Лобби ещё не создано.");
                    return;
                }

                // If the owner lookup throws, the owner stays 0 and the link is still printed with
                // it.
                ulong owner = 0UL;
                try { owner = SteamMatchmaking.GetLobbyOwner(lobby.LobbySteamId).m_SteamID; }
                catch (Exception e) { Log.LogWarning("[F5] владелец лобби: " + e.Message); }

                Log.LogWarning("[F5] ССЫЛКА: steam://joinlobby/3527290/" + id + "/" + owner);
            }
            catch (Exception e)
            {
                Log.LogWarning("[F5] не вышло: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Puts this client into a hidden four-player Photon room with a fixed name, creating it if
        /// absent. If not connected, it only starts connecting and returns, so it has to be called
        /// again once connected.
        /// </summary>
        private void DebugJoinTestRoom()
        {
            Log.LogWarning($"[F6] Photon до: состояние={PhotonNetwork.NetworkClientState} " +
                           $"подключён={PhotonNetwork.IsConnected} вКомнате={PhotonNetwork.InRoom} " +
                           $"офлайн={PhotonNetwork.OfflineMode} " +
                           $"комната='{(PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "нет")}' " +
                           $"игроков={(PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0)}");

            if (PhotonNetwork.OfflineMode)
            {
                Log.LogWarning("[F6] Клиент в офлайне — выключаю офлайн и подключаюсь.");
                PhotonNetwork.OfflineMode = false;
            }

            try
            {
                if (!PhotonNetwork.IsConnected) { Log.LogWarning("[F6] Нет соединения — ConnectUsingSettings(), жми F6 ещё раз через пару секунд."); PhotonNetwork.ConnectUsingSettings(); return; }

                // IsVisible false keeps the room out of lobby listings; it can still be joined by
                // exact name.
                var options = new RoomOptions { MaxPlayers = 4, IsVisible = false, IsOpen = true };
                // The returned bool only reports whether the request could be sent; the join
                // result arrives later through Photon callbacks.
                bool ok = PhotonNetwork.JoinOrCreateRoom("SunMirrorTest", options, TypedLobby.Default);
                Log.LogWarning($"[F6] JoinOrCreateRoom('SunMirrorTest') вернул {ok}.");
            }
            catch (Exception e) { Log.LogWarning("[F6] не вышло: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// A fixed file in the user's temp folder that clients on the same machine can both read,
        /// used to pass the room name between them.
        /// </summary>
        private static string RoomHandshakeFile =>
            Path.Combine(Path.GetTempPath(), "sunmirror_room.txt");

        /// <summary>
        /// Logs only rejected Photon operations; a ReturnCode of 0 is Photon's success code and is
        /// ignored.
        /// </summary>
        private void OnPhotonOpResponse(ExitGames.Client.Photon.OperationResponse r)
        {
            if (r.ReturnCode != 0)
                Log.LogWarning($"[PHOTON] операция {r.OperationCode}: отказ, " +
                               $"код={r.ReturnCode}, сообщение='{r.DebugMessage}'");
        }

        /// <summary>
        /// Coroutine that waits 20 s of real time, hooks the operation-response logger, then polls
        /// every 5 s. While outside a room in the listed idle states it calls DebugRoomHandshake.
        /// Inside a room it logs status on every other tick, i.e. every 10 s.
        /// </summary>
        private IEnumerator AutoJoinLoop()
        {
            yield return new WaitForSecondsRealtime(20f);
            if (PhotonNetwork.NetworkingClient != null)
                PhotonNetwork.NetworkingClient.OpResponseReceived += OnPhotonOpResponse;
            int tick = 0;
            while (true)
            {
                if (!PhotonNetwork.InRoom)
                {
                    ClientState st = PhotonNetwork.NetworkClientState;
                    if (st == ClientState.Disconnected || st == ClientState.PeerCreated
                        || st == ClientState.ConnectedToMasterServer)
                    {
                        Log.LogWarning($"[AUTOJOIN] не в комнате, состояние={st}");
                        DebugRoomHandshake();
                    }
                    yield return new WaitForSecondsRealtime(5f);
                    continue;
                }
                if ((tick++ % 2) == 0)
                {
                    Character ch = Character.localCharacter;
                    Log.LogWarning($"[AUTOJOIN] в комнате '{PhotonNetwork.CurrentRoom.Name}', " +
                                   $"игроков {PhotonNetwork.CurrentRoom.PlayerCount}, " +
                                   $"свой персонаж={(ch != null ? "есть" : "нет")}, " +
                                   $"сцена '{SceneManager.GetActiveScene().name}'");
                }
                yield return new WaitForSecondsRealtime(5f);
            }
        }


        /// <summary>
        /// Two roles. A client already in a room, with auto-join off, writes its room name to the
        /// handshake file. Any other client reads that name and advances one step toward joining
        /// per call.
        /// </summary>
        private void DebugRoomHandshake()
        {
            try
            {
                // A client with auto-join on never takes the writer role, so it cannot overwrite
                // the name it is trying to join.
                if (PhotonNetwork.InRoom && !_autoJoinRoom.Value)
                {
                    string name = PhotonNetwork.CurrentRoom.Name;
                    File.WriteAllText(RoomHandshakeFile, name);
                    Log.LogWarning($"[F7] Я в комнате '{name}' (игроков {PhotonNetwork.CurrentRoom.PlayerCount}), " +
                                   $"регион '{PhotonNetwork.CloudRegion}'. Имя записано в {RoomHandshakeFile}");
                    return;
                }

                if (!File.Exists(RoomHandshakeFile))
                {
                    Log.LogWarning("[F7] Нет файла " + RoomHandshakeFile + " — сначала нажми F7 на хосте, уже начавшем забег.");
                    return;
                }
                string room = File.ReadAllText(RoomHandshakeFile).Trim();
                if (string.IsNullOrEmpty(room)) { Log.LogWarning("[F7] В файле пусто."); return; }

                ConnectionService svc = GameHandler.GetService<ConnectionService>();
                if (svc == null) { Log.LogWarning("[F7] ConnectionService недоступен."); return; }

                // The game's connection state machine is switched to JoinSpecificRoomState with
                // the target room and region on every call, before the connection checks.
                svc.StateMachine.SwitchState<JoinSpecificRoomState>();
                if (svc.StateMachine.CurrentState is JoinSpecificRoomState js)
                {
                    js.RoomName = room;
                    js.RegionToJoin = PhotonNetwork.CloudRegion;
                    Log.LogWarning($"[F7] Состояние -> JoinSpecificRoomState, комната '{room}', регион '{js.RegionToJoin}'.");
                }
                else { Log.LogWarning("[F7] Не удалось переключить состояние подключения."); return; }

                if (PhotonNetwork.OfflineMode)
                {
                    Log.LogWarning("[F7] Клиент в офлайне — выключаю офлайн.");
                    PhotonNetwork.OfflineMode = false;
                }

                // Guest steps across repeated calls, starting from a connected client. First call:
                // the guest id is derived and the client disconnects. Second call: it reconnects
                // under that id. Third call: it calls JoinRoom. A client that starts disconnected
                // with no guest id connects through the game's own path first.
                if (!PhotonNetwork.IsConnected)
                {
                    if (_guestUserId == null)
                    {
                        Log.LogWarning("[F7] Нет соединения — подключаюсь методом игры NetworkingUtilities.ConnectToNetwork().");
                        Peak.Network.NetworkingUtilities.ConnectToNetwork(null);
                    }
                    else
                    {
                        PhotonNetwork.AuthValues = new AuthenticationValues(_guestUserId);
                        PhotonNetwork.NickName = "SunMirror-гость";
                        Log.LogWarning($"[F7] Переподключаюсь со своим UserId '{_guestUserId}'.");
                        PhotonNetwork.ConnectUsingSettings();
                    }
                    return;
                }

                // The guest id is the current UserId plus "-sm2", so "abc" becomes "abc-sm2". This
                // lets two clients on one account appear as distinct Photon users.
                if (_guestUserId == null)
                {
                    string host = PhotonNetwork.AuthValues != null ? PhotonNetwork.AuthValues.UserId : "guest";
                    _guestUserId = host + "-sm2";
                    Log.LogWarning($"[F7] UserId совпадает с хостом ('{host}'). Отключаюсь и зайду как '{_guestUserId}'.");
                    PhotonNetwork.Disconnect();
                    return;
                }

                Log.LogWarning("[F7] GameVersion='" + PhotonNetwork.GameVersion +
                               "' AppVersion='" + PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion +
                               "' регион='" + PhotonNetwork.CloudRegion +
                               "' UserId='" + PhotonNetwork.AuthValues?.UserId + "'");

                // As with JoinOrCreateRoom, true only means the request was sent; a refusal is
                // logged later by OnPhotonOpResponse.
                bool ok = PhotonNetwork.JoinRoom(room);
                Log.LogWarning($"[F7] JoinRoom('{room}') вернул {ok}. Состояние={PhotonNetwork.NetworkClientState}");
            }
            catch (Exception e)
            {
                Log.LogWarning("[F7] не вышло: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Picks the first blinded character other than the local one, in dictionary enumeration
        /// order. It calls RPCA_SetDead on that character locally to check that TickBlind's
        /// dead-victim path ends the blind.
        /// </summary>
        private void DebugKillVictim()
        {
            Character target = null;
            foreach (var kv in _blinds)
            {
                if (kv.Key == null || kv.Key == Character.localCharacter) continue;
                target = kv.Key;
                break;
            }
            if (target == null)
            {
                Log.LogWarning("[F12] Нет ослеплённой жертвы, кроме тебя самого.");
                return;
            }
            Log.LogWarning($"[F12] Убиваю ослеплённого '{target.name}' — смотрим, снимется ли эффект.");
            try { target.RPCA_SetDead(); }
            catch (Exception e) { Log.LogWarning("[F12] RPCA_SetDead: " + e.Message); }
        }

        /// <summary>
        /// Builds the test setup in order: gives binoculars, sets noon with statuses cleared, then
        /// spawns a bot in front of the player.
        /// </summary>
        private void SetupTestBench()
        {
            Log.LogWarning("[F4] Собираю стенд: зеркало, полдень, бот.");
            GiveBinoculars();
            DebugNoon();
            DebugSpawnBot();
            Log.LogWarning("[F4] Готово. F3 — ослепить ближайшего, прицеливаться не нужно.");
        }

        /// <summary>
        /// Blinds the nearest living, not passed-out character other than the local one, measured
        /// between Center points, without any beam. It optionally starts the configured emote first
        /// and uses _beamLinger as the duration passed to SendBlind.
        /// </summary>
        private void DebugBlindNearest()
        {
            Character me = Character.localCharacter;
            if (me == null) { Log.LogWarning("[F3] Нет своего персонажа."); return; }

            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (c == null || c == me) continue;
                CharacterData d = c.data;
                if (d == null || d.dead || d.fullyPassedOut) continue;
                float dist = Vector3.Distance(c.Center, me.Center);
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            if (best == null) { Log.LogWarning("[F3] Рядом никого нет — поставь бота клавишей F11 или F4."); return; }

            if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                PlayVictimEmote(best, _emoteName.Value);
            SendBlind(best, _beamLinger.Value);
            Log.LogWarning($"[F3] Ослеплён '{best.name}' в {bestDist:0.0} м (без луча, для проверки вида).");
        }

        /// <summary>
        /// Spawns a bot 4 m ahead of the player along the camera's horizontal facing. If the camera
        /// looks almost straight up or down, the flattened vector is near zero, so the character's
        /// forward is used instead.
        /// </summary>
        private void DebugSpawnBot()
        {
            BotSpawner spawner = FindFirstObjectByType<BotSpawner>();
            Character me = Character.localCharacter;
            if (spawner == null || me == null)
            {
                Log.LogWarning("[F11] BotSpawner или персонаж не найдены.");
                return;
            }

            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : me.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = me.transform.forward;

            Vector3 at = me.Center + fwd.normalized * 4f;
            spawner.SpawnBot(at);
            StartCoroutine(FaceNewBot(at, me));
            Log.LogWarning($"[F11] Бот заспавнен у {at}.");
        }

        /// <summary>
        /// Polls up to 10 times, 0.2 s apart in scaled time, for the bot nearest the spawn point
        /// within 6 m. It then turns that bot to face the player on the horizontal plane, tags it
        /// with SunMirrorDummy once and copies the player's look onto it.
        /// </summary>
        private IEnumerator FaceNewBot(Vector3 where, Character me)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                yield return new WaitForSeconds(0.2f);

                Character found = null;
                float best = 6f;
                foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
                {
                    if (c == null || !c.isBot) continue;
                    float d = Vector3.Distance(c.Center, where);
                    if (d < best) { best = d; found = c; }
                }
                if (found == null) continue;

                Vector3 towards = me.Center - found.Center;
                towards.y = 0f;
                // A zero horizontal offset has no defined facing direction, so the coroutine stops
                // here without tagging or dressing the bot.
                if (towards.sqrMagnitude < 0.0001f) yield break;
                found.transform.rotation = Quaternion.LookRotation(towards.normalized);

                if (!HasOurComponent(found.gameObject, "SunMirrorDummy"))
                    found.gameObject.AddComponent<SunMirrorDummy>();

                CopyLookToBot(found);

                Log.LogWarning($"[F11] Болванчик '{found.name}' поставлен лицом к игроку (попытка {attempt + 1}).");
                yield break;
            }
            Log.LogWarning("[F11] Бот рядом с точкой спавна не нашёлся — развернуть не смог.");
        }

        /// <summary>
        /// Applies the local player's saved appearance to the bot's customization.
        /// ignorePlayerCosmetics and useDebugColor are cleared before OnPlayerDataChange is called,
        /// and any exception is logged instead of propagating.
        /// </summary>
        private void CopyLookToBot(Character bot)
        {
            try
            {
                CharacterCustomization cc = bot.refs?.customization;
                if (cc == null) { Log.LogWarning("[F11] У бота нет CharacterCustomization."); return; }

                PersistentPlayerDataService svc = GameHandler.GetService<PersistentPlayerDataService>();
                PersistentPlayerData pd = svc?.GetPlayerData(PhotonNetwork.LocalPlayer);
                if (pd == null) { Log.LogWarning("[F11] Свои настройки внешности не нашлись."); return; }

                cc.ignorePlayerCosmetics = false;
                cc.useDebugColor = false;
                cc.OnPlayerDataChange(pd);

                CharacterCustomizationData d = pd.customizationData;
                Log.LogWarning($"[F11] Бот одет как игрок: кожа={d.currentSkin} наряд={d.currentOutfit} " +
                               $"шляпа={d.currentHat} глаза={d.currentEyes} рот={d.currentMouth}.");
            }
            catch (Exception e)
            {
                Log.LogWarning("[F11] Внешность бота: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
