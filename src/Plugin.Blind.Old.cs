/*
 * Turns a raycast hit into a blinded character and runs that blind's whole life. A hit becomes a
 * victim, optionally only when it lands near the eyes. The blind is sent over a Photon RPC when
 * the victim has a registered view, and applied locally otherwise. Per-victim state holds the end
 * time, saved face textures and emote timing, while a separate decaying charge per victim key can
 * cut a blind short at a cap and start a cooldown. Starting a blind can swap the eyes, play an
 * emote and sound, push the head, pin the hips and show spiral eyes, with the physical reactions
 * throttled per key. Sounds come from game assets found by name or from synthesized clips cached
 * per preset.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The hit collider's parent Character is the candidate, and `exclude` is rejected. When
        /// eyes-only mode is off, any hit on a character counts. Otherwise a collider on the head
        /// rigidbody counts at once, and any other hit counts only within _eyesRadius of the camera
        /// position. Example: radius 0.3 and a hit 0.45 m from that point returns null.
        /// </summary>
        private Character VictimFromHit(RaycastHit hit, Character exclude)
        {
            Character victim = hit.collider.GetComponentInParent<Character>();
            if (victim == null || (exclude != null && victim == exclude))
                return null;
            if (!_eyesOnly.Value)
                return victim;

            Rigidbody headRig = null;
            Vector3 eyesPos;
            // If either head lookup throws, the victim is accepted without the eye test, so a
            // failing lookup does not lose the hit.
            try
            {
                headRig = victim.GetBodypartRig(BodypartType.Head);
                eyesPos = victim.GetCameraPos(0f);
            }
            catch (Exception e)
            {
                Log.LogWarning("Голова '" + victim.name + "' недоступна (" + e.Message + "), слепим без проверки глаз.");
                return victim;
            }

            // Any collider attached to the head rigidbody passes, with no distance check.
            if (headRig != null && hit.collider.attachedRigidbody == headRig)
            {
                // _lastEyesLog is shared with the distance branch below, so at most one eye-test
                // message is logged per second across all victims.
                if (Time.time - _lastEyesLog > 1f)
                {
                    _lastEyesLog = Time.time;
                    Log.LogInfo("Попадание по '" + victim.name + "': коллайдер головы → в глаза, слепим.");
                }
                return victim;
            }

            float eyesDist = Vector3.Distance(hit.point, eyesPos);
            bool inEyes = eyesDist <= _eyesRadius.Value;
            if (Time.time - _lastEyesLog > 1f)
            {
                _lastEyesLog = Time.time;
                Log.LogInfo(string.Format("Попадание по '{0}': {1:0.00} м от глаз, порог {2:0.00} → ", victim.name, eyesDist, _eyesRadius.Value)
                    + (inEyes ? "в глаза, слепим." : "в тело, не слепим."));
            }
            return inEyes ? victim : null;
        }

        /// <summary>
        /// Pushes the victim's head horizontally away from the local character, with a fixed upward
        /// tilt. The same direction is used for both force arguments, scaled by _flinchForce and
        /// _staggerForce. Example: a victim 2 m due east gives (1,0,0), then (1,0.6,0), normalized
        /// to about (0.86,0.51,0).
        /// </summary>
        private void FlinchHead(Character victim)
        {
            if (!_flinch.Value || victim == null)
                return;
            try
            {
                Rigidbody headRig = victim.GetBodypartRig(BodypartType.Head);
                if (headRig == null)
                    return;
                Character me = Character.localCharacter;
                Vector3 dir = me != null ? victim.Center - me.Center : Vector3.forward;
                // The height difference is dropped first, so only the added 0.6 sets the tilt. If
                // the centres share X and Z, or there is no local character, the push direction
                // falls back to forward.
                dir.y = 0f;
                dir = (dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward) + Vector3.up * 0.6f;
                victim.AddForceToBodyPart(headRig, dir.normalized * _flinchForce.Value, dir.normalized * _staggerForce.Value);
            }
            catch (Exception e)
            {
                Log.LogWarning("FlinchHead: " + e.Message);
            }
        }

        /// <summary>
        /// Scans every MonoBehaviour, including those on inactive objects, and destroys those whose
        /// short type name appears in OurComponentTypes. Matching uses Type.Name only, not the
        /// namespace or assembly.
        /// </summary>
        private static void DestroyOurComponents()
        {
            foreach (MonoBehaviour component in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (component == null)
                    continue;
                string typeName = component.GetType().Name;
                for (int i = 0; i < OurComponentTypes.Length; i++)
                {
                    if (typeName == OurComponentTypes[i])
                    {
                        UnityEngine.Object.Destroy(component);
                        // One match is enough for a component, so the inner loop stops there.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Compares short type names. It returns true on the first match and false when no
        /// component matches.
        /// </summary>
        private static bool HasOurComponent(GameObject go, string typeName)
        {
            foreach (MonoBehaviour component in go.GetComponents<MonoBehaviour>())
            {
                if (component != null && component.GetType().Name == typeName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Meant to be called every frame. The deltaTime countdown limits the character scan to
        /// about once per second. Each character that lacks SunMirrorNet gets one, and is skipped
        /// on later scans.
        /// </summary>
        private void EnsureNetReceivers()
        {
            _netTick -= Time.deltaTime;
            if (_netTick > 0f)
                return;
            _netTick = 1f;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || HasOurComponent(character.gameObject, "SunMirrorNet"))
                    continue;
                character.gameObject.AddComponent<SunMirrorNet>();
                try
                {
                    // Photon caches the components it searches for RPC methods. Refreshing after
                    // AddComponent lets incoming RPCs reach the new receiver.
                    character.photonView?.RefreshRpcMonoBehaviourCache();
                }
                catch (Exception e)
                {
                    Log.LogWarning("RefreshRpcMonoBehaviourCache: " + e.Message);
                }
                Log.LogInfo(string.Format("Сетевой приёмник повешен на '{0}' (viewID={1}).", character.name, character.photonView?.ViewID));
            }
        }

        /// <summary>
        /// Sends the blind to every client with an RPC, rate limited by _netSendEvery. Inside that
        /// interval the blind is only refreshed locally. Example: an interval of 0.25 s and a call
        /// 0.1 s after the last send gives a local refresh only. A missing view, a ViewID of 0, or
        /// an RPC that throws also falls back to a local apply.
        /// </summary>
        private void SendBlind(Character victim, float seconds)
        {
            if (victim == null)
                return;
            if (Time.time - _netSendAt < _netSendEvery.Value)
            {
                StartOrRefreshBlind(victim, seconds);
                return;
            }
            // The send time is stamped before the view checks, so the local fallbacks below also
            // reset the rate limit.
            _netSendAt = Time.time;
            Character me = Character.localCharacter;
            // -1 marks a shot with no networked local character. On the receiving side,
            // GetCharacterWithPhotonID then resolves no shooter.
            int shooterViewID = me != null && me.photonView != null ? me.photonView.ViewID : -1;
            PhotonView view = victim.photonView;
            if (view == null)
            {
                Log.LogWarning("[SEND] у '" + victim.name + "' нет PhotonView — применяю локально.");
                StartOrRefreshBlind(victim, seconds);
                return;
            }
            if (view.ViewID == 0)
            {
                Log.LogWarning("[SEND] у '" + victim.name + "' ViewID=0 (объект не зарегистрирован в сети) — локально.");
                StartOrRefreshBlind(victim, seconds);
                return;
            }
            // This only warns; the RPC is still sent.
            if (victim.GetComponent<SunMirrorNet>() == null)
                Log.LogWarning("[SEND] на '" + victim.name + "' нет приёмника SunMirrorNet — RPC не найдёт метод.");
            // Logs once each time the target changes, not on every send.
            if (victim != _lastNetLogged)
            {
                _lastNetLogged = victim;
                Log.LogInfo(string.Format("[SEND] RPC -> '{0}' viewID={1} от {2}", victim.name, view.ViewID, shooterViewID));
            }
            try
            {
                // RpcTarget.All also runs the RPC on this client, so the success path makes no
                // direct local call here.
                view.RPC("RPCA_SunMirrorBlind", RpcTarget.All, seconds, shooterViewID);
            }
            catch (Exception e)
            {
                Log.LogWarning("RPC ослепления не ушёл (" + e.Message + ") — применяю локально.");
                StartOrRefreshBlind(victim, seconds);
            }
        }

        /// <summary>
        /// Applies a received blind on every client. Only the local victim also records the hit
        /// time and a glare source. The shooter's centre is used when the shooter resolves and is
        /// not the victim. Otherwise _discMesh is used when present, and if it is absent the
        /// previous glare source stays as it was.
        /// </summary>
        internal void ApplyNetworkBlind(Character victim, float seconds, int shooterViewID)
        {
            StartOrRefreshBlind(victim, seconds);
            if (victim != Character.localCharacter)
                return;
            _lastLocalHitTime = Time.time;
            Character shooter;
            Character.GetCharacterWithPhotonID(shooterViewID, out shooter);
            if (shooter != null && shooter != victim)
            {
                _glareSourcePos = shooter.Center;
                _glareSourceValid = true;
                return;
            }
            if (_discMesh != null)
            {
                _glareSourcePos = _discMesh.position;
                _glareSourceValid = true;
            }
        }

        /// <summary>
        /// Shared by the network and local paths. It does nothing while blinding is off or the
        /// victim's key is cooling down. A new victim goes through BeginBlind. An existing one is
        /// first checked against the charge cap, and reaching the cap ends the blind. The end time
        /// is then set to now plus linger, so repeated hits extend the blind rather than stack it.
        /// </summary>
        private void StartOrRefreshBlind(Character victim, float linger)
        {
            if (!_blindOn.Value || victim == null)
                return;
            int key = VictimKey(victim);
            if (_cooldownUntil.TryGetValue(key, out float cooldownEnd) && Time.time < cooldownEnd)
                return;
            if (_blinds.TryGetValue(victim, out BlindState state))
            {
                // True means the blind was just ended and the cooldown started, so the state must
                // not be extended.
                if (TryFireCap(victim, key))
                    return;
            }
            else
            {
                state = BeginBlind(victim);
            }
            state.until = Time.time + linger;
            bool isLocal = victim == Character.localCharacter;
            // Other characters always get the native affliction. The local character gets it only
            // when _nativeBlindOnSelf is on, and otherwise has any native blind cleared.
            if (victim.refs?.afflictions != null && (!isLocal || _nativeBlindOnSelf.Value))
            {
                Affliction_Blind blind = new Affliction_Blind();
                // The affliction lasts at least _blindAfflictionSeconds. Example: linger 0.3 with
                // a setting of 2 gives 2.
                blind.totalTime = Mathf.Max(linger, _blindAfflictionSeconds.Value);
                try
                {
                    victim.refs.afflictions.AddAffliction(blind, false);
                }
                catch (Exception e)
                {
                    Log.LogWarning("AddAffliction(Blind) failed: " + e.Message);
                }
            }
            else if (isLocal)
            {
                ClearNativeBlind(victim);
            }
        }

        /// <summary>
        /// The key is the network ViewID when the view is registered, and the Unity instance ID
        /// otherwise. A character therefore changes key once its view gets a nonzero ID.
        /// </summary>
        private static int VictimKey(Character c)
        {
            PhotonView view = c.photonView;
            if (view == null || view.ViewID == 0)
                return c.GetInstanceID();
            return view.ViewID;
        }

        /// <summary>
        /// Returns the stored charge minus the idle time since its last update times _chargeDrain,
        /// floored at zero. Example: 3 stored, updated 2 s ago, drain 0.5, gives 2. An unknown key
        /// returns 0.
        /// </summary>
        private float ChargeOf(int key)
        {
            if (!_blindCharge.TryGetValue(key, out ValueTuple<float, float> entry))
                return 0f;
            float idle = Mathf.Max(0f, Time.time - entry.Item2);
            return Mathf.Max(0f, entry.Item1 - idle * _chargeDrain.Value);
        }

        /// <summary>
        /// Drains the stored charge for the idle gap, then adds dt and stamps the current time. The
        /// idle gap leaves out dt itself, since that span counts as active. Example: 1 stored, 0.5
        /// s ago, dt 0.1, drain 1: idle 0.4, 0.6 left, 0.7 stored.
        /// </summary>
        private void AddCharge(int key, float dt)
        {
            float charge = 0f;
            if (_blindCharge.TryGetValue(key, out ValueTuple<float, float> entry))
            {
                float idle = Mathf.Max(0f, Time.time - entry.Item2 - dt);
                charge = Mathf.Max(0f, entry.Item1 - idle * _chargeDrain.Value);
            }
            _blindCharge[key] = new ValueTuple<float, float>(charge + dt, Time.time);
        }

        /// <summary>
        /// One-shot timer. A negative _selfBlindAt means disarmed, and it is disarmed before
        /// anything else so it fires once. It blinds the local character for the longer of
        /// _blindHoldSeconds and the cap plus 1.5 s.
        /// </summary>
        private void TickSelfBlindTimer(Character me)
        {
            if (_selfBlindAt < 0f || Time.time < _selfBlindAt)
                return;
            _selfBlindAt = -1f;
            if (me == null)
            {
                Log.LogWarning("[F2] Персонажа нет — ослеплять некого.");
                return;
            }
            bool climbing = me.data != null && me.data.isClimbing;
            Log.LogWarning("[F2] Ослепляю тебя сейчас. Ты " + (climbing ? "НА СТЕНЕ" : "на земле") + ".");
            if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                PlayVictimEmote(me, _emoteName.Value);
            SendBlind(me, Mathf.Max(_blindHoldSeconds.Value, _maxBlind.Value + 1.5f));
        }

        /// <summary>
        /// Calls the game's own pass-out or revive RPC on all clients to show or clear spiral eyes.
        /// Dead or passed-out characters are skipped in both directions, so the off call is also
        /// skipped while they are unconscious.
        /// </summary>
        private void SpiralEyesForEveryone(Character victim, bool on)
        {
            if (!_spiralEyesNet.Value || victim == null)
                return;
            PhotonView view = victim.photonView;
            if (view == null || view.ViewID == 0)
                return;
            CharacterData data = victim.data;
            if (data != null && (data.dead || data.passedOut || data.fullyPassedOut))
                return;
            try
            {
                view.RPC(on ? "CharacterPassedOut" : "OnRevive_RPC", RpcTarget.All, Array.Empty<object>());
            }
            catch (Exception e)
            {
                Log.LogWarning("Спиральные глаза по сети (" + (on ? "вкл" : "выкл") + "): " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Pins the hips with the game's stick RPC, passing the current hip position as both points
        /// and 0 as the amount. Nothing happens while climbing, without a registered view, or when
        /// there is no hip rigidbody.
        /// </summary>
        private void RootVictim(Character victim)
        {
            if (!_rootVictim.Value || victim == null)
                return;
            if (victim.data != null && victim.data.isClimbing)
                return;
            PhotonView view = victim.photonView;
            if (view == null || view.ViewID == 0)
                return;
            try
            {
                Rigidbody hipRig = victim.GetBodypartRig(BodypartType.Hip);
                if (hipRig == null)
                    return;
                Vector3 pos = hipRig.position;
                view.RPC("RPCA_Stick", RpcTarget.All, BodypartType.Hip, pos, pos, CharacterAfflictions.STATUSTYPE.Injury, 0f);
                Log.LogInfo("Прибил '" + victim.name + "' на месте (RPCA_Stick, урона нет). Игра отпустит сама через 4 с.");
            }
            catch (Exception e)
            {
                Log.LogWarning("RPCA_Stick не прошёл: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Has the same guards as RootVictim except the climbing check. The joint is therefore
        /// cleared even if the victim is climbing by now.
        /// </summary>
        private void UnrootVictim(Character victim)
        {
            if (!_rootVictim.Value || victim == null)
                return;
            PhotonView view = victim.photonView;
            if (view == null || view.ViewID == 0)
                return;
            try
            {
                view.RPC("RPCA_ClearJoint", RpcTarget.All, BodypartType.Hip);
            }
            catch (Exception e)
            {
                Log.LogWarning("RPCA_ClearJoint не прошёл: " + e.Message);
            }
        }

        /// <summary>
        /// The victim must be non-null, since victim.data is read outside the try; the caller in
        /// TryFireCap has already checked this. Fall is used when the view is registered. Otherwise
        /// RPCA_Fall is called as a plain method, which runs only on this client. Climbing only
        /// changes the log text.
        /// </summary>
        private void DropVictim(Character victim)
        {
            float seconds = _fallSeconds.Value;
            float shake = _fallShake.Value;
            bool climbing = victim.data != null && victim.data.isClimbing;
            try
            {
                PhotonView view = victim.photonView;
                if (view != null && view.ViewID != 0)
                {
                    victim.Fall(seconds, shake);
                    Log.LogInfo(string.Format("Падение '{0}' на {1:0.0} с (тряска {2:0.0}), по сети. ", victim.name, seconds, shake)
                        + "Цель " + (climbing ? "ВИСЕЛА НА СТЕНЕ" : "стояла на земле") + ".");
                }
                else
                {
                    victim.RPCA_Fall(seconds, shake);
                    Log.LogInfo(string.Format("Падение '{0}' на {1:0.0} с — локально: ", victim.name, seconds)
                        + "персонаж не зарегистрирован в сети (ViewID=0), RPC ему не доставить. Цель " + (climbing ? "ВИСЕЛА НА СТЕНЕ" : "стояла на земле") + ".");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Падение не вышло: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A cap of zero or less disables this check. When the charge reaches the cap, the cooldown
        /// runs until now plus max(0, _cooldown), and the charge is removed so the next blind
        /// starts from zero. The victim is then optionally dropped and the blind restored. Example:
        /// cap 3, charge 3.2, cooldown 5: the key is ignored for 5 s.
        /// </summary>
        private bool TryFireCap(Character victim, int key)
        {
            if (_maxBlind.Value <= 0f || ChargeOf(key) < _maxBlind.Value)
                return false;
            _cooldownUntil[key] = Time.time + Mathf.Max(0f, _cooldown.Value);
            _blindCharge.Remove(key);
            Log.LogInfo(string.Format("Ослепление '{0}' прервано по потолку {1:0.0} с; ", victim.name, _maxBlind.Value)
                + string.Format("повтор не раньше чем через {0:0.0} с.", _cooldown.Value));
            if (_fallAtMax.Value)
                DropVictim(victim);
            RestoreBlind(victim);
            return true;
        }

        /// <summary>
        /// Registers the state first, so _blinds.Count in the log includes this victim. The eye
        /// swap needs a CharacterCustomization with passedOutEyes. forcePrev and faceBackup keep
        /// the prior values for RestoreBlind.
        /// </summary>
        private BlindState BeginBlind(Character victim)
        {
            BlindState state = new BlindState { beganAt = Time.time };
            _blinds[victim] = state;

            CharacterCustomization customization = victim.GetComponentInChildren<CharacterCustomization>();
            if (customization != null && customization.passedOutEyes != null)
            {
                state.forcePrev = customization.forcePresetEyes;
                customization.forcePresetEyes = true;
                customization.CurrentEyeTexture = customization.passedOutEyes;
                ApplyEyeTexture(customization, customization.passedOutEyes, state.faceBackup);
                ApplyMouthTexture(customization, state.faceBackup);
            }

            // The emote check compares only against the single most recent emote victim. A
            // different victim always qualifies, while the same one needs more than 4 s since its
            // last start.
            bool newEmote = victim != _lastEmoteVictim || Time.time - _lastEmoteTime > 4f;
            if (newEmote)
            {
                _lastEmoteVictim = victim;
                _lastEmoteTime = Time.time;
            }
            if (newEmote && _useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
            {
                PlayVictimEmote(victim, _emoteName.Value);
                state.emoteStarted = Time.time;
            }
            state.nextEmoteAt = Time.time + Mathf.Max(0f, _emoteFirstHold.Value);
            state.emoteOnB = false;
            state.emoteState = _emoteState;

            // Only the local victim locks the view, and only when a main camera exists. Its
            // movement modifier is also saved here.
            if (victim == Character.localCharacter)
            {
                Camera cam = Camera.main;
                _lockLook = cam != null;
                if (_lockLook)
                    _lockedRot = cam.transform.rotation;
                state.mv = victim.GetComponentInChildren<CharacterMovement>();
                if (state.mv != null)
                    state.moveModPrev = state.mv.movementModifier;
            }

            int key = VictimKey(victim);
            // A key's first reaction always runs. Later ones need _reactionEvery seconds since the
            // last reaction, so quick re-blinds skip the push, sound, root and spiral eyes.
            bool react = !_reactionAt.TryGetValue(key, out float lastReaction) || Time.time - lastReaction >= _reactionEvery.Value;
            if (react)
            {
                _reactionAt[key] = Time.time;
                FlinchHead(victim);
                PlayBlindSfx(victim);
                RootVictim(victim);
                SpiralEyesForEveryone(victim, true);
            }
            Log.LogInfo(string.Format("Blind begin on {0} (всего целей: {1}", victim.name, _blinds.Count)
                + (react ? "" : ", удар и звук пропущены — реакция уже шла") + ")");
            return state;
        }

        /// <summary>
        /// The held item counts as the mirror when its UI name, or its object name if the UI name
        /// is empty or missing, contains the configured text, ignoring case. A blank setting never
        /// matches. The log fires only when the held name changes.
        /// </summary>
        private bool IsMirrorInHands()
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null)
                return false;
            Item item = me.data.currentItem;
            if (item == null)
                return false;
            string wanted = _mirrorItemName.Value;
            if (string.IsNullOrWhiteSpace(wanted))
                return false;
            string itemName = item.UIData?.itemName ?? "";
            if (itemName.Length == 0)
                itemName = item.name;
            bool isMirror = itemName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
            if (itemName != _lastItemLogged)
            {
                _lastItemLogged = itemName;
                Log.LogInfo("В руках: '" + itemName + "' → зеркало " + (isMirror ? "да" : "нет") + " (ищем '" + wanted + "').");
            }
            return isMirror;
        }

        /// <summary>
        /// Rebuilds the candidate list when it is empty, when the filter has changed, or on a
        /// replay before any pick. A filter of just "synth" lists the synthetic presets. Otherwise
        /// each '|' term matches asset names by substring, and an empty term matches all. Each
        /// term's new names are sorted and appended without duplicates.
        /// </summary>
        private void AuditionSfx(bool next)
        {
            string filter = _sfxFilter.Value ?? "";
            if (_sfxCandidates.Count == 0 || filter != _sfxFilterUsed || (!next && _sfxPick < 0))
            {
                _sfxFilterUsed = filter;
                _sfxCandidates.Clear();
                bool synthOnly = filter.Trim().Equals("synth", StringComparison.OrdinalIgnoreCase);
                if (synthOnly)
                {
                    foreach (string preset in SynthPresets)
                        _sfxCandidates.Add("synth:" + preset);
                }
                // In synth-only mode `all` is empty, so this loop adds nothing after the presets.
                string[] parts = filter.Split('|', StringSplitOptions.None);
                SFX_Instance[] all = synthOnly ? Array.Empty<SFX_Instance>() : Resources.FindObjectsOfTypeAll<SFX_Instance>();
                foreach (string part in parts)
                {
                    string term = part.Trim();
                    List<string> found = new List<string>();
                    foreach (SFX_Instance sfx in all)
                    {
                        if (sfx == null || sfx.name == null)
                            continue;
                        if (term.Length > 0 && sfx.name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        if (!found.Contains(sfx.name) && !_sfxCandidates.Contains(sfx.name))
                            found.Add(sfx.name);
                    }
                    found.Sort();
                    _sfxCandidates.AddRange(found);
                }
                _sfxPick = -1;
                Log.LogWarning(string.Format("[звук] по фильтру '{0}' найдено {1}: ", filter, _sfxCandidates.Count) + string.Join(", ", _sfxCandidates));
                if (_sfxCandidates.Count == 0)
                {
                    Log.LogWarning("[звук] ничего не подошло. Полный список звуков печатает клавиша N; фильтр менять в Emote/SfxAuditionFilter.");
                    return;
                }
            }
            // Next advances with wraparound, and replay keeps the current pick. Example: with 5
            // candidates, pick 4 plus next gives 0. After a rebuild, pick -1 becomes 0.
            if (next || _sfxPick < 0)
                _sfxPick = (_sfxPick + 1) % _sfxCandidates.Count;
            string name = _sfxCandidates[_sfxPick];
            SFX_Instance instance = ResolveSfx(name);
            Character me = Character.localCharacter;
            if (instance == null)
            {
                Log.LogWarning("[звук] '" + name + "' пропал из памяти.");
                return;
            }
            try
            {
                instance.Play(me != null ? me.Center : Vector3.zero);
                Log.LogWarning(string.Format("[звук {0}/{1}] '{2}'  ", _sfxPick + 1, _sfxCandidates.Count, name) + "(. — следующий, , — повторить; понравившийся номер скажи мне)");
            }
            catch (Exception e)
            {
                Log.LogWarning("[звук] '" + name + "' не проигрался: " + e.Message);
            }
        }

        /// <summary>
        /// Keyed by the trimmed, lowercased preset. A cached instance gets the current volume and
        /// pitch on every call, so setting changes take effect without a rebuild. A cached entry
        /// that Unity reports as destroyed fails the null check and is rebuilt. New instances are
        /// fully 3D with no doppler.
        /// </summary>
        private SFX_Instance SynthSfx(string preset)
        {
            preset = preset.Trim().ToLowerInvariant();
            if (_synthCache.TryGetValue(preset, out SFX_Instance cached) && cached != null)
            {
                cached.settings.volume = Mathf.Clamp01(_synthVolume.Value);
                cached.settings.pitch = _synthPitch.Value;
                return cached;
            }
            AudioClip clip = BuildSynthClip(preset);
            if (clip == null)
            {
                Log.LogWarning("[звук] свой вариант '" + preset + "' неизвестен. Есть: " + string.Join(", ", SynthPresets));
                return null;
            }
            SFX_Instance instance = ScriptableObject.CreateInstance<SFX_Instance>();
            instance.name = "synth:" + preset;
            instance.clips = new AudioClip[] { clip };
            instance.settings = new SFX_Settings
            {
                volume = Mathf.Clamp01(_synthVolume.Value),
                volume_Variation = 0.1f,
                pitch = _synthPitch.Value,
                pitch_Variation = 0.08f,
                spatialBlend = 1f,
                dopplerLevel = 0f,
                range = 150f,
                cooldown = 0.02f
            };
            _synthCache[preset] = instance;
            return instance;
        }

        /// <summary>
        /// Builds a mono 44.1 kHz clip for a known preset and returns null for any other. Samples
        /// are the rate times the duration: "zap" at 0.18 s gives 7938. The fixed seed makes the
        /// zap noise the same on every build.
        /// </summary>
        private AudioClip BuildSynthClip(string preset)
        {
            const int sampleRate = 44100;
            float duration;
            switch (preset)
            {
                case "bell": duration = 0.55f; break;
                case "wobble": duration = 0.45f; break;
                case "hum": duration = 0.6f; break;
                case "sparkle": duration = 0.4f; break;
                case "zap": duration = 0.18f; break;
                case "shing": duration = 0.22f; break;
                default: duration = -1f; break;
            }
            if (duration < 0f)
                return null;

            int count = (int)(sampleRate * duration);
            float[] data = new float[count];
            System.Random rng = new System.Random(20261023);
            float[] sparkleStarts = { 0f, 0.07f, 0.15f, 0.24f };
            float[] sparkleFreqs = { 2600f, 3300f, 2000f, 3900f };
            const float twoPi = Mathf.PI * 2f;

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;
                float progress = t / duration;
                float sample = 0f;
                switch (preset)
                {
                    case "shing":
                    {
                        // Exponential sweep from 900 Hz at progress 0 to 3800 Hz at progress 1,
                        // about 1850 Hz halfway.
                        float freq = 900f * Mathf.Pow(3800f / 900f, progress);
                        float env = Mathf.Exp(-progress * 9f);
                        sample = (Mathf.Sin(twoPi * freq * t) + 0.3f * Mathf.Sin(2f * twoPi * freq * t)) * env;
                        break;
                    }
                    case "sparkle":
                    {
                        // Four tones start at 0, 70, 150 and 240 ms. Each decays by e^-40 per
                        // second, about 6% after 70 ms.
                        for (int k = 0; k < sparkleStarts.Length; k++)
                        {
                            float local = t - sparkleStarts[k];
                            if (local >= 0f)
                                sample += Mathf.Sin(twoPi * sparkleFreqs[k] * local) * Mathf.Exp(-local * 40f);
                        }
                        sample *= 0.7f;
                        break;
                    }
                    case "bell":
                    {
                        float env = Mathf.Exp(-progress * 5f);
                        // A 1760 Hz tone plus partials at 2.76x and 5.4x, all under one
                        // exponential decay.
                        sample = (Mathf.Sin(Mathf.PI * 2f * 1760f * t) + 0.5f * Mathf.Sin(Mathf.PI * 2f * 1760f * 2.76f * t) + 0.25f * Mathf.Sin(Mathf.PI * 2f * 1760f * 5.4f * t)) * env * 0.6f;
                        break;
                    }
                    case "wobble":
                    {
                        // The pitch swings ±25% around 620 Hz at 11 Hz. The half-sine envelope
                        // rises and then falls to zero at the end.
                        float freq = 620f * (1f + 0.25f * Mathf.Sin(Mathf.PI * 2f * 11f * t));
                        float env = Mathf.Sin(Mathf.PI * progress);
                        sample = Mathf.Sin(twoPi * freq * t) * env * 0.8f;
                        break;
                    }
                    case "zap":
                    {
                        float noise = (float)(rng.NextDouble() * 2d - 1d);
                        // Sweeps down from 2200 to 300 Hz under noise. The envelope falls to about
                        // e^-5, under 1%, by progress 0.2.
                        float freq = 2200f * Mathf.Pow(300f / 2200f, progress);
                        float env = Mathf.Exp(-progress * 25f);
                        sample = (noise * 0.5f + Mathf.Sin(twoPi * freq * t)) * env;
                        break;
                    }
                    case "hum":
                    {
                        float env = Mathf.Sin(Mathf.PI * progress);
                        // Same half-sine envelope as wobble, on 170 Hz plus its 340 Hz octave.
                        sample = (Mathf.Sin(Mathf.PI * 2f * 170f * t) + 0.4f * Mathf.Sin(Mathf.PI * 2f * 340f * t)) * env * 0.7f;
                        break;
                    }
                }
                // A 3 ms fade-in and 5 ms fade-out hold the ends at zero. Example: at t = 1 ms the
                // attack is 0.33. The clamp keeps the sum within [-1, 1].
                float attack = Mathf.Clamp01(t / 0.003f);
                float release = Mathf.Clamp01((duration - t) / 0.005f);
                data[i] = Mathf.Clamp(sample * attack * release, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("sm_" + preset, count, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// A "synth:" prefix, in any case, routes the rest of the name to the synthesizer. Any
        /// other name is looked up as a game asset by exact name.
        /// </summary>
        private SFX_Instance ResolveSfx(string name)
        {
            if (name.StartsWith("synth:", StringComparison.OrdinalIgnoreCase))
                return SynthSfx(name.Substring(6));
            return FindSfx(name);
        }

        /// <summary>
        /// A blank setting disables the hit sound. Otherwise it plays at the victim's centre.
        /// </summary>
        private void PlayBlindSfx(Character victim)
        {
            string name = _blindSfx.Value;
            if (string.IsNullOrWhiteSpace(name) || victim == null)
                return;
            try
            {
                SFX_Instance instance = ResolveSfx(name);
                if (instance == null)
                {
                    Log.LogWarning("Звук '" + name + "' не найден. Список звуков игры печатает клавиша N; свои варианты: synth:" + string.Join(", synth:", SynthPresets));
                    return;
                }
                instance.Play(victim.Center);
            }
            catch (Exception e)
            {
                Log.LogWarning("Звук попадания: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Searches every loaded SFX_Instance for an exact name match. A one-entry cache keeps the
        /// last name found, so alternating names rescan each time. A failed lookup is not cached,
        /// so it rescans on every call.
        /// </summary>
        private static SFX_Instance FindSfx(string name)
        {
            if (_sfxCache != null && _sfxCacheName == name)
                return _sfxCache;
            foreach (SFX_Instance instance in Resources.FindObjectsOfTypeAll<SFX_Instance>())
            {
                if (instance != null && instance.name == name)
                {
                    _sfxCache = instance;
                    _sfxCacheName = name;
                    return instance;
                }
            }
            return null;
        }
    }
}
