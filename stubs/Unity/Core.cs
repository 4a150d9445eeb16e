// Stand-in for the Unity engine's object model: objects and their null-on-destroy rule, game objects,
// components, transforms, the script life cycle and the frame loop that the host steps. Written from
// what the plug-in and the host example call; no rendering or physics happens here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int lastId;
        private readonly int id = --lastId;
        private string assetName = "";
        internal bool destroyed;

        public string name { get => NameValue; set => NameValue = value; }
        internal virtual string NameValue { get => assetName; set => assetName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, parent == null);
        /// <summary>
        /// Here Awake and OnEnable of the copy run inside the Instantiate call above, while it
        /// still has the original's pose, and only then is it moved. Unity instead places the copy
        /// at the given position and rotation before Awake runs, so a script that reads its
        /// transform in Awake or OnEnable sees a different pose here.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>Objects active in the scene, in the order they were made.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.Snapshot())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the object, so no Awake or OnEnable is ever called on it.
        /// Unity's ScriptableObject.CreateInstance calls both on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        internal GameObject owner;
        // Life cycle marks: Awake has run, Start has run, OnEnable has run without OnDisable since.
        internal bool awoken, started, live;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        internal override string NameValue { get => owner != null ? owner.name : ""; set { if (owner != null) owner.name = value; } }
        public string tag => owner.tag;
        public bool CompareTag(string t) => owner.tag == t;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (owner == null || destroyed || !owner.activeInHierarchy) return;
                if (value) EngineLoop.Enable(this);
                else EngineLoop.Disable(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !destroyed && owner != null && owner.activeInHierarchy;
    }

    /// <summary>
    /// This class adds nothing of its own. StartCoroutine, Invoke and the other members of Unity's
    /// MonoBehaviour are not available to scripts built on this stub.
    /// </summary>
    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private string objectName;
        private bool activeSelfValue = true;
        private string tagValue = "Untagged";
        internal bool dontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            objectName = name;
            Transform t = rect ? new RectTransform() : new Transform();
            t.owner = this;
            components.Add(t);
            EngineLoop.Register(this);
        }

        internal override string NameValue { get => objectName; set => objectName = value ?? ""; }
        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        /// <summary>
        /// Any int is kept here, with no effect on anything. Unity accepts only layers 0 to 31 and
        /// logs an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, including a tag the project never defines, and null becomes
        /// "Untagged". Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value ?? "Untagged"; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            EngineLoop.ActiveChanged(this, was);
        }

        // Sets the flag with no life cycle calls, for a copy that is still being put together.
        internal void SetActiveQuietly(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (need.m_Type0 == typeof(RectTransform)) EnsureRectTransform();
                else if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            }
            Component c = AddComponentQuietly(type);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        internal Component AddComponentQuietly(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        // Unity gives UI objects a RectTransform in place of the plain one.
        internal void EnsureRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rect = new RectTransform { owner = this };
            rect.TakePlaceOf(old);
            components[0] = rect;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
                if (c is T item && !c.destroyed) list.Add(item);
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }

        /// <summary>
        /// This walk checks every ancestor, active or not. Unity's default GetComponentInParent
        /// looks only at active game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;
        private Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Transform parent => parentValue;
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue == null ? m_LocalPosition : parentValue.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? m_LocalRotation : parentValue.rotation * m_LocalRotation;
            set => m_LocalRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue == null ? m_LocalScale : Vector3.Scale(parentValue.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            EngineLoop.ActiveChanged(gameObject, was);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        // Moves this transform into the place of another on the same object (parent slot and children).
        internal void TakePlaceOf(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (Transform child in old.children)
            {
                child.parentValue = this;
                children.Add(child);
            }
            old.children.Clear();
        }

        // Takes the parent with no life cycle calls, for a copy that is still being put together.
        internal void SetParentQuietly(Transform p)
        {
            parentValue = p;
            p.children.Add(this);
        }

        // Forgets the parent without any life cycle calls (the object is being destroyed).
        internal void Detach()
        {
            parentValue?.children.Remove(this);
            parentValue = null;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (t == p) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Add(this);
        }

        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();
    }

    /// <summary>
    /// A UI transform: its rect follows the parent's rect, its anchors and size, as Unity lays it out.
    /// The local position is kept as the truth; the anchored position is read from it.
    /// </summary>
    public class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        // The parent's rect, or the screen for a root canvas.
        private Rect ParentRect => parent is RectTransform p ? p.rect
            : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);

        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.xMin + p.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                                   p.yMin + p.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint;
            set
            {
                Vector2 at = AnchorPoint + value;
                localPosition = new Vector3(at.x, at.y, localPosition.z);
            }
        }

        public Rect rect
        {
            get
            {
                // A root canvas covers the screen.
                if (parent == null && GetComponent<Canvas>() != null)
                    return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Rect p = ParentRect;
                Vector2 size = new Vector2(p.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                                           p.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - m_SizeDelta * m_Pivot;
            set
            {
                Vector2 max = offsetMax;
                m_SizeDelta = max - value;
                anchoredPosition = value + m_SizeDelta * m_Pivot;
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + m_SizeDelta * (Vector2.one - m_Pivot);
            set
            {
                Vector2 min = offsetMin;
                m_SizeDelta = value - min;
                anchoredPosition = min + m_SizeDelta * m_Pivot;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Both sizes can be set here, and they are read as the root canvas's rect in
        /// RectTransform. Unity's Screen.width and Screen.height are read-only; they change through
        /// Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class LayerMask
    {
        // The game's named layers; the others are unnamed.
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI",
            [8] = "Player", [9] = "PhysGrabObject", [10] = "Enemy", [11] = "Triggers", [12] = "StaticGrabObject",
            [13] = "PlayerOnlyCollision", [14] = "RoomVolume", [15] = "Map", [16] = "PlayerVisuals",
            [17] = "HideTriggers", [18] = "PhysGrabObjectHinge", [19] = "TopLayer", [20] = "CollisionCheck",
            [21] = "LightVolume", [22] = "MapUI",
        };

        /// <summary>
        /// The layer names come from the fixed table above, not from a project's settings. A layer
        /// missing from the table gives an empty string, as Unity gives for an unnamed layer.
        /// </summary>
        public static string LayerToName(int layer) => names.TryGetValue(layer, out string n) ? n : "";
    }

    /// <summary>The game's content, as the game ships it; the game stand-in fills it.</summary>
    public static partial class Resources
    {
        private static Dictionary<string, Object> content;

        static partial void FillContent(Dictionary<string, Object> into);

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Object Load(string path)
        {
            if (content == null)
            {
                content = new Dictionary<string, Object>();
                FillContent(content);
            }
            return content.TryGetValue(path, out Object found) && found != null ? found : null;
        }
    }

    /// <summary>
    /// The frame loop as Unity runs it, stepped by the host: Start before a script's first Update, then
    /// Update and LateUpdate every frame, and the destroys that were asked for at the end of the frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> callbacks = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static List<GameObject> Snapshot() => new List<GameObject>(objects);

        /// <summary>One frame of <paramref name="seconds"/>.</summary>
        public static void Step(float seconds)
        {
            // Each step calls only Start, Update and LateUpdate, then runs the destroys that are
            // due. Unity also calls FixedUpdate on its fixed timestep, which never happens here.
            // There is no time scale in this stub, so time and unscaledTime always advance by the
            // same seconds.
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            List<MonoBehaviour> scripts = LiveScripts();
            foreach (MonoBehaviour m in scripts)
            {
                if (m.live && !m.started)
                {
                    m.started = true;
                    Call(m, "Start");
                }
            }
            foreach (MonoBehaviour m in scripts)
                if (m.live) Call(m, "Update");
            foreach (MonoBehaviour m in LiveScripts())
                if (m.live && m.started) Call(m, "LateUpdate");
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].at > Time.time) continue;
                Object o = pending[i].obj;
                pending.RemoveAt(i--);
                DestroyNow(o);
            }
        }

        /// <summary>Frames of 1/30 s until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds * 30f));
            for (int i = 0; i < frames; i++) Step(1f / 30f);
        }

        /// <summary>Ends the scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Snapshot())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
        }

        private static List<MonoBehaviour> LiveScripts()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                foreach (Component c in go.components)
                    if (c is MonoBehaviour m && m.live) list.Add(m);
            return list;
        }

        internal static void ScheduleDestroy(Object o, float at) => pending.Add((o, at));

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                var all = new List<GameObject>();
                Gather(go.transform, all);
                foreach (GameObject g in all)
                    foreach (Component c in g.components.ToArray())
                        if (c.live) Disable(c);
                foreach (GameObject g in all)
                    foreach (Component c in g.components.ToArray())
                        if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                go.transform.Detach();
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components) c.destroyed = true;
                    g.destroyed = true;
                    objects.Remove(g);
                }
            }
            else if (o is Component c)
            {
                // A destroy aimed at a Transform does nothing here, with no message. Unity refuses
                // it and logs an error, because a game object cannot lose its Transform.
                if (c is Transform) return;
                if (c.live) Disable(c);
                if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                c.owner?.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        private static void Gather(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform child in t.children) Gather(child, into);
        }

        // After a change of activeSelf or parent: wakes what became active, puts to sleep what didn't stay.
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now && !was) WakeTree(go.transform);
            else if (!now && was) SleepTree(go.transform);
        }

        internal static void WakeTree(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components.ToArray())
                if (!c.destroyed && t.gameObject.activeInHierarchy) Wake(c);
            foreach (Transform child in new List<Transform>(t.children)) WakeTree(child);
        }

        private static void SleepTree(Transform t)
        {
            foreach (Component c in t.gameObject.components.ToArray())
                if (c.live) Disable(c);
            foreach (Transform child in new List<Transform>(t.children)) SleepTree(child);
        }

        // Awake once, then OnEnable when enabled, on an object that is active.
        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour) Call(c, "Awake");
            }
            if (!c.destroyed && c is Behaviour b && b.enabled && !c.live && c.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (!b.awoken) { Wake(b); return; }
            if (b.live) return;
            b.live = true;
            if (b is MonoBehaviour) Call(b, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!c.live) return;
            c.live = false;
            if (c is MonoBehaviour) Call(c, "OnDisable");
        }

        private static void Call(Component c, string method)
        {
            MethodInfo m = Callback(c.GetType(), method);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Callback(Type type, string method)
        {
            if (callbacks.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return callbacks[(type, method)] = found;
        }
    }

    /// <summary>
    /// Instantiate: a whole hierarchy copied, each component's public and [SerializeField] fields copied,
    /// references into the copied hierarchy pointed at their copies, lists and arrays copied,
    /// [Serializable] plain classes copied by value, and assets shared.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool keepWorldPose)
        {
            if (original is GameObject go) return CloneTree(go, parent, worldPositionStays, keepWorldPose);
            if (original is Component c)
            {
                GameObject copy = CloneTree(c.gameObject, parent, worldPositionStays, keepWorldPose);
                return copy.components[c.gameObject.components.IndexOf(c)];
            }
            var asset = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, asset, new Dictionary<Object, Object>());
            asset.name = original.name + "(Clone)";
            return asset;
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, bool keepWorldPose)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Shape(original, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            root.name = original.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (keepWorldPose && parent == null)
            {
                rt.position = original.transform.position;
                rt.rotation = original.transform.rotation;
            }
            else if (worldPositionStays && parent != null)
            {
                rt.position = original.transform.position;
                rt.rotation = original.transform.rotation;
            }
            EngineLoop.WakeTree(rt);
            return root;
        }

        // The objects and components, with no life cycle calls yet.
        private static GameObject Shape(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform)
            {
                layer = original.layer,
                tag = original.tag,
                hideFlags = original.hideFlags,
            };
            copy.SetActiveQuietly(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            for (int i = 1; i < original.components.Count; i++)
                map[original.components[i]] = copy.AddComponentQuietly(original.components[i].GetType());
            foreach (Transform child in original.transform.children)
            {
                GameObject c = Shape(child.gameObject, map);
                c.transform.SetParentQuietly(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return SerializableType(f.FieldType);
        }

        private static bool SerializableType(Type t)
        {
            if (t.IsArray) return SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // This test accepts every non-generic struct, marked or not. Unity copies a custom
            // struct only when it is marked [Serializable]; its own structs, such as Vector3, are
            // the exception.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && !t.IsGenericType) || t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            object clone = Activator.CreateInstance(type, true);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
