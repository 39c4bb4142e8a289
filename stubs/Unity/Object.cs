// Stand-in for UnityEngine.Object: the per-world object registry, lifetime (Destroy at end of frame, DestroyImmediate),
// "destroyed equals null" comparisons, Instantiate (deep copy of a hierarchy), FindObjectsByType, Resources, ScriptableObject, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn.Unity;

namespace UnityEngine
{
    /// <summary>
    /// Each object registers with the current EngineWorld when constructed and unregisters once
    /// marked destroyed. Destroy queues the object on that world. DestroyImmediate goes through
    /// DestroyNow to GameObject, Component or plain teardown. Instantiate clones a GameObject
    /// hierarchy, runs AfterClone on every copy with the original-to-copy map, then activates the
    /// root. HideFlags here defines only None and HideAndDontSave, of Unity's larger flag set.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        internal EngineWorld _world;
        internal int _id;
        internal bool _destroyed;
        string _name = "";

        public Object()
        {
            _world = EngineWorld.W;
            _world.Register(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // ---- destruction ----
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); return; }
            obj._world.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so assets and prefabs are destroyed like
        /// scene objects, whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead."); return; }
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.OnEngineDestroy(); obj.MarkDestroyed(); break;
            }
        }

        internal virtual void OnEngineDestroy() { }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            _world.Unregister(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go._dontDestroy = true;
        }

        // ---- finding ----
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find(EngineWorld.W, type, sortMode).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Find(EngineWorld.W, typeof(T), sortMode).Cast<T>().ToArray();

        // Active scene objects (and runtime ScriptableObjects) of the type; never assets or prefabs.
        static IEnumerable<Object> Find(EngineWorld w, Type type, FindObjectsSortMode sort)
        {
            var list = new List<Object>();
            foreach (var o in w._objects.ToArray())
            {
                if (o._destroyed || !type.IsInstanceOfType(o)) continue;
                switch (o)
                {
                    case GameObject g:
                        if (g._assetHierarchy || !g.activeInHierarchy) continue;
                        break;
                    case Component c:
                        var cg = c._go;
                        if (cg == null || cg._assetHierarchy || !cg.activeInHierarchy) continue;
                        break;
                    case ScriptableObject _: break;
                    default: continue;
                }
                list.Add(o);
            }
            if (sort == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a._id.CompareTo(b._id));
            return list;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneAny(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneAny(original, parent, worldPositionStays);

        // Hierarchies only: the original is a GameObject or one of its components.
        static Object CloneAny(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only a GameObject or a Component can be cloned in this stub: any other Object, such
            // as a Material or ScriptableObject, fails the Component cast and throws, whereas
            // Unity's Instantiate copies any Object.
            GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = srcGo.CloneHierarchy(map);
            root.SetName(srcGo.name + "(Clone)");
            var t = root.transform;
            if (parent != null)
            {
                t.SetParentRaw(parent);
                // With worldPositionStays, the copy keeps the original's world placement.
                if (worldStays)
                {
                    t.position = srcGo.transform.position;
                    t.rotation = srcGo.transform.rotation;
                }
            }
            foreach (var kv in map) kv.Value.AfterClone(map);
            root.Activate();
            return original is GameObject ? root : map[original];
        }

        // Resets engine bookkeeping on a MemberwiseClone'd object and registers it.
        internal virtual void InitClone(EngineWorld w)
        {
            _world = w;
            _destroyed = false;
            w.Register(this);
        }

        // Fixes up references after the whole hierarchy is cloned; map holds original -> copy.
        internal virtual void AfterClone(Dictionary<Object, Object> map) { }

        // Serialized fields of a cloned component: references into the cloned hierarchy point at the copies,
        // arrays/lists of objects and UnityEvents are copied.
        internal static void RemapFields(object target, Type stopAt, Dictionary<Object, Object> map)
        {
            for (var t = target.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in FieldCache.Get(t))
                {
                    var v = f.GetValue(target);
                    if (v == null) continue;
                    var nv = RemapValue(v, map);
                    if (!ReferenceEquals(nv, v)) f.SetValue(target, nv);
                }
            }
        }

        static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o:
                    return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Events.UnityEventBase ev:
                    return ev.CloneEvent(map);
                case Array arr when typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()):
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e) copy.SetValue(RemapValue(e, map), i);
                        return copy;
                    }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                     && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]):
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) copy.Add(e is Object eo ? RemapValue(eo, map) : e);
                        return copy;
                    }
                default:
                    return v;
            }
        }

        static class FieldCache
        {
            static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, FieldInfo[]> _cache = new();
            public static FieldInfo[] Get(Type t) => _cache.GetOrAdd(t, x => x
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.FieldType.IsValueType).ToArray());
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }

        internal void Wake()
        {
            SendScriptableMessage("Awake");
            SendScriptableMessage("OnEnable");
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal override void OnEngineDestroy()
        {
            SendScriptableMessage("OnDisable");
            SendScriptableMessage("OnDestroy");
        }

        void SendScriptableMessage(string name)
        {
            var m = Messages.Find(GetType(), name, typeof(ScriptableObject));
            if (m == null) return;
            try { m.Invoke(this, null); } catch (Exception ex) { EngineWorld.LogException(ex); }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, including inactive ones, assets and prefabs.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
            => EngineWorld.W._objects.Where(o => !o._destroyed && type.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => EngineWorld.W._objects.Where(o => !o._destroyed && o is T).Cast<T>().ToArray();
    }

    /// <summary>
    /// Only LogWarning and LogError exist here, and both just write the message text to standard
    /// error with no context object or stack trace, unlike Unity's console log.
    /// </summary>
    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
