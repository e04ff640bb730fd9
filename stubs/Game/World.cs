// Stand-in for the game's world classes (global namespace, Peak.Afflictions, Zorro.Core): the day
// and night cycle, items, sounds, emotes, localisation, customization options, affliction carriers
// and the airport kiosks. Each keeps its state and does the plain work its name says.
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;
using Zorro.Core;

namespace Peak.Afflictions
{
    [System.Serializable]
    public abstract class Affliction
    {
        public enum AfflictionType { PoisonOverTime, InfiniteStamina, FasterBoi, AddBonusStamina, ClearAllStatus, Blind, Numb }
        public float totalTime;
        public float timeElapsed;
        public abstract AfflictionType GetAfflictionType();
    }

    [System.Serializable]
    public class Affliction_Blind : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Blind;
    }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;
        public static T Instance => _instance != null ? _instance : null;
        protected virtual void Awake() => _instance = (T)this;
    }
}

// Turns the sun with the time of day: up at 6, overhead at 12, down at 18; a day lasts
// dayLengthMinutes of game time.
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public Light sun;
    public float dayLengthMinutes = 30f;
    float _timeOfDay = 12f;

    public float timeOfDay
    {
        get => _timeOfDay;
        set
        {
            _timeOfDay = ((value % 24f) + 24f) % 24f;
            if (sun != null) sun.transform.rotation = Quaternion.Euler((_timeOfDay - 6f) * 15f, 30f, 0f);
        }
    }

    public bool isDay => _timeOfDay >= 6f && _timeOfDay < 18f;

    void Awake()
    {
        instance = this;
        timeOfDay = _timeOfDay;
    }

    void Update() => timeOfDay = _timeOfDay + Time.deltaTime * 24f / (dayLengthMinutes * 60f);
}

public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
    public bool hasAltIcon;
}

// A held item sits in its holder's right hand, and its hold animation puts its parts (the hand
// bones among them) back in their pose every frame.
public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    [System.NonSerialized] readonly List<(Transform t, Transform parent, Vector3 pos, Quaternion rot)> _pose = new List<(Transform, Transform, Vector3, Quaternion)>();

    void Awake()
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t != transform) _pose.Add((t, t.parent, t.localPosition, t.localRotation));
    }

    void Update()
    {
        Character holder = Character.AllCharacters.Find(c => c != null && c.data.currentItem == this);
        if (holder == null) return;
        Bodypart hand = holder.GetBodypart(BodypartType.Hand_R);
        transform.position = hand != null ? hand.transform.position : holder.Center;
        transform.rotation = Quaternion.LookRotation(holder.data.lookDirection);
        foreach (var p in _pose)
            if (p.t != null && p.t.parent == p.parent) { p.t.localPosition = p.pos; p.t.localRotation = p.rot; }
    }
}

public class SFX_Settings
{
    public float volume = 1f, volume_Variation, pitch = 1f, pitch_Variation, spatialBlend, dopplerLevel, range = 50f, cooldown;
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;
    public SFX_Settings settings = new SFX_Settings();
    public int timesPlayed;
    public Vector3 lastPosition;
    float _lastPlay = float.NegativeInfinity;

    public void Play(Vector3 position)
    {
        if (Time.time - _lastPlay < settings.cooldown) return;
        _lastPlay = Time.time;
        timesPlayed++;
        lastPosition = position;
        Debug.Log("[game] sound '" + name + "' plays at " + position + ".");
    }
}

public class EmoteWheelData : ScriptableObject
{
    public string emoteName;
    public string anim;
}

public static class LocalizedText
{
    /// <summary>The current language's texts by key.</summary>
    public static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
    public static string GetText(string id, bool printDebug = true) => texts.TryGetValue(id, out string t) ? t : id;
}

public class CustomizationOption : ScriptableObject
{
    public Texture texture;
    public bool isBlank;
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] mouths;
}

public class AOE : MonoBehaviour
{
    public string illegalStatus = "";
    public bool hasAffliction;
    public Affliction affliction;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmount;
    public float range = 5f;
}

public class Action_ApplyAffliction : MonoBehaviour
{
    public Affliction affliction;
    public Affliction[] extraAfflictions;
}

public class Action_ApplyMassAffliction : Action_ApplyAffliction { }

public class AirportCheckInKiosk : MonoBehaviour
{
    public int startedLevel = -1;
    public void StartGame(int levelIndex)
    {
        startedLevel = levelIndex;
        Debug.Log("[game] Check-in kiosk: boarding, level " + levelIndex + ".");
    }
}

public class AirportPhotoboothKiosk : MonoBehaviour { }
public class Mirror : MonoBehaviour { }
public class MirrorReflection : MonoBehaviour { }
