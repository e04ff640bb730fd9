using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Peak.Afflictions;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace SunMirror.Example
{
    /// <summary>
    /// The game's world as it stands in play, built on the stand-ins: ground in sunshine, the local
    /// player holding the Frisbee with the camera at its eyes, a teammate a few metres ahead facing
    /// it, the game's content and services, and Photon in a room with both players.
    /// </summary>
    public sealed class World
    {
        public const float Step = 1f / 60f;
        public Character Player, Teammate;
        public Camera Camera;
        public DayNightManager Day;
        public GameObject PluginObject;
        public BaseUnityPlugin Plugin;

        public static World Build(bool inRoom = true)
        {
            Engine.Reset();
            Character.localCharacter = null;
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.Disconnect();
            PhotonNetwork.AuthValues = null;
            PhotonNetwork.LocalPlayer.CustomProperties.Clear();
            var w = new World();

            // The game's shaders with the properties the plug-in reads or writes.
            new Shader("GD/Mirror", "_MainTex", "_TextureSample0");
            new Shader("Universal Render Pipeline/Lit", "_BaseMap", "_BaseColor", "_Metallic", "_Smoothness", "_EmissionColor");
            new Shader("Universal Render Pipeline/Unlit", "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_ZWrite", "_SrcBlend", "_DstBlend", "_AlphaClip");
            new Shader("Sprites/Default", "_MainTex", "_Color");
            new Shader("W/Peak_Standard", "_BaseTexture", "_BaseTexAmount", "_Texture1", "_Texture2", "_Texture3", "_BaseColor", "_Tint",
                "_Color1", "_Smooth1", "_Triplanar1On", "_Triplanar2On", "_Triplanar3On", "_TopDown1On", "_TopDown2On", "_HueStr1", "_HueStr2",
                "_HueShifts1", "_Mask1", "_UV1", "_ViewDirBlend", "_BaseMetallic", "_BaseSmooth", "_Smooth2", "_Smooth3", "_AddSpecular",
                "_SpecularPower", "_NoShadowSpec", "_EmissionColor");

            var ground = new GameObject("Ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            w.Day = new GameObject("DayNightManager").AddComponent<DayNightManager>();
            w.Day.sun = sun;
            w.Day.timeOfDay = 12f;

            // Photon: connected and in a room with the teammate's player.
            var teammatePlayer = new Player(2, "Teammate", false) { UserId = "76561190000000002" };
            if (inRoom)
            {
                PhotonNetwork.ConnectUsingSettings();
                PhotonNetwork.JoinOrCreateRoom("Island-7F3A", new RoomOptions { MaxPlayers = 4 }, TypedLobby.Default);
                PhotonNetwork.CurrentRoom.AddPlayer(teammatePlayer);
            }

            w.Player = MakeCharacter("Player", Vector3.zero, Vector3.forward, 1001, PhotonNetwork.LocalPlayer, false);
            w.Teammate = MakeCharacter("Teammate", new Vector3(0f, 0f, 5f), Vector3.back, 1002, teammatePlayer, false);
            Character.localCharacter = w.Player;

            var cam = new GameObject("MainCamera") { tag = "MainCamera" };
            w.Camera = cam.AddComponent<Camera>();
            cam.AddComponent<MainCameraMovement>();
            cam.transform.position = w.Player.GetCameraPos(0f);
            cam.transform.rotation = Quaternion.LookRotation(w.Player.data.lookDirection);

            AddContent();
            AddServices();
            w.Player.refs.items.SpawnItemInHand("Frisbee");
            // The game has been running for a few seconds by the time the level is in play.
            Engine.Frame(3f);
            return w;
        }

        static Character MakeCharacter(string name, Vector3 position, Vector3 facing, int viewID, Player owner, bool bot)
        {
            var root = new GameObject(name);
            if (bot) root.SetActive(false);
            root.transform.position = position;
            root.transform.rotation = Quaternion.LookRotation(facing);
            var view = root.AddComponent<PhotonView>();
            view.ViewID = viewID;
            view.Owner = owner;
            root.AddComponent<CharacterMovement>();
            root.AddComponent<CharacterItems>();
            root.AddComponent<CharacterAnimations>();
            root.AddComponent<CharacterAfflictions>();
            root.AddComponent<Animator>();
            Part(root, BodypartType.Hip, new Vector3(0f, 0.9f, 0f)).AddComponent<BoxCollider>().size = new Vector3(0.35f, 0.25f, 0.25f);
            var torso = Part(root, BodypartType.Torso, new Vector3(0f, 1.2f, 0f)).AddComponent<CapsuleCollider>();
            torso.radius = 0.2f;
            torso.height = 0.6f;
            Part(root, BodypartType.Head, new Vector3(0f, 1.6f, 0f)).AddComponent<SphereCollider>().radius = 0.15f;
            Part(root, BodypartType.Hand_R, new Vector3(0.35f, 1.1f, 0.2f)).AddComponent<SphereCollider>().radius = 0.06f;

            var face = new GameObject("Customization");
            face.transform.SetParent(root.transform, false);
            var custom = face.AddComponent<CharacterCustomization>();
            custom.passedOutEyes = new Texture2D(8, 8) { name = "Eyes_PassedOut" };
            custom.refs.EyeRenderers = new[] { FaceRenderer(face, "Eyes", "Eyes_Open") };
            custom.refs.mouthRenderer = FaceRenderer(face, "Mouth", "Mouth_Closed");
            custom.refs.blindRenderer = FaceRenderer(face, "BlindOverlay", "Blind_Veil");

            var c = root.AddComponent<Character>();
            c.isBot = bot;
            c.data ??= new CharacterData();
            c.data.lookDirection = c.data.lookDirection_Flat = facing;
            if (bot) root.AddComponent<Bot>();
            return c;
        }

        static GameObject Part(GameObject root, BodypartType type, Vector3 local)
        {
            var go = new GameObject(type.ToString());
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = local;
            go.AddComponent<Bodypart>().partType = type;
            go.AddComponent<Rigidbody>();
            return go;
        }

        static Renderer FaceRenderer(GameObject face, string name, string texture)
        {
            var go = new GameObject(name);
            go.transform.SetParent(face.transform, false);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("W/Peak_Standard")) { name = "M_" + name };
            r.sharedMaterial.SetTexture("_BaseTexture", new Texture2D(8, 8) { name = texture });
            return r;
        }

        static Material Lit(string name, float metallic, float smooth)
        {
            var m = new Material(Shader.Find("W/Peak_Standard")) { name = name };
            m.SetFloat("_BaseMetallic", metallic);
            m.SetFloat("_BaseSmooth", smooth);
            return m;
        }

        // What the game ships: items, a bot, materials, a mirror, mouths, sounds, emotes, prefabs.
        static void AddContent()
        {
            Resources.Add("Frisbee", ItemPrefab("Frisbee", 32, true));
            Resources.Add("RopeSpool", ItemPrefab("Rope Spool", 12, false));

            var botPrefab = MakeCharacter("Bot", Vector3.zero, Vector3.forward, 0, null, true).gameObject;
            Resources.Add("Bot", botPrefab);
            new GameObject("BotSpawner").AddComponent<BotSpawner>().botPrefab = botPrefab;

            var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            post.name = "Lamp Post";
            post.transform.position = new Vector3(-6f, 1f, 3f);
            post.GetComponent<Renderer>().sharedMaterial = Lit("m_chrome", 1f, 0.9f);
            var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rock.name = "Rock";
            rock.transform.position = new Vector3(8f, 0.5f, 8f);
            rock.GetComponent<Renderer>().sharedMaterial = Lit("M_Rock", 0f, 0.3f);
            var mirror = GameObject.CreatePrimitive(PrimitiveType.Quad);
            mirror.name = "Washroom Mirror";
            mirror.transform.position = new Vector3(0f, 1.5f, -8f);
            mirror.AddComponent<Mirror>();

            var kiosk = GameObject.CreatePrimitive(PrimitiveType.Cube);
            kiosk.name = "CheckInKiosk";
            kiosk.transform.position = new Vector3(12f, 0.5f, -4f);
            kiosk.AddComponent<AirportCheckInKiosk>();

            var customization = new GameObject("Customization").AddComponent<Customization>();
            customization.mouths = new[] { Option("Mouth_Smile", false), Option("Mouth_Scream", false), Option("Mouth_None", true) };

            foreach (string s in new[] { "SFX Sunspray", "SFX Badgepopup", "SFX Airhorn", "SFX Footstep Sand" })
                ScriptableObject.CreateInstance<SFX_Instance>().name = s;
            foreach (string e in new[] { "Defeat", "Nono", "Wave" })
            {
                var emote = ScriptableObject.CreateInstance<EmoteWheelData>();
                emote.name = emote.emoteName = e;
                emote.anim = "A_Scout_Emote_" + e;
            }

            Prefab("VFX_SporeCloud", "").AddComponent<AOE>().statusAmount = 0.1f;
            var flash = Prefab("VFX_Flashbang", "").AddComponent<AOE>();
            flash.illegalStatus = "BLIND";
            flash.hasAffliction = true;
            flash.affliction = new Affliction_Blind { totalTime = 3f };
            Prefab("VFX_Sparkle", "");
            Prefab("Item_Lantern", "");
            Prefab("VFX_Smoke", "FX/");
        }

        static GameObject ItemPrefab(string itemName, ushort id, bool disc)
        {
            var root = new GameObject(itemName.Replace(" ", ""));
            root.SetActive(false);
            var item = root.AddComponent<Item>();
            item.itemID = id;
            item.UIData.itemName = itemName;
            item.UIData.icon = new Texture2D(16, 16) { name = "Icon_" + root.name };
            if (disc)
            {
                var d = new GameObject("Disc");
                d.transform.SetParent(root.transform, false);
                // Its mirror face is its local Z, lying flat (facing up) in the hand until tilted.
                d.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                d.transform.localScale = new Vector3(0.25f, 0.25f, 0.03f);
                d.AddComponent<MeshRenderer>().sharedMaterial = Lit("M_Frisbee", 0f, 0.4f);
            }
            foreach (string bone in new[] { "hand_l", "hand_r" })
            {
                var b = new GameObject(bone).transform;
                b.SetParent(root.transform, false);
                b.localPosition = new Vector3(bone == "hand_l" ? -0.1f : 0.1f, -0.05f, 0f);
            }
            return root;
        }

        static GameObject Prefab(string name, string folder)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Resources.Add(folder + name, go);
            return go;
        }

        static CustomizationOption Option(string name, bool blank)
        {
            var o = ScriptableObject.CreateInstance<CustomizationOption>();
            o.name = name;
            o.isBlank = blank;
            o.texture = blank ? null : new Texture2D(8, 8) { name = name + "_Tex" };
            return o;
        }

        static void AddServices()
        {
            var handler = new GameObject("GameHandler").AddComponent<GameHandler>();
            var lobby = new SteamLobbyHandler { LobbySteamId = SteamMatchmaking.CreateLobby(SteamUser.Account) };
            handler.AddService(lobby);
            handler.AddService(new ConnectionService());
            var looks = new PersistentPlayerDataService();
            looks.SetPlayerData(PhotonNetwork.LocalPlayer, new PersistentPlayerData
            {
                customizationData = new CharacterCustomizationData { currentSkin = 3, currentOutfit = 5, currentHat = 2, currentEyes = 1, currentMouth = 4 }
            });
            handler.AddService(looks);
        }

        /// <summary>
        /// Loads the plug-in as the loader does: its [BepInPlugin] class on a GameObject of its own,
        /// the settings file under configDir.
        /// </summary>
        public BaseUnityPlugin LoadPlugin(string configDir = null)
        {
            Paths.ConfigPath = configDir ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Type type = typeof(SunMirror.Plugin).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            PluginObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(PluginObject);
            Plugin = (BaseUnityPlugin)PluginObject.AddComponent(type);
            return Plugin;
        }

        public void Unload()
        {
            if (PluginObject != null) UnityEngine.Object.Destroy(PluginObject);
        }

        /// <summary>Holds the keys (and the left mouse button) for the given number of frames.</summary>
        public void Hold(string[] keys, int frames)
        {
            Keyboard.current.SetHeld(keys.Where(k => k != "LMB").Select(k => (Key)Enum.Parse(typeof(Key), k, true)));
            Mouse.current.SetLeftHeld(keys.Contains("LMB"));
            for (int i = 0; i < frames; i++) Engine.Frame(Step);
            Keyboard.current.SetHeld(Array.Empty<Key>());
            Mouse.current.SetLeftHeld(false);
        }

        public void Frames(int n) => Hold(Array.Empty<string>(), n);

        /// <summary>Turns the local player's view by yaw (right) and pitch (up) in degrees.</summary>
        public void Look(float yaw, float pitch)
        {
            Vector3 d = Player.data.lookDirection.normalized;
            float curYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float curPitch = (float)Math.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
            Player.data.lookDirection = Quaternion.Euler(-Mathf.Clamp(curPitch + pitch, -89f, 89f), curYaw + yaw, 0f) * Vector3.forward;
        }

        /// <summary>
        /// One typed line: keys to hold with an optional frame count, "look YAW PITCH", "time HOURS",
        /// or an empty line for one frame. Returns false on "quit".
        /// </summary>
        public bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { Frames(1); return true; }
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "look": Look(float.Parse(words[1]), words.Length > 2 ? float.Parse(words[2]) : 0f); return true;
                case "time": Day.timeOfDay = float.Parse(words[1]); return true;
            }
            int frames = 1;
            if (int.TryParse(words[^1], out int n)) { frames = n; words = words[..^1]; }
            Hold(words, frames);
            return true;
        }
    }
}
