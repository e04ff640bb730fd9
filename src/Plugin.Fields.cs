/*
 * Declares the configuration entries and runtime state used by the partial Plugin class, along
 * with one helper, ViewFactor, which turns the main camera's aim at the glare source into a 0 to 1
 * weight. Only the constants and the two readonly dictionaries get values here; every ConfigEntry
 * and object reference starts null and must be assigned before it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace SunMirror;

[BepInPlugin(Id, PluginInfo.Name, PluginInfo.Version)]
public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Being a const lets the BepInPlugin attribute above take it as its Id argument, since
    /// attribute arguments must be compile-time constants.
    /// </summary>
    public const string Id = PluginInfo.Guid;

    // keys
    ConfigEntry<Key> _equipKey, _useKey, _selfTestKey, _thirdPersonKey, _giveKey;
    bool _itemsLogged, _lmbLogged;

    bool _holdingMirror;
    int _debugLayer;
    /// <summary>
    /// Unity numbers layers 0 to 31, so this is the highest layer index a GameObject can use.
    /// </summary>
    const int MirrorLayer = 31;
    /// <summary>
    /// Player property that marks a modded player, and the name prefix of the plugin's own objects.
    /// </summary>
    const string ModPlayerProp = "SunMirror";
    /// <summary>
    /// How far (metres) a rooted victim may drift before the stick anchor moves with it.
    /// </summary>
    const float RootAnchorMax = 2.5f;
    /// <summary>
    /// Returns 1, meaning no reduction, when there is no valid glare source or no main camera.
    /// Otherwise it maps the cosine between the camera's forward direction and the source direction
    /// from the range 0.8 to 0.96 onto 0 to 1. For example, a dot of 0.88 gives (0.88 - 0.8) / 0.16
    /// = 0.5. A dot of 0.8 or less, about 37 degrees or more off axis, gives 0, and 0.96 or more,
    /// within about 16 degrees, gives 1.
    /// </summary>
    float ViewFactor()
    {
        Camera cam = Camera.main;
        if (!_glareSourceValid || cam == null) return 1f;
        Vector3 toSource = _glareSourcePos - cam.transform.position;
        // A source sitting on the camera has no usable direction, and normalizing a near-zero
        // vector would give a meaningless dot, so it counts as fully in view.
        if (toSource.sqrMagnitude < 1e-6f) return 1f;
        float dot = Vector3.Dot(cam.transform.forward, toSource.normalized);
        return Mathf.Clamp01(Mathf.InverseLerp(0.8f, 0.96f, dot));
    }

    ConfigEntry<bool> _reskinEnabled;
    ConfigEntry<float> _reskinScale, _rOffX, _rOffY, _rOffZ, _rYaw, _rPitch, _rRoll;
    ConfigEntry<bool> _glintOn;
    ConfigEntry<float> _glintSize, _glintFlashMul;
    Transform _glintTf;
    ConfigEntry<float> _viewLowerY, _viewFwd, _discTilt;
    ConfigEntry<bool> _realMirrorOn;
    ConfigEntry<int> _realMirrorRes, _realMirrorEvery;
    ConfigEntry<bool> _reflProbeOn;
    ConfigEntry<float> _reflRefresh;
    ConfigEntry<int> _reflRes;
    ReflectionProbe _probe;
    float _probeTimer;
    Transform _discMesh;
    GameObject _cloneGo;
    ConfigEntry<float> _tpDistance, _range, _spotSize, _spread;
    ConfigEntry<float> _spotGlow, _heightFactor, _smooth;
    ConfigEntry<bool> _showSprite, _requireSun;
    ConfigEntry<float> _fallSeconds, _fallShake;
    ConfigEntry<bool> _fallAtMax;

    ConfigEntry<bool> _applyStatuses;
    ConfigEntry<float> _sporesAmount, _drowsyAmount, _glareStrength;
    /// <summary>
    /// _glareSourcePos means something only while _glareSourceValid is true, which is why
    /// ViewFactor tests the flag before it reads the position.
    /// </summary>
    float _glareAlpha; Vector3 _glareSourcePos; bool _glareSourceValid;
    ConfigEntry<bool> _useEmote;
    ConfigEntry<string> _emoteName;
    ConfigEntry<float> _stunDelay;
    ConfigEntry<bool> _blindOn, _selfTarget;
    ConfigEntry<float> _rigAimTime, _blindAfflictionSeconds;
    ConfigEntry<bool> _nativeBlindOnSelf;
    ConfigEntry<float> _spriteBright, _ringStrength;
    ConfigEntry<string> _blindMouth;
    ConfigEntry<float> _poseFreezeAt, _poseSwing, _poseSwingSpeed, _netSendEvery;
    ConfigEntry<bool> _flinch, _debugKeys, _autoJoinRoom, _freezeNoon;
    string _guestUserId;
    ConfigEntry<float> _signalGrow, _signalMax, _beamLinger, _maxBlind, _cooldown;
    ConfigEntry<bool> _eyesOnly, _poseLoop;
    ConfigEntry<float> _reactionEvery, _chargeDrain;
    ConfigEntry<bool> _rootVictim, _spiralEyesNet;
    ConfigEntry<float> _lightReach;
    ConfigEntry<bool> _useLight;
    ConfigEntry<bool> _backPlate, _ownIcon;
    ConfigEntry<string> _prefabFilter;
    ConfigEntry<float> _prefabDumpAtStart, _backPlateGap, _backPlateScale;
    /// <summary>
    /// These static textures belong to the type rather than to one plugin instance, so any instance
    /// shares and reuses them.
    /// </summary>
    static Texture2D _idleTex, _backTex, _iconTex;
    Transform _backPlateTf;
    bool _iconReplaced;
    ConfigEntry<float> _selfBlindDelay, _flashEmission, _flashPulse, _flashPulseSpeed;
    ConfigEntry<float> _synthVolume, _synthPitch;
    ConfigEntry<float> _emoteFirstHold, _poseLoopSpeed, _poseLoopSpan;
    ConfigEntry<string> _mirrorItemName, _sfxFilter;
    ConfigEntry<float> _eyesRadius, _flinchForce, _wobbleForce, _wobbleEvery, _shakeOffForce, _staggerForce;
    ConfigEntry<string> _emoteB, _blindSfx;
    ConfigEntry<float> _emoteSwapEvery;
    ConfigEntry<bool> _showModel;
    ConfigEntry<float> _targetSize, _heldScale;
    ConfigEntry<float> _offX, _offY, _offZ, _yaw, _pitch, _roll;

    GameObject _mirrorPrototype, _held;
    GameObject _spotQuad, _spotLightGo, _signal;
    Harmony _harmony;
    Light _spotLight, _signalLight;
    Material[] _heldMats;
    Camera _tpCam;
    bool _tpActive;
    float _selfDemoUntil;
    bool _emotesLogged;
    Vector3 _spotPos;
    bool _spotHasPos;
    float _lastSunLog;
    Character _victim;
    float _fpsAccum; int _fpsFrames; float _selfMs;
    Texture2D _reflTex, _flareTex;
    Transform _handL, _handR;
    GameObject _testRig;
    bool _rigAiming;
    float _rigAim;
    float _cloneTimer;
    float _lastHoldLog;
    Camera _mirrorCam;
    RenderTexture _mirrorRT;
    Material _mirrorMat;
    int _mirrorFrame;
    Material _donorMat;
    bool _donorSearched;
    Transform _tiltPivot;
    bool _emotePlayed;
    float _spotDbgAt;
    /// <summary>
    /// These are static as well, so once created they outlive any single Plugin instance.
    /// </summary>
    static Texture2D _ringTex, _circleTex, _spotTex;

    bool _lockLook;
    Quaternion _lockedRot;
    Character _lastEmoteVictim;
    ConfigEntry<float> _poseFreezeDelay, _blindHoldSeconds;
    float _lastEyesLog;
    float _netTick, _netSendAt;
    Character _lastNetLogged;
    /// <summary>
    /// Because this is static, a cached SFX_Instance is shared by every Plugin instance.
    /// </summary>
    static SFX_Instance _sfxCache;

    ConfigEntry<float> _signalLightBright, _rootRepeat, _rootFallShake, _blindStatusAmount, _autoBlindRange;
    ConfigEntry<string> _blindStatusType, _userIdSuffix;
    ConfigEntry<bool> _autoBlind;
    Character _autoBlindLast, _botAttacker;
    GameObject _botDisc;
    bool _botBlindsMe, _useKeyLogged;
    int _glowStage;
    float _lastSpotMissLog, _spotLitSmooth;
    string _handshakeRegion, _markedRoom;
    /// <summary>
    /// Both dictionaries are created here, so code can use them without null checks. readonly stops
    /// the field from being reassigned, but it does not stop entries from being added or removed,
    /// so stale keys stay until code removes them.
    /// </summary>
    readonly Dictionary<int, float> _rootAt = new();
    readonly Dictionary<int, Vector3> _rootAnchor = new();
}
