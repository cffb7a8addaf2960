/*
 * Stand-in for UnityEngine's object model: objects with Unity's null (a destroyed object equals
 * null), GameObjects in a transform hierarchy with their components, Instantiate and Destroy,
 * scenes, time, renderers with their materials, and the frame step that the engine's loop runs.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Only None is given here, where Unity's FindObjectsSortMode also has InstanceID.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public class Object : Il2CppSystem.Object
    {
        internal bool _destroyed;
        string _name = "";

        public Object(IntPtr pointer = default) : base(pointer) { }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        static bool Alive(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at once here, where Unity waits for the end of the frame.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            // Destroying a Transform returns silently here, where Unity refuses it and logs an
            // error.
            if (!Alive(obj) || obj is Transform) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform._children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var c in g._components) c.Forget();
                g.transform._parent?._children.Remove(g.transform);
                GameObject.All.Remove(g);
            }
            else ((Component)obj).gameObject._components.Remove((Component)obj);
            obj.Forget();
        }

        void Forget()
        {
            _destroyed = true;
            Forget(this);
        }

        /// <summary>
        /// Any object is marked here, a child included, where Unity applies DontDestroyOnLoad only
        /// to root objects and warns for the rest.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target)._kept = true;

        /// <summary>The components of a type on active objects.</summary>
        public static Object[] FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode) =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components).Where(type.Managed.IsInstanceOfType).ToArray<Object>();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Copy(original, null);
            copy.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Copy(original, parent);

        /// <summary>
        /// Deep copy with children and components. References into the copied hierarchy point at the
        /// copy; fields marked NonSerialized (run-time state such as being spawned) start afresh.
        /// </summary>
        static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Clone(original, parent, map);
            foreach (var (from, to) in map)
                if (from is Component && from is not Transform)
                    for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!f.IsNotSerialized) f.SetValue(to, CopyValue(f.GetValue(from), map));
            return copy;
        }

        static GameObject Clone(GameObject o, Transform parent, Dictionary<Object, Object> map)
        {
            var c = new GameObject(o.name) { _active = o._active };
            c.transform.SetParent(parent, false);
            (c.transform.localPosition, c.transform.localRotation, c.transform.localScale) = (o.transform.localPosition, o.transform.localRotation, o.transform.localScale);
            map[o] = c;
            map[o.transform] = c.transform;
            foreach (var k in o._components.Skip(1)) map[k] = c.AddComponent(k.GetType());
            foreach (var child in o.transform._children) Clone(child.gameObject, c.transform, map);
            return c;
        }

        internal static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case UnityEvent e: return e.Copy(o => (Object)CopyValue(o, map));
                case Array a:
                    var r = (Array)a.Clone();
                    for (var i = 0; i < r.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map), i);
                    return r;
                case IList l when v.GetType().IsGenericType:
                    var n = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) n.Add(CopyValue(x, map));
                    return n;
                default: return v;
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in the order of creation.</summary>
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> _components = new();
        internal bool _active = true, _kept;

        public GameObject(string name = "")
        {
            this.name = name;
            _components.Add(new Transform { _go = this });
            All.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            // A class of the plug-in's own must be registered with Il2Cpp before Unity can create it.
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"{type.Name} is not registered in Il2Cpp");
            var c = (Component)(type.GetConstructor(new[] { typeof(IntPtr) }) is { } k ? k.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type));
            c._go = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.AddRange(_components.OfType<T>());
            foreach (var child in transform._children) child.gameObject.Collect(into, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public Component(IntPtr pointer = default) : base(pointer) { }

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go._components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            _go.Collect(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here, while Unity's GetComponentInParent without
            // includeInactive finds components on active objects only.
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is { } c) return c;
            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Scale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), Inverse(_parent.lossyScale));
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            SetPositionAndRotation(pos, rot);
            localScale = parent == null ? scale : Vector3.Scale(scale, Inverse(parent.lossyScale));
        }

        static Vector3 Inverse(Vector3 s) => new(1 / s.x, 1 / s.y, 1 / s.z);
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer = default) : base(pointer) { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Texture : Object { }

    /// <summary>Colours and textures by property name: the properties its shader has.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();
        readonly HashSet<string> _keywords = new();

        public Material() { }
        public Material(Material source) => (name, _values, _keywords) = (source.name, new(source._values), new(source._keywords));

        public bool HasProperty(string name) => _values.ContainsKey(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.GetValueOrDefault(name) as Texture;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        [NonSerialized] Material[] _own;

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials => _own ??= sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's loop, which the host's part runs: a frame and a fresh start.</summary>
    public static class PlayerLoop
    {
        /// <summary>One frame: advances the time and calls Update on every active MonoBehaviour.</summary>
        public static void Step(float seconds = 1f / 30)
        {
            Time.unscaledTime += seconds;
            // Only Update is called: Awake, OnEnable and Start never run here as Unity runs them,
            // and a behaviour has no enabled flag that could skip it, as it has in Unity.
            foreach (var b in GameObject.All.SelectMany(g => g._components).OfType<MonoBehaviour>().ToArray())
                if (b != null && b.gameObject.activeInHierarchy)
                    b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
        }

        /// <summary>Destroys every object, those kept across scenes too, as a new start of the game.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.All.ToArray()) Object.DestroyImmediate(g);
        }
    }

    /// <summary>Copies an object's plain serialized fields (numbers, text, enums) and its events' saved listeners.</summary>
    public static class JsonUtility
    {
        public static string ToJson(Il2CppSystem.Object obj)
        {
            var fields = new Dictionary<string, object>();
            // Only public fields are read, and vectors, lists and object references are dropped,
            // where Unity's JsonUtility also writes private fields marked SerializeField and
            // fields of those types.
            foreach (var f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var v = f.GetValue(obj);
                if (f.IsNotSerialized || v == null) continue;
                if (v is UnityEvent e) fields[f.Name] = e.Persistent.Select(c => new object[] { (long)c.Target.Pointer, c.Method, c.Argument, c.State });
                else if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) fields[f.Name] = v;
            }
            return JsonSerializer.Serialize(fields);
        }

        public static void FromJsonOverwrite(string json, Il2CppSystem.Object objectToOverwrite)
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var f = objectToOverwrite.GetType().GetField(p.Name);
                if (f == null || f.IsNotSerialized) continue;
                f.SetValue(objectToOverwrite, f.FieldType != typeof(UnityEvent) ? p.Value.Deserialize(f.FieldType)
                    : new UnityEvent(p.Value.EnumerateArray().Select(c => new PersistentCall(
                        (Object)Il2CppObjectBase.Find((IntPtr)c[0].GetInt64()), c[1].GetString(), c[2].GetBoolean(), (UnityEventCallState)c[3].GetInt32()))));
            }
        }
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public sealed class UnityAction
    {
        readonly Action _action;
        UnityAction(Action action) => _action = action;
        /// <summary>As Il2CppInterop converts a managed delegate to an Il2Cpp one.</summary>
        public static implicit operator UnityAction(Action action) => new(action);
        public void Invoke() => _action();
    }

    /// <summary>A listener saved with an event: a method of an object, with one bool argument, and its call state.</summary>
    public sealed class PersistentCall
    {
        public PersistentCall(Object target, string method, bool argument, UnityEventCallState state) =>
            (Target, Method, Argument, State) = (target, method, argument, state);
        public Object Target { get; }
        public string Method { get; }
        public bool Argument { get; }
        public UnityEventCallState State { get; set; }
    }

    public class UnityEvent
    {
        internal readonly List<PersistentCall> Persistent = new();
        readonly List<UnityAction> _added = new();

        public UnityEvent() { }
        internal UnityEvent(IEnumerable<PersistentCall> calls) => Persistent.AddRange(calls);

        /// <summary>Saves a listener with the event, as the editor does.</summary>
        public void AddPersistentListener(Object target, string method, bool argument) =>
            Persistent.Add(new(target, method, argument, UnityEventCallState.RuntimeOnly));

        public int GetPersistentEventCount() => Persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => Persistent[index].State = state;
        public void AddListener(UnityAction call) => _added.Add(call);

        public void Invoke()
        {
            foreach (var c in Persistent.ToArray())
                if (c.State != UnityEventCallState.Off && c.Target != null)
                    c.Target.GetType().GetMethod(c.Method, new[] { typeof(bool) }).Invoke(c.Target, new object[] { c.Argument });
            foreach (var a in _added.ToArray()) a.Invoke();
        }

        /// <summary>The saved listeners only, as a copy of the object carries them; added ones are not saved.</summary>
        internal UnityEvent Copy(Func<Object, Object> map) =>
            new(Persistent.Select(c => new PersistentCall(map(c.Target), c.Method, c.Argument, c.State)));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public GameObject[] GetRootGameObjects() => GameObject.All.Where(g => g.transform.parent == null && !g._kept).ToArray();
    }

    public static class SceneManager
    {
        static Scene _active = new() { name = "" };

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys the objects of the scene before, but not those kept across scenes.</summary>
        public static void LoadScene(string sceneName)
        {
            // The switch takes effect at once and the new scene starts empty, where Unity finishes
            // LoadScene in the next frame and fills the scene from its saved contents.
            foreach (var g in _active.GetRootGameObjects()) Object.Destroy(g);
            _active = new() { name = sceneName };
        }
    }
}
