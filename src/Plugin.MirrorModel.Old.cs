/*
 * Turns a held item's model into a mirror and keeps the helper objects around it up to date.
 * MakeCoverMirrored walks the model's renderers and either hands one to TrySetupRealMirror or
 * rewrites its material into a bright metallic surface. The first renderer it handles becomes the
 * disc in _discMesh, gets a tilt pivot in _tiltPivot and may get a glint quad. Other methods read
 * config entries and these shared fields to place the back plate, tilt the disc, move a reflection
 * probe, swap the inventory icon and drive a third-person camera. Procedural textures are built on
 * first request and cached in static fields, and ScanShinyMaterials only writes diagnostics to the
 * log.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Processes each renderer under root, inactive ones included, at most once per instance ID
        /// through _mirroredCovers, so calling it again on the same model touches only renderers it
        /// has not seen.
        /// </summary>
        private void MakeCoverMirrored(Transform root)
        {
            foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers, renderers whose name contains "hand" in any letter case and
                // the plugin's own "SunMirror" objects are never recolored.
                if (rend == null || rend is ParticleSystemRenderer) continue;
                if (rend.name.ToLowerInvariant().Contains("hand")) continue;
                if (rend.name.StartsWith("SunMirror")) continue;
                int id = rend.GetInstanceID();
                if (_mirroredCovers.Contains(id)) continue;
                _mirroredCovers.Add(id);
                // TrySetupRealMirror is tried only while no disc has been chosen; on success this
                // renderer becomes the disc and its material is left as the setup made it.
                if (_discMesh == null && TrySetupRealMirror(rend))
                {
                    _discMesh = rend.transform;
                    _tiltPivot = EnsureTiltPivot(rend.transform);
                    AddGlint(rend.transform);
                    continue;
                }
                // When a donor exists, the renderer gets a fresh copy of it, so the writes below
                // never change the donor material that other objects may share.
                Material donorM = FindDonorMaterial();
                if (donorM != null)
                    rend.material = new Material(donorM);
                // Reading Renderer.material returns a per-renderer instance, so the property
                // writes below affect only this renderer.
                Material m = rend.material;
                Log.LogInfo("MIRROR: '" + rend.name + "' mat='" + m.name + "' shader='" + m.shader.name + "'");
                // Every write is guarded by HasProperty, so the same block runs on any shader and
                // simply skips properties that shader lacks.
                if (m.HasProperty("_BaseTexture")) m.SetTexture("_BaseTexture", null);
                if (m.HasProperty("_BaseTexAmount")) m.SetFloat("_BaseTexAmount", 1f);
                if (m.HasProperty("_Texture1")) m.SetTexture("_Texture1", null);
                if (m.HasProperty("_Texture2")) m.SetTexture("_Texture2", null);
                if (m.HasProperty("_Texture3")) m.SetTexture("_Texture3", null);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_Tint")) m.SetColor("_Tint", new Color(0.62f, 0.64f, 0.68f, 1f));
                if (m.HasProperty("_Color1")) m.SetColor("_Color1", new Color(0.55f, 0.55f, 0.55f, 0.57f));
                if (m.HasProperty("_Smooth1")) m.SetFloat("_Smooth1", 1f);
                if (m.HasProperty("_Triplanar1On")) m.SetFloat("_Triplanar1On", 1f);
                if (m.HasProperty("_HueStr1")) m.SetFloat("_HueStr1", 0f);
                if (m.HasProperty("_HueStr2")) m.SetFloat("_HueStr2", 0f);
                if (m.HasProperty("_HueShifts1")) m.SetVector("_HueShifts1", Vector4.zero);
                if (m.HasProperty("_Mask1")) m.SetFloat("_Mask1", 0f);
                if (m.HasProperty("_Triplanar2On")) m.SetFloat("_Triplanar2On", 0f);
                if (m.HasProperty("_Triplanar3On")) m.SetFloat("_Triplanar3On", 0f);
                if (m.HasProperty("_TopDown2On")) m.SetFloat("_TopDown2On", 0f);
                // The _Texture1 slot cleared a few lines above is now filled with the texture from
                // GetFakeReflectionTex.
                if (m.HasProperty("_Texture1")) m.SetTexture("_Texture1", GetFakeReflectionTex());
                if (m.HasProperty("_Triplanar1On")) m.SetFloat("_Triplanar1On", 1f);
                if (m.HasProperty("_TopDown1On")) m.SetFloat("_TopDown1On", 1f);
                if (m.HasProperty("_UV1")) m.SetFloat("_UV1", 0f);
                if (m.HasProperty("_ViewDirBlend")) m.SetFloat("_ViewDirBlend", 1f);
                // Металлический блеск: metallic 1, smooth 1 чтобы блик был тугой.
                if (m.HasProperty("_BaseMetallic")) m.SetFloat("_BaseMetallic", 1f);
                if (m.HasProperty("_BaseSmooth")) m.SetFloat("_BaseSmooth", 1f);
                if (m.HasProperty("_Smooth1")) m.SetFloat("_Smooth1", 1f);
                if (m.HasProperty("_Smooth2")) m.SetFloat("_Smooth2", 1f);
                if (m.HasProperty("_Smooth3")) m.SetFloat("_Smooth3", 1f);
                if (m.HasProperty("_AddSpecular")) m.SetFloat("_AddSpecular", 0f);
                if (m.HasProperty("_SpecularPower")) m.SetFloat("_SpecularPower", 1f);
                if (m.HasProperty("_NoShadowSpec")) m.SetFloat("_NoShadowSpec", 0f);
                if (m.HasProperty("_ViewDirBlend")) m.SetFloat("_ViewDirBlend", 0f);
                // If no real mirror was set up, the first renderer recolored here becomes the
                // disc, and later renderers are only recolored.
                if (_discMesh == null)
                {
                    _discMesh = rend.transform;
                    _tiltPivot = EnsureTiltPivot(rend.transform);
                    AddGlint(rend.transform);
                }
            }
        }
        /// <summary>
        /// Turning the option off destroys any probe. Otherwise, while a mirror is held and the
        /// local character exists, the probe is created on demand, follows the character and
        /// re-renders on a countdown.
        /// </summary>
        private void UpdateReflectionProbe()
        {
            if (!_reflProbeOn.Value)
            {
                if (_probe != null)
                {
                    UnityEngine.Object.Destroy(_probe.gameObject);
                    _probe = null;
                }
                return;
            }
            if (!_holdingMirror)
            {
                return;
            }
            Character ch = Character.localCharacter;
            if (ch == null)
            {
                return;
            }
            if (_probe == null)
            {
                GameObject go = new GameObject("SunMirrorReflectionProbe");
                // DontDestroyOnLoad keeps the probe object alive across scene loads, so _probe
                // does not point at a destroyed object after a scene change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _probe = go.AddComponent<ReflectionProbe>();
                _probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                // With ViaScripting the probe updates only when RenderProbe is called below, and
                // IndividualFaces lets Unity spread the cube faces over several frames.
                _probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
                _probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.IndividualFaces;
                // Resolution is clamped to 32..256 and read only when the probe is created, so a
                // setting of 512 gives 256, and later config changes apply only after the probe is
                // rebuilt.
                _probe.resolution = Mathf.Clamp(_reflRes.Value, 32, 256);
                _probe.cullingMask = int.MaxValue;
                _probe.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.Skybox;
                _probe.size = Vector3.one * 60f;
                _probe.boxProjection = false;
                Log.LogInfo("Reflection probe created (res=" + _probe.resolution + ").");
            }
            // The probe sits 1.2 units above the character's position and moves with it on every
            // call, even between renders.
            _probe.transform.position = ch.transform.position + Vector3.up * 1.2f;
            _probeTimer -= Time.deltaTime;
            if (_probeTimer <= 0f)
            {
                // The interval is at least 0.25 s, so a setting of 0.1 still gives at most four
                // renders per second.
                _probeTimer = Mathf.Max(0.25f, _reflRefresh.Value);
                _probe.RenderProbe();
            }
        }
        /// <summary>
        /// Sets the pivot's local rotation outright to an X-axis angle of _discTilt degrees, so
        /// repeated calls do not add up, and the mesh below keeps its own rotation.
        /// </summary>
        private void ApplyDiscTilt()
        {
            if (_tiltPivot == null)
            {
                return;
            }
            _tiltPivot.localRotation = Quaternion.Euler(_discTilt.Value, 0f, 0f);
        }
        /// <summary>
        /// Builds a 64x64 vertical gradient once and caches it. Brightness rises from 0.55 on the
        /// bottom row to 1.0 on row 63, and red and green are scaled by 0.93 and 0.96, which gives
        /// a cool grey.
        /// </summary>
        private static Texture2D IdleTex()
        {
            if (_idleTex != null)
                return _idleTex;
            const int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                name = "SunMirrorIdle"
            };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
            {
                float v = 0.55f + 0.45f * (y / (float)(n - 1));
                Color c = new Color(v * 0.93f, v * 0.96f, v, 1f);
                for (int x = 0; x < n; x++)
                    t.SetPixel(x, y, c);
            }
            // Apply uploads the SetPixel changes to the GPU; without it the texture would render
            // without the drawn pixels.
            t.Apply();
            _idleTex = t;
            return t;
        }
        /// <summary>
        /// Builds a 256x256 dark plate with two centered words and caches it in _backTex.
        /// </summary>
        private static Texture2D BackTex()
        {
            if (_backTex != null)
                return _backTex;
            const int n = 256;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false){name = "SunMirrorBack"};
            t.wrapMode = TextureWrapMode.Clamp;
            Color plate = new Color(0.16f, 0.17f, 0.19f, 1f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    t.SetPixel(x, y, plate);
            Color txt = new Color(0.88f, 0.88f, 0.90f, 1f);
            // At scale 1 each word is 7 font rows of 5 texels, 35 texels tall, so "SIGNAL" fills
            // rows 150 to 184 and "MIRROR" rows 110 to 144, with a 5-row gap between them.
            DrawText(t, "SIGNAL", 1, 150, txt);
            DrawText(t, "MIRROR", 1, 110, txt);
            t.Apply();
            _backTex = t;
            return t;
        }
        private static void DrawText(Texture2D t, string text, int scale, int baseY, Color col)
        {
            // Each glyph cell is 6 columns wide, 5 for the glyph and 1 for spacing, and every font
            // pixel is drawn as a block of scale*5 texels. At scale 1 a cell is 30 texels, so
            // "SIGNAL" is 180 texels wide and x0 is 38; the bounds check drops texels outside the
            // texture.
            int w = text.Length * 6 * scale * 5;
            int x0 = (t.width - w) / 2;
            int x = x0;
            foreach (char ch in text)
            {
                string[] g;
                // A character missing from Glyphs still advances x by a full cell, so it leaves a
                // blank gap of the same width.
                if (!Glyphs.TryGetValue(ch, out g))
                {
                    x += 6 * scale * 5;
                    continue;
                }
                // Each glyph is read as 7 strings of 5 characters, where '1' marks a lit pixel.
                // Row 0 maps to the highest py through (6 - r), because texture y grows upward.
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 5; c++)
                        if (g[r][c] == '1')
                            for (int sy = 0; sy < scale * 5; sy++)
                                for (int sx = 0; sx < scale * 5; sx++)
                                {
                                    int px = x + c * scale * 5 + sx;
                                    int py = baseY + (6 - r) * scale * 5 + sy;
                                    if (px >= 0 && px < t.width && py >= 0 && py < t.height)
                                        t.SetPixel(px, py, col);
                                }
                x += 6 * scale * 5;
            }
        }
        /// <summary>
        /// When the option is off, any plate is destroyed. A plate already parented to this disc is
        /// kept as is, and a plate left on a different disc is destroyed and rebuilt here.
        /// </summary>
        private void EnsureBackPlate(Transform disc)
        {
            if (!_backPlate.Value)
            {
                if (_backPlateTf != null)
                {
                    UnityEngine.Object.Destroy(_backPlateTf.gameObject);
                    _backPlateTf = null;
                }
                return;
            }
            if (_backPlateTf != null && _backPlateTf.parent == disc)
                return;
            if (_backPlateTf != null)
                UnityEngine.Object.Destroy(_backPlateTf.gameObject);
            GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plane.name = "SunMirrorBackPlate";
            // The collider that CreatePrimitive adds is removed so the plate does not collide with
            // anything.
            Collider col = plane.GetComponent<Collider>();
            if (col != null)
                UnityEngine.Object.Destroy(col);
            plane.layer = MirrorLayer;
            MeshRenderer mr = plane.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Falls back to the built-in unlit shader when the URP unlit shader is not found.
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture");
            Material m = new Material(sh){name = "SunMirrorBackMat"};
            // The texture goes into _BaseMap for URP shaders and into mainTexture as well, so
            // either shader shows it.
            if (m.HasProperty("_BaseMap"))
                m.SetTexture("_BaseMap", BackTex());
            m.mainTexture = BackTex();
            mr.material = m;
            plane.transform.SetParent(disc, false);
            // Without a renderer on the disc or its children, the plate assumes a 0.3 m disc.
            float discD = 0.3f;
            Renderer dr = disc.GetComponent<Renderer>() ?? disc.GetComponentInChildren<Renderer>();
            if (dr != null)
            {
                Vector3 b = dr.bounds.size;
                // The largest world-space extent of the renderer bounds is used as the disc
                // diameter.
                discD = Mathf.Max(b.x, Mathf.Max(b.y, b.z));
            }
            Vector3 ls = disc.lossyScale;
            // Dividing by lossy scale makes the plate's world size equal discD * sc. For example,
            // with discD 0.3, sc 1 and a lossy x of 0.5, the local x is 0.6 and the world width is
            // 0.3. Axes with almost no scale are treated as 1.
            float sx = Mathf.Abs(ls.x) > 1e-5f ? Mathf.Abs(ls.x) : 1f;
            float sy = Mathf.Abs(ls.y) > 1e-5f ? Mathf.Abs(ls.y) : 1f;
            float sc = Mathf.Max(0.1f, _backPlateScale.Value);
            plane.transform.localScale = new Vector3(discD * sc / sx, discD * sc / sy, 1f);
            // A 180° turn about Y reverses the one-sided quad so its front faces the opposite way
            // along the disc's local Z axis.
            plane.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // The world-space gap is converted to local units through the lossy z scale, and the
            // plate is placed on the disc's negative local Z side.
            float zl = Mathf.Abs(_backPlateGap.Value) / (Mathf.Abs(ls.z) > 1e-5f ? Mathf.Abs(ls.z) : 1f);
            plane.transform.localPosition = new Vector3(0f, 0f, -zl);
            _backPlateTf = plane.transform;
            Log.LogInfo("Задняя крышка: диск '" + disc.name + "' габарит "
                        + discD.ToString("0.000") + " м, "
                        + "lossyScale (" + ls.x.ToString("0.000") + ", "
                        + ls.y.ToString("0.000") + ", " + ls.z.ToString("0.000")
                        + "), локальный масштаб крышки ("
                        + plane.transform.localScale.x.ToString("0.000") + ", "
                        + plane.transform.localScale.y.ToString("0.000") + "), "
                        + "слой " + plane.layer + ", шейдер '" + m.shader.name + "'.");
        }
        /// <summary>
        /// Runs at most once per session because of _iconReplaced, and only while the held item's
        /// UI name contains the configured mirror name in any letter case.
        /// </summary>
        private void ReplaceInventoryIcon()
        {
            if (!_ownIcon.Value || _iconReplaced)
                return;
            Character ch = Character.localCharacter;
            Item cur = ch?.data?.currentItem;
            if (cur == null || cur.UIData == null)
                return;
            // Falls back to the object name when the UI data has no item name.
            string nm = cur.UIData.itemName ?? cur.name;
            if (nm.IndexOf(_mirrorItemName.Value, StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // Only the in-memory UI data is changed, so the icon swap lasts until the game exits.
            cur.UIData.icon = IconTex();
            cur.UIData.hasAltIcon = false;
            _iconReplaced = true;
            Log.LogWarning("Иконка предмета '" + nm + "' подменена на зеркальную. Правка живёт до выхода из игры: файлы игры не трогаем.");
        }
        /// <summary>
        /// Builds a 128x128 round icon once and caches it. Pixels farther than rim (about 58.9
        /// texels) from the center (63.5, 63.5) stay transparent.
        /// </summary>
        private static Texture2D IconTex()
        {
            if (_iconTex != null)
                return _iconTex;
            const int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false){name = "SunMirrorIcon"};
            t.wrapMode = TextureWrapMode.Clamp;
            float cen = (n - 1) / 2f;
            float rim = n * 0.46f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x - cen;
                    float dy = y - cen;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > rim)
                    {
                        t.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                        continue;
                    }
                    // SmoothStep clamps its parameter, so inside is 1 up to 0.82 * rim (about 48.3
                    // texels) and falls smoothly to 0 at rim. At r of about 53.6, halfway through
                    // that band, it is 0.5, and the gradient face blends into the dark edge color.
                    float inside = Mathf.SmoothStep(1f, 0f, (r - rim * 0.82f) / (rim * 0.18f));
                    float v = 0.55f + 0.35f * (y / (float)(n - 1));
                    Color body = Color.Lerp(new Color(0.18f, 0.19f, 0.21f), new Color(v * 0.95f, v * 0.97f, v), inside);
                    // streak is the distance from the diagonal where dx = -dy. Pixels within 0.16
                    // * rim (about 9.4 texels) of it, and inside the bright face, are pushed
                    // toward white, by up to 85% on the line itself.
                    float streak = Mathf.Abs(dx + dy) * 0.7071f;
                    if (streak < rim * 0.16f && inside > 0.5f)
                    {
                        body = Color.Lerp(body, Color.white, 0.85f * (1f - streak / (rim * 0.16f)));
                    }
                    t.SetPixel(x, y, body);
                }
            t.Apply();
            _iconTex = t;
            return t;
        }
        /// <summary>
        /// Returns the existing pivot if the mesh already sits under one, so calling it twice never
        /// stacks pivots.
        /// </summary>
        private Transform EnsureTiltPivot(Transform mesh)
        {
            if (mesh.parent != null && mesh.parent.name == "SunMirrorTilt")
                return mesh.parent;
            GameObject piv = new GameObject("SunMirrorTilt");
            Transform pt = piv.transform;
            // The pivot takes the mesh's place under the same parent, at its local position, with
            // identity rotation and unit scale.
            pt.SetParent(mesh.parent, false);
            pt.localPosition = mesh.localPosition;
            pt.localRotation = Quaternion.identity;
            pt.localScale = Vector3.one;
            // Reparenting with worldPositionStays keeps the mesh where it is in the world. Since
            // the pivot starts at the mesh's own position, rotating the pivot turns the mesh about
            // that point.
            mesh.SetParent(pt, true);
            Log.LogInfo("Tilt pivot вставлен над '" + mesh.name + "'.");
            return pt;
        }
        /// <summary>
        /// Skips the work when the glint is disabled or a direct child named "SunMirrorGlint"
        /// already exists under modelRoot.
        /// </summary>
        private void AddGlint(Transform modelRoot)
        {
            if (!_glintOn.Value || modelRoot.Find("SunMirrorGlint") != null)
            {
                return;
            }
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = "SunMirrorGlint";
            Collider col = g.GetComponent<Collider>();
            // The primitive's collider is removed so the glint quad has no physics.
            if (col != null)
                UnityEngine.Object.Destroy(col);
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            Material m = new Material(sh){mainTexture = GetFlareTex(), color = new Color(1f, 1f, 1f, 1f)};
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            Transform t = g.transform;
            t.SetParent(modelRoot, false);
            t.localPosition = Vector3.zero;
            // Dividing by the parent's lossy scale gives the glint a world size of about sz. For
            // example, sz 0.2 under a lossy scale of 0.5 becomes 0.4 locally, and the 0.0001 floor
            // prevents division by zero.
            Vector3 parentLs = modelRoot.lossyScale;
            float sz = _glintSize.Value;
            t.localScale = new Vector3(
                sz / Mathf.Max(0.0001f, Mathf.Abs(parentLs.x)),
                sz / Mathf.Max(0.0001f, Mathf.Abs(parentLs.y)),
                sz / Mathf.Max(0.0001f, Mathf.Abs(parentLs.z))
            );
            g.AddComponent<Billboard>();
            // The glint transform and its starting local scale are kept in shared fields.
            _glintTf = t;
            _glintBaseScale = t.localScale;
            Log.LogInfo("Glint added on '" + modelRoot.parent?.name + "' size=" + sz);
        }
        /// <summary>
        /// A diagnostic pass that only writes to the log. It scores materials that have both
        /// _BaseMetallic and _BaseSmooth by their product, then lists name-matched transforms, and
        /// any exception is logged as a warning instead of propagating.
        /// </summary>
        private void ScanShinyMaterials()
        {
            try
            {
                Dictionary<string, ValueTuple<float, Material, string>> found
                    = new Dictionary<string, ValueTuple<float, Material, string>>();
                foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    if (r == null || r.name.StartsWith("SunMirror"))
                        continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null)
                            continue;
                        if (!m.HasProperty("_BaseMetallic") || !m.HasProperty("_BaseSmooth"))
                            continue;
                        float metallic = m.GetFloat("_BaseMetallic");
                        float smooth = m.GetFloat("_BaseSmooth");
                        float score = metallic * smooth;
                        // Only materials scoring above 0.05 are kept. For example, 0.8 * 0.5 = 0.4
                        // is kept, while 0.2 * 0.2 = 0.04 is dropped.
                        if (score <= 0.05f)
                            continue;
                        // Materials are deduplicated by name, keeping the highest-scoring instance
                        // along with the renderer it was found on.
                        if (!found.ContainsKey(m.name) || found[m.name].Item1 < score)
                            found[m.name] = new ValueTuple<float, Material, string>(score, m, r.name);
                    }
                }
                List<ValueTuple<float, Material, string>> sorted
                    = new List<ValueTuple<float, Material, string>>(found.Values);
                // Sorts in descending order of score, and the loop below logs at most the first
                // ten entries.
                sorted.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                Log.LogInfo("=== БЛЕСТЯЩИЕ МАТЕРИАЛЫ ИГРЫ (найдено " + sorted.Count + ") ===");
                for (int i = 0; i < Mathf.Min(10, sorted.Count); i++)
                {
                    ValueTuple<float, Material, string> t = sorted[i];
                    float score = t.Item1;
                    Material m = t.Item2;
                    // These local helpers format a float, color or texture presence for a
                    // property, and print "-" when the shader lacks that property.
                    string f(string p) => m.HasProperty(p) ? m.GetFloat(p).ToString("0.00") : "-";
                    string c(string p) => m.HasProperty(p) ? m.GetColor(p).ToString("F2") : "-";
                    string tx(string p) => m.HasProperty(p) ? (m.GetTexture(p) != null ? "есть" : "нет") : "-";
                    string rname = t.Item3;
                    Log.LogInfo("  [" + i + "] '" + m.name + "' на '" + rname + "' score=" + score.ToString("0.00"));
                    Log.LogInfo("      metallic=" + f("_BaseMetallic") + " smooth=" + f("_BaseSmooth")
                                + " addSpec=" + f("_AddSpecular") + " specPow=" + f("_SpecularPower")
                                + " noShadowSpec=" + f("_NoShadowSpec") + " viewDir=" + f("_ViewDirBlend"));
                    Log.LogInfo("      baseColor=" + c("_BaseColor") + " tint=" + c("_Tint")
                                + " texAmount=" + f("_BaseTexAmount") + " baseTex=" + tx("_BaseTexture")
                                + " color1=" + c("_Color1") + " smooth1=" + f("_Smooth1")
                                + " tex1=" + tx("_Texture1") + " tri1=" + f("_Triplanar1On"));
                }
                Log.LogInfo("=== конец списка блестящих ===");
                // Все зеркала: меш + материал + (если есть) камера с RenderTexture.
                Log.LogInfo("=== ЗЕРКАЛА ИГРЫ ===");
                foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    if (t == null)
                    {
                        continue;
                    }
                    string nm = t.name.ToLowerInvariant();
                    // Only transforms whose lowercased name contains "mirror", "photo" or "booth"
                    // are reported.
                    if (!nm.Contains("mirror") && !nm.Contains("photo") && !nm.Contains("booth"))
                        continue;
                    Camera cam = t.GetComponent<Camera>();
                    Renderer mr = t.GetComponent<Renderer>();
                    string line = "  '" + t.name + "' path=" + GetPath(t);
                    if (cam != null)
                        line += " | КАМЕРА: target=" + (cam.targetTexture != null ? "RenderTexture " + cam.targetTexture.width + "x" + cam.targetTexture.height : "нет") + " enabled=" + cam.enabled;
                    if (mr != null && mr.sharedMaterial != null)
                    {
                        Material mm = mr.sharedMaterial;
                        string tx = "нет";
                        // Reports the type name of the _BaseTexture texture if it is set,
                        // otherwise that of _MainTex, otherwise "нет".
                        if (mm.HasProperty("_BaseTexture") && mm.GetTexture("_BaseTexture") != null)
                        {
                            tx = mm.GetTexture("_BaseTexture").GetType().Name;
                        }
                        else if (mm.HasProperty("_MainTex") && mm.GetTexture("_MainTex") != null)
                        {
                            tx = mm.GetTexture("_MainTex").GetType().Name;
                        }
                        line += " | МАТЕРИАЛ '" + mm.name + "' shader='" + mm.shader.name + "' tex=" + tx;
                    }
                    Log.LogInfo(line);
                }
                Log.LogInfo("=== конец зеркал ===");
            }
            catch (Exception e)
            {
                Log.LogWarning("ScanShiny: " + e.GetType().Name + ": " + e.Message);
            }
        }
        /// <summary>
        /// Prepends at most 12 ancestor names; the check i++ &lt; 12 passes for i = 0..11. Deeper
        /// hierarchies lose their topmost names.
        /// </summary>
        private static string GetPath(Transform t)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(t.name);
            Transform p = t.parent;
            for (int i = 0; p != null && i++ < 12; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
        private void SyncReskins()
        {
            // Walks the list backward so RemoveAt does not shift entries that are still to be
            // visited. Pairs whose item or object compares equal to null, which includes destroyed
            // Unity objects, are dropped.
            for (int i = _reskins.Count - 1; i >= 0; i--)
            {
                ValueTuple<Item, GameObject> rs = _reskins[i];

                if (rs.Item1 == null || rs.Item2 == null)
                    _reskins.RemoveAt(i);
            }
        }
        /// <summary>
        /// Flips the mode, creates the camera on first use and sets its active state to match the
        /// new mode.
        /// </summary>
        private void ToggleThirdPerson()
        {
            _tpActive = !_tpActive;
            EnsureTpCam();
            if (_tpCam != null) _tpCam.gameObject.SetActive(_tpActive);
            Log.LogInfo("ThirdPerson cam: " + _tpActive);
        }
        /// <summary>
        /// Creates the camera once. It copies FOV and clip planes from Camera.main when one exists,
        /// and its depth is one higher so it renders after the main camera. It starts inactive and
        /// survives scene loads.
        /// </summary>
        private void EnsureTpCam()
        {
            if (_tpCam != null) return;
            GameObject go = new GameObject("SunMirrorTPCam");
            _tpCam = go.AddComponent<Camera>();
            Camera main = Camera.main;
            if (main != null)
            {
                _tpCam.fieldOfView = main.fieldOfView;
                _tpCam.depth = main.depth + 1;
                _tpCam.nearClipPlane = main.nearClipPlane;
                _tpCam.farClipPlane = main.farClipPlane;
            }
            _tpCam.cullingMask = ~0;
            _tpCam.clearFlags = CameraClearFlags.Skybox;
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        /// <summary>
        /// Does nothing unless the mode is on, the camera exists and a character is given.
        /// </summary>
        private void UpdateThirdPerson(Character me)
        {
            if (!_tpActive || _tpCam == null || me == null) return;
            Camera main = Camera.main;
            Vector3 pivot = me.transform.position + Vector3.up * 1.5f;
            Vector3 camFwd;
            // View direction comes from the main camera if there is one, then from the character's
            // look direction if it is longer than 0.1, and finally from the character's forward
            // axis.
            if (main != null) camFwd = main.transform.forward;
            else if (me.data.lookDirection.sqrMagnitude > 0.01f) camFwd = me.data.lookDirection.normalized;
            else camFwd = me.transform.forward;
            // The camera sits ahead of the pivot along the view direction and looks back at it.
            // With a distance of 3, it is 3 units forward of a point 1.5 above the character, plus
            // 0.4 up.
            _tpCam.transform.position = pivot + camFwd * _tpDistance.Value + Vector3.up * 0.4f;
            _tpCam.transform.LookAt(pivot);
        }
    }
}
