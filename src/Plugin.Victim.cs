/*
 * Handles the receiving end of the mirror glare. It decides whether a raycast hit counts as a hit
 * on a character's eyes and starts or refreshes a blind on that character. It keeps per-victim
 * bookkeeping keyed by VictimKey, which covers exposure charge, cooldowns after the cap, root
 * anchors and root timers. SendBlind sends RPCA_SunMirrorBlind to the local player and to players
 * whose custom properties carry ModPlayerProp, which MarkSelfModded sets. If no player gets it,
 * the blind is applied locally. Each receiving client ends up in ApplyNetworkBlind, which only
 * resolves once EnsureNetReceivers has attached SunMirrorNet to the target character. The
 * remaining members add physical reactions through the game's own RPCs, swap face textures with a
 * restorable backup, and end a blind when TryFireCap finds the accumulated charge at MaxBlind.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Peak.Afflictions;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both branches use render queue 3100, which is above Unity's Transparent queue of 3000,
        /// so the spot draws after ordinary transparent geometry.
        /// </summary>
        private Material MakeAdditiveSpotMaterial()
        {
            Shader u = Shader.Find("Universal Render Pipeline/Unlit");
            if (u != null)
            {
                var m = new Material(u) { name = "SunSpotMat" };
                // These URP properties mark the surface as transparent and turn depth writes off,
                // so the spot never hides what is drawn after it.
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 2f);
                m.SetFloat("_ZWrite", 0f);
                // SrcAlpha/One adds the spot's light, weighted by the round mask's alpha, to what
                // is behind it and never darkens it.
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                m.SetFloat("_AlphaClip", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.renderQueue = 3100;
                m.SetTexture("_BaseMap", SpotTex());
                // Brightness is floored at 0.2 so a zero or negative setting still leaves a
                // visible spot. For example, 1.5 gives the colour (1.5, 1.425, 1.2), with green
                // and blue reduced for a warmer tint.
                float k = Mathf.Max(0.2f, _spriteBright.Value);
                m.SetColor("_BaseColor", new Color(k, k * 0.95f, k * 0.8f, 1f));
                Log.LogInfo($"Зайчик: URP/Unlit, аддитивное смешивание, яркость {k:0.00}.");
                return m;
            }
            else
            {
                // Fallback when URP/Unlit is not found: a sprite shader with a fixed warm tint
                // that ignores the brightness setting.
                Shader b = Shader.Find("Sprites/Default");
                var m = new Material(b) { name = "SunSpotMat", mainTexture = SpotTex() };
                m.color = new Color(1f, 0.99f, 0.93f, 1f);
                m.renderQueue = 3100;
                Log.LogWarning("Зайчик: URP/Unlit не найден, откат на '" + (b != null ? b.name : "НЕТ ШЕЙДЕРА") + "' (будет бледнее).");
                return m;
            }
        }

        // --- Круговая маска для зайчика (убирает квадратные края Quad'а) ---
        private static Texture2D CircleTex()
        {
            // The mask is built on the first call and cached in _circleTex, so every later call
            // returns the same texture.
            if (_circleTex != null) return _circleTex;
            int s = 128;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Maps pixel coordinates to roughly -1..1 around the centre. For example, x =
                    // 96 in a 128 texture gives (96 - 64) / 64 = 0.5.
                    float dx = (x - s / 2f) / (s / 2f), dy = (y - s / 2f) / (s / 2f);
                    // r is the normalised distance from the centre. Corners exceed 1 and clamp to
                    // alpha 0. At r = 0.5 the final alpha is (1 - 0.5)² = 0.25.
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);          // 1 в центре, 0 у края
                    a = a * a;                                 // мягкое угасание, не лезвие
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Apply uploads the SetPixel results to the GPU. Without it, the texture would render
            // with its initial contents.
            t.Apply();
            _circleTex = t;
            return t;
        }

        // --- Поза ослеплённого ---
        private void PlayVictimEmote(Character victim, string wantedName)
        {
            // Without an animations component nothing can be played, so _emoteState is left as it
            // was.
            CharacterAnimations anims = victim.refs?.animations;
            if (anims == null) return;

            // Подпись ("Поражение") вместо ключа ("Defeat") сначала переводим в ключ анимации.
            EmoteWheelData ed = FindEmote(wantedName);
            // Uses the anim key of the matching wheel entry when it has one. Otherwise the given
            // name is passed through unchanged.
            string key = ed != null && !string.IsNullOrEmpty(ed.anim) ? ed.anim
                       : wantedName;
            // The warning fires only when no entry matched and the name does not already look like
            // an animator key. The play attempt below runs in either case.
            if (ed == null && !key.StartsWith("A_Scout_Emote_"))
            {
                Log.LogWarning("Эмоут '" + wantedName + "' не найден. В Emote/EmoteName нужен " +
                               "английский ключ (Defeat, Nono, Wave — список печатает клавиша N), " +
                               "а не локализованная подпись. Позы не будет.");
            }

            // A failing PlayEmote is logged and swallowed. _emoteState is still set to key
            // afterwards.
            try { anims.PlayEmote(key); }
            catch (Exception e) { Log.LogWarning("PlayEmote failed: " + e.Message); }

            _emoteState = key;
            Log.LogInfo($"Emote: состояние аниматора '{key}' (через PlayEmote, сетевой).");
        }

        // --- База эмоутов: PlayEmote ждёт ТЕХНИЧЕСКИЙ ключ, а не текст с колеса ---
        private static EmoteWheelData FindEmote(string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return null;
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not placed in the
                // scene, so wheel data is found even when no emote wheel is open.
                var all = Resources.FindObjectsOfTypeAll<EmoteWheelData>();
                foreach (var e in all)
                {
                    // Each entry is tried by its raw emoteName first, then by its localized text,
                    // both case-insensitively. The first entry matching either way is returned.
                    if (string.Equals(e.emoteName, wanted, StringComparison.OrdinalIgnoreCase)) return e;

                    string loc = SafeLocalize(e.emoteName);
                    if (!string.IsNullOrEmpty(loc) &&
                        string.Equals(loc, wanted, StringComparison.OrdinalIgnoreCase)) return e;
                }
            }
            catch { }
            // Any exception during the search is swallowed, so it looks the same as "not found" to
            // the caller.
            return null;
        }
        private static string SafeLocalize(string key)
        {
            // A localization error becomes an empty string, which FindEmote skips.
            try { return LocalizedText.GetText(key, false); }
            catch { return ""; }
        }

        // --- Глаза ---
        private void ApplyEyeTexture(CharacterCustomization cc, Texture tex, List<(Material m, string prop, Texture orig)> backup)
        {
            // Sets tex on every listed texture property that each eye material has. The previous
            // value goes into backup so RestoreFaceTextures can undo the change. A null backup
            // swaps without recording.
            if (cc == null || cc.refs == null || cc.refs.EyeRenderers == null || tex == null) return;
            string[] names = { "_BaseTexture", "_BaseMap", "_MainTex", "_Texture1" };
            foreach (var r in cc.refs.EyeRenderers)
            {
                if (r == null) continue;
                // Renderer.material returns an instance owned by this renderer, so only this
                // character's eyes change, not a shared asset.
                Material m = r.material;
                foreach (var n in names)
                {
                    if (!m.HasProperty(n)) continue;
                    Texture orig = m.GetTexture(n);
                    // Values already equal to tex are not recorded. While the swap is active,
                    // calling this again adds nothing, and the replacement is never saved as an
                    // "original".
                    if (orig != tex) backup?.Add((m, n, orig));
                    m.SetTexture(n, tex);
                }
            }
        }

        private void ApplyMouthTexture(CharacterCustomization cc, List<(Material m, string prop, Texture orig)> backup)
        {
            // An empty setting, a missing mouth renderer or an unmatched texture name all leave
            // the mouth untouched. Nothing is recorded in those cases.
            if (string.IsNullOrWhiteSpace(_blindMouth.Value)) return;
            Renderer ren = cc.refs?.mouthRenderer;        // уже есть в игрой образе
            if (ren == null) return;
            Texture tex = FindMouthTexture(_blindMouth.Value);
            if (tex == null) return;
            // The property order differs from the eyes, but every listed property that exists is
            // set either way.
            string[] names = { "_MainTex", "_BaseMap", "_BaseTexture", "_Texture1" };
            Material m = ren.material;
            foreach (var n in names)
            {
                if (!m.HasProperty(n)) continue;
                Texture orig = m.GetTexture(n);
                if (orig != tex) backup?.Add((m, n, orig));
                m.SetTexture(n, tex);
            }
        }

        /// <summary>
        /// Works in two passes: an exact case-insensitive name wins over any substring match. For
        /// example, "smile" picks an option named "Smile" even if "BigSmile" comes earlier in the
        /// array.
        /// </summary>
        private static Texture FindMouthTexture(string wanted)
        {
            CustomizationOption[] arr = Singleton<Customization>.Instance?.mouths;
            if (arr == null) return null;
            foreach (var o in arr)                                    // точное имя
            {
                if (o == null) continue;
                if (string.Equals(o.name, wanted, StringComparison.OrdinalIgnoreCase))
                    return o.texture;
            }
            foreach (var o in arr)                                    // по подстроке
            {
                if (o == null) continue;
                if (o.name.ToLowerInvariant().Contains(wanted.ToLowerInvariant()))
                    return o.texture;
            }
            Log.LogWarning($"Рот '{wanted}' не найден. Нажми N — выведу список доступных.");
            return null;
        }

        /// <summary>
        /// Entries are restored in list order. Materials that have since been destroyed compare
        /// equal to null under Unity's equality and are skipped. Clearing the list lets the same
        /// backup serve the next blind.
        /// </summary>
        private static void RestoreFaceTextures(List<(Material m, string prop, Texture orig)> backup)
        {
            foreach (var entry in backup)
            {
                var m = entry.m; string prop = entry.prop; Texture orig = entry.orig;
                if (m != null) m.SetTexture(prop, orig);
            }
            backup.Clear();
        }

        private void Wobble(Character victim, BlindState st)
        {
            if (_wobbleForce.Value <= 0.01f || victim == null) return;
            // Rate-limited through st.nextWobbleAt. The gap is at least 0.1 s, so a WobbleEvery of
            // 0.05 still gives 0.1 s between pushes.
            if (Time.time < st.nextWobbleAt) return;
            st.nextWobbleAt = Time.time + Mathf.Max(0.1f, _wobbleEvery.Value);
            st.wobbleSide = -st.wobbleSide;      // быстрое чередование влево-вправо

            try
            {
                // Hip is preferred, with the head as fallback. If neither exists, nothing is
                // pushed, but the next wobble time has already moved forward.
                var rig = victim.GetBodypartRig(BodypartType.Hip);
                if (rig == null) rig = victim.GetBodypartRig(BodypartType.Head);
                if (rig == null) return;

                Character me = Character.localCharacter;
                // "Sideways" is measured against the horizontal line between the local player and
                // the victim. World forward is used when there is no local character or both
                // centres share the same horizontal position.
                Vector3 awayFromMe = (me != null) ? (me.Center - victim.Center) : Vector3.forward;
                awayFromMe.y = 0f;
                // Cross(up, d) is horizontal and perpendicular to d, so the push runs across the
                // viewer's line of sight.
                Vector3 side = Vector3.Cross(Vector3.up, awayFromMe.sqrMagnitude > 0.0001f ? awayFromMe.normalized : Vector3.forward);

                // For example, side (1, 0, 0) with wobbleSide -1 gives (-1, 0.25, 0), which
                // normalises to about (-0.97, 0.24, 0).
                Vector3 dir = (side * st.wobbleSide + Vector3.up * 0.25f).normalized;
                victim.AddForceToBodyPart(rig, dir * _wobbleForce.Value, Vector3.zero);
            }
            catch (Exception e) { Log.LogWarning("Качание: " + e.Message); }
        }

        private void ShakeOff(Character victim)
        {
            if (_shakeOffForce.Value <= 0.01f || victim == null) return;
            try
            {
                // Без оглядки на то, где встал прицел: разовый импульс в голову.
                var head = victim.GetBodypartRig(BodypartType.Head);
                if (head == null) return;
                // Mostly upward, plus a random offset of up to 0.5 in any direction, so the head
                // jerks a little differently each time.
                Vector3 dir = (Vector3.up * 0.7f + UnityEngine.Random.insideUnitSphere * 0.5f).normalized;
                victim.AddForceToBodyPart(head, dir * _shakeOffForce.Value, Vector3.zero);
            }
            catch (Exception e) { Log.LogWarning("Встряс: " + e.Message); }
        }

        private Character VictimFromHit(RaycastHit hit, Character exclude)
        {
            // GetComponentInParent also checks the collider's own object. A hit on a non-character
            // object, or on the excluded character, returns null.
            Character v = hit.collider.GetComponentInParent<Character>();
            if (v == null || (exclude != null && v == exclude)) return null;
            if (!_eyesOnly.Value) return v;

            Rigidbody headRig = null;
            Vector3 eyeCenter;
            // If the head or camera lookups throw, the hit is accepted without the eye test.
            try
            {
                headRig = v.GetBodypartRig(BodypartType.Head);
                eyeCenter = v.GetCameraPos(0f);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Голова '{v.name}' недоступна ({e.Message}), слепим без проверки глаз.");
                return v;
            }

            // Попали в собственно коллайдер головы — это точно то, куда глядит жертва.
            if (headRig != null && hit.collider.attachedRigidbody == headRig)
            {
                // This log and the distance log below share _lastEyesLog, so together they print
                // at most about once per second.
                if (Time.time - _lastEyesLog > 1f) { _lastEyesLog = Time.time; Log.LogInfo($"Попадание по '{v.name}': коллайдер головы → в глаза, слепим."); }
                return v;
            }

            // Иначе — проверяем, насколько близко к глазам.
            float dist = Vector3.Distance(hit.point, eyeCenter);
            // For example, with EyesRadius 0.3, a hit 0.25 m from the camera position blinds,
            // while one 0.40 m away is treated as a body hit and returns null.
            bool isEyes = dist <= _eyesRadius.Value;
            if (Time.time - _lastEyesLog > 1f)
            {
                _lastEyesLog = Time.time;
                Log.LogInfo($"Попадание по '{v.name}': {dist:0.00} м от глаз, порог {_eyesRadius.Value:0.00} → " +
                            (isEyes ? "в глаза, слепим." : "в тело, не слепим."));
            }
            return isEyes ? v : null;            // не в глаза — мимо
        }

        private void FlinchHead(Character victim)
        {
            // Pushes the head away from the local player. The same direction is passed as both
            // force arguments, scaled by the flinch force and the stagger force respectively.
            if (!_flinch.Value || victim == null) return;
            try
            {
                var head = victim.GetBodypartRig(BodypartType.Head);
                if (head == null) return;
                Character me = Character.localCharacter;
                Vector3 dir = me != null ? (victim.Center - me.Center) : Vector3.forward;
                dir.y = 0f;
                // The upward part of 0.6 is added after normalising. For example, a victim
                // straight ahead along +z gives (0, 0.6, 1), which normalises to about (0, 0.51,
                // 0.86).
                dir = (dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward) + Vector3.up * 0.6f;
                victim.AddForceToBodyPart(head, dir.normalized * _flinchForce.Value, dir.normalized * _staggerForce.Value);
            }
            catch (Exception e) { Log.LogWarning("FlinchHead: " + e.Message); }
        }

        private static void DestroyOurComponents()
        {
            // Includes inactive objects. Types are matched by simple class name against
            // OurComponentTypes, so any MonoBehaviour whose name equals an entry is destroyed,
            // whatever assembly it comes from.
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (behaviour == null) continue;
                string typename = behaviour.GetType().Name;
                for (int i = 0; i < OurComponentTypes.Length; i++)
                {
                    if (typename == OurComponentTypes[i]) { UnityEngine.Object.Destroy(behaviour); break; }
                }
            }
        }

        private static bool HasOurComponent(GameObject go, string typeName)
        {
            foreach (var behaviour in go.GetComponents<MonoBehaviour>())
            {
                // Null entries, such as components whose script is missing, are skipped. Matching
                // is by name, as in DestroyOurComponents.
                if (behaviour != null && behaviour.GetType().Name == typeName) return true;
            }
            return false;
        }

        private void EnsureNetReceivers()
        {
            // Scans at most once per second of frame time. A character that still lacks the
            // receiver gets one on the next scan, and until then blind RPCs aimed at it cannot
            // find their method.
            _netTick -= Time.deltaTime;
            if (_netTick > 0f) return;
            _netTick = 1f;

            foreach (var ch in Character.AllCharacters)
            {
                if (ch == null) continue;
                // A character that already has a receiver is skipped, so each character carries at
                // most one.
                if (HasOurComponent(ch.gameObject, nameof(SunMirrorNet))) continue;

                ch.gameObject.AddComponent<SunMirrorNet>();             // теперь RPC найдёт так же точно, как игровые
                try { ch.photonView?.RefreshRpcMonoBehaviourCache(); }  // и сразу, готовый кэш
                catch (Exception e) { Log.LogWarning("RefreshRpcMonoBehaviourCache: " + e.Message); }
                Log.LogInfo($"Сетевой приёмник повешен на '{ch.name}' (viewID={ch.photonView?.ViewID}).");
            }
        }

        private void SendBlind(Character victim, float seconds)
        {
            if (victim == null) return;

            // _netSendEvery throttles sending. Within that window of the last send, the blind is
            // only refreshed locally. The timer is shared by all victims, not kept per target. For
            // example, with 0.25 s and 16 ms frames, about one call in fifteen sends.
            if (Time.time - _netSendAt < _netSendEvery.Value) { StartOrRefreshBlind(victim, seconds); return; }
            _netSendAt = Time.time;

            Character local = Character.localCharacter;
            // The shooter ID is -1 when there is no networked local character. ApplyNetworkBlind
            // then falls back to the disc position if its lookup finds nobody.
            int shooter = (local != null && local.photonView != null) ? local.photonView.ViewID : -1;

            PhotonView pv = victim.photonView;
            if (pv == null)
            {
                Log.LogWarning($"[SEND] у '{victim.name}' нет PhotonView — применяю локально.");
                StartOrRefreshBlind(victim, seconds);
                return;
            }
            // A ViewID of 0 means the view has no network ID, so Photon cannot route an RPC to it.
            if (pv.ViewID == 0)
            {
                Log.LogWarning($"[SEND] у '{victim.name}' ViewID=0 (объект не зарегистрирован в сети) — локально.");
                StartOrRefreshBlind(victim, seconds);
                return;
            }
            // This is only a warning. The RPC is still sent below.
            if (victim.GetComponent<SunMirrorNet>() == null)
                Log.LogWarning($"[SEND] на '{victim.name}' нет приёмника SunMirrorNet — RPC не найдёт метод.");
            // Logs only when the target changes, not on every send.
            if (victim != _lastNetLogged)
            {
                _lastNetLogged = victim;
                Log.LogInfo($"[SEND] RPC -> '{victim.name}' viewID={pv.ViewID} от {shooter}");
            }

            try
            {
                // Шлём себе и тем игрокам, у кого есть наш мод (свойство выше).
                int reached = 0;
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    // The local player always qualifies, so the sender applies its own copy
                    // through the same RPC path as everyone else.
                    if (p.IsLocal || p.CustomProperties.ContainsKey(ModPlayerProp))
                    {
                        // МЕТОД СТОИТ НА НАШЕМ КОМПОНЕНТЕ, не на Character. Игровые RPC
                        // каждый на своём скрипте; одноимённого RPCA_SunMirrorBlind у Character нет.
                        pv.RPC(nameof(SunMirrorNet.RPCA_SunMirrorBlind),
                               p, seconds, shooter);
                        reached++;
                    }
                }
                // If no player qualified, the blind is applied directly instead of being dropped.
                if (reached == 0) StartOrRefreshBlind(victim, seconds);
            }
            catch (Exception e)
            {
                Log.LogWarning($"RPC ослепления не ушёл ({e.Message}) — применяю локально.");
                StartOrRefreshBlind(victim, seconds);
            }
        }

        private void MarkSelfModded()
        {
            // The remembered room is reset outside rooms or offline, so entering any room later,
            // even one with the same name, sets the property again.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) { _markedRoom = null; return; }
            string room = PhotonNetwork.CurrentRoom.Name;
            if (_markedRoom == room) return;          // в ЭТОЙ комнате уже поставлено
            _markedRoom = room;

            Player lp = PhotonNetwork.LocalPlayer;
            // This Hashtable is the ExitGames one from the using list, which is the type
            // SetCustomProperties takes.
            Hashtable h = new Hashtable();
            h.Add(ModPlayerProp, 1);
            // The value is 1, but SendBlind only checks whether the key is present.
            lp.SetCustomProperties(h);                // дошло — с этого момента нас знают
            Log.LogInfo($"[NET] Отметился в комнате '{room}' как игрок с модом.");
        }

        internal void ApplyNetworkBlind(Character victim, float seconds, int shooterViewID)
        {
            // 1) ЭФФЕКТ у жертвы — всегда, на любом клиенте.
            StartOrRefreshBlind(victim, seconds);

            // 2) Источник блика — только на нашем экране и только когда ослепили нас.
            if (victim != Character.localCharacter) return;

            // Records when the local player was last blinded.
            _lastLocalHitTime = Time.time;

            Character shooter;
            Character.GetCharacterWithPhotonID(shooterViewID, out shooter);
            // The glare source is the shooter's centre when the shooter is found and is not the
            // victim. Otherwise the disc position is used. If neither applies, the previous source
            // values stay.
            if (shooter != null && shooter != victim)
            {
                _glareSourcePos = shooter.Center;
                _glareSourceValid = true;
            }
            else if (_discMesh != null)
            {
                _glareSourcePos = _discMesh.position;
                _glareSourceValid = true;
            }
        }

        private void StartOrRefreshBlind(Character victim, float linger)
        {
            // Both a new blind and a refresh are blocked while the victim is in the cooldown that
            // follows a capped blind.
            if (!_blindOn.Value || victim == null) return;

            int key = VictimKey(victim);
            if (_cooldownUntil.TryGetValue(key, out float cd) && Time.time < cd) return;   // ещё отсиживается после потолка

            BlindState st;
            // Only an existing blind is checked against the cap. When TryFireCap fires, it has
            // already ended the blind, so nothing below runs.
            if (_blinds.TryGetValue(victim, out st))
            {
                if (TryFireCap(victim, key)) return;                   // потолок — срываем эффект
            }
            else
            {
                st = BeginBlind(victim);
            }
            // until is overwritten, not extended, so a shorter linger than the previous one brings
            // the end closer.
            st.until = Time.time + linger;
            bool onSelf = victim == Character.localCharacter;

            // АФФЛИКТ НА СЕБЯ НАДЕВАЕМ, только если это включено в настройках.
            if (victim.refs?.afflictions != null && (!onSelf || _nativeBlindOnSelf.Value))
            {
                // The affliction lasts at least _blindAfflictionSeconds. For example, linger 0.5
                // with a setting of 3 gives 3 s.
                var blind = new Affliction_Blind { totalTime = Mathf.Max(linger, _blindAfflictionSeconds.Value) };
                try { victim.refs.afflictions.AddAffliction(blind, false); }
                catch (Exception e) { Log.LogWarning("AddAffliction(Blind) failed: " + e.Message); }
            }
            else if (onSelf)
            {
                // With the native blind disabled for self, any existing one is cleared instead of
                // added.
                ClearNativeBlind(victim);                  // на случай, что аффликт прошлого клиента залип
            }
        }

        private static int VictimKey(Character c)
        {
            PhotonView pv = c.photonView;
            // A registered ViewID is the same on every client. The instance ID fallback only
            // identifies the character within this process.
            return (pv != null && pv.ViewID != 0) ? pv.ViewID : c.GetInstanceID();
        }

        private float ChargeOf(int key)
        {
            // Without an entry the charge is 0.
            if (!_blindCharge.TryGetValue(key, out var b)) return 0f;
            float idle = Mathf.Max(0f, Time.time - b.at);                 // время вне засвета
            // Charge drains linearly since the last addition. For example, charge 3 s, last added
            // 2 s ago, drain 0.5 per second: 3 - 1 = 2.
            return Mathf.Max(0f, b.charge - idle * _chargeDrain.Value);   // отсидел — остыл
        }

        private void AddCharge(int key, float dt)
        {
            float cur = 0f;
            if (_blindCharge.TryGetValue(key, out var b))
            {
                // Subtracting dt excludes the frame being added, so exposure on consecutive frames
                // does not drain. For example, with at = now - 0.016 and dt = 0.016, idle is 0.
                float idle = Mathf.Max(0f, Time.time - b.at - dt);
                cur = Mathf.Max(0f, b.charge - idle * _chargeDrain.Value);
            }
            // Stores the new total together with the current time, which later calls measure idle
            // time from.
            _blindCharge[key] = (cur + dt, Time.time);
        }

        private void TickSelfBlindTimer(Character me)
        {
            // A negative _selfBlindAt means the timer is not armed. It is cleared before anything
            // else, so the timer fires once even when there is no character.
            if (_selfBlindAt < 0f || Time.time < _selfBlindAt) return;
            _selfBlindAt = -1f;

            if (me == null) { Log.LogWarning("[F2] Персонажа нет — ослеплять некого."); return; }

            // The climbing state is only used for the log message.
            bool climbing = me.data != null && me.data.isClimbing;
            Log.LogWarning($"[F2] Ослепляю тебя сейчас. Ты {(climbing ? "НА СТЕНЕ" : "на земле")}.");

            // Сначала поза.
            if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                PlayVictimEmote(me, _emoteName.Value);

            // Линджер с запасом, чтобы эффект не оборвался посреди RPC.
            SendBlind(me, Mathf.Max(_blindHoldSeconds.Value, _maxBlind.Value + 1.5f));
        }

        private void SpiralEyesForEveryone(Character victim, bool on)
        {
            // Skipped when the victim is dead or passed out, so these calls are never sent over a
            // real state of that kind.
            if (!_spiralEyesNet.Value || victim == null) return;
            var pv = victim.photonView;
            if (pv == null || pv.ViewID == 0) return;                 // нет вида — до всех не дотянуть
            var d = victim.data;
            if (d != null && (d.dead || d.passedOut || d.fullyPassedOut)) return;  // мёртвому или в обмороке — не слать

            try
            {
                // Calls the game's own RPC on the victim's view for every client:
                // CharacterPassedOut when turning on, OnRevive_RPC when turning off.
                pv.RPC(on ? nameof(Character.CharacterPassedOut) : nameof(Character.OnRevive_RPC),
                    RpcTarget.All);
            }
            catch (Exception e) { Log.LogWarning($"Спиральные глаза по сети ({(on ? "вкл" : "выкл")}): {e.GetType().Name}: {e.Message}"); }
        }

        private void TickRoot(Character victim, int vkey)
        {
            // Прибиваем не каждый кадр (перебивает анимацию бега) — раз в RootRepeat.
            if (!_rootVictim.Value || _rootRepeat.Value <= 0f) return;
            // Throttled per victim through _rootAt. For example, RootRepeat 1 re-roots at most
            // once per second. A RootRepeat of 0 or less turns repeats off completely.
            if (_rootAt.TryGetValue(vkey, out float last) && Time.time - last < _rootRepeat.Value) return;
            _rootAt[vkey] = Time.time;
            // quiet keeps the repeated roots out of the log.
            RootVictim(victim, quiet: true);
        }

        private void RootVictim(Character victim, bool quiet = false, bool withStatus = false)
        {
            if (!_rootVictim.Value || victim == null) return;

            PhotonView pv = victim.photonView;
            if (pv == null || pv.ViewID == 0) return;                 // нет вида — до всех не дотянуть

            try
            {
                // Тряска владельца на время обездвиживания.
                float shake = Mathf.Max(0f, _rootFallShake.Value);
                // withStatus — вместе с креплением навесить состояние.
                float st = withStatus && _blindStatusAmount.Value > 0f ? _blindStatusAmount.Value : 0f;
                StickVictim(victim, st);
                // Sent only to the victim's owner, with a duration of 0 and the shake value.
                if (shake > 0f && pv.Owner != null)
                    pv.RPC(nameof(Character.RPCA_Fall), pv.Owner, 0f, shake);
                if (!quiet)
                {
                    var d = victim.data;
                    // Builds the log suffix: climbing is checked first, then airborne, and
                    // grounded adds nothing.
                    string where = d == null ? "" : d.isClimbingAnything ? ", висит на стене"
                                 : !d.isGrounded        ? ", в воздухе" : "";
                    Log.LogInfo($"Прибил '{victim.name}' на месте (RPCA_Stick{where}, урона нет). Игра отпустит сама через 4 с.");
                }
            }
            catch (Exception e) { Log.LogWarning($"Обездвиживание не прошло: {e.GetType().Name}: {e.Message}"); }
        }

        // Крепим торс жертвы на месте игровым RPCA_Stick, для всех клиентов.
        private void StickVictim(Character victim, float statusAmount)
        {
            PhotonView pv = victim.photonView;
            Rigidbody srcRig = victim.GetBodypartRig(BodypartType.Torso);
            if (pv == null || srcRig == null) return;

            CharacterAfflictions.STATUSTYPE st = default;
            // Parsing is case-insensitive. If parsing fails, the amount is zeroed so RPCA_Stick
            // goes out without a status. With an amount of 0, st stays at its default.
            if (statusAmount > 0f && !Enum.TryParse(_blindStatusType.Value, true, out st))
            {
                Log.LogWarning($"BlindStatusType '{_blindStatusType.Value}' не разобран — состояние не навешано.");
                statusAmount = 0f;
            }

            int key = VictimKey(victim);
            // The anchor persists per victim, so repeated sticks pin to the same spot rather than
            // following small drifts.
            if (!_rootAnchor.TryGetValue(key, out Vector3 anchor))
            {
                anchor = srcRig.position;                       // здесь встал — здесь прибито
                _rootAnchor[key] = anchor;
            }
            else if ((srcRig.position - anchor).sqrMagnitude > RootAnchorMax * RootAnchorMax)
            {
                anchor = srcRig.position;                       // унесло далеко — новое место, без рывка
                _rootAnchor[key] = anchor;
                Log.LogInfo($"Якорь крепления '{victim.name}' перенесён: жертву унесло дальше {RootAnchorMax:0.0} м.");
            }
            Vector3 pos = anchor;

            try
            {
                // ClearJoint СНАЧАЛА, чтобы старое крепление не осталось рядом с новым.
                pv.RPC(nameof(Character.RPCA_ClearJoint), RpcTarget.All, BodypartType.Torso);
                // The anchor is passed as both position arguments.
                pv.RPC(nameof(Character.RPCA_Stick), RpcTarget.All,
                    BodypartType.Torso, pos, pos, st, statusAmount);
                if (statusAmount > 0f)
                    Log.LogInfo($"Состояние '{st}' {statusAmount:0.00} отправлено '{victim.name}' через RPCA_Stick.");
            }
            catch (Exception e) { Log.LogWarning($"RPCA_Stick не прошёл: {e.Message}"); }
        }

        private void UnrootVictim(Character victim)
        {
            if (!_rootVictim.Value || victim == null) return;
            // The anchor is dropped even when no RPC can be sent, so the next root starts from
            // wherever the victim stands then.
            _rootAnchor.Remove(VictimKey(victim));
            PhotonView pv = victim.photonView;
            if (pv == null || pv.ViewID == 0) return;
            try { pv.RPC(nameof(Character.RPCA_ClearJoint), RpcTarget.All, BodypartType.Torso); }
            catch (Exception e) { Log.LogWarning($"RPCA_ClearJoint не прошёл: {e.Message}"); }
        }

        private void DropVictim(Character victim)
        {
            float dur = _fallSeconds.Value;
            float shake = _fallShake.Value;
            bool wasClimbing = victim.data != null && victim.data.isClimbing;
            try
            {
                PhotonView pv = victim.photonView;
                if (pv != null && pv.ViewID != 0)
                {
                    // Every client, owner included, gets a fall with no shake. The owner then gets
                    // a second call carrying the shake.
                    pv.RPC(nameof(Character.RPCA_Fall), RpcTarget.All, dur, 0f);      // падает у всех
                    if (shake > 0f && pv.Owner != null)
                        pv.RPC(nameof(Character.RPCA_Fall), pv.Owner, dur, shake);    // да ещё и дрожит у себя
                    Log.LogInfo($"Падение '{victim.name}' на {dur:0.0} с (тряска {shake:0.0} лично ей), по сети. " +
                                $"Цель {(wasClimbing ? "ВИСЕЛА НА СТЕНЕ" : "стояла на земле")}.");
                }
                else
                {
                    // Without a network ID, RPCA_Fall is called directly on this client only.
                    victim.RPCA_Fall(dur, shake);        // без сети — валим локально
                    Log.LogInfo($"Падение '{victim.name}' на {dur:0.0} с — локально: " +
                                $"персонаж не зарегистрирован в сети (ViewID=0), RPC ему не доставить. Цель {(wasClimbing ? "ВИСЕЛА НА СТЕНЕ" : "стояла на земле")}.");
                }
            }
            catch (Exception e) { Log.LogWarning($"Падение не вышло: {e.GetType().Name}: {e.Message}"); }
        }

        // Накопилось дольше MaxBlind — ослепление прервано: остываем вместо эффекта.
        private bool TryFireCap(Character victim, int key)
        {
            // The cap is off when MaxBlind is 0 or less. Otherwise it fires once the drained
            // charge reaches MaxBlind.
            if (_maxBlind.Value <= 0f || ChargeOf(key) < _maxBlind.Value) return false;

            // Starts the cooldown and resets the charge, so a blind after the cooldown starts
            // counting from zero.
            _cooldownUntil[key] = Time.time + Mathf.Max(0f, _cooldown.Value);
            _blindCharge.Remove(key);
            Log.LogInfo($"Ослепление '{victim.name}' прервано по потолку {_maxBlind.Value:0.0} с; " +
                        $"повтор не раньше чем через {_cooldown.Value:0.0} с.");
            if (_fallAtMax.Value) DropVictim(victim);             // ровно раз, вместе с потолком
            RestoreBlind(victim);
            // true tells StartOrRefreshBlind not to extend or re-apply the blind.
            return true;
        }
    }
}
