// Stand-in for the Unity engine's object model (Object, GameObject, components, transforms): plain
// objects in memory; Instantiate copies a hierarchy, Destroy takes effect at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    // A destroyed Object compares equal to null and converts to false.
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// This compares references only, so a destroyed object is not Equals to null here; Unity's
        /// Equals follows the same rule as ==, so a destroyed object counts as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// The body is empty here; in Unity this keeps the object alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Components and GameObjects of active GameObjects, in the order they were made.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.live.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // A GameObject or component brings its whole GameObject hierarchy, whose references to
        // itself are re-pointed at the copies; the copy keeps its local pose under the parent, then
        // its MonoBehaviours get Awake.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Cloning.CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var rootCopy = Cloning.CopyHierarchy(root, map);
            rootCopy.name = root.name + "(Clone)";
            var t = rootCopy.transform;
            t.parentField = null;
            if (parent != null) t.SetParent(parent, false);
            else (t.localPosition, t.localRotation) = (root.transform.position, root.transform.rotation);
            // Awake is sent here even to scripts on inactive GameObjects; Unity waits until their
            // GameObject becomes active, and it also sends OnEnable, which this stub never sends.
            foreach (var mb in rootCopy.GetComponentsInChildren<MonoBehaviour>(true)) mb.Awaken();
            return (T)map[original];
        }

        // A GameObject goes with its children and components; each MonoBehaviour gets OnDestroy
        // and its destroyCancellationToken cancelled.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.transform.SetParent(null);
            else if (obj is Component c) c.gameObject.components.Remove(c);
            DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                GameObject.live.Remove(go);
            }
            (obj as MonoBehaviour)?.Destroying();
            obj.destroyed = true;
        }
    }

    internal static class Cloning
    {
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = Shell(source, map);
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            return copy;
        }

        // New GameObjects with blank components of the same types come first, so that the field
        // copy can re-point every reference into the hierarchy.
        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, null);
            map[source] = copy;
            foreach (var c in source.components)
            {
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                component.gameObjectField = copy;
                copy.components.Add(component);
                map[c] = component;
            }
            foreach (var child in source.transform.children) Shell(child.gameObject, map);
            return copy;
        }

        // Copies what Unity serializes: public or [SerializeField] fields of project types (every
        // field of these stand-ins) except [NonSerialized], readonly and delegate ones. Other
        // fields keep the values the new object was constructed with.
        public static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var t = source.GetType(); t != typeof(object); t = t.BaseType)
            {
                var own = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                        && (own || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))))
                        f.SetValue(target, CopyValue(f.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            var type = value?.GetType();
            switch (value)
            {
                case null:
                case string:
                    return value;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Events.UnityEventBase:
                    return Activator.CreateInstance(type);
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < a.Length && !type.GetElementType().IsValueType; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list when type.IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(type);
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                // Dictionaries, HashSets and other non-list generic collections get a shallow copy
                // here; Unity does not serialize them, so its copy keeps whatever value the new
                // object was constructed with.
                case ICollection when type.IsGenericType:
                    return Activator.CreateInstance(type, value);
            }
            // A reference type without [Serializable] is shared with the original here; Unity
            // leaves that field of the copy as the new object constructed it.
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = CloneMethod.Invoke(value, null);
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        // A RectTransform in the list becomes the transform instead of a plain Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            if (components == null) return;
            AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parentField?.gameObject.activeInHierarchy ?? true);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable and runs any pending
        /// Awake on the first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelfField = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once; Start waits for the next PlayerLoop.Step.
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObjectField = this;
            components.Add(c);
            (c as MonoBehaviour)?.Awaken();
            return c;
        }

        public T GetComponent<T>()
        {
            var all = GetComponents<T>();
            return all.Count > 0 ? all[0] : default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Depth first, this GameObject first; inactive GameObjects are skipped unless asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        internal List<T> GetComponents<T>() => components.FindAll(c => c is T).ConvertAll(c => (T)(object)c);

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;

        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField.transform;
        public override string name { get => gameObjectField.name; set => gameObjectField.name = value; }

        public T GetComponent<T>() => gameObjectField.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    // Awake, Start and OnDestroy are found by name, private or public, as Unity does.
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private CancellationTokenSource _destroyCts;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                _destroyCts ??= new CancellationTokenSource();
                if (destroyed) _destroyCts.Cancel();
                return _destroyCts.Token;
            }
        }

        internal virtual void OnAwakeInternal()
        {
        }

        internal virtual void OnDestroyInternal()
        {
        }

        internal void Awaken()
        {
            OnAwakeInternal();
            Messages.Send(this, "Awake");
            if (Messages.Find(GetType(), "Start") != null) PlayerLoop.pendingStarts.Add(this);
        }

        internal void Destroying()
        {
            OnDestroyInternal();
            Messages.Send(this, "OnDestroy");
            _destroyCts?.Cancel();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is sent here; Unity also sends OnEnable straight after it.
            Messages.Send(so, "Awake");
            return so;
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Cache[(type, name)] = found;
        }

        // What the message throws is reported through Debug.LogException, as Unity does.
        public static void Send(object target, string name)
        {
            try
            {
                Find(target.GetType(), name)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentField?.TransformPoint(localPosition) ?? localPosition;
            set => localPosition = parentField?.InverseTransformPoint(value) ?? value;
        }

        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentField?.TransformPoint(p) ?? p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((parentField?.InverseTransformPoint(point) ?? point) - localPosition);
            return Vector3.Scale(p, Reciprocal(localScale));
        }

        private static Vector3 Reciprocal(Vector3 v) => new Vector3(v.x == 0f ? 0f : 1f / v.x, v.y == 0f ? 0f : 1f / v.y, v.z == 0f ? 0f : 1f / v.z);

        // The child goes last among its new siblings; worldPositionStays keeps its world pose.
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            parentField?.children.Remove(this);
            parentField = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
                (position, rotation, localScale) = (pos, rot, Vector3.Scale(scale, Reciprocal(parent?.lossyScale ?? Vector3.one)));
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// This uses sizeDelta alone and centres the rect on the origin; Unity's rect also adds
        /// (anchorMax - anchorMin) times the parent rect's size and puts the corner at -pivot times
        /// that size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }
}
