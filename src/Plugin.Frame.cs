/*
 * Runs the plugin's per-frame work across three Unity callbacks. Update handles a one-shot prefab
 * dump, optional self-profiling, debug keys and a fixed sequence of subsystem ticks, then eases
 * `_glareAlpha`. LateUpdate reads the mouse and use key to decide whether the mirror is active,
 * shows or hides the spot and signal, and ticks the blind timers. OnGUI draws the screen flare at
 * `_glareAlpha`, centred on `_glareSourcePos` when it is valid. ReskinAllBinoculars picks the
 * nearest active "Frisbee" root object as `_cloneGo`, and OnCamPreCull shifts that object toward
 * the camera while the local player holds it.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SunMirror;

public partial class Plugin
{
    private void Update()
    {
        MarkSelfModded();
        // `_prefabDumpAt` works as a one-shot real-time deadline: only a positive value arms it,
        // and it is compared with unscaled startup time, so pausing or time scaling does not delay
        // it.
        if (_prefabDumpAt > 0f && Time.realtimeSinceStartup >= _prefabDumpAt)
        {
            // The timer is disarmed before the dump runs, so a dump that throws is not retried on
            // every later frame.
            _prefabDumpAt = -1f;
            Log.LogWarning("[AUTO] Вывожу список префабов (Debug/PrefabDumpSecondsAfterStart).");
            // A failing dump only logs a warning, and the rest of Update still runs this frame.
            try
            {
                DumpPrefabs();
            }
            catch (Exception e)
            {
                Log.LogWarning("[AUTO] Дамп упал: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // When debug keys are on, this frame's unscaled delta and a frame count are added up for
        // an FPS figure, and a timestamp is taken to measure this method's own cost.
        bool profile = _debugKeys.Value;
        long startTicks = 0L;
        if (profile)
        {
            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
            startTicks = Stopwatch.GetTimestamp();
        }

        var kb = Keyboard.current;
        // Only the debug keys need a keyboard device.
        if (kb != null && _debugKeys.Value) HandleDebugKeys(kb);

        // These ticks run in this order every frame. UpdateTestRig can refresh `_lastLocalHitTime`
        // before the glare target below reads it.
        UpdateTestRig();
        UpdateReflectionProbe();
        UpdateRealMirror();
        ApplyDiscTilt();
        EnsureNetReceivers();
        ReskinAllBinoculars();
        SyncReskins();

        float view = ViewFactor();
        // Glare is wanted only within 0.15 s of the last local hit. For example, strength 0.8 and
        // view factor 0.5 with a hit 0.1 s ago give a target of 0.4; a hit 0.2 s ago gives 0.
        float target = Time.time - _lastLocalHitTime < 0.15f ? Mathf.Clamp01(_glareStrength.Value) * view : 0f;
        // Alpha rises at 9 per second and falls at 7 per second: from 0 it reaches 0.4 in about
        // 0.044 s, then drops back to 0 in about 0.057 s.
        _glareAlpha = Mathf.MoveTowards(_glareAlpha, target, Time.deltaTime * (target > _glareAlpha ? 9f : 7f));

        // Stopwatch ticks become milliseconds through ×1000/Frequency. With a 10,000,000 Hz clock,
        // 25,000 ticks add 2.5 ms to `_selfMs`.
        if (profile)
            _selfMs += (Stopwatch.GetTimestamp() - startTicks) * 1000f / Stopwatch.Frequency;
    }

    // Небо для зеркала — процедурное, без текстур из игры.
    internal Texture2D GetFakeReflectionTex()
    {
        // The texture is built on the first call only and then reused from `_reflTex`.
        if (_reflTex != null) return _reflTex;

        int w = 128, h = 128;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var skyTop = new Color(0.55f, 0.74f, 0.96f);
        var skyHorizon = new Color(0.97f, 0.99f, 1f);
        var groundHorizon = new Color(0.52f, 0.53f, 0.58f);
        var groundBottom = new Color(0.24f, 0.25f, 0.3f);

        for (int y = 0; y < h; y++)
        {
            // Dividing by h−1 makes the bottom row exactly 0 and the top row exactly 1, with the
            // horizon near v = 0.52.
            float v = (float)y / (h - 1);
            // InverseLerp clamps, so the sky colour is flat below v = 0.52 and the ground colour
            // is flat above it.
            Color sky = Color.Lerp(skyHorizon, skyTop, Mathf.InverseLerp(0.52f, 1f, v));
            Color ground = Color.Lerp(groundBottom, groundHorizon, Mathf.InverseLerp(0f, 0.52f, v));
            // Ground fades into sky between v = 0.45 and 0.59. At v = 0.52, InverseLerp gives 0.5
            // and SmoothStep keeps it at 0.5, so the two colours mix evenly there.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.59f, v));
            Color baseColor = Color.Lerp(ground, sky, blend);
            for (int x = 0; x < w; x++)
            {
                float u = (float)x / (w - 1);
                float du = u - 0.34f;
                float dv = v - 0.72f;
                // The sun is a Gaussian centred at u = 0.34, v = 0.72. It is wider than tall
                // because 26 < 90: at du = 0.2 it is exp(−1.04) ≈ 0.35, and at dv = 0.2 it is
                // exp(−3.6) ≈ 0.03.
                float sun = Mathf.Exp(-(du * du * 26f + dv * dv * 90f));
                // Below the horizon only, a vertical streak under the sun's column reflects it.
                // The streak peaks at 0.45 at the horizon and decays with depth, to about 0.09 at
                // v = 0.29.
                float sunPath = v < 0.52f ? Mathf.Exp(-du * du * 90f) * Mathf.Exp(-(0.52f - v) * 7f) * 0.45f : 0f;
                // The two terms are summed and clamped, so where they overlap the pixel saturates
                // to white instead of overshooting.
                tex.SetPixel(x, y, Color.Lerp(baseColor, Color.white, Mathf.Clamp01(sun + sunPath)));
            }
        }
        tex.Apply();
        _reflTex = tex;
        return tex;
    }

    // Звезда на экране: яркое ядро и лучи крестом.
    internal Texture2D GetFlareTex()
    {
        // The flare texture is also built once and cached in `_flareTex`.
        if (_flareTex != null) return _flareTex;

        // Every pixel is white and only its alpha varies. Coordinates are normalised so the centre
        // is 0 and the edges are about ±1.
        int size = 256;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
        float half = size / 2f;
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x - half) / half;
                float dy = (y - half) / half;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // The core is a tight bright dot: about 0.25 at dist 0.1 and about 0.004 at dist
                // 0.2.
                float core = Mathf.Exp(-dist * dist * 140f);
                float angle = Mathf.Atan2(dy, dx);
                // |cos 2θ| peaks every 90°, so the power of 120 leaves four thin rays along the
                // axes. Shifting by π/4 gives the four diagonal rays, which are thinner (power
                // 160) and dimmer (0.65).
                float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 2f)), 120f)
                           + Mathf.Pow(Mathf.Abs(Mathf.Cos((angle - 0.7854f) * 2f)), 160f) * 0.65f;
                // The rays fade with distance from the centre: at dist 1 they are scaled by
                // exp(−1.6) ≈ 0.2.
                rays *= Mathf.Exp(-dist * 1.6f);
                float alpha = Mathf.Clamp01(core + rays);
                // Alpha fades to zero between dist 0.92 and 1, so the square's edges never show.
                // The corners, beyond dist 1, are fully transparent.
                alpha *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.92f, 1f, dist));
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(pixels);
        // The pixels are uploaded without generating mipmaps, and the texture stays CPU-readable.
        tex.Apply(false, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        _flareTex = tex;
        return tex;
    }

    /// <summary>
    /// Each binding uses wasPressedThisFrame, so holding a key fires its action once. Several
    /// actions can fire in the same frame, in the order listed.
    /// </summary>
    private void HandleDebugKeys(Keyboard kb)
    {
        if (kb[_selfTestKey.Value].wasPressedThisFrame) SelfRagdollTest();
        if (kb[_thirdPersonKey.Value].wasPressedThisFrame) ToggleThirdPerson();
        if (kb[_giveKey.Value].wasPressedThisFrame) GiveBinoculars();
        if (kb[Key.N].wasPressedThisFrame)
        {
            ScanShinyMaterials();
            DumpMouths();
            DumpSfx();
            // Clearing the flag lets LogEmotesOnce log again on each N press.
            _emotesLogged = false;
            LogEmotesOnce();
            ProbeNetwork();
        }
        if (kb[Key.U].wasPressedThisFrame) EmergencyUnstick();
        if (kb[Key.P].wasPressedThisFrame) DebugBoardFlight();
        if (kb[Key.M].wasPressedThisFrame) DebugNoon();
        if (kb[Key.F1].wasPressedThisFrame) DumpPrefabs();
        if (kb[Key.V].wasPressedThisFrame) DebugCycleGlow();
        if (kb[Key.Y].wasPressedThisFrame) DebugBotBlindsMe();
        if (kb[Key.F2].wasPressedThisFrame)
        {
            // The delay is clamped to zero or more, and the deadline is stored in game time, so it
            // follows time scaling.
            _selfBlindAt = Time.time + Mathf.Max(0f, _selfBlindDelay.Value);
            Log.LogWarning($"[F2] Ослеплю тебя через {_selfBlindDelay.Value:0.0} с — лезь на скалу.");
        }
        if (kb[Key.Period].wasPressedThisFrame) AuditionSfx(true);
        if (kb[Key.Comma].wasPressedThisFrame) AuditionSfx(false);
        if (kb[Key.F11].wasPressedThisFrame) DebugSpawnBot();
        if (kb[Key.F12].wasPressedThisFrame) DebugKillVictim();
        if (kb[Key.F6].wasPressedThisFrame) DebugJoinTestRoom();
        if (kb[Key.F5].wasPressedThisFrame) DebugLobbyLink();
        if (kb[Key.F7].wasPressedThisFrame) DebugRoomHandshake();
        if (kb[Key.F4].wasPressedThisFrame) SetupTestBench();
        if (kb[Key.F3].wasPressedThisFrame) DebugBlindNearest();

        // F10 raises the value by 0.05 and F9 lowers it, clamped to 0–1 and saved right away. If
        // both keys are pressed in the same frame, F10 wins.
        bool poseDown = kb[Key.F9].wasPressedThisFrame;
        bool poseUp = kb[Key.F10].wasPressedThisFrame;
        if (poseDown | poseUp)
        {
            _poseFreezeAt.Value = Mathf.Clamp01(_poseFreezeAt.Value + (poseUp ? 0.05f : -0.05f));
            Config.Save();
            Log.LogWarning($"PoseFreezeAt = {_poseFreezeAt.Value:0.00} (кадр клипа эмоута)");
        }

        if (kb[Key.O].wasPressedThisFrame || kb[Key.F8].wasPressedThisFrame
            || kb[Key.Numpad0].wasPressedThisFrame || kb[Key.Digit0].wasPressedThisFrame)
        {
            // The mode cycles 0→4 and wraps back to 0, and layerNames needs one entry per mode.
            // Modes 1 and 4 skip the screen flare in OnGUI, modes 2 and 4 hide the glint, and
            // modes 3 and up hide the spot.
            _debugLayer = (_debugLayer + 1) % 5;
            string[] layerNames =
            {
                "все слои включены",
                "БЕЗ экранной звезды",
                "БЕЗ блика на зеркале",
                "БЕЗ прожектора",
                "ВСЕ мои эффекты выключены"
            };
            Log.LogWarning($"[O] Режим {_debugLayer}: {layerNames[_debugLayer]}");
            if (_debugLayer >= 3) HideSpot();
        }

        if (kb[Key.K].wasPressedThisFrame) ToggleTestRig();
        if (kb[Key.L].wasPressedThisFrame)
        {
            // Toggling aim restarts the spot's climb from the feet. Switching aim off also
            // restores any blinds.
            _rigAiming = !_rigAiming;
            _rigAim = 0f;
            if (!_rigAiming) RestoreAllBlinds();
            Log.LogInfo($"Стенд наводит зайчика: {_rigAiming}");
        }
        if (kb[Key.J].wasPressedThisFrame)
        {
            _selfTarget.Value = !_selfTarget.Value;
            Config.Save();
            Log.LogInfo($"SelfTarget = {_selfTarget.Value} (луч бьёт в себя — тест без второго игрока)");
        }

        bool tiltDown = kb[Key.LeftBracket].wasPressedThisFrame || kb[Key.Minus].wasPressedThisFrame || kb[Key.Numpad4].wasPressedThisFrame;
        bool tiltUp = kb[Key.RightBracket].wasPressedThisFrame || kb[Key.Equals].wasPressedThisFrame || kb[Key.Numpad6].wasPressedThisFrame;
        if (tiltDown | tiltUp)
        {
            // The tilt changes in steps of 5 with no clamp here, and each change is saved at once.
            _discTilt.Value += tiltUp ? 5f : -5f;
            Config.Save();
            Log.LogInfo($"DiscTilt = {_discTilt.Value:0}");
        }
    }

    private void OnGUI()
    {
        // Nothing is drawn in third person, in flare-hiding debug modes, or while the glare is too
        // faint to see.
        if (_tpActive) return;
        if (_debugLayer == 1 || _debugLayer == 4) return;
        if (_glareAlpha <= 0.01f) return;

        var prevColor = GUI.color;
        int sw = Screen.width, sh = Screen.height;
        float cx = sw * 0.5f;
        float cy = sh * 0.5f;
        var cam = Camera.main;
        // With a valid source, the flare is centred on its screen position. A point with z ≤ 0 is
        // behind the camera, so nothing is drawn.
        if (_glareSourceValid && cam != null)
        {
            Vector3 sp = cam.WorldToScreenPoint(_glareSourcePos);
            if (sp.z <= 0f)
            {
                GUI.color = prevColor;
                return;
            }
            cx = sp.x;
            // Screen points count y upward, but GUI rects count it downward. On a 1080-pixel-high
            // screen, sp.y = 800 becomes cy = 280.
            cy = sh - sp.y;
        }
        // The square is 1.6× the larger screen side, so the rays reach past the edges. A 1920×1080
        // screen gives a 3072-pixel square.
        float s = Mathf.Max(sw, sh) * 1.6f;
        var rect = new Rect(cx - s / 2f, cy - s / 2f, s, s);
        // GUI.color tints the white texture slightly warm and sets its opacity. The previous
        // colour is restored afterwards so later GUI drawing is not tinted.
        GUI.color = new Color(1f, 1f, 0.96f, Mathf.Clamp01(_glareAlpha));
        GUI.DrawTexture(rect, GetFlareTex(), ScaleMode.StretchToFill, true);
        GUI.DrawTexture(rect, GetFlareTex(), ScaleMode.StretchToFill, true);
        GUI.color = prevColor;
    }

    private void LateUpdate()
    {
        // Writing the time of day here, after the game's Update calls, pins the scene at noon
        // every frame.
        if (_freezeNoon.Value)
        {
            var dnm = DayNightManager.instance;
            if (dnm != null) dnm.timeOfDay = 12f;
        }

        var kb = Keyboard.current;
        var mouse = Mouse.current;
        bool lmb = mouse != null && mouse.leftButton.isPressed;
        // && binds tighter than ||: the mirror is active with the left button while holding the
        // mirror, or with the use key while holding either `_held` or the mirror.
        bool useHeld = (_held != null || _holdingMirror) && kb != null && kb[_useKey.Value].isPressed;
        bool active = _holdingMirror && lmb || useHeld;

        // Each latch flag logs only the first frame of a press and resets on release, so one log
        // line appears per press.
        if (lmb && !_lmbLogged)
        {
            _lmbLogged = true;
            Log.LogInfo($"LMB press: holdingMirror={_holdingMirror} active={active}");
        }
        if (!lmb) _lmbLogged = false;

        bool usePressed = kb != null && kb[_useKey.Value].isPressed;
        if (usePressed && !_useKeyLogged)
        {
            _useKeyLogged = true;
            Log.LogInfo($"{_useKey.Value} press: held={(_held != null ? _held.name : "НЕТ")} holdingMirror={_holdingMirror} active={active}");
        }
        if (!usePressed) _useKeyLogged = false;

        if (active)
        {
            UpdateSpot();
        }
        else
        {
            // The test stand's spot, placed in Update while it aims, stays up.
            if (_testRig == null || !_rigAiming) HideSpot();
            // While the bot-blinds-me debug mode is on, the current target is kept.
            if (!_botBlindsMe) ClearTarget();
            // Clearing `_spotHasPos` keeps the signal below from using last frame's spot.
            _spotHasPos = false;
        }

        var local = Character.localCharacter;
        bool selfDemo = Time.time < _selfDemoUntil && local != null;
        // The signal shows while the mirror is active and a spot was found, or during a timed
        // self-demo. The demo passes no spot position.
        bool signal = (active && local != null && _spotHasPos) | selfDemo;
        if (signal && local != null)
        {
            Vector3? spot = (!_spotHasPos || selfDemo) ? null : _spotPos;
            ShowSignal(local, spot);
            // During a self-demo, refreshing the hit time keeps Update's glare target up.
            if (selfDemo) _lastLocalHitTime = Time.time;
        }
        else
        {
            HideSignal();
        }

        // These ticks run every frame whether or not the signal is shown.
        SetMirrorFlash(signal);
        TickSelfBlindTimer(local);
        TickAutoBlind(local);
        TickBotBlindsMe(local);
        UpdateThirdPerson(local);
        LowerViewmodel();
        TickBlind();
    }

    private void LowerViewmodel()
    {
    }

    private void OnCamPreCull(Camera cam)
    {
        // Only the main camera is handled, and the frame-count guard limits the work to one pass
        // per frame even if the callback fires more than once.
        if (cam == null || cam != Camera.main) return;
        if (_lastShiftFrame == Time.frameCount) return;
        _lastShiftFrame = Time.frameCount;

        // A locked look overrides the camera rotation just before culling.
        if (_lockLook) cam.transform.rotation = _lockedRot;
        if (_cloneGo == null) return;

        ApplyDiscTilt();
        // Only the clone in the local player's hands is shifted: the game puts a held item back
        // every frame, while one lying in the world would sink a little further each frame.
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.currentItem == null || me.data.currentItem.gameObject != _cloneGo) return;
        var ct = cam.transform;
        // The shift moves down along the camera's up axis and along its forward axis. It is
        // skipped when both amounts are near zero (length under 1e-4).
        Vector3 shift = -ct.up * _viewLowerY.Value + ct.forward * _viewFwd.Value;
        if (shift.sqrMagnitude < 1e-08f) return;

        // The hands move with the clone so they stay attached to it.
        _cloneGo.transform.position += shift;
        if (_handL != null) _handL.position += shift;
        if (_handR != null) _handR.position += shift;
    }

    internal bool DebugLayerHidesGlint => _debugLayer == 2 || _debugLayer == 4;

    internal Camera ActiveCamera()
    {
        // The third-person camera is used only while it is active and exists; otherwise
        // Camera.main is returned, which may be null.
        if (!_tpActive || _tpCam == null) return Camera.main;
        return _tpCam;
    }

    private void ToggleTestRig()
    {
        // A second press removes the rig and restores any blinds it caused.
        if (_testRig != null)
        {
            Destroy(_testRig);
            _testRig = null;
            RestoreAllBlinds();
            Log.LogInfo("Тестовый стенд убран.");
            return;
        }

        var local = Character.localCharacter;
        var cam = Camera.main;
        if (local == null || cam == null)
        {
            Log.LogWarning("Стенд: нет игрока или камеры.");
            return;
        }

        // Unity's cylinder primitive is 1 wide and 2 tall, so this scale makes a disc 0.6 across
        // and 0.04 thick, 4 units in front of the camera. Its collider is removed.
        _testRig = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        _testRig.name = "SunMirrorTestRig";
        var col = _testRig.GetComponent<Collider>();
        if (col != null) Destroy(col);
        _testRig.transform.position = cam.transform.position + cam.transform.forward * 4f;
        _testRig.transform.localScale = new Vector3(0.6f, 0.02f, 0.6f);
        var rend = _testRig.GetComponent<Renderer>();
        // The URP Lit shader is tried first, then Standard. If neither is found, the primitive
        // keeps its default material.
        var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (sh != null) rend.material = new Material(sh) { color = new Color(0.55f, 0.58f, 0.62f) };
        // The rig persists across scene loads until it is toggled off.
        DontDestroyOnLoad(_testRig);
        Log.LogInfo("Тестовый стенд поставлен: отойди и посмотри на него — он светит тебе в глаза.");
    }

    private void UpdateTestRig()
    {
        if (_testRig == null) return;
        var local = Character.localCharacter;
        if (local == null) return;

        var cam = Camera.main;
        // Without a main camera, the eye is taken as 1.4 units above the character's origin.
        Vector3 eye = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.4f;
        Vector3 toEye = eye - _testRig.transform.position;
        // Rotation is skipped when the eye sits on the rig, because the direction would be
        // undefined.
        if (toEye.sqrMagnitude > 1e-06f)
            _testRig.transform.rotation = Quaternion.FromToRotation(Vector3.up, toEye.normalized);

        // The rig becomes the flare's source for OnGUI even while it is not aiming.
        _glareSourcePos = _testRig.transform.position;
        _glareSourceValid = true;

        if (!_rigAiming)
        {
            _rigAim = 0f;
            HideSpot();
            return;
        }

        // `_rigAim` climbs from 0 to 1 over `_rigAimTime` seconds, with a minimum of 0.1 s. At 2 s
        // the spot rises 1.55 units from the feet to the head in 2 s.
        _rigAim = Mathf.MoveTowards(_rigAim, 1f, Time.deltaTime / Mathf.Max(0.1f, _rigAimTime.Value));
        Vector3 feet = local.transform.position;
        Vector3 head = feet + Vector3.up * 1.55f;
        Vector3 spot = Vector3.Lerp(feet, head, _rigAim);
        Vector3 toRig = (_testRig.transform.position - spot).normalized;
        if (_rigAim < 1f)
        {
            if (_debugLayer < 3)
            {
                // The spot is pulled 0.25 units toward the rig so it sits in front of the body. It
                // is shown only in debug modes 0–2.
                ShowSpot(spot + toRig * 0.25f, toRig, 0.7f);
                return;
            }
            HideSpot();
            return;
        }

        // Once the spot reaches the head, it is hidden and a blind is sent every frame, and the
        // hit time is refreshed so the screen glare stays up.
        HideSpot();
        SendBlind(local, _blindHoldSeconds.Value);
        _lastLocalHitTime = Time.time;
    }

    private void GiveBinoculars()
    {
        var local = Character.localCharacter;
        if (local == null)
        {
            Log.LogWarning("GiveBinoculars: localCharacter == null");
            return;
        }

        LogItemsOnce();
        string[] names = { "Frisbee" };
        var items = local.refs != null ? local.refs.items : null;
        if (items == null)
        {
            Log.LogWarning("GiveBinoculars: refs.items == null");
            return;
        }

        // Names are tried in order. A throwing spawn is logged and the next name is tried, the
        // first success returns, and the final warning appears only if every name fails.
        foreach (var name in names)
        {
            try
            {
                items.SpawnItemInHand(name);
                Log.LogInfo("GiveBinoculars: SpawnItemInHand(\"" + name + "\") вызван без ошибки.");
            }
            catch (Exception e)
            {
                Log.LogWarning("GiveBinoculars: '" + name + "' -> " + e.GetType().Name + ": " + e.Message);
                continue;
            }
            return;
        }
        Log.LogWarning("GiveBinoculars: ни одно имя не подошло — смотри список предметов в логе выше.");
    }

    private void LogItemsOnce()
    {
        // The flag is set before the scan, so a failing scan is not repeated.
        if (_itemsLogged) return;
        _itemsLogged = true;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only scene
            // instances.
            var all = Resources.FindObjectsOfTypeAll<Item>();
            Log.LogInfo($"=== SunMirror: найдено предметов (Item) = {all.Length} ===");
            foreach (var item in all)
            {
                if (item == null) continue;
                Log.LogInfo($"  item name='{item.name}' id={item.itemID}");
            }
            Log.LogInfo("=== конец списка предметов ===");
        }
        catch (Exception e)
        {
            Log.LogWarning("LogItemsOnce: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private void ReskinAllBinoculars()
    {
        // The countdown throttles the scan to at most once per 0.5 s of game time.
        _cloneTimer -= Time.deltaTime;
        if (_cloneTimer > 0f) return;
        _cloneTimer = 0.5f;

        if (!_reskinEnabled.Value)
        {
            // With reskinning off, mirror state is cleared at once, so LateUpdate and OnCamPreCull
            // stop acting on the clone.
            _holdingMirror = false;
            _cloneGo = null;
            return;
        }

        var cam = Camera.main;
        GameObject best = null;
        float bestDist = float.MaxValue;
        int candidates = 0;
        // Only root objects in loaded scenes are scanned. The active one named "Frisbee…" nearest
        // the main camera wins; with no camera, the last one found wins.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded) continue;
            foreach (var go in scene.GetRootGameObjects())
            {
                if (go == null || !go.activeInHierarchy || !go.name.StartsWith("Frisbee")) continue;
                candidates++;
                if (cam == null)
                {
                    best = go;
                }
                else
                {
                    float d = Vector3.Distance(go.transform.position, cam.transform.position);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = go;
                    }
                }
            }
        }

        // When the selection changes, cached hand, mesh and pivot references are cleared so none
        // from the old object are reused. The hands are then found by lower-cased name, keeping
        // the first match.
        if (best != _cloneGo)
        {
            _handL = _handR = null;
            _discMesh = null;
            _tiltPivot = null;
            if (best != null)
            {
                foreach (var t in best.GetComponentsInChildren<Transform>(true))
                {
                    string n = t.name.ToLowerInvariant();
                    if (_handL == null && n == "hand_l") _handL = t;
                    if (_handR == null && n == "hand_r") _handR = t;
                }
            }
        }
        _cloneGo = best;

        if (_discMesh != null) EnsureBackPlate(_discMesh);
        ReplaceInventoryIcon();
        _holdingMirror = IsMirrorInHands();
        if (best != null) MakeCoverMirrored(best.transform);

        // A status line is logged at most every 3 s.
        if (Time.time - _lastHoldLog > 3f)
        {
            _lastHoldLog = Time.time;
            string heldDesc = best != null ? $"'{best.name}' d={bestDist:0.00}" : "нет";
            Log.LogInfo($"held: {heldDesc} (кандидатов: {candidates}) "
                + "handL=" + (_handL != null ? _handL.name : "NULL")
                + " handR=" + (_handR != null ? _handR.name : "NULL"));
        }
    }

    // Настоящее зеркало: отдельная камера рисует в текстуру, а диск показывает
    // её шейдером GD/Mirror.
    private bool TrySetupRealMirror(Renderer r)
    {
        // Returns false without creating anything when the feature is off or the shader is
        // missing.
        if (!_realMirrorOn.Value) return false;
        var sh = Shader.Find("GD/Mirror");
        if (sh == null) { Log.LogWarning("Шейдер GD/Mirror не найден."); return false; }
        _mirrorMat = new Material(sh);

        // The resolution is clamped to 32–512, so a setting of 1024 gives a 512×512 target with a
        // 16-bit depth buffer.
        int res = Mathf.Clamp(_realMirrorRes.Value, 32, 512);
        _mirrorRT = new RenderTexture(res, res, 16) { name = "SunMirrorRT", filterMode = FilterMode.Bilinear, useMipMap = false, antiAliasing = 1 };

        // The render texture is bound to whichever of the two texture properties the shader
        // declares.
        if (_mirrorMat.HasProperty("_MainTex")) _mirrorMat.SetTexture("_MainTex", _mirrorRT);
        if (_mirrorMat.HasProperty("_TextureSample0")) _mirrorMat.SetTexture("_TextureSample0", _mirrorRT);

        var go = new GameObject("SunMirrorCam");
        DontDestroyOnLoad(go);
        _mirrorCam = go.AddComponent<Camera>();
        _mirrorCam.targetTexture = _mirrorRT;
        _mirrorCam.enabled = false; // рисуем вручную, когда надо
        // Renders every layer but the plugin's own.
        _mirrorCam.cullingMask = ~(1 << MirrorLayer);
        // A 90° view with a 45-unit far plane limits what the reflection camera renders.
        _mirrorCam.fieldOfView = 90f;
        _mirrorCam.nearClipPlane = 0.05f;
        _mirrorCam.farClipPlane = 45f;
        _mirrorCam.allowHDR = false;
        _mirrorCam.allowMSAA = false;
        _mirrorCam.useOcclusionCulling = true;

        // Только первый слот.
        int nSlots = r.sharedMaterials.Length;
        // With several slots, the materials array is copied, slot 0 is replaced and the array is
        // assigned back; changing the copy alone would not affect the renderer.
        if (nSlots > 1)
        {
            var mats = r.materials;
            mats[0] = _mirrorMat;
            r.materials = mats;
            Log.LogInfo($"Зеркало только на первом слоте из {nSlots}.");
        }
        else r.material = _mirrorMat;
        Log.LogInfo($"Настоящее зеркало включено: GD/Mirror, RT {res}x{res}, слотов материала={nSlots}.");
        return true;
    }
}
