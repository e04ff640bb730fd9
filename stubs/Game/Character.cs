// Stand-in for the game's character classes (global namespace): Character with its data, refs,
// body parts, movement, face customization, animations, items and afflictions, and the bots.
// They keep their state; the [PunRPC] methods set what the plug-in reads back, and where the game
// would show players something (a fall, a stick, an emote, an item) one line goes to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Mid, Torso, Head, Arm_L, Arm_R, Elbow_L, Elbow_R, Hand_L, Hand_R, Leg_L, Leg_R, Knee_L, Knee_R, Foot_L, Foot_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

public class CharacterData
{
    public Item currentItem;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public bool dead, passedOut, fullyPassedOut;
    public bool isClimbing, isClimbingAnything;
    public bool isGrounded = true;
    /// <summary>Set by RPCA_Stick; the game lets go after four seconds.</summary>
    public bool isStuck;
    public float stuckSince;
    public float lastFallSeconds;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public CharacterData data;
    public CharacterRefs refs;
    public Action<string, float> illegalStatusAction;
    int _clearedFrame = -1;

    public class CharacterRefs
    {
        internal Character owner;
        public CharacterItems items => owner.GetComponent<CharacterItems>();
        public CharacterAnimations animations => owner.GetComponent<CharacterAnimations>();
        public CharacterAfflictions afflictions => owner.GetComponent<CharacterAfflictions>();
        public CharacterCustomization customization => owner.GetComponentInChildren<CharacterCustomization>(true);
        public Transform animationItemTransform;
    }

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView == null || photonView.IsMine;
    public Vector3 Center
    {
        get
        {
            Bodypart torso = GetBodypart(BodypartType.Torso);
            return torso != null ? torso.transform.position : transform.position + Vector3.up;
        }
    }

    void Awake()
    {
        data ??= new CharacterData();
        refs = new CharacterRefs { owner = this, animationItemTransform = refs?.animationItemTransform };
        AllCharacters.Add(this);
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    void Update()
    {
        if (data.isStuck && Time.time - data.stuckSince >= 4f)
        {
            data.isStuck = false;
            Debug.Log("[game] '" + name + "' breaks free of the stick.");
        }
    }

    public Bodypart GetBodypart(BodypartType type) =>
        GetComponentsInChildren<Bodypart>(true).FirstOrDefault(b => b.partType == type);

    public Rigidbody GetBodypartRig(BodypartType type)
    {
        Bodypart part = GetBodypart(type);
        return part != null ? part.GetComponent<Rigidbody>() : null;
    }

    public Vector3 GetCameraPos(float forwardOffset)
    {
        Bodypart head = GetBodypart(BodypartType.Head);
        Vector3 eye = head != null ? head.transform.position : Center + Vector3.up * 0.6f;
        return eye + data.lookDirection.normalized * forwardOffset;
    }

    public void AddForceToBodyPart(Rigidbody rig, Vector3 force, Vector3 wholeBodyForce)
    {
        if (rig != null) rig.AddForce(force);
        if (wholeBodyForce.sqrMagnitude > 0f)
            foreach (var part in GetComponentsInChildren<Bodypart>(true))
                part.GetComponent<Rigidbody>()?.AddForce(wholeBodyForce);
    }

    public static bool GetCharacterWithPhotonID(int viewID, out Character character)
    {
        character = AllCharacters.FirstOrDefault(c => c != null && c.photonView != null && c.photonView.ViewID == viewID);
        return character != null;
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake)
    {
        data.lastFallSeconds = seconds;
        Debug.Log("[game] '" + name + "' falls for " + seconds.ToString("0.0") + " s" + (screenShake > 0f ? " (screen shake " + screenShake.ToString("0.0") + ")." : "."));
    }

    [PunRPC]
    public void RPCA_Stick(BodypartType part, Vector3 position, Vector3 normal, CharacterAfflictions.STATUSTYPE statusType, float statusAmount)
    {
        // A stick in the same frame as the joint was cleared continues the one before.
        if (!data.isStuck && _clearedFrame != Time.frameCount)
            Debug.Log("[game] '" + name + "' is stuck in place by the " + part + " at " + position + ".");
        data.isStuck = true;
        data.stuckSince = Time.time;
        if (statusAmount > 0f) refs.afflictions?.AddStatus(statusType, statusAmount, true);
    }

    [PunRPC]
    public void RPCA_ClearJoint(BodypartType part)
    {
        if (data.isStuck) _clearedFrame = Time.frameCount;
        data.isStuck = false;
    }

    [PunRPC]
    public void RPCA_SetDead()
    {
        data.dead = true;
        Debug.Log("[game] '" + name + "' dies.");
    }

    [PunRPC]
    public void CharacterPassedOut()
    {
        CharacterCustomization c = refs.customization;
        if (c == null || c.showingPassedOutEyes) return;
        c.showingPassedOutEyes = true;
        Debug.Log("[game] '" + name + "' shows spiral eyes.");
    }

    [PunRPC]
    public void OnRevive_RPC()
    {
        data.passedOut = data.fullyPassedOut = false;
        CharacterCustomization c = refs.customization;
        if (c == null || !c.showingPassedOutEyes) return;
        c.showingPassedOutEyes = false;
        Debug.Log("[game] '" + name + "' comes round, eyes back to normal.");
    }
}

public class CharacterMovement : MonoBehaviour
{
    public float movementModifier = 1f;
}

public class CharacterCustomization : MonoBehaviour
{
    public bool forcePresetEyes;
    public Texture passedOutEyes;
    public bool ignorePlayerCosmetics = true;
    public bool useDebugColor;
    public bool showingPassedOutEyes;
    public CustomizationRefs refs = new CustomizationRefs();
    public CharacterCustomizationData appliedLook;

