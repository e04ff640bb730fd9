/*
 * Runs the life of a blind effect on characters, plus its sounds and debug tools. BeginBlind
 * records a BlindState per victim in _blinds. It backs up the face textures, eye flag and movement
 * modifier, starts an emote, and for the local character locks the camera rotation. A reaction
 * (flinch, sound, root, spiral eyes) fires at most once per interval per victim key. TickBlind
 * works on a snapshot of _blinds, keeps eyes, pose and frozen movement applied, and calls
 * RestoreBlind on expiry, death or pass-out. RestoreBlind undoes the changes from the backup and
 * sets a cooldown. Sound names resolve either to loaded SFX_Instance assets or, with a "synth:"
 * prefix, to clips generated in code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using Peak.Afflictions;
using UnityEngine;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ------------------------------------------------------------ начало ослепления

        private BlindState BeginBlind(Character victim)
        {
            // Only beganAt is set here. The until time that TickBlind checks for expiry is not set
            // in this method, so the caller must fill it in.
            BlindState state = new BlindState { beganAt = Time.time };
            CharacterCustomization custom = victim.GetComponentInChildren<CharacterCustomization>();
            // A repeat blind on a live victim first puts back the earlier backup's face, eye flag
            // and movement modifier. Otherwise the new backup would capture the passed-out eyes
            // and the zeroed modifier, and restore could never bring them back.
            if (_blinds.TryGetValue(victim, out BlindState previous))
            {
                RestoreFaceTextures(previous.faceBackup);
                if (custom != null)
                {
                    custom.forcePresetEyes = previous.forcePrev;
                }
                if (previous.mv != null)
                {
                    previous.mv.movementModifier = previous.moveModPrev;
                }
                Log.LogInfo("BeginBlind поверх живого эффекта на '" + victim.name + "': прежнее лицо возвращено перед новым бэкапом.");
            }
            // The new state replaces any earlier entry for the victim, so each victim has at most
            // one BlindState.
            _blinds[victim] = state;
            // Without a customization or a passed-out eye texture, no face backup or eye flag is
            // captured, and restore later writes back forcePrev's initial value.
            if (custom != null && custom.passedOutEyes != null)
            {
                state.forcePrev = custom.forcePresetEyes;
                custom.forcePresetEyes = true;
                custom.CurrentEyeTexture = custom.passedOutEyes;
                ApplyEyeTexture(custom, custom.passedOutEyes, state.faceBackup);
                ApplyMouthTexture(custom, state.faceBackup);
            }

            // Emotes are throttled by victim and time. If the same victim is blinded again 2 s
            // after the last emote, no new emote plays. A different victim, or the same one after
            // more than 4 s, does get one. The state is still renewed either way.
            bool newEmote = victim != _lastEmoteVictim || Time.time - _lastEmoteTime > 4f;
            if (newEmote)
            {
                _lastEmoteVictim = victim;
                _lastEmoteTime = Time.time;
            }
            if (newEmote && _useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
            {
                PlayVictimEmote(victim, _emoteName.Value);
                // emoteStarted is set only when an emote is actually played. TickBlind measures
                // the pose freeze delay from it.
                state.emoteStarted = Time.time;
            }
            // The first A/B swap waits _emoteFirstHold seconds. A negative setting is clamped to
            // 0, so the first swap is then due on the first tick.
            state.nextEmoteAt = Time.time + Mathf.Max(0f, _emoteFirstHold.Value);
            state.emoteOnB = false;
            // The pose state name is copied into this blind's state, so later changes to
            // _emoteState do not affect a blind already running.
            state.emoteState = _emoteState;

            // The camera lock and movement backup are taken only for the local character. For any
            // other victim mv stays null, so TickBlind and RestoreBlind leave movement alone.
            if (victim == Character.localCharacter)
            {
                Camera cam = Camera.main;
                // With no main camera the look lock is turned off instead of keeping a stale
                // rotation.
                _lockLook = cam != null;
                if (_lockLook)
                {
                    _lockedRot = cam.transform.rotation;
                }
                state.mv = victim.GetComponentInChildren<CharacterMovement>();
                if (state.mv != null)
                {
                    state.moveModPrev = state.mv.movementModifier;
                }
            }

            int key = VictimKey(victim);
            // The reaction is limited per victim key. The first blind on a key always reacts.
            // Example: with _reactionEvery at 3 and the last reaction at 10.0 s, a blind at 12.0 s
            // skips the flinch, sound, root and spiral eyes, while one at 13.0 s plays them.
            bool react = !_reactionAt.TryGetValue(key, out float reactedAt) || Time.time - reactedAt >= _reactionEvery.Value;
            if (react)
            {
                _reactionAt[key] = Time.time;
                FlinchHead(victim);
                PlayBlindSfx(victim);
                RootVictim(victim, false, true);
                SpiralEyesForEveryone(victim, true);
            }
            Log.LogInfo(string.Format("Blind begin on {0} (всего целей: {1}", victim.name, _blinds.Count) + (react ? "" : ", удар и звук пропущены — реакция уже шла") + ")");
            return state;
        }

        /// <summary>
        /// Returns true when the local character's held item name contains the configured mirror
        /// name, ignoring case. A missing character, missing item or blank setting gives false.
        /// </summary>
        private bool IsMirrorInHands()
        {
            Character local = Character.localCharacter;
            if (local == null || local.data == null)
            {
                return false;
            }
            Item item = local.data.currentItem;
            if (item == null)
            {
                return false;
            }
            string wanted = _mirrorItemName.Value;
            if (string.IsNullOrWhiteSpace(wanted))
            {
                return false;
            }
            // The UI item name is preferred. When it is missing or empty, the Unity object name is
            // used instead.
            string itemName = item.UIData == null ? "" : (item.UIData.itemName ?? "");
            if (itemName.Length == 0)
            {
                itemName = item.name;
            }
            bool isMirror = itemName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
            // The held item is logged only when its name differs from the last one logged, so
            // repeated calls while holding the same item write nothing.
            if (itemName != _lastItemLogged)
            {
                _lastItemLogged = itemName;
                Log.LogInfo("В руках: '" + itemName + "' → зеркало " + (isMirror ? "да" : "нет") + " (ищем '" + wanted + "').");
            }
            return isMirror;
        }

        // ------------------------------------------------------------ звуки

        private void AuditionSfx(bool next)
        {
            // The candidate list is rebuilt when it is empty, when the filter text has changed, or
            // when a replay is asked for before anything was picked. Otherwise the existing list
            // is reused and only the index moves.
            string filter = _sfxFilter.Value ?? "";
            if (_sfxCandidates.Count == 0 || filter != _sfxFilterUsed || (!next && _sfxPick < 0))
            {
                _sfxFilterUsed = filter;
                _sfxCandidates.Clear();
                // The filter word "synth" lists only the built-in synth presets. The game asset
                // scan is skipped by using an empty array.
                bool synth = filter.Trim().Equals("synth", StringComparison.OrdinalIgnoreCase);
                if (synth)
                {
                    foreach (string preset in SynthPresets)
                    {
                        _sfxCandidates.Add("synth:" + preset);
                    }
                }
                // The filter is split on '|' and each token is matched as a case-insensitive
                // substring. An empty token matches every name. Each token's matches are sorted on
                // their own and names already listed are skipped. For example, "bell|hit" gives
                // the sorted "bell" matches first, then the sorted "hit" matches not yet listed.
                string[] parts = filter.Split('|', StringSplitOptions.None);
                SFX_Instance[] all = synth ? Array.Empty<SFX_Instance>() : Resources.FindObjectsOfTypeAll<SFX_Instance>();
                foreach (string part in parts)
                {
                    string token = part.Trim();
                    List<string> found = new List<string>();
                    foreach (SFX_Instance sfx in all)
                    {
                        if (sfx == null || sfx.name == null)
                        {
                            continue;
                        }
                        if (token.Length > 0 && sfx.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        if (!found.Contains(sfx.name) && !_sfxCandidates.Contains(sfx.name))
                        {
                            found.Add(sfx.name);
                        }
                    }
                    found.Sort();
                    _sfxCandidates.AddRange(found);
                }
                // The pick resets to -1 so that the step below lands on the first candidate.
                _sfxPick = -1;
                Log.LogWarning(string.Format("[звук] по фильтру '{0}' найдено {1}: ", filter, _sfxCandidates.Count) + string.Join(", ", _sfxCandidates));
                if (_sfxCandidates.Count == 0)
                {
                    Log.LogWarning("[звук] ничего не подошло. Полный список звуков печатает клавиша N; фильтр менять в Emote/SfxAuditionFilter.");
                    return;
                }
            }
            // A "next" request advances cyclically: with 3 candidates, pick 2 becomes 0. A repeat
            // request keeps the current pick, unless nothing has been picked yet.
            if (next || _sfxPick < 0)
            {
                _sfxPick = (_sfxPick + 1) % _sfxCandidates.Count;
            }
            string name = _sfxCandidates[_sfxPick];
            // The name can fail to resolve if the asset is no longer loaded. In that case the list
            // is kept and only a warning is logged.
            SFX_Instance picked = ResolveSfx(name);
            Character local = Character.localCharacter;
            if (picked == null)
            {
                Log.LogWarning("[звук] '" + name + "' пропал из памяти.");
                return;
            }
            try
            {
                // Without a local character the sound plays at the world origin.
                picked.Play(local != null ? local.Center : Vector3.zero);
                Log.LogWarning($"[звук {_sfxPick + 1}/{_sfxCandidates.Count}] '{name}'  (. — следующий, , — повторить; понравившийся номер скажи мне)");
            }
            catch (Exception ex)
            {
                Log.LogWarning("[звук] '" + name + "' не проигрался: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns one cached SFX_Instance per lowercase preset name, building its clip only on
        /// first use. Unknown presets give null.
        /// </summary>
        private SFX_Instance SynthSfx(string preset)
        {
            preset = preset.Trim().ToLowerInvariant();
            if (_synthCache.TryGetValue(preset, out SFX_Instance cached) && cached != null)
            {
                // On a cache hit, volume and pitch are read again from config, so setting changes
                // apply without rebuilding the clip. Volume is clamped to 0..1.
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
            SFX_Instance sfx = ScriptableObject.CreateInstance<SFX_Instance>();
            sfx.name = "synth:" + preset;
            sfx.clips = new AudioClip[] { clip };
            // spatialBlend 1 makes the sound fully 3D, positioned at the play point. It can be
            // heard up to range 150, with slight random volume and pitch variation on each play.
            sfx.settings = new SFX_Settings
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
            _synthCache[preset] = sfx;
            return sfx;
        }

        /// <summary>
        /// Generates a mono 44.1 kHz clip for a known preset name, which must already be lowercase.
        /// Any other name gives null.
        /// </summary>
        private AudioClip BuildSynthClip(string preset)
        {
            float length;
            switch (preset)
            {
                case "bell": length = 0.55f; break;
                case "wobble": length = 0.45f; break;
                case "hum": length = 0.6f; break;
                case "sparkle": length = 0.4f; break;
                case "zap": length = 0.18f; break;
                case "shing": length = 0.22f; break;
                default: length = -1f; break;
            }
            if (length < 0f)
            {
                return null;
            }
            // The sample count is the rate times the length. For example, bell lasts 0.55 s, so it
            // has (int)(44100 × 0.55) = 24255 samples.
            int samples = (int)(44100f * length);
            float[] data = new float[samples];
            // The fixed seed makes the zap noise identical every time a clip is built.
            System.Random noise = new System.Random(20261023);
            // Sparkle is four short pings starting at these offsets in seconds, each at the
            // matching frequency in sparkleHz.
            float[] sparkleAt = { 0f, 0.07f, 0.15f, 0.24f };
            float[] sparkleHz = { 2600f, 3300f, 2000f, 3900f };
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                float k = t / length;
                float s = 0f;
                switch (preset)
                {
                    case "shing":
                    {
                        // The pitch rises from 900 Hz at k = 0 to 3800 Hz at the end.
                        float hz = 900f * Mathf.Pow(3800f / 900f, k);
                        // The exponential envelope falls to about e^-9 of its start by the end of
                        // the clip.
                        float env = Mathf.Exp(-k * 9f);
                        s = (Mathf.Sin(Mathf.PI * 2f * hz * t) + 0.3f * Mathf.Sin(Mathf.PI * 4f * hz * t)) * env;
                        break;
                    }
                    case "sparkle":
                    {
                        for (int j = 0; j < sparkleAt.Length; j++)
                        {
                            float dt = t - sparkleAt[j];
                            if (dt >= 0f)
                            {
                                // Each ping starts at its own offset and decays as exp(-40·dt), so
                                // it is nearly silent about 0.1 s after it starts.
                                s += Mathf.Sin(Mathf.PI * 2f * sparkleHz[j] * dt) * Mathf.Exp(-dt * 40f);
                            }
                        }
                        s *= 0.7f;
                        break;
                    }
                    case "bell":
                    {
                        float env = Mathf.Exp(-k * 5f);
                        // This is a 1760 Hz tone plus quieter partials at 2.76× and 5.4× its
                        // frequency. It decays as exp(-5k) and is scaled by 0.6 to leave headroom
                        // for the sum.
                        s = (Mathf.Sin(Mathf.PI * 2f * 1760f * t) + 0.5f * Mathf.Sin(Mathf.PI * 2f * 1760f * 2.76f * t) + 0.25f * Mathf.Sin(Mathf.PI * 2f * 1760f * 5.4f * t)) * env * 0.6f;
                        break;
                    }
                    case "wobble":
                    {
                        // The pitch swings ±25% around 620 Hz, eleven times per second. The
                        // sin(πk) envelope rises from silence at the start and returns to silence
                        // at the end.
                        float hz = 620f * (1f + 0.25f * Mathf.Sin(Mathf.PI * 2f * 11f * t));
                        float env = Mathf.Sin(Mathf.PI * k);
                        s = Mathf.Sin(Mathf.PI * 2f * hz * t) * env * 0.8f;
                        break;
                    }
                    case "zap":
                    {
                        float n = (float)(noise.NextDouble() * 2d - 1d);
                        // The pitch falls from 2200 Hz to 300 Hz by the end.
                        float hz = 2200f * Mathf.Pow(300f / 2200f, k);
                        // The steep exp(-25k) decay leaves the zap mostly as a burst at its start.
                        float env = Mathf.Exp(-k * 25f);
                        s = (n * 0.5f + Mathf.Sin(Mathf.PI * 2f * hz * t)) * env;
                        break;
                    }
                    case "hum":
                    {
                        float env = Mathf.Sin(Mathf.PI * k);
                        // This is a 170 Hz tone with its octave at 340 Hz under the same
                        // rise-and-fall envelope as wobble.
                        s = (Mathf.Sin(Mathf.PI * 2f * 170f * t) + 0.4f * Mathf.Sin(Mathf.PI * 2f * 340f * t)) * env * 0.7f;
                        break;
                    }
                }
                // A 3 ms fade-in and a 5 ms fade-out force the first and last samples to zero, so
                // the clip starts and ends without a jump.
                float fadeIn = Mathf.Clamp01(t / 0.003f);
                float fadeOut = Mathf.Clamp01((length - t) / 0.005f);
                // The clamp is needed because summed partials can exceed 1. Up to four sparkle
                // pings times 0.7 can reach 2.8.
                data[i] = Mathf.Clamp(s * fadeIn * fadeOut, -1f, 1f);
            }
            // The arguments give one channel at 44100 Hz, not streamed, and the samples are
            // written in one call from offset 0.
            AudioClip clip = AudioClip.Create("sm_" + preset, samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// "synth:" is six characters. Names with that prefix, in any case, go to the synthesizer.
        /// Every other name needs an exact, case-sensitive match with a loaded SFX_Instance.
        /// </summary>
        private SFX_Instance ResolveSfx(string name)
        {
            if (name.StartsWith("synth:", StringComparison.OrdinalIgnoreCase))
            {
                return SynthSfx(name.Substring(6));
            }
            return FindSfx(name);
        }

        private void PlayBlindSfx(Character victim)
        {
            // A blank setting turns the blind sound off.
            string name = _blindSfx.Value;
            if (string.IsNullOrWhiteSpace(name) || victim == null)
            {
                return;
            }
            // Errors are caught and logged, so a sound failure does not stop BeginBlind from
            // finishing its reaction.
            try
            {
                SFX_Instance sfx = ResolveSfx(name);
                if (sfx == null)
                {
                    Log.LogWarning("Звук '" + name + "' не найден. Список звуков игры печатает клавиша N; свои варианты: synth:" + string.Join(", synth:", SynthPresets));
                    return;
                }
                sfx.Play(victim.Center);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Звук попадания: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps a single-entry cache of the last name found. A miss is not cached, so looking up
        /// an absent name rescans every loaded SFX_Instance each time.
        /// </summary>
        private static SFX_Instance FindSfx(string name)
        {
            // Unity's overloaded null check treats a destroyed cached asset as null, so a
            // destroyed cache entry forces a fresh search.
            if (_sfxCache != null && _sfxCacheName == name)
            {
                return _sfxCache;
            }
            foreach (SFX_Instance sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>())
            {
                if (sfx != null && sfx.name == name)
                {
                    _sfxCache = sfx;
                    _sfxCacheName = name;
                    return sfx;
                }
            }
            return null;
        }

        // ------------------------------------------------------------ отладочные списки

        private void DumpPrefabs()
        {
            Stopwatch watch = Stopwatch.StartNew();
            GameObject[] all;
            try
            {
                // LoadAll with an empty path loads every GameObject under Resources. This is
                // costly, so the elapsed time is measured and logged.
                all = Resources.LoadAll<GameObject>("");
            }
            catch (Exception ex)
            {
                Log.LogWarning("[G] Не удалось перечислить ресурсы: " + ex.Message);
                return;
            }
            // An empty or missing filter becomes a single empty token, which matches every prefab.
            string[] tokens = (_prefabFilter.Value ?? "").Split('|', StringSplitOptions.None);
            List<string> loadable = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            int matched = 0;
            foreach (GameObject go in all)
            {
                // Prefabs are counted once per name. Later objects with the same name are skipped
                // before matching.
                if (go == null || !seen.Add(go.name))
                {
                    continue;
                }
                bool match = tokens.Length == 0;
                foreach (string raw in tokens)
                {
                    string token = raw.Trim();
                    if (token.Length == 0)
                    {
                        match = true;
                        break;
                    }
                    if (go.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        match = true;
                        break;
                    }
                }
                if (match)
                {
                    matched++;
                    // A prefab is listed only if Resources.Load can find it by its bare name,
                    // meaning it sits at the root of a Resources folder.
                    if (Resources.Load<GameObject>(go.name) != null)
                    {
                        loadable.Add(go.name);
                    }
                }
            }
            loadable.Sort();
            watch.Stop();
            Log.LogWarning($"[G] === префабы: всего в ресурсах {seen.Count}, под фильтр '{_prefabFilter.Value}' подошло {matched}, из них создаются по имени {loadable.Count} (за {watch.ElapsedMilliseconds} мс) ===");
            foreach (string name in loadable)
            {
                Log.LogInfo("  prefab='" + name + "'");
            }
            if (loadable.Count == 0)
            {
                Log.LogWarning("[G] Ни одного пригодного. Поменяй Debug/PrefabDumpFilter — например на explo, spore, light, flash, star.");
            }
            // The same loaded array is passed on, so the affliction scan does not load everything
            // a second time.
            DumpAfflictionCarriers(all);
        }

        /// <summary>
        /// Scans each uniquely named prefab, including inactive children, for area effects and item
        /// actions that apply statuses or afflictions. It logs them sorted and then repeats the
        /// ones tied to blinding.
        /// </summary>
        private void DumpAfflictionCarriers(GameObject[] all)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<string> lines = new List<string>();
            List<string> blindLines = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            int inspected = 0;
            foreach (GameObject go in all)
            {
                if (go == null || !seen.Add(go.name))
                {
                    continue;
                }
                inspected++;
                // Errors are handled per prefab, so one prefab that throws is logged and the scan
                // goes on.
                try
                {
                    foreach (AOE aoe in go.GetComponentsInChildren<AOE>(true))
                    {
                        if (aoe == null)
                        {
                            continue;
                        }
                        string illegal = aoe.illegalStatus ?? "";
                        string affliction = AfflictionName(aoe.hasAffliction ? aoe.affliction : null);
                        // Area effects that carry nothing are left out: no illegal status, no
                        // affliction and a zero amount.
                        if (illegal.Length != 0 || affliction.Length != 0 || aoe.statusAmount != 0f)
                        {
                            string line = $"  AOE  prefab='{go.name}' illegalStatus='{illegal}' status={aoe.statusType} amount={aoe.statusAmount:0.00} range={aoe.range:0.0}" + (affliction.Length > 0 ? " affliction=" + affliction : "");
                            lines.Add(line);
                            // An entry counts as blinding when its illegal status is "BLIND" in
                            // any case, or its affliction text contains "Blind".
                            if (illegal.ToUpperInvariant() == "BLIND" || affliction.Contains("Blind"))
                            {
                                blindLines.Add(line);
                            }
                        }
                    }
                    foreach (Action_ApplyAffliction action in go.GetComponentsInChildren<Action_ApplyAffliction>(true))
                    {
                        if (action == null)
                        {
                            continue;
                        }
                        string main = AfflictionName(action.affliction);
                        List<string> extra = new List<string>();
                        if (action.extraAfflictions != null)
                        {
                            foreach (Affliction aff in action.extraAfflictions)
                            {
                                string extraName = AfflictionName(aff);
                                if (extraName.Length > 0)
                                {
                                    extra.Add(extraName);
                                }
                            }
                        }
                        // Actions with neither a main affliction nor any named extra affliction
                        // are skipped.
                        if (main.Length == 0 && extra.Count == 0)
                        {
                            continue;
                        }
                        bool mass = action is Action_ApplyMassAffliction;
                        string line = "  " + (mass ? "MASS" : "ITEM") + " prefab='" + go.name + "' affliction=" + (main.Length > 0 ? main : "-") + (extra.Count > 0 ? " extra=[" + string.Join(", ", extra) + "]" : "") + (mass ? "  <- есть сетевой TryAddAfflictionToLocalCharacter" : "");
                        lines.Add(line);
                        if (main.Contains("Blind") || extra.Exists(n => n.Contains("Blind")))
                        {
                            blindLines.Add(line);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[F1] Префаб '" + go.name + "' не осмотрен: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Only the full list is sorted. The blind list stays in the order the prefabs were
            // found.
            lines.Sort();
            watch.Stop();
            Log.LogWarning($"[F1] === носители состояний: осмотрено {inspected} префабов, найдено {lines.Count} (за {watch.ElapsedMilliseconds} мс) ===");
            foreach (string line in lines)
            {
                Log.LogInfo(line);
            }
            if (blindLines.Count > 0)
            {
                Log.LogWarning(string.Format("[F1] *** ОСЛЕПЛЕНИЕ НАЙДЕНО, {0} шт. Это тот самый канал: ***", blindLines.Count));
                foreach (string line in blindLines)
                {
                    Log.LogWarning(line);
                }
            }
            else
            {
                Log.LogWarning("[F1] Ослепления в полях префабов нет. Значит Affliction_Blind игроку БЕЗ мода действительно недостижим: сетевого метода, который несёт тип состояния аргументом, в игре не существует.");
            }
        }

        /// <summary>
        /// Formats an affliction as "TypeName(AfflictionType)". Null gives an empty string, which
        /// callers treat as "none". If GetAfflictionType throws, only the type name is returned.
        /// </summary>
        private static string AfflictionName(Affliction affliction)
        {
            if (affliction == null)
            {
                return "";
            }
            try
            {
                return string.Format("{0}({1})", affliction.GetType().Name, affliction.GetAfflictionType());
            }
            catch
            {
                return affliction.GetType().Name;
            }
        }

        private void DumpSfx()
        {
            // Names are sorted but not made unique, so duplicate asset names appear more than
            // once.
            SFX_Instance[] all = Resources.FindObjectsOfTypeAll<SFX_Instance>();
            List<string> names = new List<string>();
            foreach (SFX_Instance sfx in all)
            {
                if (sfx != null)
                {
                    names.Add(sfx.name);
                }
            }
            names.Sort();
            Log.LogWarning(string.Format("[N] === звуки игры ({0} шт.), имя вписывать в Emote/BlindSfxName ===", names.Count));
            foreach (string name in names)
            {
                Log.LogInfo("  sfx='" + name + "'");
            }
        }

        // ------------------------------------------------------------ ход ослепления

        private void TickBlind()
        {
            // The keys are copied into _blindScratch first, because RestoreBlind removes entries
            // from _blinds while the loop runs. Changing a dictionary during its enumeration
            // throws.
            if (_blinds.Count == 0)
            {
                return;
            }
            _blindScratch.Clear();
            foreach (KeyValuePair<Character, BlindState> pair in _blinds)
            {
                _blindScratch.Add(pair.Key);
            }
            foreach (Character victim in _blindScratch)
            {
                // A destroyed character compares equal to null under Unity's overload, but it is
                // still a key in the dictionary, so it is removed here without a restore.
                if (victim == null)
                {
                    _blinds.Remove(victim);
                    // No RestoreBlind runs for it, so the view is unlocked here unless the
                    // current local character is still blinded.
                    if (Character.localCharacter == null || !_blinds.ContainsKey(Character.localCharacter))
                    {
                        _lockLook = false;
                    }
                    continue;
                }
                // Skips any entry that no longer exists in _blinds after the snapshot was taken.
                if (!_blinds.TryGetValue(victim, out BlindState state))
                {
                    continue;
                }
                if (Time.time >= state.until)
                {
                    RestoreBlind(victim);
                    continue;
                }
                CharacterData data = victim.data;
                // A missing data object, death or full pass-out ends the blind early through the
                // normal restore.
                if (data == null || data.dead || data.fullyPassedOut)
                {
                    Log.LogInfo("Blind снят с '" + victim.name + "': персонаж умер или потерял сознание.");
                    RestoreBlind(victim);
                    continue;
                }
                int key = VictimKey(victim);
                // Charge builds up per victim key by the frame time. When TryFireCap returns true,
                // the rest of this victim's tick is skipped.
                AddCharge(key, Time.deltaTime);
                if (TryFireCap(victim, key))
                {
                    continue;
                }
                Wobble(victim, state);
                TickRoot(victim, key);
                CharacterCustomization custom = victim.GetComponentInChildren<CharacterCustomization>();
                if (custom != null)
                {
                    // The passed-out eyes and mouth are applied again on every tick, not only once
                    // in BeginBlind.
                    if (custom.passedOutEyes != null)
                    {
                        custom.forcePresetEyes = true;
                        custom.CurrentEyeTexture = custom.passedOutEyes;
                        ApplyEyeTexture(custom, custom.passedOutEyes, null);
                        ApplyMouthTexture(custom, null);
                    }
                    Animator animator = custom.PlayerAnimator;
                    // Swapping between the two poses needs an interval above 0.05 s and a
                    // non-empty second emote name.
                    bool swap = _emoteSwapEvery.Value > 0.05f && !string.IsNullOrEmpty(_emoteB.Value);
                    // Example: with a first hold of 2 s and a swap interval of 1.5 s, the pose
                    // switches to B 2 s after the blind begins, back to A at 3.5 s, and so on.
                    if (swap && Time.time >= state.nextEmoteAt)
                    {
                        state.nextEmoteAt = Time.time + _emoteSwapEvery.Value;
                        state.emoteOnB = !state.emoteOnB;
                    }
                    string pose = swap && state.emoteOnB ? _emoteB.Value : state.emoteState;
                    // Pinning starts only once _poseFreezeDelay has passed since the emote began,
                    // so the emote can first play normally.
                    if (animator != null && !string.IsNullOrEmpty(pose) && Time.time - state.emoteStarted >= _poseFreezeDelay.Value)
                    {
                        animator.speed = 1f;
                        animator.SetBool("Emote", true);
                        // Loop mode sweeps the frame as freezeAt + span × PingPong. For example,
                        // freezeAt 0.3 and span 0.2 move between 0.3 and 0.5 and back. Swing mode
                        // oscillates freezeAt ± swing along a sine. Both are clamped to the
                        // normalized range 0..1.
                        float frame = _poseLoop.Value
                            ? Mathf.Clamp01(_poseFreezeAt.Value + _poseLoopSpan.Value * Mathf.PingPong(Time.time * _poseLoopSpeed.Value, 1f))
                            : Mathf.Clamp01(_poseFreezeAt.Value + _poseSwing.Value * Mathf.Sin(Time.time * _poseSwingSpeed.Value));
                        // Calling Play with an explicit normalized time on every tick holds the
                        // animator at the computed frame, instead of letting the clip run on.
                        animator.Play(pose, 0, frame);
                        // The pose settings are logged only once per blind.
                        if (!state.posePinned)
                        {
                            state.posePinned = true;
                            Log.LogInfo("Поза '" + victim.name + "': " + (_poseLoop.Value
                                ? string.Format("клип по кругу {0:0.00}..{1:0.00}, скорость {2:0.0}", _poseFreezeAt.Value, _poseFreezeAt.Value + _poseLoopSpan.Value, _poseLoopSpeed.Value)
                                : string.Format("кадр {0:0.00} ± {1:0.00}", _poseFreezeAt.Value, _poseSwing.Value))
                                + (swap ? string.Format(", чередование с '{0}' каждые {1:0.0} с", _emoteB.Value, _emoteSwapEvery.Value) : ""));
                        }
                    }
                }
                if (state.mv != null)
                {
                    // Movement is forced to zero on every tick. Only the local victim has mv set.
                    state.mv.movementModifier = 0f;
                }
                // When the setting disallows the game's own blind on the local character, it is
                // cleared on every tick while the effect lasts.
                if (victim == Character.localCharacter && !_nativeBlindOnSelf.Value)
                {
                    ClearNativeBlind(victim);
                }
            }
        }

        /// <summary>
        /// Clears the game's blind in three separate steps: removing the affliction, sending
        /// "BLIND" with amount 0 to the status action, and hiding the blind renderer. Each step
        /// runs even if an earlier one threw.
        /// </summary>
        private void ClearNativeBlind(Character c)
        {
            if (c == null)
            {
                return;
            }
            try
            {
                c.refs?.afflictions?.RemoveAffliction(Affliction.AfflictionType.Blind);
            }
            catch (Exception ex)
            {
                Log.LogWarning("RemoveAffliction(Blind): " + ex.Message);
            }
            try
            {
                c.illegalStatusAction?.Invoke("BLIND", 0f);
            }
            catch (Exception ex)
            {
                Log.LogWarning("clear BLIND screen: " + ex.Message);
            }
            Renderer blindRenderer = c.refs?.customization?.refs?.blindRenderer;
            if (blindRenderer != null)
            {
                if (blindRenderer.gameObject.activeSelf)
                {
                    blindRenderer.gameObject.SetActive(false);
                }
                if (blindRenderer.enabled)
                {
                    blindRenderer.enabled = false;
                }
            }
        }

        private void RestoreBlind(Character victim)
        {
            // Has no effect for characters that are not currently blinded, so it can be called
            // more than once.
            if (victim == null || !_blinds.TryGetValue(victim, out BlindState state))
            {
                return;
            }
            _blinds.Remove(victim);
            UnrootVictim(victim);
            SpiralEyesForEveryone(victim, false);
            ShakeOff(victim);
            CharacterCustomization custom = victim.GetComponentInChildren<CharacterCustomization>();
            if (custom != null)
            {
                // The eye flag goes back to its value from before the blind. The face textures are
                // then restored from the backup.
                custom.forcePresetEyes = state.forcePrev;
            }
            RestoreFaceTextures(state.faceBackup);
            ClearNativeBlind(victim);
            if (custom != null && custom.PlayerAnimator != null)
            {
                custom.PlayerAnimator.speed = 1f;
                custom.PlayerAnimator.SetBool("Emote", false);
            }
            if (state.mv != null)
            {
                state.mv.movementModifier = state.moveModPrev;
            }
            if (victim == Character.localCharacter)
            {
                _lockLook = false;
            }
            // The cooldown after a restore is half the configured value. For example, a setting of
            // 6 s blocks the key for 3 s from now. An existing longer cooldown is kept, never
            // shortened.
            if (_cooldown.Value > 0f)
            {
                int key = VictimKey(victim);
                float until = Time.time + _cooldown.Value * 0.5f;
                if (!_cooldownUntil.TryGetValue(key, out float current) || current < until)
                {
                    _cooldownUntil[key] = until;
                }
            }
            Log.LogInfo(string.Format("Blind RESTORE '{0}' (осталось целей: {1})", victim.name, _blinds.Count));
        }

        private void RestoreAllBlinds()
        {
            if (_blinds.Count == 0)
            {
                return;
            }
            // This takes the same key snapshot as TickBlind, because each RestoreBlind removes an
            // entry from _blinds.
            _blindScratch.Clear();
            foreach (KeyValuePair<Character, BlindState> pair in _blinds)
            {
                _blindScratch.Add(pair.Key);
            }
            foreach (Character victim in _blindScratch)
            {
                RestoreBlind(victim);
            }
        }

        private void EmergencyUnstick()
        {
            Character local = Character.localCharacter;
            if (local == null)
            {
                return;
            }
            CharacterMovement movement = local.GetComponentInChildren<CharacterMovement>();
            // Movement is reset only when it is zero or below. Any other modifier value is left
            // alone.
            if (movement != null && movement.movementModifier <= 0f)
            {
                movement.movementModifier = 1f;
                Log.LogInfo("EmergencyUnstick: movementModifier forced back to 1.");
            }
            CharacterCustomization custom = local.GetComponentInChildren<CharacterCustomization>();
            if (custom != null)
            {
                if (custom.PlayerAnimator != null && custom.PlayerAnimator.speed == 0f)
                {
                    custom.PlayerAnimator.speed = 1f;
                    Log.LogInfo("EmergencyUnstick: анимация разморожена.");
                }
                // Preset eyes are switched off regardless of any backup. The restores below may
                // set a backed-up value again.
                custom.forcePresetEyes = false;
            }
            // Restores run after the manual resets. A blinded local character therefore ends with
            // its backed-up movement modifier, not the 1 forced above.
            RestoreAllBlinds();
            ClearNativeBlind(local);
            _lockLook = false;
            Log.LogWarning("[U] EmergencyUnstick: нативное ослепление снято (аффликция + пелена + звёздочки), движение и анимация возвращены.");
        }

        // ------------------------------------------------------------ отладочные клавиши

        private void DebugBoardFlight()
        {
            // The kiosk is looked up by type. If none exists, the character is not in the airport
            // and nothing happens.
            AirportCheckInKiosk kiosk = FindFirstObjectByType<AirportCheckInKiosk>();
            if (kiosk == null)
            {
                Log.LogWarning("[P] Киоск регистрации не найден — мы не в аэропорту.");
                return;
            }
            Log.LogWarning("[P] Вылет на остров: AirportCheckInKiosk.StartGame(0).");
            kiosk.StartGame(0);
        }

        private void DebugNoon()
        {
            DayNightManager dayNight = DayNightManager.instance;
            if (dayNight == null)
            {
                Log.LogWarning("[M] DayNightManager не найден.");
                return;
            }
            // Sets the time of day to 12, which the log reports as noon. It then clears all
            // statuses on the local character, if it has an afflictions component.
            dayNight.timeOfDay = 12f;
            Character local = Character.localCharacter;
            CharacterAfflictions afflictions = local?.refs?.afflictions;
            if (afflictions != null)
            {
                try
                {
                    afflictions.ClearAllStatus(false, false);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[M] ClearAllStatus: " + ex.Message);
                }
            }
            Log.LogWarning(string.Format("[M] Полдень (isDay={0}) + статусы сняты.", dayNight.isDay));
        }
    }
}
