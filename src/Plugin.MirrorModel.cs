/*
 * Turns a held mirror prop into a chrome, reflective object and drives its per-frame visuals.
 * MakeCoverMirrored walks the renderers under a cover root. It picks one disc for a live
 * reflection camera, or else the first chromed renderer. It then inserts a tilt pivot and a glint
 * over that disc and recolours the other renderers as metal. UpdateRealMirror,
 * UpdateReflectionProbe and ApplyDiscTilt then read the shared _discMesh, _tiltPivot, _mirrorMat
 * and _holdingMirror fields to render or tilt. The idle, back-label and icon textures are built
 * procedurally once and cached in static fields. ScanShinyMaterials and GetPath only write
 * diagnostics to the log.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Does nothing until both the reflection camera and the disc exist. When the mirror is not
        /// held, the material shows the static idle metal. When it is held, the render texture is
        /// put back and the camera renders on every Nth frame from just in front of the disc.
        /// </summary>
        private void UpdateRealMirror()
        {
            if (_mirrorCam == null || _discMesh == null) return;
            if (!_holdingMirror)
            {
                // The texture comparison makes the swap and its log line happen once per change
                // rather than every frame. _TextureSample0 is updated alongside _MainTex where the
                // shader has it.
                if (_mirrorMat != null && _mirrorMat.HasProperty("_MainTex") && _mirrorMat.GetTexture("_MainTex") != IdleTex())
                {
                    _mirrorMat.SetTexture("_MainTex", IdleTex());
                    if (_mirrorMat.HasProperty("_TextureSample0")) _mirrorMat.SetTexture("_TextureSample0", IdleTex());
                    Log.LogInfo("Зеркало не в руках — показываем статичный металл вместо пустой текстуры отражения.");
                }
                return;
            }
            // Re-attaches the render texture once the mirror is held again, because the idle
            // branch replaced it.
            if (_mirrorMat != null && _mirrorRT != null && _mirrorMat.HasProperty("_MainTex")
                && _mirrorMat.GetTexture("_MainTex") != _mirrorRT)
            {
                _mirrorMat.SetTexture("_MainTex", _mirrorRT);
                if (_mirrorMat.HasProperty("_TextureSample0")) _mirrorMat.SetTexture("_TextureSample0", _mirrorRT);
            }
            _mirrorFrame++;
            // Frame throttle: with a setting of 3, frames 3, 6 and 9 render and the rest return
            // early. A setting of 0 or below is raised to 1, which renders every frame and keeps
            // the modulo off zero.
            if (_mirrorFrame % Mathf.Max(1, _realMirrorEvery.Value) != 0) return;
            var t = _discMesh;
            var d = t.forward;
            var ch = Character.localCharacter;
            // Disc minus player points from the player to the disc. A negative dot product means
            // the disc's forward faces back toward the player, so it is flipped and the camera
            // always looks away from the player.
            if (ch != null && Vector3.Dot(d, t.position - ch.transform.position) < 0f) d = -d;
            // Puts the camera 0.05 units off the disc surface along the chosen side and aims it
            // the same way, with world up as the roll reference.
            _mirrorCam.transform.position = t.position + d * 0.05f;
            _mirrorCam.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            _mirrorCam.Render();
        }
        /// <summary>
        /// Returns a game material to copy as a chrome base, searching by exact name. The outer
        /// loop runs over names, so "m_chrome" wins over the glass names even if those appear first
        /// in the resource list. A hit is cached in _donorMat. Only a full miss sets
        /// _donorSearched, which stops later calls from rescanning all loaded materials up to three
        /// times.
        /// </summary>
        private Material FindDonorMaterial()
        {
            if (_donorMat != null || _donorSearched) return _donorMat;
            string[] names = { "m_chrome", "Plane Glass Solid", "Plane Glass" };
            foreach (var n in names)
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null) continue;
                    if (m.name != n) continue;
                    _donorMat = m;
                    Log.LogInfo($"Донор материала найден: '{m.name}' (shader {m.shader.name}).");
                    return _donorMat;
                }
            }
            _donorSearched = true;
            Log.LogWarning("Донор материала не найден — применяю числовой рецепт хрома.");
            return null;
        }

        /// <summary>
        /// Includes inactive children. Each renderer is handled once across calls, tracked by
        /// instance ID. The first one that accepts the reflection camera becomes the disc and keeps
        /// its own material. Every other remaining renderer is recoloured as metal.
        /// </summary>
        private void MakeCoverMirrored(Transform root)
        {
            var rs = root.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rs)
            {
                if (r == null) continue;
                // Renderers whose name holds "hand" in any case are left untouched, as are the
                // mod's own prefixed objects.
                if (r is ParticleSystemRenderer) continue; // particles are skipped
                if (r.name.ToLowerInvariant().Contains("hand")) continue; // hands are skipped
                if (r.name.StartsWith(ModPlayerProp)) continue; // mod's own objects (glint, back plate)
                int id = r.GetInstanceID();
                if (_mirroredCovers.Contains(id)) continue;
                _mirroredCovers.Add(id);

                // real mirror camera on the first suitable disc
                if (_discMesh == null && TrySetupRealMirror(r))
                {
                    // The disc gets the tilt pivot and glint and skips the chrome recipe, so its
                    // reflection material is not overwritten.
                    _discMesh = r.transform;
                    _tiltPivot = EnsureTiltPivot(r.transform);
                    AddGlint(r.transform);
                    continue;
                }

                // material donor: use a ready-made chrome material from the game
                var donor = FindDonorMaterial();
                // new Material(donor) copies the donor, so the edits below never change the game's
                // shared material. Without a donor, reading r.material gives this renderer its own
                // instance of its current material instead.
                if (donor != null) r.material = new Material(donor);
                var m = r.material;
                Log.LogInfo($"MIRROR: '{r.name}' mat='{m.name}' shader='{m.shader.name}'");

                // Every write is guarded by HasProperty, so the recipe applies partially to any
                // shader and silently skips properties it lacks. When a property is written twice,
                // the later write stays. For example, _Texture1 ends as the fake reflection
                // texture and _ViewDirBlend ends at 0.
                if (m.HasProperty("_BaseTexture"))
                    m.SetTexture("_BaseTexture", null);
                if (m.HasProperty("_BaseTexAmount")) m.SetFloat("_BaseTexAmount", 1.0f);
                if (m.HasProperty("_Texture1")) m.SetTexture("_Texture1", null);
                if (m.HasProperty("_Texture2")) m.SetTexture("_Texture2", null);
                if (m.HasProperty("_Texture3")) m.SetTexture("_Texture3", null);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_Tint")) m.SetColor("_Tint", new Color(0.62f, 0.64f, 0.68f, 1f));
                if (m.HasProperty("_Color1")) m.SetColor("_Color1", new Color(0.55f, 0.55f, 0.55f, 0.57f));
                if (m.HasProperty("_Smooth1")) m.SetFloat("_Smooth1", 1.0f);
                if (m.HasProperty("_Triplanar1On")) m.SetFloat("_Triplanar1On", 1f);
                if (m.HasProperty("_HueStr1")) m.SetFloat("_HueStr1", 0f);
                if (m.HasProperty("_HueStr2")) m.SetFloat("_HueStr2", 0f);
                if (m.HasProperty("_HueShifts1")) m.SetVector("_HueShifts1", Vector4.zero);
                if (m.HasProperty("_Mask1")) m.SetFloat("_Mask1", 0f);
                // disable layers 2 and 3
                if (m.HasProperty("_Triplanar2On")) m.SetFloat("_Triplanar2On", 0f);
                if (m.HasProperty("_Triplanar3On")) m.SetFloat("_Triplanar3On", 0f);
                if (m.HasProperty("_TopDown2On")) m.SetFloat("_TopDown2On", 0f);
                // Layer 1: fake reflection texture
                if (m.HasProperty("_Texture1"))
                    m.SetTexture("_Texture1", GetFakeReflectionTex());
                if (m.HasProperty("_Triplanar1On")) m.SetFloat("_Triplanar1On", 1f);
                if (m.HasProperty("_TopDown1On")) m.SetFloat("_TopDown1On", 1f);
                if (m.HasProperty("_UV1")) m.SetFloat("_UV1", 0f);
                if (m.HasProperty("_ViewDirBlend")) m.SetFloat("_ViewDirBlend", 1f);
                if (m.HasProperty("_BaseMetallic")) m.SetFloat("_BaseMetallic", 1f);
                if (m.HasProperty("_BaseSmooth")) m.SetFloat("_BaseSmooth", 1f);
                if (m.HasProperty("_Smooth1")) m.SetFloat("_Smooth1", 1f);
                if (m.HasProperty("_Smooth2")) m.SetFloat("_Smooth2", 1f);
                if (m.HasProperty("_Smooth3")) m.SetFloat("_Smooth3", 1f);
                if (m.HasProperty("_AddSpecular")) m.SetFloat("_AddSpecular", 0f);
                if (m.HasProperty("_SpecularPower")) m.SetFloat("_SpecularPower", 1f);
                if (m.HasProperty("_NoShadowSpec")) m.SetFloat("_NoShadowSpec", 0f);
                if (m.HasProperty("_ViewDirBlend")) m.SetFloat("_ViewDirBlend", 0f);

                // Fallback: if no renderer accepted the reflection camera, the first chromed
                // renderer becomes the disc so tilt and glint still attach. Once _discMesh is set,
                // no later renderer replaces it.
                if (_discMesh == null)
                {
                    _discMesh = r.transform;
                    _tiltPivot = EnsureTiltPivot(r.transform);
                    AddGlint(r.transform);
                }
            }
        }
        // reflection probe: realtime, follows the player, re-rendered periodically
        private void UpdateReflectionProbe()
        {
            // Turning the option off destroys the probe, and a later re-enable rebuilds it from
            // scratch.
            if (!_reflProbeOn.Value)
            {
                if (_probe != null) { Destroy(_probe.gameObject); _probe = null; }
                return;
            }
            // While the mirror is not held, an existing probe stays where it was and is neither
            // moved nor re-rendered.
            if (!_holdingMirror) return; // не в руках — пробу не обновляем (v0.1.20)
            var ch = Character.localCharacter;
            if (ch == null) return;

            // Created lazily on the first held frame. DontDestroyOnLoad keeps it alive across
            // scene loads.
            if (_probe == null)
            {
                var go = new GameObject("SunMirrorReflectionProbe");
                Object.DontDestroyOnLoad(go);
                _probe = go.AddComponent<ReflectionProbe>();
                _probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                _probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
                _probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.IndividualFaces;
                // The configured resolution is clamped: 512 becomes 256 and 16 becomes 32.
                _probe.resolution = Mathf.Clamp(_reflRes.Value, 32, 256);
                // Removes MirrorLayer from the probe's view, so the mod's own objects on that
                // layer, such as the back plate, do not show up in the reflection.
                _probe.cullingMask = ~(1 << MirrorLayer);
                _probe.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.Skybox;
                _probe.size = Vector3.one * 60f;
                _probe.boxProjection = false;
                Log.LogInfo($"Reflection probe created (res={_probe.resolution}).");
            }
            // above the player's position
            _probe.transform.position = ch.transform.position + Vector3.up * 1.2f;

            // Countdown refresh: with a setting of 2, the probe re-renders about every 2 seconds.
            // The 0.25 floor caps it at four renders per second even for a setting of 0.
            // IndividualFaces time slicing spreads each render's cube faces across frames.
            _probeTimer -= Time.deltaTime;
            if (_probeTimer <= 0f)
            {
                _probeTimer = Mathf.Max(0.25f, _reflRefresh.Value);
                _probe.RenderProbe();
            }
        }
        // Tilt the disc around X by the configured angle
        private void ApplyDiscTilt()
        {
            // The pivot exists only after a disc was chosen. The rotation is set absolutely, so
            // repeated calls do not accumulate tilt. The mesh's own rotation under the pivot is
            // kept.
            if (_tiltPivot == null) return;
            _tiltPivot.localRotation = Quaternion.Euler(_discTilt.Value, 0f, 0f);
        }
        // Static mirror-metal texture: vertical chrome gradient
        private static Texture2D IdleTex()
        {
            // Built once and cached. Row brightness rises from 0.55 at y = 0 to 1.0 at y = 63. The
            // top row is (0.93, 0.96, 1.0), a slightly cool grey.
            if (_idleTex != null) return _idleTex;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "SunMirrorIdle",
                wrapMode = TextureWrapMode.Clamp,
            };
            for (int y = 0; y < 64; y++)
            {
                float v = 0.55f + 0.45f * (y / 63f);
                var c = new Color(v * 0.93f, v * 0.96f, v, 1f);
                for (int x = 0; x < 64; x++) t.SetPixel(x, y, c);
            }
            t.Apply();
            _idleTex = t;
            return t;
        }
        // Dark back texture with a label
        private static Texture2D BackTex()
        {
            // Built once and cached. Both words have six letters, so both start at x = 38. At
            // scale 1 a glyph is 35 px tall, so "SIGNAL" covers y 150–184 and "MIRROR" covers y
            // 110–144, leaving a 5 px gap between the lines.
            if (_backTex != null) return _backTex;
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            {
                name = "SunMirrorBack",
                wrapMode = TextureWrapMode.Clamp,
            };
            var bg = new Color(0.16f, 0.17f, 0.19f, 1f);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) t.SetPixel(x, y, bg);
            // Signal mirror — big block letters
            DrawText(t, "SIGNAL", 1, 150, new Color(0.88f, 0.88f, 0.9f, 1f));
            DrawText(t, "MIRROR", 1, 110, new Color(0.88f, 0.88f, 0.9f, 1f));
            t.Apply();
            _backTex = t;
            return t;
        }
        private static void DrawText(Texture2D t, string text, int scale, int baseY, Color col)
        {
            // Each glyph pixel becomes a square of scale*5 pixels, and each character advances 6
            // cells, one more than the glyph width. At scale 1 a character is 30 px wide, so
            // "SIGNAL" needs 180 px and x0 becomes 38; the bounds check drops pixels outside the
            // texture.
            int totalW = text.Length * 6 * scale * 5;
            int x0 = (t.width - totalW) / 2;
            int cx = x0;
            foreach (char ch in text)
            {
                // A character with no glyph, such as a space, still advances the cursor by one
                // cell and leaves a blank.
                if (!Glyphs.TryGetValue(ch, out var glyph))
                {
                    cx += 6 * scale * 5;
                    continue;
                }
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 5; x++)
                    {
                        // Each glyph is 7 row strings of 5 characters, and only '1' characters are
                        // painted.
                        if (glyph[y][x] != '1') continue;
                        for (int sy = 0; sy < scale * 5; sy++)
                            for (int sx = 0; sx < scale * 5; sx++)
                            {
                                int px = cx + x * scale * 5 + sx;
                                // Glyph rows run top to bottom while texture y grows upward, so
                                // row 0 is drawn highest. A glyph is 7 * scale * 5 px tall, which
                                // is 35 px at scale 1.
                                int py = baseY + (6 - y) * scale * 5 + sy;
                                if (px >= 0 && px < t.width && py >= 0 && py < t.height)
                                    t.SetPixel(px, py, col);
                            }
                    }
                cx += 6 * scale * 5;
            }
        }
        // Back plate: an unlit quad with the label behind the disc, sized from the disc's bounds
        // and moved back along the disc's -Z by the configured gap.
        private void EnsureBackPlate(Transform disc)
        {
            // Turning the option off removes an existing plate.
            if (!_backPlate.Value)
            {
                if (_backPlateTf != null) { Destroy(_backPlateTf.gameObject); _backPlateTf = null; }
                return;
            }
            // A plate already parented to this disc is kept. A plate on a different disc is
            // destroyed and rebuilt here.
            if (_backPlateTf != null && _backPlateTf.parent == disc) return;
            if (_backPlateTf != null) Destroy(_backPlateTf.gameObject);
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "SunMirrorBackPlate";
            var col = go.GetComponent<Collider>();
            // The collider that CreatePrimitive adds is removed so the plate takes no part in
            // physics.
            if (col != null) Destroy(col);
            go.layer = MirrorLayer;
            var r = go.GetComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The URP unlit shader is tried first, with the built-in unlit texture shader as
            // fallback. The texture is set both as _BaseMap and as mainTexture so either shader
            // picks it up.
            var sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture");
            var mat = new Material(sh) { name = "SunMirrorBackMat" };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", BackTex());
            mat.mainTexture = BackTex();
            r.material = mat;
            go.transform.SetParent(disc, false);

            // размер — по габариту модели диска с поправкой на масштаб осей
            float meshSize = 0.3f;
            var rr = disc.GetComponent<Renderer>() ?? disc.GetComponentInChildren<Renderer>();
            if (rr != null) { var bs = rr.bounds.size; meshSize = Mathf.Max(bs.x, Mathf.Max(bs.y, bs.z)); }
            var ls = disc.lossyScale;
            // Dividing by the disc's world scale makes the plate's world size equal meshSize times
            // the scale setting. For example, meshSize 0.2, setting 1.5 and lossyScale.x 0.5 give
            // a local x of 0.6 and a world width of 0.3. Near-zero axes count as 1 to avoid
            // dividing by zero.
            float axX = Mathf.Abs(ls.x) > 1e-5f ? Mathf.Abs(ls.x) : 1f;
            float axY = Mathf.Abs(ls.y) > 1e-5f ? Mathf.Abs(ls.y) : 1f;
            float s = Mathf.Max(0.1f, _backPlateScale.Value);
            go.transform.localScale = new Vector3(meshSize * s / axX, meshSize * s / axY, 1f);
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            float normAxisZ = Mathf.Abs(ls.z) > 1e-5f ? Mathf.Abs(ls.z) : 1f;
            // The gap is also divided by the Z scale, so it is measured in world units. The
            // absolute value keeps the plate on the -Z side even for a negative setting.
            float backLift = Mathf.Abs(_backPlateGap.Value) / normAxisZ;
            go.transform.localPosition = new Vector3(0f, 0f, -backLift);
            _backPlateTf = go.transform;
            Log.LogInfo($"Задняя крышка: диск '{disc.name}' габарит {meshSize:0.000} м, " +
                        $"lossyScale ({ls.x:0.000}, {ls.y:0.000}, {ls.z:0.000}), " +
                        $"локальный масштаб крышки ({go.transform.localScale.x:0.000}, {go.transform.localScale.y:0.000}), " +
                        $"слой {go.layer}, шейдер '{mat.shader.name}'.");
        }

        // v0.1.20: иконка в инвентаре — подменяем иконку в UIData предмета в руках
        // (файлы игры не трогаем).
        private void ReplaceInventoryIcon()
        {
            // Runs at most once per session because of _iconReplaced. The null-conditional chain
            // returns quietly when there is no character or held item.
            if (!_ownIcon.Value || _iconReplaced) return;
            var ch = Character.localCharacter;
            var held = ch?.data?.currentItem;
            if (held == null || held.UIData == null) return;
            string nm = held.UIData.itemName ?? held.name;
            // Case-insensitive substring match. With the setting "mirror", an item named "Signal
            // Mirror" matches. The item's own object name is used when UIData has no itemName.
            if (nm.IndexOf(_mirrorItemName.Value, System.StringComparison.OrdinalIgnoreCase) < 0) return; // не зеркало — не трогаем
            held.UIData.icon = IconTex();
            held.UIData.hasAltIcon = false;
            _iconReplaced = true;
            Log.LogWarning($"Иконка предмета '{nm}' подменена на зеркальную. Правка живёт до выхода из игры: файлы игры не трогаем.");
        }
        private static Texture2D IconTex()
        {
            // Draws a 128×128 disc centred at 63.5 with a radius of 58.88 px, and pixels outside
            // it are transparent. The mask stays 1 up to 0.82 r, about 48.3 px. SmoothStep then
            // fades it to 0 at the rim, blending the metal gradient into a dark edge.
            if (_iconTex != null) return _iconTex;
            const int S = 128;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "SunMirrorIcon", wrapMode = TextureWrapMode.Clamp };
            float c = (S - 1) / 2f;
            float r = S * 0.46f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > r) { t.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }
                    float mask = Mathf.SmoothStep(1f, 0f, (d - r * 0.82f) / (r * 0.18f)); // мягкая кромка
                    // вертикальный блеск + диагональный блик
                    float v = 0.55f + 0.35f * (y / (float)(S - 1));
                    Color col = Color.Lerp(new Color(0.18f, 0.19f, 0.21f), new Color(v * 0.95f, v * 0.97f, v), mask);
                    // The distance from the diagonal line dx = −dy through the centre. Within 0.16
                    // r, about 9.4 px, and only where the mask is above 0.5, the colour is pushed
                    // toward white. The strength is 85 % on the line and falls to 0 at the band
                    // edge.
                    float diag = Mathf.Abs((dx + dy) * 0.7071f);
                    if (diag < r * 0.16f && mask > 0.5f)
                        col = Color.Lerp(col, Color.white, 0.85f * (1f - diag / (r * 0.16f)));
                    t.SetPixel(x, y, col);
                }
            t.Apply();
            _iconTex = t;
            return t;
        }

        /// <summary>
        /// Idempotent: a parent already named SunMirrorTilt is reused. The new pivot takes the
        /// mesh's old local position with identity rotation and unit scale. Reparenting with
        /// worldPositionStays leaves the mesh at local origin with its original rotation, so
        /// tilting the pivot turns the mesh about its own origin.
        /// </summary>
        private Transform EnsureTiltPivot(Transform mesh)
        {
            if (mesh.parent != null && mesh.parent.name == "SunMirrorTilt") return mesh.parent;
            var pv = new GameObject("SunMirrorTilt").transform;
            pv.SetParent(mesh.parent, false);
            pv.localPosition = mesh.localPosition;
            pv.localRotation = Quaternion.identity;
            pv.localScale = Vector3.one;
            mesh.SetParent(pv, true);
            Log.LogInfo($"Tilt pivot вставлен над '{mesh.name}'.");
            return pv;
        }

        // Glint: a billboard quad with the flare texture at the disc's centre
        private void AddGlint(Transform modelRoot)
        {
            // The name lookup under modelRoot keeps repeated calls from stacking more than one
            // glint.
            if (!_glintOn.Value) return;
            if (modelRoot.Find("SunMirrorGlint") != null) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "SunMirrorGlint";
            var col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
            var mr = go.GetComponent<MeshRenderer>();
            // The sprite shader is tried first, with the legacy unlit transparent shader as
            // fallback.
            var sh = Shader.Find("Sprites/Default")
                     ?? Shader.Find("Unlit/Transparent");
            var mat = new Material(sh)
            {
                mainTexture = GetFlareTex(),
                color = new Color(1f, 1f, 1f, 1f),
            };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var tf = go.transform;
            tf.SetParent(modelRoot, false);
            tf.localPosition = Vector3.zero;
            var p = modelRoot.lossyScale;
            float gSize = _glintSize.Value;
            // Divides by the parent's world scale so the quad's world size equals the configured
            // size. For example, size 0.1 under a parent scaled 0.02 gives a local scale of 5. The
            // 1e-4 floor avoids dividing by zero.
            tf.localScale = new Vector3(gSize / Mathf.Max(1e-4f, Mathf.Abs(p.x)),
                                        gSize / Mathf.Max(1e-4f, Mathf.Abs(p.y)),
                                        gSize / Mathf.Max(1e-4f, Mathf.Abs(p.z)));
            go.AddComponent<Billboard>();
            _glintTf = tf;
            _glintBaseScale = tf.localScale;
            Log.LogInfo($"Glint added on '{modelRoot.parent?.name}' size={gSize}");
        }

        // Диагностика: самые блестящие материалы и зеркала игры — в лог.
        private void ScanShinyMaterials()
        {
            // Ranks materials by metallic times smoothness, so metallic 0.9 and smooth 0.5 score
            // 0.45. Scores at or below 0.05 are dropped. Each material name keeps its best score
            // and the renderer it was on. The top ten are logged in descending order, then scene
            // objects with mirror-like names. Any exception is reduced to a warning.
            try
            {
                var best = new Dictionary<string, (float score, Material mat, string on)>();
                foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    if (r == null || r.name.StartsWith(ModPlayerProp)) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null) continue;
                        if (!m.HasProperty("_BaseMetallic") || !m.HasProperty("_BaseSmooth")) continue;
                        float metallic = m.GetFloat("_BaseMetallic");
                        float smooth = m.GetFloat("_BaseSmooth");
                        float score = metallic * smooth;
                        if (score <= 0.05f) continue;
                        if (!best.ContainsKey(m.name) || best[m.name].score < score)
                            best[m.name] = (score, m, r.name);
                    }
                }
                var list = new List<(float score, Material mat, string on)>(best.Values);
                list.Sort((a, b) => b.score.CompareTo(a.score));
                Log.LogInfo($"=== БЛЕСТЯЩИЕ МАТЕРИАЛЫ ИГРЫ (найдено {list.Count}) ===");
                for (int i = 0; i < Mathf.Min(10, list.Count); i++)
                {
                    var (score, m, on) = list[i];
                    // Local formatters print "-" when the material lacks the property, so one dump
                    // line works across shaders.
                    string F(string prop) => m.HasProperty(prop) ? m.GetFloat(prop).ToString("0.00") : "-";
                    string C(string prop) => m.HasProperty(prop) ? m.GetColor(prop).ToString("F2") : "-";
                    string T(string prop) => m.HasProperty(prop) ? (m.GetTexture(prop) != null ? "есть" : "нет") : "-";
                    Log.LogInfo($"  [{i}] '{m.name}' на '{on}' score={score:0.00}");
                    Log.LogInfo($"      metallic={F("_BaseMetallic")} smooth={F("_BaseSmooth")} addSpec={F("_AddSpecular")} specPow={F("_SpecularPower")} noShadowSpec={F("_NoShadowSpec")} viewDir={F("_ViewDirBlend")}");
                    Log.LogInfo($"      baseColor={C("_BaseColor")} tint={C("_Tint")} texAmount={F("_BaseTexAmount")} baseTex={T("_BaseTexture")} color1={C("_Color1")} smooth1={F("_Smooth1")} tex1={T("_Texture1")} tri1={F("_Triplanar1On")}");
                }
                Log.LogInfo("=== конец списка блестящих ===");

                Log.LogInfo("=== ЗЕРКАЛА ИГРЫ ===");
                foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    if (t == null) continue;
                    string nm = t.name.ToLowerInvariant();
                    // The lower-cased name must contain "mirror", "photo" or "booth" for the
                    // object to be logged with its camera target and texture type.
                    if (!(nm.Contains("mirror") || nm.Contains("photo") || nm.Contains("booth"))) continue;
                    var cam = t.GetComponent<Camera>();
                    var rd = t.GetComponent<Renderer>();
                    string msg = $"  '{t.name}' path={GetPath(t)}";
                    if (cam != null) msg += $" | КАМЕРА: target={(cam.targetTexture != null ? $"RenderTexture {cam.targetTexture.width}x{cam.targetTexture.height}" : "нет")} enabled={cam.enabled}";
                    if (rd != null && rd.sharedMaterial != null)
                    {
                        var m = rd.sharedMaterial;
                        string tex = "нет";
                        if (m.HasProperty("_BaseTexture") && m.GetTexture("_BaseTexture") != null) tex = m.GetTexture("_BaseTexture").GetType().Name;
                        else if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null) tex = m.GetTexture("_MainTex").GetType().Name;
                        msg += $" | МАТЕРИАЛ '{m.name}' shader='{m.shader.name}' tex={tex}";
                    }
                    Log.LogInfo(msg);
                }
                Log.LogInfo("=== конец зеркал ===");
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"ScanShiny: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Builds a slash-separated hierarchy path such as "Root/Arm/Disc". It prepends at most 12
        /// ancestors, so deeper roots are left out of the string.
        /// </summary>
        private static string GetPath(Transform t)
        {
            var sb = new System.Text.StringBuilder(t.name);
            var p = t.parent;
            int guard = 0;
            while (p != null && guard++ < 12) { sb.Insert(0, p.name + "/"); p = p.parent; }
            return sb.ToString();
        }
    }
}
