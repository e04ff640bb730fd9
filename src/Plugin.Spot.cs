/*
 * Casts a ray from the main camera to place a sunlight spot on whatever it hits and to blind the
 * character found there, and hosts debug tools: a third-person camera, a glow-stage cycle and a
 * bot that aims a mirror at the local player. UpdateSpot is the main path: RaycastIgnoringHeld,
 * then the mirror or sun test, then ShowSpot, then victim selection, SendBlind and a one-time
 * emote. _victim and _emotePlayed make the emote play once per victim and are reset through
 * ClearTarget. Scene objects and textures are built lazily by the Ensure and texture methods,
 * cached in fields and kept across scene loads.
 */
using BepInEx;
using System;
using System.Linq;
using UnityEngine;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Drop reskin entries whose item or clone got destroyed.
        void SyncReskins()
        {
            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
            // Unity's overloaded null check also reports destroyed objects as null.
            for (int i = _reskins.Count - 1; i >= 0; i--)
            {
                Item item = _reskins[i].item;
                GameObject clone = _reskins[i].clone;
                if (item == null || clone == null) _reskins.RemoveAt(i);
            }
        }
        // ---- debug: third-person camera -------------------------------------
        // A second camera drawn over the main one, looking back at the character's head.
        void ToggleThirdPerson()
        {
            // The flag flips even when no camera exists yet. EnsureTpCam builds the camera on
            // first use and it then follows the flag.
            _tpActive = !_tpActive;
            EnsureTpCam();
            if (_tpCam != null) _tpCam.gameObject.SetActive(_tpActive);
            Log.LogInfo($"ThirdPerson cam: {_tpActive}");
        }

        void EnsureTpCam()
        {
            // The camera is built only once, and later calls return here.
            if (_tpCam != null) return;
            GameObject go = new GameObject("SunMirrorTPCam");
            _tpCam = go.AddComponent<Camera>();

            // Copies the main camera's lens so the overlay matches it. A depth one higher renders
            // after the main camera, drawing over it. Without a main camera, Unity's defaults
            // stay.
            Camera main = Camera.main;
            if (main != null)
            {
                _tpCam.fieldOfView = main.fieldOfView;
                _tpCam.depth = main.depth + 1f;
                _tpCam.nearClipPlane = main.nearClipPlane;
                _tpCam.farClipPlane = main.farClipPlane;
            }
            // A mask of -1 renders every layer.
            _tpCam.cullingMask = -1;
            _tpCam.clearFlags = CameraClearFlags.Skybox;

            // The camera starts inactive until the toggle enables it. DontDestroyOnLoad keeps it,
            // and so the _tpCam reference, valid across scene loads.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        void UpdateThirdPerson(Character me)
        {
            // Does nothing unless the toggle is on and the camera exists.
            if (!_tpActive || _tpCam == null || me == null) return;

            Camera main = Camera.main;
            // The head is taken as a fixed 1.5 m above the character's root.
            Vector3 head = me.transform.position + Vector3.up * 1.5f;
            // Picks a forward direction in order: the main camera's forward, else the look
            // direction if its length is over 0.1 (sqrMagnitude > 0.01), else the body's forward.
            Vector3 forward = main != null
                ? main.transform.forward
                : (me.data.lookDirection.sqrMagnitude > 0.01f
                    ? me.data.lookDirection.normalized
                    : me.transform.forward);

            // Stands the camera ahead of the head along forward and turns it back toward the face.
            // Example: with _tpDistance 2 it sits 2 m ahead and 1.9 m above the root.
            _tpCam.transform.position = head + forward * _tpDistance.Value + Vector3.up * 0.4f;
            _tpCam.transform.LookAt(head);
        }
        // Bulb sine scaled by the flash-pulse amount and speed; 1 when pulse off.
        float FlashPulse(float speedBonus = 0f)
        {
            // The amount is clamped to 0..1, and 0 disables the pulse. The result swings between 1
            // - 2*amt and 1: amount 0.3 gives 0.4..1.0, and amount 1 gives -1..1.
            float amt = Mathf.Clamp01(_flashPulse.Value);
            if (amt <= 0f) return 1f;
            return (1f - amt) + amt * Mathf.Sin(Time.time * (_flashPulseSpeed.Value + speedBonus));
        }


        // Test flicker: step through which of {emission, lights} are on. Stage index:
        // 0 all on, 1 no point lights, 2 no emission+glint, 3 nothing.
        bool GlowEmissionOn => _glowStage == 0 || _glowStage == 1;
        /// <summary>
        /// DebugCycleGlow steps _glowStage through 0..3, so these two flags cover all four on/off
        /// combinations.
        /// </summary>
        bool GlowLightsOn => _glowStage == 0 || _glowStage == 2;
        // Flashing emission on the held mirror and the glint billboard.
        void SetMirrorFlash(bool on)
        {
            // The glint scale is only written while flashing. When off, the billboard keeps its
            // last scale and only its allowed flag changes.
            if (_glintTf != null)
            {
                Billboard b = _glintTf.GetComponent<Billboard>();
                if (b != null) b.allowed = on && GlowEmissionOn;
                if (on)
                {
                    // Hot punch on the billboard, independent of the emission color.
                    float gp = FlashPulse(2.0f);
                    // A speed bonus of 2 makes the glint pulse faster than the emission. Its scale
                    // is the base scale times the flash multiplier times the pulse.
                    _glintTf.localScale = _glintBaseScale * (_glintFlashMul.Value * gp);
                }
            }
            // Without held materials only the glint is handled.
            if (_heldMats == null) return;
            float pulse = FlashPulse(0f);
            bool emOn = on && GlowEmissionOn;
            // Warm white scaled by emission strength and pulse. Writing black while off is what
            // removes the glow, because the _EMISSION keyword is never disabled again.
            Color c = emOn
                ? new Color(1f, 0.95f, 0.8f) * (_flashEmission.Value * pulse)
                : Color.black;
            foreach (Material m in _heldMats)
            {
                // Materials without an emission colour property are skipped.
                if (m == null || !m.HasProperty("_EmissionColor")) continue;
                if (emOn) m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c);
            }
        }

        // Where my own mirror is aiming. Null while not reflecting.
        internal Vector3? GlareAimPoint => _spotHasPos ? _spotPos : null;

        // Signal sprite at the reflector's hand, facing the active camera.
        void ShowSignal(Character me, Vector3? aimPoint)
        {
            // The sprite and its light are built on first use.
            EnsureSignal();
            Camera main = Camera.main;
            Vector3 anchor = HandAnchor(me);
            _signal.transform.position = anchor;
            // Camera position comes from ActiveCamera, then Camera.main, then a point 1 m toward
            // -Z from the anchor, so LookRotation below always gets a non-zero vector.
            Camera aCam = ActiveCamera();
            Vector3 camPos = aCam != null ? aCam.transform.position
                : (main != null ? main.transform.position : anchor - Vector3.forward);

            // Behind-mirror guard: hide when the camera is behind the aim direction.
            if (aimPoint.HasValue)
            {
                // A dot product of zero or less means the camera is on the back side of the plane
                // through the hand facing the aim point. The guard is skipped when the aim point
                // is within 1 cm of the hand.
                Vector3 toAim = aimPoint.Value - anchor;
                if (toAim.sqrMagnitude > 0.0001f && Vector3.Dot(camPos - anchor, toAim.normalized) <= 0f)
                {
                    HideSignal();
                    return;
                }
            }

            // Points the quad's forward away from the camera, so its visible -Z face is turned
            // toward the viewer.
            _signal.transform.rotation = Quaternion.LookRotation(anchor - camPos);
            float pulse = FlashPulse(0f);
            // Grow with camera distance so the signal stays readable at range.
            float dist = Vector3.Distance(anchor, camPos);
            // Example: at 20 m with grow 0.05, 0.6 + 1.0 = 1.6, capped at _signalMax and then
            // multiplied by the pulse.
            float s = Mathf.Clamp(0.6f + dist * _signalGrow.Value, 0.6f, _signalMax.Value)
                      * pulse;
            _signal.transform.localScale = Vector3.one * s;

            // The point light is lit only when the glow stage allows lights and the brightness is
            // positive.
            if (_signalLight != null)
            {
                bool lightOn = GlowLightsOn && _signalLightBright.Value > 0f;
                _signalLight.enabled = lightOn;
                if (lightOn) _signalLight.intensity = _signalLightBright.Value;
            }

            // Activated last, after the behind-mirror guard has had its chance to hide it.
            if (!_signal.activeSelf) _signal.SetActive(true);
        }



        // The right hand's position, or the body centre as fallback.
        static Vector3 HandAnchor(Character c)
        {
            // Any exception from the body-part lookup is swallowed. The body centre is used
            // instead whenever the hand is unavailable.
            try
            {
                Bodypart hand = c.GetBodypart(BodypartType.Hand_R);
                if (hand != null && hand.transform != null) return hand.transform.position;
            }
            catch (Exception) { }
            return c.Center;
        }

        void HideSignal()
        {
            // Only hides the sprite, which keeps its objects for reuse.
            if (_signal != null && _signal.activeSelf) _signal.SetActive(false);
        }

        void EnsureSignal()
        {
            // Built once. Its collider is destroyed so the raycasts in this class do not hit the
            // sprite.
            if (_signal != null) return;
            _signal = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _signal.name = "SunSignal";
            Collider col = _signal.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            MeshRenderer mr = _signal.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Tries Sprites/Default first, then URP Unlit.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            Material m = new Material(sh) { name = "SunSignalMat", mainTexture = CircleTex() };
            m.color = new Color(1f, 0.98f, 0.85f, 1f);
            mr.material = m;

            // A child point light, so it moves with the sprite. Its range is 8 and it casts no
            // shadows.
            GameObject lg = new GameObject("SunSignalLight");
            lg.transform.SetParent(_signal.transform, false);
            _signalLight = lg.AddComponent<Light>();
            _signalLight.type = LightType.Point;
            _signalLight.color = new Color(1f, 0.97f, 0.8f);
            _signalLight.range = 8f;
            _signalLight.shadows = LightShadows.None;

            // Starts hidden until ShowSignal enables it, and persists across scene loads.
            _signal.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_signal);
        }


        // ---- debug: glow-flicker test --------------------------------------
        void DebugCycleGlow()
        {
            // Cycles 0, 1, 2, 3 and back to 0. The names array has one entry per stage and is
            // indexed by it.
            _glowStage = (_glowStage + 1) % 4;
            string[] names = { "всё включено", "без точечных светов", "без свечения и блика", "ни света, ни свечения" };
            Log.LogWarning($"[МЕРЦАНИЕ] стадия {_glowStage}: {names[_glowStage]}");
        }

        // Raycast that ignores OUR OWN clone and the local character, so the held mirror
        // does not shoot a light at itself.
        bool RaycastIgnoringHeld(Vector3 origin, Vector3 dir, float range, out RaycastHit best)
        {
            best = default;
            Character local = Character.localCharacter;
            // The mask excludes layer 2, Unity's built-in Ignore Raycast layer, and triggers are
            // ignored. RaycastAll returns hits in no guaranteed order, so the loop picks the
            // nearest by distance.
            RaycastHit[] all = Physics.RaycastAll(origin, dir, range, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in all)
            {
                if (hit.collider == null) continue;
                Transform t = hit.collider.transform;
                // IsChildOf is also true for the transform itself, so the clone root and all its
                // children are skipped, as is the local character.
                if (_cloneGo != null && t.IsChildOf(_cloneGo.transform)) continue;
                if (local != null && t.IsChildOf(local.transform)) continue;
                if (hit.distance < nearest) { nearest = hit.distance; best = hit; }
            }
            // Returns false when every hit was filtered out, leaving best at its default.
            return nearest < float.MaxValue;
        }

        // ---- debug: "bot blinds me" duel ------------------------------------
        // Y toggles a bot that holds a mirror at the local player.
        void DebugBotBlindsMe()
        {
            // Turning off destroys the bot's disc, forgets the bot, clears the victim and hides
            // the signal.
            _botBlindsMe = !_botBlindsMe;
            if (!_botBlindsMe)
            {
                if (_botDisc != null)
                {
                    UnityEngine.Object.Destroy(_botDisc);
                    _botDisc = null;
                }
                _botAttacker = null;
                ClearTarget();
                HideSignal();
                Log.LogWarning("[Y] Бот перестал слепить.");
                return;
            }

            Character me = Character.localCharacter;
            if (me == null)
            {
                // The flag is reset so the next press tries again.
                _botBlindsMe = false;
                Log.LogWarning("[Y] Персонажа нет.");
                return;
            }

            // If no bot is within range, one is spawned and _botAttacker stays null;
            // TickBotBlindsMe then keeps searching until the bot exists. DebugNoon runs in both
            // branches.
            _botAttacker = FindNearestBot(me);
            if (_botAttacker == null)
            {
                DebugSpawnBot();
                Log.LogWarning("[Y] Бота не было, спавню. Через секунду начнёт слепить.");
            }
            else
            {
                Log.LogWarning($"[Y] '{_botAttacker.name}' берёт зеркало и светит тебе в глаза. Y — выключить.");
            }
            DebugNoon();
        }

        // Nearest bot within 60 m, or null.
        static Character FindNearestBot(Character me)
        {
            // Starting bestDist at 60 makes it the search radius, so bots at 60 m or farther are
            // never picked. Non-bots are skipped.
            Character nearest = null;
            float bestDist = 60f;
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isBot) continue;
                float d = Vector3.Distance(c.Center, me.Center);
                if (d < bestDist) { bestDist = d; nearest = c; }
            }
            return nearest;
        }

        // Bot aim: turn the nearest bot to face me and blind me as if I were the victim.
        void TickBotBlindsMe(Character me)
        {
            if (!_botBlindsMe || me == null) return;

            // The bot is searched for again while none is held, which picks up a freshly spawned
            // one.
            if (_botAttacker == null) _botAttacker = FindNearestBot(me);
            if (_botAttacker == null) return;

            // It physically turns to face me.
            Vector3 toMe = me.Center - _botAttacker.Center;
            // Flattening to the horizontal plane turns the bot only around the vertical axis. The
            // turn is skipped when the two centres nearly coincide.
            toMe.y = 0f;
            if (toMe.sqrMagnitude > 0.0001f)
                _botAttacker.transform.rotation = Quaternion.LookRotation(toMe.normalized);

            Vector3 handPos = HandAnchor(_botAttacker);
            // The target point is the local character's camera position as GetCameraPos returns
            // it.
            Vector3 camPos = me.GetCameraPos(0f);

            // Thin disc in its hand, turned toward my camera.
            EnsureBotDisc();
            if (_botDisc != null)
            {
                _botDisc.transform.position = handPos;
                Vector3 scanDir = camPos - handPos;
                if (scanDir.sqrMagnitude > 0.0001f)
                    _botDisc.transform.rotation = Quaternion.LookRotation(scanDir.normalized) * Quaternion.Euler(90f, 0f, 0f);
                if (!_botDisc.activeSelf) _botDisc.SetActive(true);
            }

            // The camera position doubles as the aim point for the behind-mirror guard. The lines
            // after it mark the local player as hit now, with the glare coming from the bot's
            // hand.
            ShowSignal(_botAttacker, camPos);
            _lastLocalHitTime = Time.time;
            _glareSourcePos = handPos;
            _glareSourceValid = true;

            // A new victim re-arms the emote so it plays once per victim.
            if (_victim != me) { _victim = me; _emotePlayed = false; }
            if (!_emotePlayed)
            {
                if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                    PlayVictimEmote(me, _emoteName.Value);
                _emotePlayed = true;
            }
            // SendBlind is sent on every tick while the duel is on, with the linger time.
            SendBlind(me, _beamLinger.Value);
        }

        void EnsureBotDisc()
        {
            // A Unity cylinder is 1 unit wide and 2 tall, so this scale makes a disc 0.3 m across
            // and 0.024 m thick.
            if (_botDisc != null) return;
            _botDisc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _botDisc.name = "SunMirrorBotDisc";
            Collider col = _botDisc.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            _botDisc.transform.localScale = new Vector3(0.3f, 0.012f, 0.3f);
            MeshRenderer mr = _botDisc.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // URP Lit is tried first, then Standard. Each property is set only if the shader has
            // it, so either shader family works.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material m = new Material(sh) { name = "SunMirrorBotDiscMat" };
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", IdleTex());
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", IdleTex());
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.85f, 0.87f, 0.9f, 1f));
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            mr.material = m;
            Log.LogInfo("[Y] Зеркало для бота собрано.");
        }

        // ---- aim + blind (client authority) ---------------------------------
        void ClearTarget() { _victim = null; _emotePlayed = false; }
        /// <summary>
        /// Each call recomputes the spot from scratch from the main camera's position and forward.
        /// Every failed check hides the visuals and returns early, so SendBlind is reached only
        /// when a ray hit something and the sun or mirror test passed.
        /// </summary>
        void UpdateSpot()
        {
            Character local = Character.localCharacter;
            Camera cam = Camera.main;
            if (local == null || cam == null)
            {
                // Both miss messages share _lastSpotMissLog, so together they log at most once a
                // second.
                if (Time.time - _lastSpotMissLog > 1.0f)
                {
                    Log.LogInfo($"Spot off: {(local == null ? "персонажа нет" : "камеры нет")} (Character.localCharacter / Camera.main).");
                    _lastSpotMissLog = Time.time;
                }
                // Only the visuals are hidden here. The victim and the smoothed position are left
                // as they were.
                HideSpot(); return;
            }
            Vector3 origin = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            // Ignore my own clone and character - otherwise they are the first thing the ray hits.
            if (!RaycastIgnoringHeld(origin, dir, _range.Value, out RaycastHit hit))
            {
                if (Time.time - _lastSpotMissLog > 1.0f)
                {
                    Log.LogInfo($"Spot off: луч ни во что не попал на {_range.Value:0} м " +
                              "(небо, вода, слишком далеко).");
                    _lastSpotMissLog = Time.time;
                }
                // On a miss the victim and the smoothing are reset, so the next hit snaps the spot
                // into place.
                HideSpot(); ClearTarget(); _spotHasPos = false; return;
            }

            // Mirror test: on a mirror the sun test is skipped.
            bool toMirror = IsMirrorSurface(hit.collider);
            // The sun test starts from the camera position and is skipped entirely when the ray
            // landed on a mirror.
            if (!toMirror && _requireSun.Value && !SunReaches(origin, out string whyDark))
            {
                if (Time.time - _lastSunLog > 1.0f)
                {
                    Log.LogInfo($"Spot off: no sunlight ({whyDark}).");
                    _lastSunLog = Time.time;
                }
                HideSpot(); ClearTarget(); _spotHasPos = false; return;
            }

            // Size grows linearly with distance. Example: base 0.5 and spread 0.05 at 10 m gives
            // 1.0.
            float size = _spotSize.Value + hit.distance * _spread.Value;
            if (!_spotHasPos) { _spotPos = hit.point; _spotHasPos = true; }
            else _spotPos = Vector3.Lerp(_spotPos, hit.point, 1f - Mathf.Exp(-_smooth.Value * Time.deltaTime));
            ShowSpot(_spotPos, hit.normal, size);

            // Find a victim. On a mirror: reflect the view ray about the normal and cast again
            // from just off the glass.
            Character found;
            if (toMirror)
            {
                // The reflected ray starts 5 cm off the glass so it does not hit the mirror again.
                // Unlike the direct path, it uses plain Physics.Raycast and passes null rather
                // than the local character to VictimFromHit.
                Vector3 refl = Vector3.Reflect(dir, hit.normal).normalized;
                found = Physics.Raycast(hit.point + refl * 0.05f, refl, out RaycastHit out2, _range.Value)
                    ? VictimFromHit(out2, null) : null;
            }
            else found = VictimFromHit(hit, local);
            // When self-targeting is on, the local character replaces whatever was found.
            if (_selfTarget.Value && local != null) found = local;

            if (found == null)
            {
                ClearTarget();
            }
            else
            {
                // Hitting the local character records the hit time, and the glare source too when
                // _discMesh exists.
                if (found == Character.localCharacter)
                {
                    _lastLocalHitTime = Time.time;
                    if (_discMesh != null) { _glareSourcePos = _discMesh.position; _glareSourceValid = true; }
                }
                if (found != _victim) { _victim = found; _emotePlayed = false; }
                if (!_emotePlayed)
                {
                    if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                        PlayVictimEmote(found, _emoteName.Value);
                    _emotePlayed = true;
                }
                // Blind is sent on every call while a victim is found, not only on the first hit.
                SendBlind(found, _beamLinger.Value);
            }
        }

        // Test: direct sunlight really reaches the reflector. We take the sun from the game's own
        // DayNightManager, so the direction tracks the in-game time of day. Colliders named like
        // boundaries, walls, sky or blockers are ignored.
        bool SunReaches(Vector3 fromPos, out string reason)
        {
            // reason stays empty on success.
            reason = "";
            DayNightManager dn = DayNightManager.instance;
            // Without a sun object the test passes, so the spot is not blocked.
            if (dn == null || dn.sun == null) return true; // no sun found - don't block
            // A light shines along its forward, so -forward points at the sun. A y of 0.1 is about
            // 5.7° above the horizon.
            Vector3 toSun = -dn.sun.transform.forward;
            if (toSun.y <= 0.1f) { reason = $"sun below horizon (toSun.y={toSun.y:0.00})"; return false; }

            // Ray from the reflector over its shoulder at the sun.
            Vector3 origin = fromPos + Vector3.up * 0.4f;
            // A 60 m ray toward the sun. Any remaining hit within that range counts as shade.
            RaycastHit[] all = Physics.RaycastAll(origin, toSun, 60f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            RaycastHit scene = default;
            float best = float.MaxValue;
            foreach (RaycastHit h in all)
            {
                // Matching is done on the lowercased collider name, by substring.
                string n = h.collider.name.ToLowerInvariant();
                if (n.Contains("edge") || n.Contains("bound") || n.Contains("wall") ||
                    n.Contains("sky") || n.Contains("dome") || n.Contains("blocker") ||
                    n.Contains("limit")) continue;
                if (h.distance < best) { best = h.distance; scene = h; }
            }
            // The reason names the nearest blocker.
            if (best < float.MaxValue)
            {
                reason = "shadowed by " + scene.collider.name;
                return false;
            }
            return true;
        }

        // Does the ray land on a mirror? Check the likely mirror components, then the name.
        static bool IsMirrorSurface(Collider col)
        {
            // The three component types are searched up the parent chain, but the name test looks
            // only at the collider's own object.
            if (col == null) return false;
            if (col.GetComponentInParent<Mirror>() != null) return true;
            if (col.GetComponentInParent<MirrorReflection>() != null) return true;
            if (col.GetComponentInParent<AirportPhotoboothKiosk>() != null) return true;
            string n = col.name.ToLowerInvariant();
            return n.Contains("mirror") || n.Contains("photo") || n.Contains("reflect");
        }

        // World-space spot: cone light hugging the surface + optional sprite lying on it.
        void ShowSpot(Vector3 point, Vector3 normal, float size)
        {
            // Makes sure both the light and the sprite exist.
            EnsureSpot();
            // Light off (or the lights flicker stage off) kills the spot light here.
            if (!_useLight.Value || !GlowLightsOn)
            {
                if (_spotLightGo != null && _spotLightGo.activeSelf) _spotLightGo.SetActive(false);
                _spotLitSmooth = 0f;
            }
            else
            {
                // The light is lifted at least 0.15 m off the surface. Example: size 1 with factor
                // 0.5 gives 0.5.
                float lift = Mathf.Max(0.15f, size * _heightFactor.Value);
                _spotLightGo.transform.position = point + normal * lift;
                _spotLightGo.transform.rotation = Quaternion.LookRotation(-normal);
                // Cover roughly the disc footprint: aim/edge angle = 2*atan(size/2 / lift)
                _spotLight.spotAngle = (2f * Mathf.Atan2(size * 0.5f, lift)) * Mathf.Rad2Deg;
                // The range reaches down to the surface plus the extra reach, at least 0.05.
                _spotLight.range = lift + Mathf.Max(0.05f, _lightReach.Value);
                // Brighter for bigger spots, smoothed per frame.
                float target = _spotGlow.Value * (1f + size * 0.25f);
                // After HideSpot or a light-off frame resets it to 0, the first lit frame jumps
                // straight to the target, and later frames ease toward it at rate 8.
                _spotLitSmooth = _spotLitSmooth > 0f
                    ? Mathf.Lerp(_spotLitSmooth, target, 1f - Mathf.Exp(-8f * Time.deltaTime))
                    : target;
                _spotLight.intensity = _spotLitSmooth;
                if (!_spotLightGo.activeSelf) _spotLightGo.SetActive(true);
            }

            if (_showSprite.Value)
            {
                // The 6 cm offset keeps the sprite above the surface so the two do not z-fight.
                _spotQuad.transform.position = point + normal * 0.06f;
                // A quad shows its -Z side, so forward is turned into the surface.
                _spotQuad.transform.rotation = Quaternion.FromToRotation(Vector3.forward, -normal);
                // The quad primitive is 1 unit square, so this scale makes it size metres wide.
                _spotQuad.transform.localScale = new Vector3(size, size, 1f);
                MeshRenderer mr = _spotQuad.GetComponent<MeshRenderer>();
                if (!_spotQuad.activeSelf) _spotQuad.SetActive(true);
                // Throttled diagnostics: size, camera distance, visibility, shader and renderQueue.
                if (Time.time - _spotDbgAt > 2f)
                {
                    _spotDbgAt = Time.time;
                    Camera cam = Camera.main;
                    float dist = cam != null ? Vector3.Distance(cam.transform.position, point) : -1f;
                    Log.LogInfo($"[SPOT] размер={size:0.00}м дист={dist:0.0}м виден={mr.isVisible} " +
                              $"шейдер={mr.material.shader.name} queue={mr.material.renderQueue}");
                }
            }
            else if (_spotQuad != null && _spotQuad.activeSelf) _spotQuad.SetActive(false);
        }

        void HideSpot()
        {
            // Resetting the smoothed intensity makes the next ShowSpot snap to full brightness.
            if (_spotLightGo != null && _spotLightGo.activeSelf) _spotLightGo.SetActive(false);
            _spotLitSmooth = 0f;
            if (_spotQuad != null && _spotQuad.activeSelf) _spotQuad.SetActive(false);
        }

        void EnsureSpot()
        {
            // The light and the sprite are each created independently if missing.
            if (_spotLightGo == null)
            {
                _spotLightGo = new GameObject("SunSpotLight");
                _spotLight = _spotLightGo.AddComponent<Light>();
                _spotLight.type = LightType.Spot;
                _spotLight.color = new Color(1f, 0.95f, 0.7f);
                _spotLight.shadows = LightShadows.None;
                // The spot light skips objects on MirrorLayer.
                _spotLight.cullingMask = ~(1 << MirrorLayer);
                _spotLightGo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_spotLightGo);
            }
            if (_spotQuad == null)
            {
                _spotQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _spotQuad.name = "SunSpotSprite";
                Collider c = _spotQuad.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.Destroy(c);
                MeshRenderer mr = _spotQuad.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                // Additive overlay disc.
                Material mat = MakeAdditiveSpotMaterial();
                mr.material = mat;

                // Multiply ring child: darkens a band around the disc into a visible outline.
                if (_ringStrength.Value > 0.01f)
                {
                    // The ring exists only if the strength was above 0.01 when the sprite was
                    // first built. Later changes do not add or remove it, because this block runs
                    // only once.
                    GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    ring.name = "SunSpotRing";
                    Collider c2 = ring.GetComponent<Collider>();
                    if (c2 != null) UnityEngine.Object.Destroy(c2);
                    MeshRenderer rmr = ring.GetComponent<MeshRenderer>();
                    rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rmr.receiveShadows = false;
                    rmr.material = MakeMultiplyRingMaterial();
                    ring.transform.SetParent(_spotQuad.transform, false);
                    // Larger than the disc, just in front of it.
                    ring.transform.localScale = new Vector3(1.7f, 1.7f, 1f);
                    // Being a child scaled 1.7, the ring tracks the spot's size.
                    ring.transform.localPosition = new Vector3(0f, 0f, -0.001f);
                }

                _spotQuad.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_spotQuad);
            }
        }

        // Procedural multiply ring texture: white, with a darker band near the rim.
        Texture2D RingTex()
        {
            // Cached after the first build, so the ring strength is baked in at that moment.
            if (_ringTex != null) return _ringTex;
            const int size = 128;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            float k = Mathf.Clamp01(_ringStrength.Value);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Normalised coordinates from -1 to 1, centred on the texture, so r reaches 1
                    // at the middle of each edge.
                    float nx = (x - size / 2f) / (size / 2f);
                    float ny = (y - size / 2f) / (size / 2f);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // ring band centered ~0.72, narrow; value: 1 = no dim, lower = darker ring
                    float band = Mathf.InverseLerp(0.55f, 0.92f, r);
                    // The band runs over r 0.55..0.92, and the sine peaks at r ≈ 0.735. Example:
                    // strength 0.5 gives v = 0.5 at the peak. Outside the band v = 1, which leaves
                    // the scene unchanged under multiply.
                    float ring = band <= 0f || band >= 1f ? 0f : Mathf.Sin(band * Mathf.PI);
                    float v = 1f - k * ring;
                    px[y * size + x] = new Color(v, v, v, 1f);
                }
            t.SetPixels(px);
            // Uploads the pixels without mipmaps.
            t.Apply(false, false);
            t.filterMode = FilterMode.Bilinear;
            _ringTex = t;
            return t;
        }

        // Ring quad: multiplies what is behind it by the ring texture.
        Material MakeMultiplyRingMaterial()
        {
            // Tries URP Unlit first, then Sprites/Default.
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            Material m = new Material(sh) { name = "SunSpotRingMat" };
            // In URP a _Surface of 1 means transparent. With SrcBlend DstColor and DstBlend Zero,
            // the output is source times destination, a multiply. Queue 3099 is in the transparent
            // range. The texture is set both as _BaseMap and as the main texture so either shader
            // picks it up.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.DstColor);   // multiply
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            m.SetFloat("_AlphaClip", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3099;
            m.SetTexture("_BaseMap", RingTex());
            m.mainTexture = RingTex();
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        // Soft-edged white disc.
        static Texture2D SpotTex()
        {
            // A static cache, built once and then reused.
            if (_spotTex != null) return _spotTex;
            const int size = 128;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - size / 2f) / (size / 2f);
                    float ny = (y - size / 2f) / (size / 2f);
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha is 1 inside r 0.86 and fades to 0 by r 0.94. Example: r 0.90 gives
                    // InverseLerp 0.5, smoothstep 0.5, alpha 0.5. The corners are fully
                    // transparent.
                    float v = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 0.94f, r));
                    px[y * size + x] = new Color(1f, 1f, 1f, v);
                }
            t.SetPixels(px);
            t.Apply(false, false);
            t.filterMode = FilterMode.Bilinear;
            _spotTex = t;
            return t;
        }
    }
}
