using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SunMirror;

public partial class Plugin : BaseUnityPlugin
{
    public static string Name => "SunMirror";
    public static string Version => "0.1.11";
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Plugin Instance = null!;

    /// <summary>
    /// Пиксельный шрифт 5×7: строки глифа сверху вниз, «1» — закрашенный пиксель.
    /// </summary>
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['S'] = new[] { "01111", "10000", "10000", "01110", "00001", "00001", "11110" },
        ['I'] = new[] { "11111", "00100", "00100", "00100", "00100", "00100", "11111" },
        ['G'] = new[] { "01110", "10001", "10000", "10111", "10001", "10001", "01110" },
        ['N'] = new[] { "10001", "11001", "11001", "10101", "10011", "10011", "10001" },
        ['A'] = new[] { "01110", "10001", "10001", "11111", "10001", "10001", "10001" },
        ['L'] = new[] { "10000", "10000", "10000", "10000", "10000", "10000", "11111" },
        ['M'] = new[] { "10001", "11011", "10101", "10101", "10001", "10001", "10001" },
        ['R'] = new[] { "11110", "10001", "10001", "11110", "10100", "10010", "10001" },
        ['O'] = new[] { "01110", "10001", "10001", "10001", "10001", "10001", "01110" },
        [' '] = new[] { "00000", "00000", "00000", "00000", "00000", "00000", "00000" },
    };

    private sealed class BlindState
    {
        public float until;
        public float beganAt;
        public float emoteStarted;
        public bool posePinned;
        public bool forcePrev;
        public CharacterMovement mv;
        public float nextWobbleAt;
        public float nextEmoteAt;
        public bool emoteOnB;
        public string emoteState = "";
        public float moveModPrev = 1f;
        public float wobbleSide = 1f;
        /// <summary>Сохранённые текстуры материалов лица, чтобы вернуть их после эффекта.</summary>
        public readonly List<(Material m, string prop, Texture prev)> faceBackup = new();
    }

    private Vector3 _glintBaseScale = Vector3.one;
    private readonly System.Collections.Generic.List<(Item item, GameObject viewer)> _reskins = new();
    private float _lastLocalHitTime = -999f;
    private float _prefabDumpAt = -1f;
    private float _selfBlindAt = -1f;
    private readonly Dictionary<int, (float until, float mult)> _blindCharge = new();
    private readonly Dictionary<int, float> _reactionAt = new();
    private string _emoteState = "";
    private int _lastShiftFrame = -1;
    private readonly HashSet<int> _mirroredCovers = new();
    private readonly Dictionary<Character, BlindState> _blinds = new();
    private float _lastEmoteTime = -99f;
    private readonly Dictionary<int, float> _cooldownUntil = new();
    private string _lastItemLogged = "";

    /// <summary>Имена типов наших компонентов.</summary>
    private static readonly string[] OurComponentTypes = { "SunMirrorNet", "SunMirrorDummy" };

    private static readonly string[] SynthPresets = { "shing", "sparkle", "bell", "wobble", "zap", "hum" };
    private static string _sfxCacheName = "";

    private readonly List<string> _sfxCandidates = new();       // отфильтрованные имена кэша
    private int _sfxPick = -1;                                  // индекс клипа в кэше
    private string _sfxFilterUsed = "\0";                       // фильтр, по которому выбран кэш
    private readonly Dictionary<string, SFX_Instance> _synthCache = new();
    private readonly List<Character> _blindScratch = new();

    private void ProbeNetwork()
    {
        // Diagnostic dump only; it reads scene and network state and resets the frame-time
        // accumulators, nothing else.
        var spawners = UnityEngine.Object.FindObjectsByType<BotSpawner>(FindObjectsSortMode.None);
        var chars = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
        Log.LogWarning($"[NET] BotSpawner в сцене: {spawners.Length}; " +
            $"botPrefab задан: {spawners.Length > 0 && spawners[0].botPrefab != null}");
        Log.LogWarning($"[NET] Character в сцене: {chars.Length}");
        foreach (var c in chars)
            Log.LogWarning($"[NET]   '{c.name}' isBot={c.isBot} IsLocal={c.IsLocal} " +
                $"viewID={(c.photonView != null ? c.photonView.ViewID : -1)}");
        Log.LogWarning($"[NET] PhotonNetwork: InRoom={Photon.Pun.PhotonNetwork.InRoom} " +
            $"IsMaster={Photon.Pun.PhotonNetwork.IsMasterClient} Offline={Photon.Pun.PhotonNetwork.OfflineMode} " +
            $"игроков={Photon.Pun.PhotonNetwork.CurrentRoom?.PlayerCount ?? 0}");
        // Counts by type name so inactive objects are included; more than one of our components
        // per character means stale duplicates were left behind.
        int nets = 0, dums = 0;
        foreach (var mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (mb == null) continue;
            string t = mb.GetType().Name;
            if (t == nameof(SunMirrorNet)) nets++;
            else if (t == nameof(SunMirrorDummy)) dums++;
        }
        Log.LogWarning($"[NET] наших компонентов в сцене: SunMirrorNet={nets}, SunMirrorDummy={dums} " +
            $"(персонажей {Character.AllCharacters.Count} — больше одного на персонажа это мусор)");
        // Guarded so the averages never divide by zero when no frames were sampled since the last
        // dump.
        if (_fpsFrames > 0)
        {
            // Average frame time in ms; e.g. 0.5 s accumulated over 30 frames gives 16.67 ms,
            // about 60 fps.
            float avgMs = _fpsAccum / _fpsFrames * 1000f, ours = _selfMs / _fpsFrames;
            Log.LogWarning($"[PERF] кадр {avgMs:0.00} мс ({1000f / avgMs:0} fps), " +
                $"из них наш Update {ours:0.000} мс ({ours / avgMs * 100f:0.0}%), " +
                $"замер по {_fpsFrames} кадрам; ослеплено {_blinds.Count}, зеркало в руках {_holdingMirror}");
            // Reset after logging so each dump reports only the frames since the previous one.
            _fpsAccum = 0f;
            _fpsFrames = 0;
            _selfMs = 0f;
        }
    }

    /// <summary>Выводит в лог список ртов из <c>Customization.mouths</c> — имена для Emote/BlindMouthName.</summary>
    private void DumpMouths()
    {
        // The singleton may not exist yet, for example before a level loads, so a null result is
        // reported instead of thrown.
        var opts = Zorro.Core.Singleton<Customization>.Instance?.mouths;
        if (opts == null) { Log.LogWarning("[N] Customization.mouths недоступен."); return; }
        Log.LogWarning($"[N] === рты ({opts.Length} шт.), имя вписывать в Emote/BlindMouthName ===");
        for (int i = 0; i < opts.Length; i++)
        {
            var o = opts[i];
            // Null entries are skipped but keep their index, so printed numbers still match
            // positions in the array.
            if (o == null) continue;
            Log.LogWarning($"[N]   {i,2}: '{o.name}' текстура='{(o.texture != null ? o.texture.name : "НЕТ")}'" +
                (o.isBlank ? " (пустой)" : ""));
        }
    }


    private void SelfRagdollTest()
    {
        Character me = Character.localCharacter;
        if (me == null)
        {
            Log.LogInfo("SelfTest: no local character.");
            return;
        }

        // Logs the emote list on the first self-test, so emote names can be checked before one is
        // configured.
        LogEmotesOnce();

        // NOT calling Fall(): blind only, no ragdoll.
        _lastLocalHitTime = Time.time;
        // Timestamps use Time.time, so these windows are measured in scaled game time.
        _selfDemoUntil = Time.time + _stunDelay.Value;
        if (_useEmote.Value && !string.IsNullOrEmpty(_emoteName.Value))
            PlayVictimEmote(me, _emoteName.Value);
        StartOrRefreshBlind(me, _stunDelay.Value);
        Log.LogInfo("SelfTest: blind on self (no fall).");
    }

    /// <summary>
    /// Dumps the available EmoteWheelData names (raw and localized) into the log once.
    /// </summary>
    private void LogEmotesOnce()
    {
        // The flag is set before the search, so a failure inside the try is not retried on later
        // calls.
        if (_emotesLogged) return;
        _emotesLogged = true;
        try
        {
            // FindObjectsOfTypeAll also returns assets that are not in the scene, which is where
            // emote wheel data lives.
            var assets = Resources.FindObjectsOfTypeAll<EmoteWheelData>();
            Log.LogInfo($"=== Available emotes ({assets.Length}) ===");
            foreach (var e in assets)
                Log.LogInfo($"  emoteName='{e.emoteName}'  localized='{SafeLocalize(e.emoteName)}'  anim='{e.anim}'");
        }
        catch (Exception e)
        {
            Log.LogWarning("Emote listing failed: " + e.Message);
        }
    }

    #region Custom model

    /// <summary>
    /// Where to hang the mirror: a right hand bone first, then a left one, then any
    /// hand-like bone. Without a bone: the item animation anchor, the main camera,
    /// or the character root.
    /// </summary>
    private static Transform GetHandAnchor(Character me)
    {
        Transform hand = FindHandBone(me);
        if (hand != null) return hand;
        var refs = me.refs;
        if (refs != null && refs.animationItemTransform != null) return refs.animationItemTransform;
        if (Camera.main != null) return Camera.main.transform;
        return me.transform;
    }

    private static Transform FindHandBone(Character me)
    {
        Transform right = null, left = null, any = null;
        foreach (var t in me.GetComponentsInChildren<Transform>())
        {
            // Lower-cased once so every substring test below is case-insensitive.
            string n = t.name.ToLowerInvariant();
            // Reject IK/target helpers (e.g. "m.ShoulderTargetR") and non-hand bones.
            if (n.Contains("ik")) continue;
            // The exclusion checks run before the hand match, so a name like "HandTarget" is
            // rejected even though it contains "hand".
            if (n.Contains("target") || n.Contains("upper") || n.Contains("shirt")
                || n.Contains("finger") || n.Contains("thumb")) continue;
            if (n.Contains("hand") || n.Contains("wrist") || n.Contains("palm"))
            {
                // The first hand-like bone is kept as a fallback in case no side can be read from
                // the name.
                if (any == null) any = t;
                // The right side is tested first, so a name containing both markers counts as
                // right.
                if (n.Contains("_r") || n.Contains(".r") || n.Contains("right")) { if (right == null) right = t; }
                else if (n.Contains("_l") || n.Contains(".l") || n.Contains("left")) { if (left == null) left = t; }
            }
        }
        return right ?? left ?? any;
    }

    private static void RecenterAndScale(GameObject root, float targetSize)
    {
        var rs = root.GetComponentsInChildren<Renderer>();
        if (rs.Length == 0) { Log.LogWarning("Model has no renderers!"); return; }
        // Bounds start from the first renderer, because an empty Bounds would pull the origin into
        // the union.
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);

        // Recenter: shift children so bounds center lands at origin (unparent-safe).
        Vector3 localCenter = root.transform.InverseTransformPoint(b.center);
        // Only direct children are moved, so the root keeps its own position under its parent.
        foreach (Transform child in root.transform) child.localPosition -= localCenter;

        float max = Mathf.Max(b.size.x, b.size.y, b.size.z);
        // Scales so the largest dimension becomes targetSize; e.g. a 2 m model with target 0.25 is
        // multiplied by 0.125. Near-zero bounds are left unscaled.
        if (max > 0.0001f) root.transform.localScale *= (targetSize / max);
        Log.LogInfo($"Model bounds size={b.size}, renderers={rs.Length}, scaled to ~{targetSize}m.");
    }

    /// <summary>
    /// Gives materials named *MIRROR* a chrome look: near-white albedo, high metallic,
    /// very smooth, with a faint emission.
    /// </summary>
    private static void TuneMirrorMaterial(GameObject root)
    {
        // Tune only our mirror materials.
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>())
        {
            // The shared material is edited, so every renderer that uses it changes too, not just
            // this instance.
            Material m = mr.sharedMaterial;
            if (m == null || !m.name.ToUpperInvariant().Contains("MIRROR")) continue;
            // Both _BaseColor and _Color are set so the tint works under either shader naming
            // convention.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.82f, 0.84f, 0.88f, 1f));
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.82f, 0.84f, 0.88f, 1f));
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.85f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.9f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 1f);
            if (m.HasProperty("_EmissionColor"))
            {
                // The keyword must be on, or the shader ignores _EmissionColor.
                m.EnableKeyword("_EMISSION");
                // e.g. 0.85 × 0.25 ≈ 0.21, a faint glow rather than a bright light.
                m.SetColor("_EmissionColor", new Color(0.85f, 0.87f, 0.9f) * 0.25f);
            }
        }
    }
    #endregion
}
