// Stand-in for the Unity engine's UnityEngine.Object, written for this project: ids, names, the
// destroyed-object null check, Destroy (end of frame) and DestroyImmediate, Instantiate (a whole
// hierarchy copied), FindObjectsByType; plus the loose objects (assets) and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int nextId;
        // Every live GameObject and loose object, by id; components are reached through their GameObject.
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        // Objects handed to Destroy, destroyed at the end of the frame.
        internal static readonly List<Object> Doomed = new List<Object>();

        internal int id;
        internal bool dead, doomed;
        string _name = "";

        public Object() => Fresh();

        internal virtual void Fresh()
        {
            id = ++nextId;
            dead = doomed = false;
            if (!(this is Component)) Live[id] = this;
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        internal Object Clone() => (Object)MemberwiseClone();
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => (other == null || other is Object) && Same(this, other as Object);

        // Unity's rule: a destroyed object equals null; two live objects are equal only if they are one.
        static bool Same(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.dead;
            if (aNull) return b.dead;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => !Same(exists, null);

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.doomed) return;
            obj.doomed = true;
            Doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        internal virtual void Kill()
        {
            dead = true;
            Live.Remove(id);
        }

        // There are no scene loads in the stand-in, so every object already lives until destroyed.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) Debug.LogWarning("DontDestroyOnLoad was called with a null object.");
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Copy(original, parent, worldPositionStays, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, false, position, rotation);

        static Object Copy(Object original, Transform parent, bool stay, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var loose = original.Clone();
                loose.Fresh();
                loose.name = original.name + "(Clone)";
                return loose;
            }

            var map = new Dictionary<Object, Object>();
            var root = source.CloneTree(map);
            foreach (var copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            root.name = source.name + "(Clone)";

            var from = source.transform;
            var t = root.transform;
            t.Move(parent);
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation;
            }
            else if (parent == null || stay)
            {
                t.localScale = parent == null ? from.lossyScale : Vector3.Div(from.lossyScale, parent.lossyScale);
                t.position = from.position;
                t.rotation = from.rotation;
            }
            root.WakeTree();
            return map[original];
        }

        // Fields of a copied component that point into the copied hierarchy are pointed at the copies;
        // events and lists of objects are copied, everything else is shared (a shallow copy).
        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Type[] Core = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        /// <summary>
        /// Every reference field, including private and non-serialized ones, is either remapped or
        /// shared. Unity copies only serialized fields, so the others start as they would in a new
        /// instance, and it gives serialized lists and plain serializable classes their own copies,
        /// where here only events and arrays or List&lt;T&gt; of objects are copied.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(c.GetType()))
            {
                var value = f.GetValue(c);
                var mapped = RemapValue(value, map);
                if (!ReferenceEquals(value, mapped)) f.SetValue(c, mapped);
            }
        }

        static FieldInfo[] Fields(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !Core.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.FieldType.IsValueType));
            return FieldCache[type] = list.ToArray();
        }

        static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case UnityEventBase e:
                    return e.Copy();
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(RemapValue(array.GetValue(i), map), i);
                    return array;
                case IList l when l.GetType().IsGenericType && l.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                  && typeof(Object).IsAssignableFrom(l.GetType().GetGenericArguments()[0]):
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var item in l) list.Add(RemapValue(item, map));
                    return list;
                default:
                    return value;
            }
        }

        /// <summary>
        /// sortMode is ignored, so results always come back in the order All builds. Unity gives no
        /// set order for None and sorts every result by its own id for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => All<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => All<T>(findObjectsInactive == FindObjectsInactive.Include);

        // In creation order: GameObjects (active ones unless inactive is asked for) with their components,
        // then the loose objects among them.
        internal static T[] All<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (var o in Live.Values)
            {
                if (o.dead) continue;
                if (o is GameObject go)
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (go is T g) found.Add(g);
                    foreach (var c in go.comps)
                        if (c is T t) found.Add(t);
                }
                else if (o is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also calls the new
        /// instance's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // Assets: plain data (the stand-in draws and plays nothing).
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// pivot is stored exactly as passed. Unity's Create takes it relative to the rect, from 0
        /// to 1, and its pivot property reports it in pixels, so (0.5, 0.5) on a 64 by 64 rect
        /// reads back as (32, 32) in Unity but as (0.5, 0.5) here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class Font : Object { }

    public class Material : Object
    {
        public Material(Material source)
        {
            if (source != null) name = source.name;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