    public class CustomizationRefs
    {
        public Renderer[] EyeRenderers;
        public Renderer mouthRenderer;
        public Renderer blindRenderer;
    }

    public Texture CurrentEyeTexture { get; set; }
    public Animator PlayerAnimator => GetComponentInChildren<Animator>(true) ?? transform.root.GetComponentInChildren<Animator>(true);

    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        if (ignorePlayerCosmetics) return;
        appliedLook = playerData.customizationData;
        Debug.Log("[game] '" + transform.root.name + "' now wears skin " + appliedLook.currentSkin + ", outfit " + appliedLook.currentOutfit + ", hat " + appliedLook.currentHat + ".");
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public void PlayEmote(string emoteName)
    {
        Animator animator = GetComponentInChildren<Animator>(true);
        if (animator == null) throw new InvalidOperationException("no animator on '" + name + "'");
        animator.SetBool("Emote", true);
        animator.Play(emoteName, 0, 0f);
        Debug.Log("[game] '" + name + "' plays emote '" + emoteName + "'.");
    }
}

public class CharacterItems : MonoBehaviour
{
    public void SpawnItemInHand(string itemName)
    {
        Item prefab = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i => i.gameObject.scene.handle == 0
            && (i.name == itemName || i.UIData?.itemName == itemName));
        if (prefab == null) throw new ArgumentException("no item called '" + itemName + "'");
        Character c = GetComponent<Character>();
        if (c.data.currentItem != null) Destroy(c.data.currentItem.gameObject);
        Bodypart hand = c.GetBodypart(BodypartType.Hand_R);
        GameObject item = Instantiate(prefab.gameObject, hand != null ? hand.transform.position : c.Center, c.transform.rotation);
        item.SetActive(true);
        c.data.currentItem = item.GetComponent<Item>();
        Debug.Log("[game] '" + itemName + "' appears in the hand of '" + name + "'.");
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Arrow, Petrify, FlyTrap }

    public List<Affliction> afflictionList = new List<Affliction>();
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        Affliction same = afflictionList.FirstOrDefault(a => a.GetAfflictionType() == affliction.GetAfflictionType());
        if (same != null)
        {
            same.totalTime = Mathf.Max(same.totalTime - same.timeElapsed, affliction.totalTime);
            same.timeElapsed = 0f;
            return;
        }
        afflictionList.Add(affliction);
        Debug.Log("[game] '" + name + "' gets affliction " + affliction.GetAfflictionType() + " for " + affliction.totalTime.ToString("0.0") + " s.");
    }

    public void RemoveAffliction(Affliction.AfflictionType type)
    {
        if (afflictionList.RemoveAll(a => a.GetAfflictionType() == type) > 0)
            Debug.Log("[game] '" + name + "' loses affliction " + type + ".");
    }

    public void AddStatus(STATUSTYPE type, float amount, bool fromRPC = false) =>
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);

    public void ClearAllStatus(bool excludeCurse = true, bool excludeShield = false)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!excludeCurse || i != (int)STATUSTYPE.Curse) currentStatuses[i] = 0f;
    }

    void Update()
    {
        foreach (Affliction a in afflictionList.ToArray())
        {
            a.timeElapsed += Time.deltaTime;
            if (a.timeElapsed >= a.totalTime) RemoveAffliction(a.GetAfflictionType());
        }
    }
}

// Follows the local character's eyes and look direction, as the game's camera does.
public class MainCameraMovement : MonoBehaviour
{
    void LateUpdate()
    {
        Character c = Character.localCharacter;
        if (c == null) return;
        transform.position = c.GetCameraPos(0f);
        transform.rotation = Quaternion.LookRotation(c.data.lookDirection);
    }
}

public class Bot : MonoBehaviour
{
    public Vector2 MovementInput;
    public bool IsSprinting;
    public Character TargetCharacter;
    public Vector3 targetPos_Set;

    Character Self => GetComponent<Character>();
    public Vector3 Center => Self.Center;
    public Vector3 LookDirection { get => Self.data.lookDirection; set => Self.data.lookDirection = value; }

    // Walks toward its target by last frame's input, then aims at the nearest player.
    void Update()
    {
        Vector3 to = targetPos_Set - Center;
        to.y = 0f;
        if (MovementInput.y > 0f && to.sqrMagnitude > 2.25f)
            transform.position += to.normalized * (MovementInput.y * (IsSprinting ? 6f : 3f) * Time.deltaTime);
        if (TargetCharacter == null)
            TargetCharacter = Character.AllCharacters.Where(c => c != null && !c.isBot && !c.data.dead)
                .OrderBy(c => Vector3.Distance(c.Center, Center)).FirstOrDefault();
        if (TargetCharacter == null) return;
        targetPos_Set = TargetCharacter.Center;
        MovementInput = new Vector2(0f, 1f);
        Vector3 look = targetPos_Set - Center;
        if (look.sqrMagnitude > 0.0001f) LookDirection = look.normalized;
    }
}

public class BotSpawner : MonoBehaviour
{
    public GameObject botPrefab;
    static int _nextViewID = 2001;

    public void SpawnBot(Vector3 position)
    {
        // Stands the bot on the ground below the point.
        if (Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit ground, 50f)) position = ground.point;
        GameObject bot = Instantiate(botPrefab, position, Quaternion.identity);
        PhotonView view = bot.GetComponent<PhotonView>();
        if (view != null) { view.ViewID = _nextViewID++; view.Owner = PhotonNetwork.LocalPlayer; }
        bot.SetActive(true);
        Debug.Log("[game] Bot '" + bot.name + "' spawned at " + position + ".");
    }
}
