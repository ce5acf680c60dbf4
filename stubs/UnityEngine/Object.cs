// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        private string objName;
        internal bool destroyed;

        // Components share the name of their GameObject.
        internal virtual Object Named => this;

        public string name
        {
            get => Named.objName;
            set => Named.objName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        // A destroyed object compares equal to null, like in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        internal virtual void Kill() { destroyed = true; }

        // Without a delay the object is destroyed at once; with one, at the end of a later frame.
        public static void Destroy(Object obj, float t = 0f)
        {
            // Unity defers even an undelayed Destroy until after the current frame's update loop,
            // so the object stays usable until then; here it is gone when the call returns.
            if (t > 0f) Engine.DestroyLater(obj, Time.time + t);
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        // A kept object outlives Engine.Reset, the stand-in's scene reload.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)GameObject.Clone(g);
            // A component is copied on its own and keeps pointing at the same GameObject, while
            // Unity's Instantiate of a component clones its whole GameObject and returns the
            // matching component of the copy.
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++lastId;
            return (T)copy;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        internal override Object Named => go is null ? this : go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);

        internal override void Kill()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b)
            {
                if (b.awake && b.enabled && go.activeInHierarchy) Engine.Call(b, "OnDisable");
                Engine.StopCoroutines(b);
                if (b.awake) Engine.Call(b, "OnDestroy");
            }
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awake && !destroyed && go.activeInHierarchy)
                    Engine.Call(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => on && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awake;
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        // Set on prefabs held by an asset bundle: they are not part of the scene.
        internal bool asset;
        internal bool keep;

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parentT;
                return active && !destroyed && !asset && (p is null || p.go.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was) Propagate(this, !was);
        }

        // Runs OnEnable (with Awake the first time) or OnDisable down the part of the hierarchy
        // whose active state followed this object's.
        internal static void Propagate(GameObject g, bool on)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.destroyed) continue;
                if (on) Engine.Wake(b);
                else
                {
                    if (b.awake && b.enabled) Engine.Call(b, "OnDisable");
                    Engine.StopCoroutines(b);
                }
            }
            foreach (Transform child in g.transform.children.ToArray())
                if (child.go.active) Propagate(child.go, on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType.IsDefined(typeof(DisallowMultipleComponentAttribute), true) && FindComponent(componentType) != null)
                return null;
            foreach (RequireComponentAttribute r in componentType.GetCustomAttributes(typeof(RequireComponentAttribute), true))
                if (FindComponent(r.requiredType) == null) AddComponent(r.requiredType);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }

        private Component FindComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t) list.Add(t);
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
            CollectDown(this, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectDown<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.children)
                CollectDown(child.go, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            T[] all = GetComponentsInParent<T>();
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; !(t is null); t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject g in Engine.objects)
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        // Every primitive gets a mesh, a renderer and a box collider around its shape.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            // Unity gives spheres a SphereCollider, capsules a CapsuleCollider and quads a
            // MeshCollider; only cubes get a BoxCollider there.
            var box = g.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Capsule) box.size = new Vector3(1f, 2f, 1f);
            else if (type == PrimitiveType.Quad) box.size = new Vector3(1f, 1f, 0f);
            return g;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) Propagate(this, false);
            transform.parentT?.children.Remove(transform);
            KillTree(this);
        }

        private static void KillTree(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray())
                KillTree(child.go);
            foreach (Component c in g.components.ToArray())
            {
                if (c is MonoBehaviour b && b.awake) Engine.Call(b, "OnDestroy");
                c.destroyed = true;
            }
            g.destroyed = true;
            Engine.objects.Remove(g);
        }

        // Takes a prefab and its children out of the scene.
        internal void MakeAsset()
        {
            asset = true;
            Engine.objects.Remove(this);
            foreach (Transform child in transform.children)
                child.go.MakeAsset();
        }

        // Copies the hierarchy with its components; references into the copied hierarchy are
        // pointed at the copies. Awake/OnEnable run once all fields are in place.
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(original, null, map);
            root.name = original.name + "(Clone)";
            root.transform.localPosition = original.transform.position;
            root.transform.localRotation = original.transform.rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            if (root.activeInHierarchy) Propagate(root, true);
            return root;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { active = src.active, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            Transform t = g.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            if (!(parent is null))
            {
                t.parentT = parent;
                parent.children.Add(t);
            }
            map[src] = g;
            map[src.transform] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = g;
                g.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
                CloneTree(child.go, t, map);
            return g;
        }

        // Engine components copy all their state; scripts and their [Serializable] classes copy
        // their serialized fields (public or [SerializeField], not [NonSerialized] or readonly).
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(all))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeFieldAttribute))))) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array a && a.Rank == 1)
            {
                var arr = (Array)a.Clone();
                for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                return arr;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // A script's [Serializable] class is held by value: each copy gets its own, remapped.
            Type st = value?.GetType();
            // A null field stays null in the copy, while Unity's serializer gives a field of such
            // a class a new default instance.
            if (st != null && st.IsClass && st.IsSerializable && st.Assembly != typeof(object).Assembly)
            {
                object own = Activator.CreateInstance(st, true);
                CopyFields(value, own, map);
                return own;
            }
            // Values of other types, such as dictionaries, fall through here and the copy shares
            // the original's instance; Unity does not serialize them, so its clone keeps whatever
            // the new script's field initialisers set.
            return value;
        }
    }
}
