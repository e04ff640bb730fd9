/*
 * Drives a handheld sun-reflection effect: each update casts a ray from the main camera, keeps a
 * smoothed light spot and additive sprite where it lands, and picks the character hit by the ray
 * or by its bounce off a mirror-like surface. UpdateSpot is the entry point. It uses
 * RaycastIgnoringHeld, IsMirrorSurface and SunReaches to decide whether the spot shows, then
 * ShowSpot or HideSpot, which build their objects lazily through EnsureSpot and cached procedural
 * textures. A chosen target gets one emote per target change and a SendBlind call every frame,
 * with _victim and _emotePlayed carrying that state between frames. Other helpers swap face
 * textures with a backup list for later restore, push the target's rigidbody, and pulse a glint,
 * held-item emission and a signal quad at the hand.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Recomputes scale and colour from Time.time on each call, so it must be called every
        /// frame while on for the pulse to animate. Turning off only disallows the billboard and
        /// sets emission to black, leaving the glint at its last scale.
        /// </summary>
        private void SetMirrorFlash(bool on)
        {
            if (_glintTf != null)
            {
                Billboard bb = _glintTf.GetComponent<Billboard>();
                if (bb != null) bb.allowed = on;
                if (on)
                {
                    // The glint oscillates at _flashPulseSpeed + 2 rad/s, a different rate from
                    // the emission below. Example: pulse 0.2 and speed 3 give sin(5t), so the
                    // scale swings between 0.8 and 1.2 times _glintFlashMul times the base scale.
                    float pulse = 1f + _flashPulse.Value * Mathf.Sin(Time.time * (_flashPulseSpeed.Value + 2f));
                    _glintTf.localScale = _glintBaseScale * (_glintFlashMul.Value * pulse);
                }
            }
            if (_heldMats == null) return;
            // Depth is clamped to 0..1 and osc then ranges from 1 - 2·depth up to 1. Example:
            // depth 0.3 gives osc between 0.4 and 1.0, centred on 0.7, at _flashPulseSpeed rad/s.
            float depth = Mathf.Clamp01(_flashPulse.Value);
            float osc = (1f - depth) + depth * Mathf.Sin(Time.time * _flashPulseSpeed.Value);
            Color c = on ? new Color(1f, 0.95f, 0.8f) * (_flashEmission.Value * osc) : Color.black;
            foreach (Material m in _heldMats)
            {
                if (m == null) continue;
                // Materials without an emission colour are skipped. The _EMISSION keyword is
                // enabled when turning on but never disabled here, so the off state depends on the
                // black colour alone.
                if (!m.HasProperty("_EmissionColor")) continue;
                if (on) m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c);
            }
        }

        /// <summary>
        /// Places the signal quad at the right hand, turned away from the viewer, and grows it with
        /// distance so it stays readable from far away.
        /// </summary>
        private void ShowSignal(Character me)
        {
            EnsureSignal();
            Camera cam = Camera.main;
            Vector3 pos = HandAnchor(me);
            _signal.transform.position = pos;
            // Prefers ActiveCamera(), then Camera.main. With neither, it uses a point one unit
            // behind the hand, so pos - eye equals Vector3.forward and LookRotation still gets a
            // non-zero direction.
            Camera viewer = ActiveCamera();
            Vector3 eye = viewer != null ? viewer.transform.position : (cam != null ? cam.transform.position : pos - Vector3.forward);
            _signal.transform.rotation = Quaternion.LookRotation(pos - eye);
            // pulse runs from 0.4 to 1.0 at 12 rad/s and drives both the quad scale and the light,
            // so the light intensity swings between 4.8 and 12.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 12f);
            float dist = Vector3.Distance(pos, eye);
            // Example: distance 20 with _signalGrow 0.05 gives 0.6 + 1.0 = 1.6, which is then held
            // between 0.6 and _signalMax before the pulse is applied.
            float size = Mathf.Clamp(0.6f + dist * _signalGrow.Value, 0.6f, _signalMax.Value);
            _signal.transform.localScale = Vector3.one * (size * pulse);
            if (_signalLight != null) _signalLight.intensity = 12f * pulse;
            if (!_signal.activeSelf) _signal.SetActive(true);
        }

        /// <summary>
        /// Any exception from the body-part lookup, or a missing hand, falls back to the
        /// character's centre, so callers always receive a position.
        /// </summary>
        private static Vector3 HandAnchor(Character c)
        {
            try
            {
                Bodypart hand = c.GetBodypart(BodypartType.Hand_R);
                if (hand != null && hand.transform != null) return hand.transform.position;
            }
            catch (Exception) { }
            return c.Center;
        }

        private void HideSignal()
        {
            if (_signal != null && _signal.activeSelf) _signal.SetActive(false);
        }

        /// <summary>
        /// Builds the quad and its light once; later calls return at once. The collider is removed
        /// so the quad cannot block the default-layer raycasts used for aiming and the sun test.
        /// DontDestroyOnLoad keeps _signal valid across scene loads, and the quad starts inactive
        /// until ShowSignal enables it.
        /// </summary>
        private void EnsureSignal()
        {
            if (_signal != null) return;

            _signal = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _signal.name = "SunSignal";
            Collider c = _signal.GetComponent<Collider>();
            if (c != null) UnityEngine.Object.Destroy(c);
            MeshRenderer mr = _signal.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Falls back to the URP unlit shader when the sprite shader is not found.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            Material m = new Material(sh) { name = "SunSignalMat", mainTexture = CircleTex() };
            m.color = new Color(1f, 0.98f, 0.85f, 1f);
            mr.material = m;

            GameObject lg = new GameObject("SunSignalLight");
            lg.transform.SetParent(_signal.transform, false);
            _signalLight = lg.AddComponent<Light>();
            _signalLight.type = LightType.Point;
            _signalLight.color = new Color(1f, 0.97f, 0.8f);
            _signalLight.range = 8f;
            _signalLight.shadows = LightShadows.None;

            _signal.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_signal);
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the nearest one is found by hand, skipping
        /// colliders under the held clone or the local character. Returns false when no hit
        /// remains, and best is then left at its default value.
        /// </summary>
        private bool RaycastIgnoringHeld(Vector3 origin, Vector3 dir, float range, out RaycastHit best)
        {
            best = default(RaycastHit);
            Character me = Character.localCharacter;
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                Transform ht = h.collider.transform;
                if (_cloneGo != null && ht.IsChildOf(_cloneGo.transform)) continue;
                if (me != null && ht.IsChildOf(me.transform)) continue;
                if (h.distance < bestD) { bestD = h.distance; best = h; }
            }
            return bestD < float.MaxValue;
        }

        /// <summary>
        /// Forgetting the victim makes the next target count as new, so its emote plays again.
        /// </summary>
        private void ClearTarget()
        {
            _victim = null;
            _emotePlayed = false;
        }

        /// <summary>
        /// Runs once per frame in a fixed order: aim ray, mirror check, sun check, spot placement,
        /// target choice, one-time emote, then SendBlind. Each early exit hides the spot.
        /// </summary>
        private void UpdateSpot()
        {
            Character me = Character.localCharacter;
            Camera cam = Camera.main;
            if (me == null || cam == null) { HideSpot(); return; }
            Vector3 origin = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            RaycastHit hit;
            // On a miss _spotHasPos is cleared, so the next hit snaps the spot into place instead
            // of sliding it over from the old position.
            if (!RaycastIgnoringHeld(origin, dir, _range.Value, out hit)) { HideSpot(); ClearTarget(); _spotHasPos = false; return; }

            // Hitting a mirror-like surface skips the sunlight requirement below.
            bool armed = IsMirrorSurface(hit.collider);

            string sunReason;
            // The log is throttled to at most once per second while the sun is blocked.
            if (!armed && _requireSun.Value && !SunReaches(origin, out sunReason))
            {
                if (Time.time - _lastSunLog > 1.0f)
                {
                    Log.LogInfo("Spot off: no sunlight (" + sunReason + ").");
                    _lastSunLog = Time.time;
                }
                HideSpot(); ClearTarget(); _spotHasPos = false; return;
            }

            // The spot grows linearly with hit distance. Example: size 0.3 and spread 0.02 at 10 m
            // give 0.5.
            float size = _spotSize.Value + hit.distance * _spread.Value;
            if (!_spotHasPos) { _spotPos = hit.point; _spotHasPos = true; }
            else
            {
                // Exponential smoothing that does not depend on frame rate. Example: _smooth 10 at
                // a 0.016 s frame gives k ≈ 0.148, so the spot closes about 15% of the gap; at
                // 0.033 s k ≈ 0.28, which gives the same motion per second.
                float k = 1f - Mathf.Exp(-_smooth.Value * Time.deltaTime);
                _spotPos = Vector3.Lerp(_spotPos, hit.point, k);
            }
            // The spot is drawn at the smoothed position with this frame's normal, while targeting
            // below still uses the raw hit.
            ShowSpot(_spotPos, hit.normal, size);

            Character victim;
            if (armed)
            {
                // Reflects the camera direction about the surface normal and casts again from 5 cm
                // off the surface so the ray does not start inside the mirror. This second cast is
                // a plain Physics.Raycast, so it does not skip the held clone or the local
                // character, and VictimFromHit gets null where the direct path passes me.
                Vector3 outDir = Vector3.Reflect(dir, hit.normal).normalized;
                RaycastHit h2;
                victim = Physics.Raycast(hit.point + outDir * 0.05f, outDir, out h2, _range.Value) ? VictimFromHit(h2, null) : null;
            }
            else
            {
                victim = VictimFromHit(hit, me);
            }
            // With self-targeting on, the local character replaces any found victim, including
            // none.
            if (_selfTarget.Value && me != null) victim = me;
            if (victim == null) { ClearTarget(); return; }
            // When the local player is lit, the hit time is stored, and the disc mesh position
            // becomes the glare source only if _discMesh exists.
            if (victim == Character.localCharacter)
            {
                _lastLocalHitTime = Time.time;
                if (_discMesh != null) { _glareSourcePos = _discMesh.position; _glareSourceValid = true; }
            }

            // A change of target resets _emotePlayed, so the emote fires once per target. The flag
            // is set even when emotes are disabled or the name is empty, so the check is not
            // repeated every frame.
            if (victim != _victim) { _victim = victim; _emotePlayed = false; }
            if (!_emotePlayed)
            {
                if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
                    PlayVictimEmote(victim, _emoteName.Value);
                _emotePlayed = true;
            }
            // Sent on every frame the target stays lit, passing the configured linger time.
            SendBlind(victim, _beamLinger.Value);
        }

        /// <summary>
        /// Returns true when there is no day-night manager or sun, so the effect keeps working
        /// without them. The sun direction is the opposite of the light's forward. A y of 0.1 or
        /// less counts as below the horizon, which is an elevation of about 5.7°.
        /// </summary>
        private bool SunReaches(Vector3 fromPos, out string reason)
        {
            reason = "";
            DayNightManager dn = DayNightManager.instance;
            if (dn == null || dn.sun == null) return true;
            Vector3 toSun = -dn.sun.transform.forward;
            if (toSun.y <= 0.1f) { reason = "sun below horizon (toSun.y=" + toSun.y.ToString("0.00") + ")"; return false; }
            // Starts 0.4 m above the camera and looks 60 m toward the sun. Any hit whose name
            // lacks the listed boundary words counts as shadow, and the nearest such collider is
            // named in the reason.
            Vector3 o = fromPos + Vector3.up * 0.4f;
            RaycastHit[] hits = Physics.RaycastAll(o, toSun, 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            RaycastHit bestHit = default(RaycastHit);
            foreach (RaycastHit h in hits)
            {
                string n = h.collider.name.ToLowerInvariant();
                // Colliders whose lower-cased names contain any of these words are ignored as
                // blockers.
                if (n.Contains("edge") || n.Contains("bound") || n.Contains("wall") || n.Contains("sky") ||
                    n.Contains("dome") || n.Contains("blocker") || n.Contains("limit")) continue;
                if (h.distance < best) { best = h.distance; bestHit = h; }
            }
            if (best < float.MaxValue) { reason = "shadowed by " + bestHit.collider.name; return false; }
            return true;
        }

        /// <summary>
        /// A collider counts as a mirror if it or a parent has one of three components. Otherwise
        /// its lower-cased name is checked for the listed substrings.
        /// </summary>
        private static bool IsMirrorSurface(Collider col)
        {
            if (col == null) return false;
            if (col.GetComponentInParent<Mirror>() != null) return true;
            if (col.GetComponentInParent<MirrorReflection>() != null) return true;
            if (col.GetComponentInParent<AirportPhotoboothKiosk>() != null) return true;
            string n = col.name.ToLowerInvariant();
            return n.Contains("mirror") || n.Contains("photo") || n.Contains("reflect");
        }

        /// <summary>
        /// Places the spotlight above the point along the normal, with a cone whose footprint on
        /// the surface has a diameter of about size. Example: size 1 at height 0.5 gives
        /// 2·atan(0.5/0.5) = 90°. The range reaches just past the surface by _lightReach (at least
        /// 0.05), and intensity rises by 25% per metre of size.
        /// </summary>
        private void ShowSpot(Vector3 point, Vector3 normal, float size)
        {
            EnsureSpot();
            if (!_useLight.Value)
            {
                if (_spotLightGo != null && _spotLightGo.activeSelf) _spotLightGo.SetActive(false);
            }
            else
            {
                // Height is at least 0.15 m, so small spots still get a finite cone angle.
                float height = Mathf.Max(0.15f, size * _heightFactor.Value);
                _spotLightGo.transform.position = point + normal * height;
                _spotLightGo.transform.rotation = Quaternion.LookRotation(-normal);
                _spotLight.spotAngle = 2f * Mathf.Atan2(size * 0.5f, height) * Mathf.Rad2Deg;
                _spotLight.range = height + Mathf.Max(0.05f, _lightReach.Value);
                _spotLight.intensity = _spotGlow.Value * (1f + size * 0.25f);
                if (!_spotLightGo.activeSelf) _spotLightGo.SetActive(true);
            }

            if (_showSprite.Value)
            {
                // Lifted 6 cm along the normal so the sprite sits in front of the surface rather
                // than inside it.
                _spotQuad.transform.position = point + normal * 0.060f;
                // A Unity quad shows its local -Z side, so forward is turned into the surface.
                _spotQuad.transform.rotation = Quaternion.FromToRotation(Vector3.forward, -normal);
                _spotQuad.transform.localScale = new Vector3(size, size, 1f);
                MeshRenderer mr = _spotQuad.GetComponent<MeshRenderer>();
                if (!_spotQuad.activeSelf) _spotQuad.SetActive(true);

                // A diagnostic line is written at most every 2 seconds while the sprite shows.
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

        /// <summary>
        /// Only deactivates the visuals; the target state is cleared separately by the callers.
        /// </summary>
        private void HideSpot()
        {
            if (_spotLightGo != null && _spotLightGo.activeSelf) _spotLightGo.SetActive(false);
            if (_spotQuad != null && _spotQuad.activeSelf) _spotQuad.SetActive(false);
        }

        /// <summary>
        /// Each object is created only while its field is null, so calling this every frame is
        /// cheap. A culling mask of int.MaxValue sets every layer bit except bit 31.
        /// </summary>
        private void EnsureSpot()
        {
            if (_spotLightGo == null)
            {
                _spotLightGo = new GameObject("SunSpotLight");
                _spotLight = _spotLightGo.AddComponent<Light>();
                _spotLight.type = LightType.Spot;
                _spotLight.color = new Color(1f, 0.95f, 0.7f);
                _spotLight.shadows = LightShadows.None;
                // int.MaxValue covers layers 0 to 30.
                _spotLight.cullingMask = int.MaxValue;
                _spotLightGo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_spotLightGo);
            }
            if (_spotQuad == null)
            {
                _spotQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _spotQuad.name = "SunSpotSprite";
                Collider qc = _spotQuad.GetComponent<Collider>();
                if (qc != null) UnityEngine.Object.Destroy(qc);
                MeshRenderer mr = _spotQuad.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                Material qm = MakeAdditiveSpotMaterial();
                mr.material = qm;

                // The ring is added only if its strength exceeds 0.01 when the quad is first
                // built. Changing the setting later neither adds nor removes it, because the quad
                // is reused.
                if (_ringStrength.Value > 0.01f)
                {
                    GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    ring.name = "SunSpotRing";
                    Collider rc = ring.GetComponent<Collider>();
                    if (rc != null) UnityEngine.Object.Destroy(rc);
                    MeshRenderer rmr = ring.GetComponent<MeshRenderer>();
                    rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rmr.receiveShadows = false;
                    rmr.material = MakeMultiplyRingMaterial();
                    ring.transform.SetParent(_spotQuad.transform, false);
                    // The ring is 1.7× wider than the spot and, as a child, follows its position,
                    // rotation and scale. Its local -0.001 z offset moves it toward the quad's
                    // visible side.
                    ring.transform.localScale = new Vector3(1.7f, 1.7f, 1f);
                    ring.transform.localPosition = new Vector3(0f, 0f, -0.001f);
                }
                _spotQuad.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_spotQuad);
            }
        }

        /// <summary>
        /// Greyscale multiplier texture: 1 everywhere except a band between radius 0.55 and 0.92 of
        /// the half-width, where it drops by strength·sin(π·t). Example: strength 0.5 at r ≈ 0.735,
        /// the middle of the band, gives 0.5. The result is cached in _ringTex, so strength is read
        /// only on the first build.
        /// </summary>
        private Texture2D RingTex()
        {
            if (_ringTex != null) return _ringTex;
            int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[n * n];
            float strength = Mathf.Clamp01(_ringStrength.Value);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float cx = (x - n / 2f) / (n / 2f);
                    float cy = (y - n / 2f) / (n / 2f);
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    float rr = Mathf.InverseLerp(0.55f, 0.92f, r);
                    float band = (rr <= 0f || rr >= 1f) ? 0f : Mathf.Sin(rr * Mathf.PI);
                    float m = 1f - strength * band;
                    px[y * n + x] = new Color(m, m, m, 1f);
                }
            }
            t.SetPixels(px);
            t.Apply(false, false);
            t.filterMode = FilterMode.Bilinear;
            _ringTex = t;
            return t;
        }

        /// <summary>
        /// DstColor/Zero blending multiplies the scene by the texture, so white texels leave the
        /// scene unchanged and the band darkens it. Queue 3099 draws it just before the additive
        /// spot at 3100.
        /// </summary>
        private Material MakeMultiplyRingMaterial()
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            Material m = new Material(sh) { name = "SunSpotRingMat" };
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.DstColor);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            m.SetFloat("_AlphaClip", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3099;
            m.SetTexture("_BaseMap", RingTex());
            m.mainTexture = RingTex();
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        /// <summary>
        /// Alpha is 1 inside radius 0.86, fades smoothly to 0 by 0.94 and stays 0 in the corners.
        /// The texture is built once and cached in a static field.
        /// </summary>
        private static Texture2D SpotTex()
        {
            if (_spotTex != null) return _spotTex;
            int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float cx = (x - n / 2f) / (n / 2f);
                    float cy = (y - n / 2f) / (n / 2f);
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 0.94f, r));
                    px[y * n + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply(false, false);
            t.filterMode = FilterMode.Bilinear;
            _spotTex = t;
            return t;
        }

        /// <summary>
        /// The URP path makes a transparent material with additive blending, where _DstBlend 1 is
        /// BlendMode.One. Brightness is at least 0.2, with green and blue scaled to 0.95 and 0.8
        /// for a warm tint. The Sprites/Default fallback gets no blend setup, and a warning is
        /// logged.
        /// </summary>
        private Material MakeAdditiveSpotMaterial()
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh != null)
            {
                Material m = new Material(sh) { name = "SunSpotMat" };
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 2f);
                m.SetFloat("_ZWrite", 0f);
                // SrcAlpha/One blending adds the spot colour, shaped by its alpha, on top of the
                // scene.
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", 1f);
                m.SetFloat("_AlphaClip", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.renderQueue = 3100;
                m.SetTexture("_BaseMap", SpotTex());
                float bright = Mathf.Max(0.2f, _spriteBright.Value);
                m.SetColor("_BaseColor", new Color(bright, bright * 0.95f, bright * 0.8f, 1f));
                Log.LogInfo($"Зайчик: URP/Unlit, аддитивное смешивание, яркость {bright:0.00}.");
                return m;
            }
            Shader fb = Shader.Find("Sprites/Default");
            Material f = new Material(fb) { name = "SunSpotMat", mainTexture = SpotTex() };
            f.color = new Color(1f, 0.99f, 0.93f, 1f);
            f.renderQueue = 3100;
            Log.LogWarning("Зайчик: URP/Unlit не найден, откат на '" + (fb?.name ?? "НЕТ ШЕЙДЕРА") + "' (будет бледнее).");
            return f;
        }

        /// <summary>
        /// Radial alpha of (1 - d)²: 1 at the centre, 0.25 at half radius and 0 at or beyond the
        /// edge, including the corners.
        /// </summary>
        private static Texture2D CircleTex()
        {
            if (_circleTex != null) return _circleTex;
            int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float cx = (x - n / 2f) / (n / 2f);
                    float cy = (y - n / 2f) / (n / 2f);
                    float d = Mathf.Sqrt(cx * cx + cy * cy);
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            t.Apply();
            _circleTex = t;
            return t;
        }

        /// <summary>
        /// Looks up the emote through FindEmote and plays its anim state, or the raw name when
        /// there is no match. A warning appears only when nothing was found and the name lacks the
        /// A_Scout_Emote_ prefix. A throw from PlayEmote is logged, and _emoteState is set either
        /// way.
        /// </summary>
        private void PlayVictimEmote(Character victim, string wantedName)
        {
            CharacterAnimations anims = victim.refs?.animations;
            if (anims == null) return;

            EmoteWheelData data = FindEmote(wantedName);
            string state = (data != null && !string.IsNullOrEmpty(data.anim)) ? data.anim : wantedName;
            if (data == null && !state.StartsWith("A_Scout_Emote_"))
                Log.LogWarning("Эмоут '" + wantedName + "' не найден. В Emote/EmoteName нужен английский ключ " +
                    "(Defeat, Nono, Wave — список печатает клавиша N), а не локализованная подпись. Позы не будет.");
            try { anims.PlayEmote(state); }
            catch (Exception e) { Log.LogWarning("PlayEmote failed: " + e.Message); }
            _emoteState = state;
            Log.LogInfo($"Emote: состояние аниматора '{state}' (через PlayEmote, сетевой).");
        }

        /// <summary>
        /// Scans every loaded EmoteWheelData, including inactive assets. For each entry it tries
        /// the key first and then the localized text, both case-insensitive. Any exception during
        /// the scan yields null.
        /// </summary>
        private static EmoteWheelData FindEmote(string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return null;
            try
            {
                EmoteWheelData[] all = Resources.FindObjectsOfTypeAll<EmoteWheelData>();
                foreach (EmoteWheelData d in all)
                {
                    if (string.Equals(d.emoteName, wanted, StringComparison.OrdinalIgnoreCase)) return d;
                    string loc = SafeLocalize(d.emoteName);
                    if (!string.IsNullOrEmpty(loc) && string.Equals(loc, wanted, StringComparison.OrdinalIgnoreCase)) return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A localization failure becomes an empty string, which FindEmote treats as no match.
        /// </summary>
        private static string SafeLocalize(string key)
        {
            try { return LocalizedText.GetText(key, false); }
            catch { return ""; }
        }

        /// <summary>
        /// On each eye renderer, every one of the four texture slots the material has gets the new
        /// texture, and the old one is recorded first so RestoreFaceTextures can undo it.
        /// renderer.material gives that renderer its own material instance, so other characters are
        /// not affected. A null backup list means nothing is recorded.
        /// </summary>
        private void ApplyEyeTexture(CharacterCustomization cc, Texture tex,
            List<(Material mat, string prop, Texture old)> backup)
        {
            if (cc == null || cc.refs == null || cc.refs.EyeRenderers == null || tex == null) return;
            string[] props = { "_BaseTexture", "_BaseMap", "_MainTex", "_Texture1" };
            foreach (Renderer r in cc.refs.EyeRenderers)
            {
                if (r == null) continue;
                Material m = r.material;
                foreach (string p in props)
                {
                    if (!m.HasProperty(p)) continue;
                    backup?.Add((m, p, m.GetTexture(p)));
                    m.SetTexture(p, tex);
                }
            }
        }

        /// <summary>
        /// Needs a non-blank mouth setting and a matching texture. It then uses the same
        /// backup-then-set pattern as the eyes, with a different slot order.
        /// </summary>
        private void ApplyMouthTexture(CharacterCustomization cc,
            List<(Material mat, string prop, Texture old)> backup)
        {
            if (string.IsNullOrWhiteSpace(_blindMouth.Value)) return;
            Renderer mr = cc.refs?.mouthRenderer;
            if (mr == null) return;
            Texture tex = FindMouthTexture(_blindMouth.Value);
            if (tex == null) return;

            string[] props = { "_MainTex", "_BaseMap", "_BaseTexture", "_Texture1" };
            Material m = mr.material;
            foreach (string p in props)
            {
                if (!m.HasProperty(p)) continue;
                backup?.Add((m, p, m.GetTexture(p)));
                m.SetTexture(p, tex);
            }
        }

        /// <summary>
        /// Tries an exact case-insensitive name match over all options first and only then a
        /// substring match, so an exact match wins even when a substring match comes earlier in the
        /// list.
        /// </summary>
        private static Texture FindMouthTexture(string wanted)
        {
            CustomizationOption[] mouths = Singleton<Customization>.Instance?.mouths;
            if (mouths == null) return null;
            foreach (CustomizationOption m in mouths)
                if (m != null && string.Equals(m.name, wanted, StringComparison.OrdinalIgnoreCase)) return m.texture;
            foreach (CustomizationOption m in mouths)
                if (m != null && m.name.ToLowerInvariant().Contains(wanted.ToLowerInvariant())) return m.texture;
            Log.LogWarning("Рот '" + wanted + "' не найден. Нажми N — выведу список доступных.");
            return null;
        }

        /// <summary>
        /// Writes back each recorded texture, skipping destroyed materials, then clears the list so
        /// a second restore does nothing.
        /// </summary>
        private static void RestoreFaceTextures(List<(Material mat, string prop, Texture old)> backup)
        {
            foreach ((Material mat, string prop, Texture old) in backup)
                if (mat != null) mat.SetTexture(prop, old);
            backup.Clear();
        }

        /// <summary>
        /// Timed per victim through BlindState: each push schedules the next at least 0.1 s later
        /// and flips wobbleSide, so pushes alternate sides. nextWobbleAt advances before the
        /// rigidbody lookup, so a missing head or body still waits a full interval.
        /// </summary>
        private void Wobble(Character victim, BlindState st)
        {
            if (_wobbleForce.Value <= 0.01f || victim == null) return;
            if (Time.time < st.nextWobbleAt) return;
            st.nextWobbleAt = Time.time + Mathf.Max(0.1f, _wobbleEvery.Value);
            st.wobbleSide = -st.wobbleSide;
            try
            {
                Rigidbody head = victim.GetBodypartRig(BodypartType.Head);
                if (head == null) head = victim.GetBodypartRig(BodypartType.Body);
                if (head == null) return;
                Character me = Character.localCharacter;
                Vector3 toMe = me != null ? me.Center - victim.Center : Vector3.forward;
                toMe.y = 0f;
                // The push is horizontal and perpendicular to the line from the victim to the
                // local player. Example: toMe along +Z gives Cross(up, forward) = +X; with side +1
                // and the 0.25 lift, dir ≈ (0.97, 0.24, 0).
                Vector3 side = Vector3.Cross(Vector3.up, toMe.sqrMagnitude > 0.0001f ? toMe.normalized : Vector3.forward);
                Vector3 dir = (side * st.wobbleSide + Vector3.up * 0.25f).normalized;
                victim.AddForceToBodyPart(head, dir * _wobbleForce.Value, Vector3.zero);
            }
            catch (Exception e) { Log.LogWarning("Качание: " + e.Message); }
        }

        /// <summary>
        /// A single push on the body rigidbody. Up 0.7 plus a random offset of at most 0.5 keeps y
        /// at least 0.2 before normalising, so the push always has an upward part.
        /// </summary>
        private void ShakeOff(Character victim)
        {
            if (_shakeOffForce.Value <= 0.01f || victim == null) return;
            try
            {
                Rigidbody body = victim.GetBodypartRig(BodypartType.Body);
                if (body == null) return;
                Vector3 dir = (Vector3.up * 0.7f + UnityEngine.Random.insideUnitSphere * 0.5f).normalized;
                victim.AddForceToBodyPart(body, dir * _shakeOffForce.Value, Vector3.zero);
            }
            catch (Exception e) { Log.LogWarning("Встряс: " + e.Message); }
        }
    }
}
