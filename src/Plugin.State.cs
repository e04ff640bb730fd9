/*
 * Declares the plug-in's shared state. This covers static handles to its log and instance, and a
 * 5×7 pixel font table. It also covers a record per blinded character, timing and cooldown maps
 * keyed by integers, and the sound-selection cache. Only fields are declared here; nothing in this
 * file reads or writes them.
 */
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
    /// <summary>
    /// Both start as null! and stay null until assigned, so reading them earlier gives null.
    /// </summary>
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

    /// <summary>
    /// One record per character in _blinds. moveModPrev and wobbleSide start at 1, emoteState
    /// starts empty, and the times start at 0.
    /// </summary>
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
    private readonly List<(Item item, GameObject clone)> _reskins = new();
    /// <summary>
    /// These timestamps start at negative values (-999, -1, -1 and later -99), well before any game
    /// time that has run.
    /// </summary>
    private float _lastLocalHitTime = -999f;
    private float _prefabDumpAt = -1f;
    private float _selfBlindAt = -1f;
    /// <summary>
    /// Keyed by integer, each entry pairs a charge amount with the time it was recorded.
    /// </summary>
    private readonly Dictionary<int, (float charge, float at)> _blindCharge = new();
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
    /// <summary>
    /// -1 means no clip has been picked from the cache yet.
    /// </summary>
    private int _sfxPick = -1;                                  // индекс клипа в кэше
    /// <summary>
    /// Starts as "\0" rather than empty, so it never equals an empty filter string.
    /// </summary>
    private string _sfxFilterUsed = "\0";                       // фильтр, по которому выбран кэш
    private readonly Dictionary<string, SFX_Instance> _synthCache = new();
    private readonly List<Character> _blindScratch = new();
}
