// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour),
// written from the plug-in's calls. Objects live in one list; a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;

        private string objectName = "";

        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// This stub destroys at once: OnDisable and OnDestroy run inside the call, and the object
        /// already compares equal to null on the next line. Unity defers destruction until after
        /// the current frame's update.
        /// </summary>
        public static void Destroy(Object o) { if (o != null) o.DestroyNow(); }
        public static void Destroy(Object o, float t) { if (o != null) Frame.Schedule(t, () => Destroy(o)); }
        /// <summary>
        /// Does nothing, since this stub has no scene loading to keep the object through.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject)) return GameObject.Live().Cast<T>().ToArray();
            return GameObject.Live().SelectMany(g => g.components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go, null);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                GameObject.Clone(c.gameObject, null, map);
                return (T)map[c];
            }
            // Unity can also clone other Object types such as ScriptableObjects, but this stub
            // throws for them.
            throw new ArgumentException("Only GameObjects and components can be instantiated here.");
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // The copy is woken inside Clone before it is parented. Its Awake and OnEnable
            // therefore see no parent and run even when the new parent is inactive. In Unity the
            // clone is created under the parent and stays unwoken under an inactive one.
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetParent(parent, false);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject go = GameObject.Clone(original, null);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject go = GameObject.Clone(original, parent);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool prefabRoot;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool IsPrefab => prefabRoot || (transform.parent != null && transform.parent.gameObject.IsPrefab);
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            all.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>Stand-in helper: a prefab template, never awake, updated or found.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name) { prefabRoot = true };

        internal static IEnumerable<GameObject> Live() => all.Where(g => !g.IsPrefab && g.activeInHierarchy).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy && !IsPrefab) c.Wake();
            return c;
        }

        private void ReplaceTransform(Transform next)
        {
            Transform old = transform;
            next.Attach(this);
            next.CopyFrom(old);
            if (old.parent != null) old.parent.children[old.parent.children.IndexOf(old)] = next;
            foreach (Transform child in old.children) child.parentRef = next;
            next.children.AddRange(old.children);
            components[components.IndexOf(old)] = next;
            transform = next;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in go.transform.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only activation is modelled. Deactivating sends no OnDisable, and since Wake runs once
        /// per component, reactivating an already woken tree sends no OnEnable. Unity sends both on
        /// every change.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy && !IsPrefab) WakeTree(this);
        }

        private static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToList()) c.Wake();
            foreach (Transform child in go.transform.children.ToList()) WakeTree(child.gameObject);
        }

        /// <summary>
        /// Matches exact names only, unlike Unity, which also accepts a hierarchy path with '/'.
        /// </summary>
        public static GameObject Find(string name) => Live().FirstOrDefault(g => g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            destroyed = true;
            all.Remove(this);
        }

        internal static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> map = null)
        {
            map ??= new Dictionary<Object, Object>();
            GameObject root = CloneTree(original, map);
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component source) ((Component)pair.Value).CopyFieldsFrom(source, map);
            if (parent != null) root.transform.SetParent(parent, false);
            WakeTree(root);
            return root;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = original.layer, tag = original.tag, activeSelf = original.activeSelf
            };
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.CopyFrom(original.transform);
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in original.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        private bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }

        internal void Attach(GameObject go) { owner = go; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Messages.Send(this, "Awake");
            if (!(this is Behaviour b) || b.enabled) Messages.Send(this, "OnEnable");
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awoken)
            {
                if (!(this is Behaviour b) || b.enabled) Messages.Send(this, "OnDisable");
                Messages.Send(this, "OnDestroy");
            }
            destroyed = true;
            owner?.components.Remove(this);
        }

        private static readonly HashSet<Type> baseTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform)
        };

        /// <summary>
        /// Copies every writable instance field, private and non-serialized ones included, whereas
        /// Unity's Instantiate copies only serialized fields. As in Unity, references to objects
        /// inside the cloned tree are remapped through map.
        /// </summary>
        internal void CopyFieldsFrom(Component source, Dictionary<Object, Object> map)
        {
            if (this is Behaviour b) b.enabled = ((Behaviour)source).enabled;
            for (Type t = GetType(); t != null && !baseTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(this, value);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && !gameObject.IsPrefab)
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Frame.Start(this, routine);
        public void Invoke(string methodName, float time) => Frame.Schedule(time, () => { if (this) Messages.Send(this, methodName); }, this);
    }

    /// <summary>Calls Unity's message methods (Awake, Update, ...) by name, at any access level.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string method)
        {
            if (cache.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, method)] = found;
        }

        internal static void Send(Component target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{target.GetType().Name}.{method} threw: {e.InnerException}"); }
        }
    }
}
