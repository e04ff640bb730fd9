/*
 * Drives a hand-held mirror effect each frame. LateUpdate combines the mouse and the use key into
 * an "active" flag, then updates the light spot, the signal, the mirror flash and the blind timers
 * in a fixed order. ReskinAllBinoculars runs every half second and picks the nearest active root
 * object whose name starts with "Frisbee" as _cloneGo, caching its hand bones; OnCamPreCull and
 * UpdateRealMirror then act on that choice. OnGUI draws a star texture, built once in code, at the
 * projected glare source. _debugLayer (0 to 4) is cycled from HandleDebugKeys and is read by
 * OnGUI, the test rig and DebugLayerHidesGlint to turn single effects off.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Core;
using Photon.Pun;
using UnityEngine.SceneManagement;

namespace SunMirror {
public partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Built once and cached in _flareTex; later calls return the same texture.
    /// </summary>
    internal Texture2D GetFlareTex() {
        if (_flareTex != null) {
            return _flareTex;
        }

        int n = 256;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        
        // c is 128, so dx and dy run from -1 at one edge to about +1 at the other, and r is the
        // distance from the centre in those units.
        float c = n / 2f;
        var px = new Color[n * n];
        for (int y = 0; y < n; y++) {
            for (int x = 0; x < n; x++) {
                float dx = (x - c) / c, dy = (y - c) / c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // A tight central glow: r = 0 gives 1, and r = 0.1 already gives exp(-1.4), about
                // 0.25.
                float core = Mathf.Exp(-r * r * 140f);
                float ang = Mathf.Atan2(dy, dx);
                // |cos(2·ang)| raised to 120 peaks only at 0°, 90°, 180° and 270°, which gives
                // four thin axis rays; the second term is shifted by π/4 to add four diagonal rays
                // at 65% strength.
                float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2f)), 120f)
                             + Mathf.Pow(Mathf.Abs(Mathf.Cos((ang - 0.7854f) * 2f)), 160f) * 0.65f;
                // Rays fade with distance: at r = 1 they keep exp(-1.6), about 20% of their
                // strength.
                rays *= Mathf.Exp(-r * 1.6f);
                float a = Mathf.Clamp01(core + rays);
                // Alpha fades to zero between r = 0.92 and r = 1, and corners with r > 1 are fully
                // clear, so the clamped border never shows as a hard square edge.
                a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.92f, 1f, r));
                px[y * n + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(px);
        // No mipmaps are generated and the pixel data stays readable.
        tex.Apply(false, false);
        _flareTex = tex;
        return tex;
    }

    private void HandleDebugKeys(Keyboard kb) {
        if (kb[_selfTestKey.Value].wasPressedThisFrame) {
            SelfRagdollTest();
        }
        if (kb[_thirdPersonKey.Value].wasPressedThisFrame) {
            ToggleThirdPerson();
        }
        if (kb[_giveKey.Value].wasPressedThisFrame) {
            GiveBinoculars();
        }
        // _emotesLogged is cleared first so that LogEmotesOnce logs again on every N press rather
        // than only the first time.
        if (kb[Key.N].wasPressedThisFrame) {
            ScanShinyMaterials();
            DumpMouths();
            DumpSfx();
            _emotesLogged = false;
            LogEmotesOnce();
            ProbeNetwork();
        }
        if (kb[Key.U].wasPressedThisFrame) {
            EmergencyUnstick();
        }
        if (kb[Key.P].wasPressedThisFrame) {
            DebugBoardFlight();
        }
        if (kb[Key.M].wasPressedThisFrame) {
            DebugNoon();
        }
        if (kb[Key.G].wasPressedThisFrame) {
            DumpPrefabs();
        }
        if (kb[Key.F2].wasPressedThisFrame) {
            // Stores a deadline this many seconds ahead for TickSelfBlindTimer; a negative delay
            // is clamped to 0, which makes the deadline the current time.
            _selfBlindAt = Time.time + Mathf.Max(0f, _selfBlindDelay.Value);
            Log.LogWarning($"[F2] Ослеплю тебя через {_selfBlindDelay.Value:0.0} с — лезь на скалу.");
        }
        if (kb[Key.Period].wasPressedThisFrame) {
            AuditionSfx(true);
        }
        if (kb[Key.Comma].wasPressedThisFrame) {
            AuditionSfx(false);
        }
        if (kb[Key.F11].wasPressedThisFrame) {
            DebugSpawnBot();
        }
        if (kb[Key.F12].wasPressedThisFrame) {
            DebugKillVictim();
        }
        if (kb[Key.F6].wasPressedThisFrame) {
            DebugJoinTestRoom();
        }
        if (kb[Key.F5].wasPressedThisFrame) {
            DebugLobbyLink();
        }
        if (kb[Key.F7].wasPressedThisFrame) {
            DebugRoomHandshake();
        }
        if (kb[Key.F4].wasPressedThisFrame) {
            SetupTestBench();
        }
        if (kb[Key.F3].wasPressedThisFrame) {
            DebugBlindNearest();
        }
        bool poseDown = kb[Key.F9].wasPressedThisFrame;
        bool poseUp = kb[Key.F10].wasPressedThisFrame;
        if (poseDown || poseUp) {
            // Steps by 0.05 and stays in 0..1, e.g. 0.98 + 0.05 gives 1.00. The change is saved to
            // the config at once.
            _poseFreezeAt.Value = Mathf.Clamp01(_poseFreezeAt.Value + (poseUp ? 0.05f : -0.05f));
            Config.Save();
            Log.LogWarning($"PoseFreezeAt = {_poseFreezeAt.Value:0.00} (кадр клипа эмоута)");
        }
        if (kb[Key.O].wasPressedThisFrame || kb[Key.F8].wasPressedThisFrame || kb[Key.Numpad0].wasPressedThisFrame || kb[Key.Digit0].wasPressedThisFrame) {
            // Cycles 0→1→2→3→4→0; names[] is indexed by the new mode, so its order must match the
            // checks in OnGUI, DebugLayerHidesGlint and UpdateTestRig.
            _debugLayer = (_debugLayer + 1) % 5;
            string[] names = {
                "все слои включены",
                "БЕЗ экранной звезды",
                "БЕЗ блика на зеркале",
                "БЕЗ прожектора",
                "ВСЕ мои эффекты выключены",
            };
            Log.LogWarning($"[O] Режим {_debugLayer}: {names[_debugLayer]}");
            // Modes 3 and 4 hide the spot right away, without waiting for the next update.
            if (_debugLayer >= 3) {
                HideSpot();
            }
        }
        if (kb[Key.K].wasPressedThisFrame) {
            ToggleTestRig();
        }
        if (kb[Key.L].wasPressedThisFrame) {
            _rigAiming = !_rigAiming;
            // Aim progress restarts from zero, so switching aiming back on ramps up again from the
            // feet.
            _rigAim = 0f;
            if (!_rigAiming) {
                RestoreAllBlinds();
            }
            Log.LogInfo($"Стенд наводит зайчика: {_rigAiming}");
        }
        if (kb[Key.J].wasPressedThisFrame) {
            _selfTarget.Value = !_selfTarget.Value;
            Config.Save();
            Log.LogInfo($"SelfTarget = {_selfTarget.Value} (луч бьёт в себя — тест без второго игрока)");
        }
        bool tiltDown = kb[Key.LeftBracket].wasPressedThisFrame || kb[Key.Minus].wasPressedThisFrame || kb[Key.Numpad4].wasPressedThisFrame;
        bool tiltUp = kb[Key.RightBracket].wasPressedThisFrame || kb[Key.Equals].wasPressedThisFrame || kb[Key.Numpad6].wasPressedThisFrame;
        if (tiltDown || tiltUp) {
            // Moves in 5° steps with no clamp; the value is saved and read back by ApplyDiscTilt.
            _discTilt.Value += tiltUp ? 5f : -5f;
            Config.Save();
            Log.LogInfo($"DiscTilt = {_discTilt.Value:0}");
        }
    }

    void OnGUI() {
        if (_tpActive) {
            return;
        }
        // Modes 1 and 4 switch the screen star off.
        if (_debugLayer == 1 || _debugLayer == 4) {
            return;
        }
        if (_glareAlpha <= 0.01f) {
            return; 
        }
        var prev = GUI.color;
        int w = Screen.width, h = Screen.height;
        // The star is centred on the screen unless a glare source is set and a main camera exists.
        float sx = w * 0.5f, sy = h * 0.5f;
        var cam = Camera.main;
        if (_glareSourceValid && cam != null) {
            var sp = cam.WorldToScreenPoint(_glareSourcePos);
            // A point behind the camera has z ≤ 0; projecting it would mirror the star onto the
            // wrong side, so nothing is drawn.
            if (sp.z <= 0f) {
                GUI.color = prev;
                return;
            }
            sx = sp.x;
            // Screen coordinates count y from the bottom, while GUI coordinates count it from the
            // top.
            sy = h - sp.y;
        }
        // The texture is 1.6 times the larger screen side, e.g. 3072 px square on 1920×1080, so
        // the rays reach past the screen edges.
        float size = Mathf.Max(w, h) * 1.6f;
        var starRect = new Rect(sx - size / 2, sy - size / 2, size, size);
        GUI.color = new Color(1f, 1f, 0.96f, Mathf.Clamp01(_glareAlpha));
        // Drawn twice with alpha blending, so the coverage grows to 1-(1-a)², e.g. a tint alpha of
        // 0.5 covers like 0.75.
        GUI.DrawTexture(starRect, GetFlareTex(), ScaleMode.StretchToFill, true);
        GUI.DrawTexture(starRect, GetFlareTex(), ScaleMode.StretchToFill, true);
        GUI.color = prev;
    }

    private void LateUpdate() {
        // Pins the game clock to 12 every frame while the option is on.
        if (_freezeNoon.Value) {
            var dayNight = DayNightManager.instance;
            if (dayNight != null) {
                dayNight.timeOfDay = 12f;
            }
        }
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        bool lmb = mouse != null && mouse.leftButton.isPressed;
        // The use key only counts while _held is set.
        bool useHeld = _held != null && kb != null && kb[_useKey.Value].isPressed;
        bool active = (_holdingMirror && lmb) || useHeld;
        // Logs once per press; the flag is reset when the button is released.
        if (lmb && !_lmbLogged) {
            _lmbLogged = true;
            Log.LogInfo($"LMB press: holdingMirror={_holdingMirror} active={active}");
        }
        if (!lmb) {
            _lmbLogged = false;
        }
        if (active) {
            UpdateSpot();
        } else {
            // When nothing is active, the spot, the target and _spotHasPos are all cleared, so the
            // signal below cannot fire from stale data.
            HideSpot();
            ClearTarget();
            _spotHasPos = false;
        }
        var me = Character.localCharacter;
        bool demo = Time.time < _selfDemoUntil && me != null;
        // While active, a signal needs a spot position; the demo window forces it on until
        // _selfDemoUntil.
        bool signal = (active && me != null && _spotHasPos) || demo;
        if (signal && me != null) {
            ShowSignal(me);
            if (demo) {
                // During the demo, _lastLocalHitTime is refreshed each frame as if the beam kept
                // hitting.
                _lastLocalHitTime = Time.time;
            }
        } else {
            HideSignal();
        }
        // The flash follows the same signal flag, so it turns off in the same frame as the signal.
        SetMirrorFlash(signal);
        TickSelfBlindTimer(me);
        UpdateThirdPerson(me);
        LowerViewmodel();
        TickBlind();
    }

    private void LowerViewmodel() {
    }

    private void OnCamPreCull(Camera cam) {
        // Only the main camera is handled. The frame-count guard applies the shift at most once
        // per frame even if the callback fires again.
        if (cam == null || cam != Camera.main) {
            return;
        }
        if (_lastShiftFrame == Time.frameCount) {
            return;
        }
        _lastShiftFrame = Time.frameCount;
        if (_lockLook) {
            cam.transform.rotation = _lockedRot;
        }
        if (_cloneGo == null) {
            return;
        }
        // The tilt is applied whenever a clone exists, even when it is not in the local player's
        // hands.
        ApplyDiscTilt();
        // Only the clone in the local player's hands is shifted: the game puts a held item back
        // every frame, while one lying in the world would sink a little further each frame.
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.currentItem == null || me.data.currentItem.gameObject != _cloneGo) {
            return;
        }
        Transform camT = cam.transform;
        // The offset is in camera space: down by _viewLowerY and forward by _viewFwd.
        Vector3 move = -camT.up * _viewLowerY.Value
                     + camT.forward * _viewFwd.Value;
        // Zero offsets skip all the moves.
        if (move.sqrMagnitude < 1e-8f) {
            return;
        }
        // Both hand bones move by the same vector so they stay on the item.
        _cloneGo.transform.position += move;
        if (_handL != null) {
            _handL.position += move;
        }
        if (_handR != null) {
            _handR.position += move;
        }
    }

    internal bool DebugLayerHidesGlint => _debugLayer == 2 || _debugLayer == 4;
    /// <summary>
    /// The third-person camera is used only while third person is on and its camera exists;
    /// otherwise Camera.main, which may be null.
    /// </summary>
    internal Camera? ActiveCamera() => _tpActive && _tpCam != null ? _tpCam : Camera.main;

    private void ToggleTestRig() {
        // A second press removes the rig and restores every blind the rig caused.
        if (_testRig != null) {
            Destroy(_testRig);
            _testRig = null;
            RestoreAllBlinds();
            Log.LogInfo("Тестовый стенд убран.");
            return;
        }
        var me = Character.localCharacter;
        var cam = Camera.main;
        if (me == null || cam == null) {
            Log.LogWarning("Стенд: нет игрока или камеры.");
            return;
        }
        _testRig = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        _testRig.name = "SunMirrorTestRig";
        var col = _testRig.GetComponent<Collider>();
        if (col != null) {
            // The collider is removed so the rig does not block movement or hits.
            Destroy(col);
        }
        _testRig.transform.position = cam.transform.position + cam.transform.forward * 4f;
        // A Unity cylinder is 1 wide and 2 tall, so this gives a disc 0.6 across and 0.04 thick.
        _testRig.transform.localScale = new Vector3(0.6f, 0.02f, 0.6f);
        var r = _testRig.GetComponent<Renderer>();
        // Tries the URP Lit shader, then Standard; if neither is found, the primitive keeps its
        // default material.
        Shader? sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (sh != null) {
            r.material = new Material(sh) { color = new Color(0.55f, 0.58f, 0.62f) };
        }
        // The rig survives scene loads until it is toggled off.
        DontDestroyOnLoad(_testRig);
        Log.LogInfo("Тестовый стенд поставлен: отойди и посмотри на него — он светит тебе в глаза.");
    }

    private void UpdateTestRig() {
        if (_testRig == null) {
            return;
        }
        var me = Character.localCharacter;
        if (me == null) {
            return;
        }
        var cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : me.transform.position + Vector3.up * 1.4f;
        Vector3 d = eye - _testRig.transform.position;
        if (d.sqrMagnitude > 1e-6f) {
            // Turns the disc so its face (local up) points at the viewer's eye.
            _testRig.transform.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
        }
        // The rig becomes the glare source, so OnGUI centres the star on it.
        _glareSourcePos = _testRig.transform.position;
        _glareSourceValid = true;
        if (!_rigAiming) {
            _rigAim = 0f;
            HideSpot();
            return;
        }
        // Progress rises by deltaTime / _rigAimTime per frame, with a floor of 0.1 s; e.g.
        // _rigAimTime = 2 reaches 1 after 2 seconds.
        _rigAim = Mathf.MoveTowards(_rigAim, 1f, Time.deltaTime / Mathf.Max(0.1f, _rigAimTime.Value));
        Vector3 feet = me.transform.position;
        Vector3 target = feet + Vector3.up * 1.55f;
        // The aim point slides from the feet up to 1.55 above them as _rigAim grows from 0 to 1.
        target = Vector3.Lerp(feet, target, _rigAim);
        Vector3 dir = (_testRig.transform.position - target).normalized;
        if (_rigAim < 1f) {
            if (_debugLayer < 3) {
                // The spot sits 0.25 from the aim point toward the rig, so it shows in front of
                // the body while the beam climbs.
                ShowSpot(target + dir * 0.25f, dir, 0.7f);
            } else {
                HideSpot();
            }
            return;
        }
        HideSpot();
        // Once the aim reaches 1 it stays there, so the blind is sent again on every call while
        // aiming is on.
        SendBlind(me, _blindHoldSeconds.Value);
        _lastLocalHitTime = Time.time;
    }

    private void GiveBinoculars() {
        var me = Character.localCharacter;
        if (me == null) {
            Log.LogWarning("GiveBinoculars: localCharacter == null");
            return;
        }

        // The item list is logged first, so a failed spawn can be checked against the real item
        // names.
        LogItemsOnce();

        string[] candidates = { "Frisbee" };

        var items = me.refs?.items;
        if (items == null) {
            Log.LogWarning("GiveBinoculars: refs.items == null");
            return;
        }

        // Names are tried in order; the first one that does not throw ends the method, and each
        // exception is logged before the next name is tried.
        foreach (var name in candidates) {
            try {
                items.SpawnItemInHand(name);
                Log.LogInfo($"GiveBinoculars: SpawnItemInHand(\"{name}\") вызван без ошибки.");
                return;
            }
            catch (System.Exception e) {
                Log.LogWarning($"GiveBinoculars: '{name}' -> {e.GetType().Name}: {e.Message}");
            }
        }

        Log.LogWarning("GiveBinoculars: ни одно имя не подошло — смотри список предметов в логе выше.");
    }

    private void LogItemsOnce() {
        if (_itemsLogged) {
            return;
        }

        // The flag is set before the search, so a search that throws is not run again.
        _itemsLogged = true;

        try {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only scene
            // instances.
            var all = Resources.FindObjectsOfTypeAll<Item>();
            Log.LogInfo($"=== SunMirror: найдено предметов (Item) = {all.Length} ===");
            foreach (var it in all) {
                if (it == null) {
                    continue;
                }
                Log.LogInfo($"  item name='{it.name}' id={it.itemID}");
            }
            Log.LogInfo("=== конец списка предметов ===");
        }
        catch (System.Exception e) {
            Log.LogWarning($"LogItemsOnce: {e.GetType().Name}: {e.Message}");
        }
    }

    private void ReskinAllBinoculars() {
        // A countdown throttles the scene scan to once every 0.5 s.
        _cloneTimer -= Time.deltaTime;
        if (_cloneTimer > 0f) {
            return;
        }
        _cloneTimer = 0.5f;

        if (!_reskinEnabled.Value) {
            // With reskinning off, the holding flag and the clone are cleared, which also stops
            // the pre-cull shift.
            _holdingMirror = false;
            _cloneGo = null;
            return;
        }

        var cam = Camera.main;
        GameObject? best = null;
        float bestDist = float.MaxValue;
        int found = 0;

        for (int si = 0; si < SceneManager.sceneCount; si++) {
            var scene = SceneManager.GetSceneAt(si);
            if (!scene.isLoaded) {
                continue;
            }
            // Only root objects of loaded scenes are checked; a match nested under another root is
            // not found.
            foreach (var root in scene.GetRootGameObjects()) {
                if (root == null || !root.activeInHierarchy) {
                    continue;
                }
                if (!root.name.StartsWith("Frisbee")) {
                    continue;
                }
                found++;
                // Without a camera there is no distance to compare, so the last match found wins.
                if (cam == null) {
                    best = root;
                    continue;
                }
                float d = Vector3.Distance(root.transform.position, cam.transform.position);
                if (d < bestDist) {
                    bestDist = d;
                    best = root;
                }
            }
        }

        // The hand and disc caches are reset only when the chosen object changes, so an unchanged
        // pick keeps them between scans.
        if (best != _cloneGo) {
            _handL = _handR = null;
            _discMesh = null;
            _tiltPivot = null;
            if (best != null) {
                foreach (var tr in best.GetComponentsInChildren<Transform>(true)) {
                    string n = tr.name.ToLowerInvariant();
                    // Names are compared in lower case, so "Hand_L" also matches; the first match
                    // in hierarchy order is kept.
                    if (_handL == null
                        && n == "hand_l") {
                        _handL = tr;
                    }
                    if (_handR == null
                        && n == "hand_r") {
                        _handR = tr;
                    }
                }
            }
        }
        _cloneGo = best;

        // _discMesh was cleared above if the pick changed, so the back plate is only ensured while
        // a disc mesh is still cached.
        if (_discMesh != null) {
            EnsureBackPlate(_discMesh);
        }
        ReplaceInventoryIcon();
        _holdingMirror = IsMirrorInHands();
        if (best != null) {
            MakeCoverMirrored(best.transform);
        }

        // Logs the current pick at most once every 3 seconds.
        if (Time.time - _lastHoldLog > 3f) {
            _lastHoldLog = Time.time;
            Log.LogInfo(
                $"held: {(best != null ? $"'{best.name}' d={bestDist:0.00}" : "нет")} (кандидатов: {found}) " +
                $"handL={(_handL != null ? _handL.name : "NULL")} handR={(_handR != null ? _handR.name : "NULL")}"
            );
        }
    }

    private bool TrySetupRealMirror(Renderer r) {
        // Returns false without touching the renderer when the option is off or the shader is
        // missing.
        if (!_realMirrorOn.Value) {
            return false;
        }
        var shader = Shader.Find("GD/Mirror");
        if (shader == null) {
            Log.LogWarning("Шейдер GD/Mirror не найден.");
            return false;
        }
        _mirrorMat = new Material(shader);
        // Clamped to 32..512, e.g. 1024 becomes 512; the texture has a 16-bit depth buffer.
        int res = Mathf.Clamp(_realMirrorRes.Value, 32, 512);
        _mirrorRT = new RenderTexture(res, res, 16) { name = "SunMirrorRT", filterMode = FilterMode.Bilinear, useMipMap = false, antiAliasing = 1 };
        // Both texture property names are set, because the shader may expose either one.
        if (_mirrorMat.HasProperty("_MainTex")) {
            _mirrorMat.SetTexture("_MainTex", _mirrorRT);
        }
        if (_mirrorMat.HasProperty("_TextureSample0")) {
            _mirrorMat.SetTexture("_TextureSample0", _mirrorRT);
        }

        var go = new GameObject("SunMirrorCam");
        DontDestroyOnLoad(go);
        _mirrorCam = go.AddComponent<Camera>();
        _mirrorCam.targetTexture = _mirrorRT;
        // Kept disabled, so it renders only when UpdateRealMirror calls Render().
        _mirrorCam.enabled = false;
        // int.MaxValue sets bits 0–30, so every layer except layer 31 is drawn.
        _mirrorCam.cullingMask = int.MaxValue;
        _mirrorCam.fieldOfView = 90f;
        _mirrorCam.nearClipPlane = 0.05f;
        _mirrorCam.farClipPlane = 45f;
        _mirrorCam.allowHDR = false;
        _mirrorCam.allowMSAA = false;
        _mirrorCam.useOcclusionCulling = true;

        int slotCount = r.sharedMaterials.Length;
        if (slotCount > 1) {
            // r.materials returns a copy of the array, so only slot 0 is replaced and the array is
            // assigned back.
            var mats = r.materials;
            mats[0] = _mirrorMat;
            r.materials = mats;
            Log.LogInfo($"Зеркало только на первом слоте из {slotCount}.");
        } else {
            r.material = _mirrorMat;
        }

        Log.LogInfo($"Настоящее зеркало включено: GD/Mirror, RT {res}x{res}, слотов материала={slotCount}.");
        return true;
    }

    private void UpdateRealMirror() {
        if (_mirrorCam == null || _discMesh == null) {
            return;
        }
        if (!_holdingMirror) {
            // Switches to IdleTex once; the comparison keeps it from reassigning on every frame.
            if (_mirrorMat != null && _mirrorMat.HasProperty("_MainTex") && _mirrorMat.GetTexture("_MainTex") != IdleTex()) {
                _mirrorMat.SetTexture("_MainTex", IdleTex());
                if (_mirrorMat.HasProperty("_TextureSample0")) {
                    _mirrorMat.SetTexture("_TextureSample0", IdleTex());
                }
                Log.LogInfo("Зеркало не в руках — показываем статичный металл вместо пустой текстуры отражения.");
            }
            return;
        }
        // When the mirror is held again, the render texture goes back on both properties.
        if (_mirrorMat != null && _mirrorRT != null
            && _mirrorMat.HasProperty("_MainTex") && _mirrorMat.GetTexture("_MainTex") != _mirrorRT) {
            _mirrorMat.SetTexture("_MainTex", _mirrorRT);
            if (_mirrorMat.HasProperty("_TextureSample0")) {
                _mirrorMat.SetTexture("_TextureSample0", _mirrorRT);
            }
        }
        _mirrorFrame++;
        // Renders only every N-th call, e.g. N = 3 renders when the counter is 3, 6, 9 and so on;
        // values below 1 count as 1.
        if (_mirrorFrame % Mathf.Max(1, _realMirrorEvery.Value) != 0) {
            return;
        }

        var t = _discMesh;
        Vector3 normal = t.forward;
        var me = Character.localCharacter;
        // A negative dot product means the disc normal points toward the player, so it is flipped
        // to point away and the camera captures what the face shows.
        if (me != null && Vector3.Dot(normal, t.position - me.transform.position) < 0f) {
            normal = -normal;
        }
        // The camera sits 0.05 out from the disc along the normal, so the disc itself does not
        // block the view.
        _mirrorCam.transform.position = t.position + normal * 0.05f;
        _mirrorCam.transform.rotation = Quaternion.LookRotation(normal, Vector3.up);
        _mirrorCam.Render();
    }

    private Material? FindDonorMaterial() {
        // Returns the cache; a miss is recorded in _donorSearched, so a null result is not
        // searched again.
        if (_donorMat != null || _donorSearched) {
            return _donorMat;
        }
        string[] names = { "m_chrome", "Plane Glass Solid", "Plane Glass" };
        // Names are tried in priority order, and each name scans every loaded material again.
        foreach (var want in names) {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>()) {
                if (m == null || m.name != want) {
                    continue;
                }
                _donorMat = m;
                Log.LogInfo($"Донор материала найден: '{m.name}' (shader {m.shader.name}).");
                return _donorMat;
            }
        }
        _donorSearched = true;
        Log.LogWarning("Донор материала не найден — применяю числовой рецепт хрома.");
        return null;
    }
}
}
