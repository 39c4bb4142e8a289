// Stand-in for UnityEngine's GameObject/Component/Behaviour/MonoBehaviour: components, activation (Awake/OnEnable/OnDisable),
// GetComponent* searches, and the per-type cache of message methods (Awake, OnEnable, Start, Update, ...) found by reflection.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn.Unity;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Components carrying this need a RectTransform (UI parts, Canvas, CanvasGroup), as RequireComponent does in Unity.
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    internal sealed class NeedsRectTransformAttribute : Attribute { }

    public sealed class GameObject : Object
    {
        internal Transform _transform;
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;
        internal bool _dontDestroy;
        internal bool _assetRoot;

        public GameObject(string name)
        {
            SetName(name);
            _transform = new Transform { _go = this };
            _components.Add(_transform);
        }
        GameObject(bool bare) { }

        public Transform transform => _transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any string works as a tag here, both when it is set and when it is compared; Unity
        /// reports an error for a tag that is not defined in the project's tag list.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                // A destroyed object reports itself as inactive here, unlike Unity, where reading
                // a property of a destroyed GameObject throws MissingReferenceException.
                if (_destroyed) return false;
                for (var t = _transform; t != null; t = t._parent)
                {
                    var g = t._go;
                    if (!g._activeSelf) return false;
                    if (t._parent == null && g._assetRoot) return false;
                }
                return true;
            }
        }

        internal bool _assetHierarchy => _transform.root._go._assetRoot;

        public Scene scene
        {
            get
            {
                if (_destroyed) return default;
                var root = _transform.root._go;
                if (root._assetRoot) return default;
                // Every object outside DontDestroyOnLoad and asset hierarchies reports the same
                // scene handle here, whereas Unity can have several scenes loaded, each with its
                // own handle.
                return new Scene(root._dontDestroy ? -2 : 1);   // -2: DontDestroyOnLoad, 1: the loaded scene
            }
        }

        public void SetActive(bool value)
        {
            // SetActive on a destroyed object is ignored without a word here; Unity throws
            // MissingReferenceException instead.
            if (_destroyed || _activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was && !now) Deactivate();
            else if (!was && now) Activate();
        }

        // Awake (first time) and OnEnable for every behaviour now active in the hierarchy, parent first.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed || c._go != this) continue;
                if (c is MonoBehaviour b)
                {
                    if (!activeInHierarchy) return;
                    b.Wake();
                }
                else c.OnActivated();
            }
            foreach (var child in _transform._children.ToArray())
                if (!child._destroyed) child._go.Activate();
        }

        // OnDisable for every behaviour that was enabled; coroutines of the hierarchy stop.
        internal void Deactivate()
        {
            foreach (var c in _components.ToArray())
                if (!c._destroyed && c is MonoBehaviour b) b.Sleep(stopCoroutines: true);
            foreach (var child in _transform._children.ToArray())
                if (!child._destroyed) child._go.Deactivate();
        }

        internal void MarkAsset()
        {
            if (activeInHierarchy) { _assetRoot = true; Deactivate(); }
            _assetRoot = true;
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Unity reports a destroyed GameObject with MissingReferenceException, not
            // InvalidOperationException.
            if (_destroyed) throw new InvalidOperationException("GameObject was destroyed");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"AddComponent: {type} is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) EnsureRectTransform();
                return _transform;
            }
            if (type.IsDefined(typeof(NeedsRectTransformAttribute), true)) EnsureRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            if (c is MonoBehaviour b)
            {
                _world.AddBehaviour(b);
                if (activeInHierarchy) b.Wake();
            }
            else
            {
                c.OnAdded();
                if (activeInHierarchy) c.OnActivated();
            }
            return c;
        }

        internal void EnsureRectTransform()
        {
            if (_transform is RectTransform) return;
            var old = _transform;
            var rt = new RectTransform { _go = this };
            rt.TakeOver(old);
            _transform = rt;
            _components[_components.IndexOf(old)] = rt;
            old.MarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).OfType<T>().ToArray();

        public T GetComponentInParent<T>(bool includeInactive) => InParents(typeof(T), includeInactive).OfType<T>().FirstOrDefault();

        // Depth first, this object first; inactive objects are skipped unless asked for.
        IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            Collect(this, type, includeInactive, list);
            return list;
        }
        static void Collect(GameObject g, Type type, bool includeInactive, List<Component> into)
        {
            if (g._destroyed) return;
            if (includeInactive || g.activeInHierarchy)
                foreach (var c in g._components) if (!c._destroyed && type.IsInstanceOfType(c)) into.Add(c);
            foreach (var ch in g._transform._children) Collect(ch._go, type, includeInactive, into);
        }
        IEnumerable<Component> InParents(Type type, bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                var g = t._go;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g._components) if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- destruction and cloning ----
        internal void DestroyHierarchy()
        {
            if (_destroyed) return;
            if (activeInHierarchy) Deactivate();
            SendDestroy(this);
            _transform.DetachFromParent();
            MarkAll(this);
        }
        static void SendDestroy(GameObject g)
        {
            foreach (var c in g._components.ToArray())
                if (!c._destroyed)
                {
                    if (c is MonoBehaviour b) b.SendDestroyMessage();
                    else c.OnEngineDestroy();
                }
            foreach (var ch in g._transform._children.ToArray()) SendDestroy(ch._go);
        }
        static void MarkAll(GameObject g)
        {
            foreach (var ch in g._transform._children.ToArray()) MarkAll(ch._go);
            foreach (var c in g._components.ToArray()) if (!c._destroyed) { c.StopEngineWork(); c.MarkDestroyed(); }
            g.MarkDestroyed();
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { layer = layer, tag = tag, hideFlags = hideFlags };
            go.SetName(name);
            go._activeSelf = _activeSelf;
            map[this] = go;
            foreach (var c in _components)
            {
                if (c._destroyed) continue;
                var copy = (Component)c.CloneShallow();
                copy._go = go;
                go._components.Add(copy);
                if (copy is Transform t) go._transform = t;
                if (copy is MonoBehaviour b) _world.AddBehaviour(b);
                map[c] = copy;
            }
            foreach (var child in _transform._children)
            {
                if (child._destroyed) continue;
                var cg = child._go.CloneHierarchy(map);
                cg._transform._parent = go._transform;
                go._transform._children.Add(cg._transform);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        internal override string GetName() => _go != null ? _go.name : base.GetName();
        internal override void SetName(string value) { if (_go != null) _go.name = value; else base.SetName(value); }

        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public Component GetComponentInChildren(Type type) => _go.GetComponentInChildren(type, false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);

        // Hooks for engine components (not MonoBehaviours).
        internal virtual void OnAdded() { }
        internal virtual void OnActivated() { }
        internal virtual void StopEngineWork() { }

        internal void DestroyComponent()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour b) { b.Sleep(stopCoroutines: true); b.SendDestroyMessage(); }
            else OnEngineDestroy();
            StopEngineWork();
            _go?._components.Remove(this);
            MarkDestroyed();
        }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.InitClone(_world);
            return copy;
        }

        internal override void AfterClone(Dictionary<Object, Object> map) => RemapFields(this, typeof(Component), map);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                OnEnabledChanged();
            }
        }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
        internal virtual void OnEnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;

        // Enabled, active, and OnEnable has run.
        internal bool Runnable => _live && !_destroyed;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (_destroyed || _go == null || !_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return _world.Coroutines.Start(_world, this, routine);
        }

        internal override void InitClone(EngineWorld w)
        {
            base.InitClone(w);
            _awoken = _live = _started = false;
        }

        internal void Wake()
        {
            if (!_awoken)
            {
                _awoken = true;
                Send(Messages.Awake);
            }
            if (_enabled && !_live && !_destroyed && _go.activeInHierarchy)
            {
                _live = true;
                Send(Messages.OnEnable);
            }
        }

        internal void Sleep(bool stopCoroutines)
        {
            if (_live)
            {
                _live = false;
                Send(Messages.OnDisable);
            }
            if (stopCoroutines) _world.Coroutines.StopAll(this);
        }

        internal void SendDestroyMessage()
        {
            if (_awoken) { _awoken = false; Send(Messages.OnDestroy); }
        }

        internal override void OnEnabledChanged()
        {
            if (_destroyed || _go == null || !_go.activeInHierarchy || !_awoken) return;
            if (_enabled) Wake();
            else Sleep(stopCoroutines: false);
        }

        internal override void StopEngineWork() => _world.Coroutines.StopAll(this);

        MethodInfo[] _messages;
        internal bool Has(int message) => (_messages ??= Messages.For(GetType()))[message] != null;

        internal void Send(int message)
        {
            var m = (_messages ??= Messages.For(GetType()))[message];
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (Exception ex) { EngineWorld.LogException(ex); }
        }

        internal void SendStart()
        {
            var m = (_messages ??= Messages.For(GetType()))[Messages.Start];
            if (m == null) return;
            try
            {
                if (m.Invoke(this, null) is IEnumerator e) StartCoroutine(e);
            }
            catch (Exception ex) { EngineWorld.LogException(ex); }
        }
    }

    // Message methods by name: instance, public or not, no parameters, declared on the type or a base below stopAt.
    internal static class Messages
    {
        /// <summary>
        /// Only these eight messages are ever looked up or sent. Unity also calls FixedUpdate,
        /// physics, rendering, application and other callbacks, and a behaviour here never receives
        /// them.
        /// </summary>
        public const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnGUI = 5, OnDisable = 6, OnDestroy = 7;
        static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        static readonly ConcurrentDictionary<Type, MethodInfo[]> _sets = new ConcurrentDictionary<Type, MethodInfo[]>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> _cache = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>The behaviour type's message methods, indexed by the constants above (null where absent).</summary>
        public static MethodInfo[] For(Type type) => _sets.GetOrAdd(type, t => Names.Select(n => Find(t, n, typeof(MonoBehaviour))).ToArray());

        public static MethodInfo Find(Type type, string name, Type stopAt) => _cache.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                // Engine classes of this assembly define no messages.
                if (t.Assembly == typeof(Messages).Assembly) break;
                var m = t.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract) return m;
            }
            return null;
        });
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public bool IsValid() => _handle != 0;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }
}
