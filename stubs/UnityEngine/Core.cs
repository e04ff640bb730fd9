// Stand-in for the Unity engine's object model and player loop (UnityEngine.Object, GameObject,
// Component, Transform, MonoBehaviour, coroutines, Time, Resources, Debug, SceneManagement).
// Only the members the plug-in and the game stand-ins call; no rendering. Engine.Frame is the
// player loop a host runs: Update, coroutines, LateUpdate, camera pre-cull, OnGUI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public class Object
    {
        static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id;
        internal bool destroyed;
        string _name = "";

        public Object()
        {
            _id = _nextId++;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Destroy takes effect at once in this stub, unlike Unity, which only marks the object and
        /// destroys it after the current Update loop, so references stay non-null until then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroySelf();
        }

        internal virtual void DestroySelf()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// The sort argument is ignored in this stub, so results come back in creation order,
        /// unlike Unity, which orders them by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Live.OfType<T>().Where(o => InScene(o, inactive == FindObjectsInactive.Include)).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        // Scene objects only (not assets such as Resources prefabs); inactive ones when asked.
        static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null || go.scene.handle == 0) return false;
            return includeInactive || go.activeInHierarchy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)Cloner.Clone(original, null);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        Scene _scene;
        // Children belong to the scene of their root; a Resources asset belongs to none.
        internal Scene scene
        {
            get => transform.parent == null ? _scene : transform.root.gameObject._scene;
            set => _scene = value;
        }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            AddComponentInternal(typeof(Transform));
        }

        Transform _transform;
        public Transform transform => _transform ??= (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs in this stub when an object becomes active in its hierarchy, unlike
        /// Unity, which also sends OnEnable on activation and OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.TryAwake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Unity calls both Awake and OnEnable on a new MonoBehaviour. This stub calls only Awake,
        /// and only if the object is active and in a loaded scene.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            if (c is MonoBehaviour mb) mb.TryAwake();
            return c;
        }

        internal Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c != null && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too in this stub, unlike Unity, whose parameterless
            // GetComponentInParent returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, into);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Quad: r.localBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)); go.AddComponent<MeshCollider>().size = new Vector3(1f, 1f, 0f); break;
                case PrimitiveType.Plane: r.localBounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)); go.AddComponent<MeshCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default:
                    r.localBounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
            return go;
        }

        bool _destroying;

        internal override void DestroySelf()
        {
            if (_destroying) return;
            _destroying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroySelf();
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb) mb.RunDestroy();
            foreach (var c in components.ToArray()) c.MarkDestroyed();
            transform.parent?.children.Remove(transform);
            base.DestroySelf();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroySelf()
        {
            // Destroying a Transform destroys its whole GameObject in this stub, unlike Unity,
            // which refuses to destroy a Transform and logs an error.
            if (this is Transform) { gameObject.DestroySelf(); return; }
            if (this is MonoBehaviour mb) mb.RunDestroy();
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.DestroySelf();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            // Setting enabled sends no OnEnable or OnDisable in this stub, unlike Unity. Turning
            // it on may run a pending Awake.
            set { _enabled = value; if (value && this is MonoBehaviour mb) mb.TryAwake(); }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        bool _awoken;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void TryAwake()
        {
            if (_awoken || !gameObject.activeInHierarchy || gameObject.scene.handle == 0) return;
            _awoken = true;
            Engine.Behaviours.Add(this);
            Invoke("Awake");
        }

        internal void RunDestroy()
        {
            Engine.Behaviours.Remove(this);
            coroutines.Clear();
            if (_awoken && !destroyed) { _awoken = false; Invoke("OnDestroy"); }
        }

        internal void Invoke(string message)
        {
            MethodInfo m = Engine.FindMessage(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>
        /// A coroutine starts here even when the GameObject is inactive, unlike Unity, which
        /// refuses to start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            coroutines.Add(co);
            co.Step(); // runs to its first yield straight away
            if (co.done) coroutines.Remove(co);
            return co;
        }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        float _waitUntil = -1f;
        bool _realtime;
        internal bool done;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        internal bool Ready => _realtime ? Time.realtimeSinceStartup >= _waitUntil : Time.time >= _waitUntil;

        internal void Step()
        {
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: _realtime = false; _waitUntil = Time.time + w.seconds; return;
                    case WaitForSecondsRealtime w: _realtime = true; _waitUntil = Time.realtimeSinceStartup + w.seconds; return;
                    case IEnumerator nested: _stack.Push(nested); continue;
                    // Any other yielded value waits one frame, including a Coroutine object. Unity
                    // instead waits for a yielded Coroutine to finish. Only a yielded IEnumerator
                    // is nested here.
                    default: _realtime = false; _waitUntil = -1f; return; // null: next frame
                }
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        // The engine reads a clock rather than summing frame times in a float.
        internal static double realtime;
        public static float realtimeSinceStartup => (float)realtime;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to listeners is always empty here, unlike Unity, which passes the
        /// call stack.
        /// </summary>
        internal static void Emit(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString(), LogType.Log);
        public static void LogError(object message) => Application.Emit(message?.ToString(), LogType.Error);
        /// <summary>
        /// The stack trace is appended to the message text in this stub. Unity passes only the type
        /// and message as the condition and gives the trace in the separate stackTrace argument.
        /// </summary>
        public static void LogException(Exception e) => Application.Emit(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace, LogType.Exception);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        /// <summary>Stand-in only: how a host puts an asset into the game's Resources folder.</summary>
        public static void Add(string path, Object asset)
        {
            if (asset is GameObject go) go.scene = default;
            _assets[path] = asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.Length == 0 ? "" : path.TrimEnd('/') + "/";
            return _assets.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Value is T && kv.Value != null)
                .Select(kv => (T)kv.Value).ToArray();
        }

        public static T Load<T>(string path) where T : Object =>
            _assets.TryGetValue(path, out Object o) && o is T t && t != null ? t : null;

        internal static void Clear() => _assets.Clear();
    }

    /// <summary>
    /// Stand-in for the Unity player loop, which the host drives: one call is one frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[(type, name)] = m;
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.realtime += dt;
            InputSystem.Keyboard.current?.Latch();
            InputSystem.Mouse.current?.Latch();

            // Start and FixedUpdate are never sent in this stub, unlike Unity, which calls Start
            // once before a behaviour's first Update and FixedUpdate on a fixed timestep.
            Send("Update");
            foreach (var mb in Active())
                foreach (var co in mb.coroutines.ToArray())
                {
                    // A disabled behaviour's coroutines pause here, because Active() filters on
                    // isActiveAndEnabled. In Unity, disabling a behaviour does not stop its
                    // coroutines, and deactivating the GameObject stops them for good.
                    if (!co.Ready || !mb.coroutines.Contains(co)) continue;
                    co.Step();
                    if (co.done) mb.coroutines.Remove(co);
                }
            Send("LateUpdate");
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).OrderBy(c => c.depth))
                if (cam != null && cam.isActiveAndEnabled) Camera.onPreCull?.Invoke(cam);
            GUI.BeginFrame();
            Send("OnGUI");
        }

        static MonoBehaviour[] Active() => Behaviours.Where(b => b != null && b.isActiveAndEnabled).ToArray();

        static void Send(string message)
        {
            foreach (var mb in Active())
                if (mb != null && mb.isActiveAndEnabled) mb.Invoke(message);
        }

        /// <summary>Destroys every object and resets the clock, for a new world in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
            Behaviours.Clear();
            Resources.Clear();
            Camera.onPreCull = null;
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.realtime = 0;
            Time.frameCount = 0;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
        }
    }

    // Object.Instantiate: copies a hierarchy, its components' fields, and points references
    // inside the copied hierarchy at the copies.
    static class Cloner
    {
        public static Object Clone(Object original, Transform parent)
        {
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return (Object)CopyFields(original, new Dictionary<object, object>());
            var map = new Dictionary<object, object>();
            GameObject copy = CloneTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) FillFields(src, pair.Value, map);
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) mb.TryAwake();
            return original is GameObject ? (Object)copy : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
                if (!(c is Transform)) map[c] = go.AddComponentInternal(c.GetType());
            foreach (Transform child in src.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) yield return f;
        }

        static void FillFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
            if (src is Behaviour b) ((Behaviour)dst)._enabled = b._enabled;
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Object || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                map[v] = copy;
                foreach (object e in list) copy.Add(Remap(e, map));
                return copy;
            }
            if (v.GetType().Assembly != typeof(Object).Assembly) return v;
            return CopyFields(v, map);
        }

        static object CopyFields(object v, Dictionary<object, object> map)
        {
            object copy = Activator.CreateInstance(v.GetType(), true);
            map[v] = copy;
            for (Type t = v.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Remap(f.GetValue(v), map));
            if (copy is Object o) o.name = ((Object)v).name + "(Clone)";
            return copy;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => handle == SceneManager.DontDestroyOnLoadScene.handle ? "DontDestroyOnLoad" : handle == 0 ? "" : SceneManager.ActiveSceneName;
        public bool isLoaded => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Object.Live.OfType<GameObject>().Where(g => g.scene.handle == h && g.transform.parent == null).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1);
        static readonly Scene _active = new Scene(1);
        /// <summary>Stand-in only: the name of the one loaded scene.</summary>
        public static string ActiveSceneName { get; set; } = "Level_0";
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => _active;
        public static Scene GetActiveScene() => _active;
    }
}
