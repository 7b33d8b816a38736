// Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour, written for this
// project: components live in a list on their GameObject; Awake and OnEnable run when a component is
// added to an active object (or when its object becomes active), OnDisable/OnEnable follow SetActive and
// enabled, OnDisable and OnDestroy run when it is destroyed. Also Canvas, CanvasGroup, AudioSource, Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        /// <summary>
        /// Unity also has a constructor that takes three types. This stub has none, so no
        /// constructor ever sets m_Type2, and it stays null unless it is assigned directly.
        /// </summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
    }

    public sealed class GameObject : Object
    {
        // The GameObject whose component is being constructed, so a component's constructor sees it.
        [ThreadStatic] internal static GameObject building;

        internal List<Component> comps = new List<Component>();
        bool _activeSelf = true;
        bool dying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            comps.Add(Make(typeof(Transform)));
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !dead && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // On a destroyed object this returns quietly. In Unity, using a destroyed GameObject
            // throws MissingReferenceException.
            if (_activeSelf == value || dead) return;
            Change(this, () => _activeSelf = value);
        }

        // Runs a change to the hierarchy, then OnEnable/OnDisable for every object under root whose
        // active-in-hierarchy state it turned.
        internal static void Change(GameObject root, Action change)
        {
            var nodes = new List<GameObject>();
            root.Collect(nodes);
            var was = nodes.Select(n => n.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < nodes.Count; i++)
            {
                bool now = nodes[i].activeInHierarchy;
                if (now == was[i]) continue;
                foreach (var c in nodes[i].comps.ToArray())
                    if (c is MonoBehaviour mb && !mb.dead)
                    {
                        if (now) mb.Activate();
                        else mb.Deactivate();
                    }
            }
        }

        internal void Collect(List<GameObject> nodes)
        {
            nodes.Add(this);
            foreach (var kid in transform.kids.ToArray()) kid.gameObject.Collect(nodes);
        }

        internal void WakeTree()
        {
            var nodes = new List<GameObject>();
            Collect(nodes);
            foreach (var n in nodes)
                if (n.activeInHierarchy)
                    foreach (var c in n.comps.ToArray())
                        if (c is MonoBehaviour mb && !mb.dead) mb.Activate();
        }

        internal Component Make(Type type)
        {
            var outer = building;
            building = this;
            try { return (Component)Activator.CreateInstance(type, true); }
            finally { building = outer; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // A destroyed object gives null here. Unity throws MissingReferenceException when
            // AddComponent is called on a destroyed GameObject.
            if (dead) return null;
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return transform as RectTransform ?? ToRect();
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { need.m_Type0, need.m_Type1, need.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);

            Component c;
            try { c = Make(componentType); }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return null;
            }
            comps.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        // The plain Transform is replaced by a RectTransform in the same place of the hierarchy.
        RectTransform ToRect()
        {
            var old = transform;
            var rect = (RectTransform)Make(typeof(RectTransform));
            rect.parentT = old.parentT;
            rect.kids = old.kids;
            foreach (var kid in rect.kids) kid.parentT = rect;
            if (old.parentT != null) old.parentT.kids[old.parentT.kids.IndexOf(old)] = rect;
            rect.localScale = old.localScale;
            rect.localRotation = old.localRotation;
            comps[0] = rect;
            rect.localPosition = old.localPosition;
            old.dead = true;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Walk(this, includeInactive, found);
            return found.ToArray();
        }

        static void Walk<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.comps.OfType<T>());
            foreach (var kid in go.transform.kids) Walk(kid.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.comps)
                        if (c is T found) return found;
            return default;
        }

        // Destroys this object, its children and all their components: OnDisable, then OnDestroy.
        internal override void Kill()
        {
            if (dying || dead) return;
            var nodes = new List<GameObject>();
            Collect(nodes);
            foreach (var n in nodes) n.dying = true;
            foreach (var n in nodes)
                foreach (var c in n.comps.ToArray())
                    if (c is MonoBehaviour mb) mb.Deactivate();
            foreach (var n in nodes)
                foreach (var c in n.comps.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
            transform.Move(null);
            foreach (var n in nodes)
            {
                foreach (var c in n.comps)
                {
                    c.dead = true;
                    if (c is MonoBehaviour mb) Frames.Untrack(mb);
                }
                n.dead = true;
                Live.Remove(n.id);
            }
        }

        // A copy of this object, its components and its children, not yet awake and not yet parented.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Clone();
            copy.Fresh();
            copy.dying = false;
            copy.comps = new List<Component>();
            map[this] = copy;
            foreach (var c in comps)
            {
                var cc = (Component)c.Clone();
                cc.Fresh();
                cc.go = copy;
                map[c] = cc;
                copy.comps.Add(cc);
            }
            var t = copy.transform;
            t.parentT = null;
            t.kids = new List<Transform>();
            foreach (var kid in transform.kids)
            {
                var k = kid.gameObject.CloneTree(map).transform;
                k.parentT = t;
                t.kids.Add(k);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public Component() => go = GameObject.building;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value)
        {
            if (go != null) go.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        /// <summary>
        /// Unity refuses to destroy a component that another component on the same object requires
        /// through RequireComponent, and it logs an error. This stub removes the component anyway.
        /// </summary>
        internal override void Kill()
        {
            if (dead) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.Deactivate();
                if (mb.awoken) mb.Send("OnDestroy");
                Frames.Untrack(mb);
            }
            go?.comps.Remove(this);
            dead = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy)
                {
                    if (value) mb.Activate();
                    else mb.Deactivate();
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !dead && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // awoken: Awake ran; live: OnEnable ran and OnDisable has not; started: Start ran; tracked: in the frame loop.
        internal bool awoken, live, started, tracked;

        internal override void Fresh()
        {
            base.Fresh();
            awoken = live = started = tracked = false;
        }

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (dead || live || !enabled || go == null || !go.activeInHierarchy) return;
            live = true;
            Send("OnEnable");
            Frames.Track(this);
        }

        internal void Deactivate()
        {
            if (!live) return;
            live = false;
            Send("OnDisable");
        }

        // Unity's messages are found by name, private or not, the most derived first.
        static readonly string[] MessageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// Only the seven names in MessageNames are ever looked up, so this stub never calls a
        /// script's FixedUpdate, OnGUI, OnApplicationQuit, OnTransformParentChanged or other Unity
        /// messages.
        /// </summary>
        internal static MethodInfo Message(Type type, string message)
        {
            if (!Messages.TryGetValue(type, out var found))
            {
                found = new Dictionary<string, MethodInfo>();
                foreach (var name in MessageNames)
                    for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                        if (m == null) continue;
                        // the empty virtuals of the UI base class are not messages of their own
                        if (t != typeof(EventSystems.UIBehaviour)) found[name] = m;
                        break;
                    }
                Messages[type] = found;
            }
            return found.TryGetValue(message, out var method) ? method : null;
        }

        internal void Send(string message)
        {
            var m = Message(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 here. In Unity, Screen.width and Screen.height report
        /// the current window or display size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    // A root overlay canvas covers the screen: its rect is the screen's size, its corners (0,0)-(width,height).
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode _mode;

        public Canvas() => Cover();

        public RenderMode renderMode
        {
            get => _mode;
            set
            {
                _mode = value;
                Cover();
            }
        }

        public int sortingOrder { get; set; }

        void Cover()
        {
            if (_mode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rect) || rect.parent != null) return;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.localScale = Vector3.one;
            rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        // There is no layout pass to run: geometry is computed on every read.
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>
    /// This class only stores these values. In Unity, alpha multiplies the opacity of every graphic
    /// under the group, and turning off interactable or blocksRaycasts disables the group's
    /// controls or its raycast hits.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        // No sound is made; a missing clip is reported as Unity does.
        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
        }
    }
}
