// Stand-in for Unity's object model and frame loop (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, RectTransform, coroutines, Time, Input, Screen, Cursor, Random, Resources, scenes, UnityEvent): plain
// working replacement written from the plug-in's calls, not Unity's code. `Host` is this stand-in's own door for
// the program that plays the engine's part (the example, the tests): it runs frames, queues key presses and makes
// prefab assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        private static int _lastId;
        [NonSerialized] internal int id = ++_lastId;
        [NonSerialized] internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f) => Host.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Host.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // For an object that is not a root, this stub moves its whole root hierarchy into
            // DontDestroyOnLoad. Unity acts only on root objects, or on components of root
            // objects, and for any other object it just logs a warning.
            go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Cloner.Clone(original, null, true, (position, rotation));

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt; (and
        /// FindObjectOfType&lt;GameObject&gt;) gives nothing in this stub. Unity returns the active
        /// GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Host.AllComponents(includeInactive).OfType<T>().ToArray();

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++_lastId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal int sceneHandle;
        private bool _activeSelf = true;
        public int layer;
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws when the tag being set is not
        /// defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            sceneHandle = SceneManager.GetActiveScene().handle;
            Host.gameObjects.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        // For clones: the transform of the given type, nothing run yet.
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            sceneHandle = SceneManager.GetActiveScene().handle;
            Host.gameObjects.Add(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _activeSelf;
        // A prefab asset (in no scene) is never active in a hierarchy.
        public bool activeInHierarchy => _activeSelf && (transform.parent == null ? sceneHandle != 0 : transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            // Awake, OnEnable and OnDisable run during the SetActive call itself, through
            // Host.Sync, for every behaviour in the hierarchy. This matches Unity's order: Awake
            // runs once on first activation even for a disabled behaviour, and Start waits for the
            // next frame.
            _activeSelf = value;
            Host.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Host.Sync(this, c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Host.Hierarchy(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Only exact names are compared here, so a name containing '/' matches nothing. Unity's
        /// GameObject.Find reads such a name as a path and walks the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Host.gameObjects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go != null) Host.Sync(go, this);
            }
        }

        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, live;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Runs the routine to its first yield now; the frame loop resumes it after that.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Host.Step(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        /// <summary>
        /// Setting right keeps the world up axis, because it builds a look rotation from
        /// Cross(value, up). Unity's setter instead uses FromToRotation(Vector3.right, value). The
        /// two differ whenever the value points up or down at all.
        /// </summary>
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, Vector3.up), Vector3.up); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = _localRotation * Vector3.Scale(_localScale, p) + localPosition;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var t = p; t != null; t = t._parent)
                if (t == this) throw new InvalidOperationException("A transform cannot be its own ancestor.");
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (_parent != null) _parent._children.Remove(this);
            else if (p != null) go.sceneHandle = p.root.gameObject.sceneHandle;
            _parent = p;
            if (p != null) p._children.Add(this);
            else go.sceneHandle = SceneManager.GetActiveScene().handle;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Host.Sync(go);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    // A transform in a canvas: the anchors and pivot place it in its parent's rect; localPosition follows from them.
    public sealed class RectTransform : Transform
    {
        private float _z;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.position + Vector2.Scale(p.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get { var p = AnchorReference + anchoredPosition; return new Vector3(p.x, p.y, _z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; _z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.down.Contains(key);
        public static bool GetKey(KeyCode key) => Host.held.Contains(key) || Host.down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here, and they start at 1920 by 1080. In Unity both are
        /// read-only and report the real screen or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Random
    {
        /// <summary>
        /// The generator always starts from seed 0, so every run gives the same sequence until
        /// InitState is called. Unity seeds its generator differently at startup.
        /// </summary>
        private static System.Random _random = new System.Random(0);
        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float value => (float)_random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble is below 1, so this stub never returns maxInclusive itself. Unity's float
        /// Range and value can return the upper bound.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Resources
    {
        // Every object of the type: inactive ones and prefab assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Host.gameObjects.SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    // The engine's side, driven by the host program: frames, key presses, the life cycle of objects.
    public static class Host
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // A prefab asset, as the editor makes them: in no scene, so it gets no frame calls and only
        // Resources.FindObjectsOfTypeAll finds it; Instantiate gives an active copy in the active scene. Children are
        // parented to it before their components are added.
        public static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            go.sceneHandle = 0;
            return go;
        }

        // Queues a press of the key: GetKeyDown answers true in the next frame only.
        public static void Press(KeyCode key) => pressed.Add(key);

        // Holds a key down (GetKey) from the next frame until released.
        public static void Hold(KeyCode key, bool isHeld)
        {
            if (isHeld) held.Add(key);
            else held.Remove(key);
        }

        // One frame: Start for new behaviours, Update, coroutines, LateUpdate, OnGUI, then the destroyed objects go.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();

            var behaviours = Live().ToList();
            foreach (var b in behaviours)
                if (b.live && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (var b in behaviours) if (b.live) Send(b, "Update");
            foreach (var b in behaviours)
                foreach (var c in b.coroutines.ToList())
                    if (b.live && !c.done && Time.time >= c.resumeAt) Step(c);
            foreach (var b in Live().ToList()) if (b.live && b.started) Send(b, "LateUpdate");
            GUI.BeginPass();
            foreach (var b in Live().ToList()) if (b.live && b.started) Send(b, "OnGUI");
            GUI.EndPass();
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.target);
            }
        }

        // The controls of the last whole OnGUI pass, in layout order.
        public static IReadOnlyList<GuiControl> GuiControls => GUI.last;

        // Control `index` of the next OnGUI pass returns `value` (true for a button click).
        public static void Act(int index, object value) => GUI.acts[index] = value;

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++) Frame(deltaTime);
        }

        private static IEnumerable<MonoBehaviour> Live() =>
            gameObjects.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).Where(b => b.live);

        // The components of the loaded scenes, prefab assets left out.
        internal static IEnumerable<Component> AllComponents(bool includeInactive) =>
            gameObjects.Where(g => !g.destroyed && (includeInactive ? g.scene.IsValid() : g.activeInHierarchy))
                .SelectMany(g => g.components).Where(c => !c.destroyed).ToList();

        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform._children.ToList())
                foreach (var g in Hierarchy(child.gameObject)) yield return g;
        }

        // Calls a message method (Awake, Start, Update, ...) declared on the behaviour's class or a base class.
        internal static void Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Console.WriteLine("[Unity exception] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }

        // Brings the behaviours of the hierarchy (or the one component) in line with their active and enabled
        // state: Awake on first activation, then OnEnable / OnDisable on each change.
        internal static void Sync(GameObject root, Component only = null)
        {
            foreach (var g in only != null ? new[] { root } : Hierarchy(root).ToArray())
                foreach (var b in g.components.OfType<MonoBehaviour>().Where(c => only == null || c == only).ToList())
                {
                    if (b.destroyed) continue;
                    var active = g.activeInHierarchy;
                    if (active && !b.awoken)
                    {
                        b.awoken = true;
                        Send(b, "Awake");
                    }
                    var live = active && b.enabled && !b.destroyed;
                    if (live == b.live) continue;
                    b.live = live;
                    Send(b, live ? "OnEnable" : "OnDisable");
                }
        }

        internal static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine("[Unity exception] coroutine of " + c.owner.GetType().Name + ": " + e);
                    more = false;
                    c.stack.Clear();
                }
                if (!more)
                {
                    if (c.stack.Count > 0) c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        c.resumeAt = Time.time + wait.seconds;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    // Any other yielded value, a Coroutine included, waits only for the frame
                    // loop's next coroutine pass. For a routine started during Update, that pass
                    // comes in the same frame, right after all Updates. Unity resumes such a
                    // routine after the next frame's Updates, and a yielded Coroutine makes Unity
                    // wait until that coroutine has finished.
                    default:
                        c.resumeAt = Time.time;
                        return;
                }
            }
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            doomed.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject g:
                    foreach (var child in g.transform._children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in g.components.ToList()) DestroyComponent(c);
                    g.destroyed = true;
                    if (g.transform._parent != null) g.transform._parent._children.Remove(g.transform);
                    gameObjects.Remove(g);
                    break;
                case Transform t:
                    // In this stub, destroying a Transform destroys its whole GameObject. Unity
                    // refuses to destroy a Transform component and logs an error telling you to
                    // destroy the GameObject instead.
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.live)
                {
                    b.live = false;
                    Send(b, "OnDisable");
                }
                b.StopAllCoroutines();
                // OnDestroy reaches only behaviours that were awoken, that is, ones whose object
                // was active at some point. As in Unity, a behaviour that never became active gets
                // no OnDestroy.
                if (b.awoken) Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        // The objects of a scene being unloaded.
        internal static void Unload(int sceneHandle)
        {
            foreach (var g in gameObjects.Where(g => g.transform.parent == null && g.sceneHandle == sceneHandle).ToList()) DestroyNow(g);
            doomed.RemoveAll(d => d.target.destroyed);
        }
    }

    // Instantiate: copies a hierarchy, or any other object, field by field; references to objects inside the
    // copied hierarchy are pointed at their copies, events start without the listeners added at run time.
    internal static class Cloner
    {
        public static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneObject();

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var root = Copy(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (pose == null && (parent == null || worldPositionStays))
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (pose != null) root.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            Host.Sync(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var t = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
            var copy = new GameObject(source.name, t) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = t;
            pairs.Add((source.transform, t));
            foreach (var c in source.components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in source.transform)
            {
                var childCopy = Copy(child.gameObject, map, pairs);
                childCopy.transform._parent = t;
                t._children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // This copies every field not marked NonSerialized: private fields without
                    // SerializeField, auto-property backing fields, and readonly value or string
                    // fields. Objects of other types, such as a Dictionary or a plain class
                    // instance, are shared by reference between the original and the copy. Unity's
                    // Instantiate copies only serialized fields and skips readonly ones, so the
                    // others keep the copy's own initial values. It also gives the copy its own
                    // instance of each serializable class field.
                    if (f.IsNotSerialized || f.IsInitOnly && !f.FieldType.IsValueType && f.FieldType != typeof(string)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                // A UnityEvent comes out empty in this stub, whatever listeners the original had.
                // Unity keeps the persistent listeners set in the editor and drops only those
                // added at run time.
                case UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                default: return value;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;
        internal Scene(int handle) => _handle = handle;
        public int handle => _handle;
        public string name => SceneManager.NameOf(handle);
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    // One scene loaded at a time besides DontDestroyOnLoad; LoadScene swaps it at once.
    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        private static readonly Dictionary<int, string> names = new Dictionary<int, string> { { DontDestroyOnLoadHandle, "DontDestroyOnLoad" }, { 1, "" } };
        private static int _active = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(_active);
        internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : null;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = _active;
            // The mode is ignored here. An Additive load still unloads the current scene, and
            // sceneLoaded always reports Single. The swap happens during the call itself. Unity
            // keeps the loaded scenes on an Additive load, passes the requested mode, and finishes
            // a LoadScene only in the next frame.
            Host.Unload(old);
            sceneUnloaded?.Invoke(new Scene(old));
            // Each load gets a new handle, one above the highest so far: a first load after the
            // starting scene (handle 1) becomes handle 2. So a scene loaded again by the same name
            // compares unequal to its earlier Scene value.
            _active = names.Keys.Max() + 1;
            names[_active] = sceneName;
            sceneLoaded?.Invoke(new Scene(_active), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToList()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToList()) a(arg); }
    }
}
