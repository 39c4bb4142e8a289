// Stand-in for UnityEngine.Events: UnityAction, UnityEventBase (persistent calls = target + method name, as set up in the editor),
// UnityEvent (runtime listeners). Persistent calls are registered by other stand-ins with AddPersistentCall.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal List<(Object target, string method)> _persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;

        /// <summary>Stand-in only: registers a persistent call (as the editor would serialize it) to a parameterless method of the target.</summary>
        public void AddPersistentCall(Object target, string methodName) => _persistent.Add((target, methodName));

        protected void InvokePersistent()
        {
            foreach (var (target, method) in _persistent.ToArray())
            {
                if (target == null || string.IsNullOrEmpty(method)) continue;
                MethodInfo m = null;
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
            }
        }

        // A copy for Instantiate: persistent calls are kept (targets inside the copied hierarchy re-pointed), runtime listeners are not.
        internal UnityEventBase CloneEvent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy._persistent = new List<(Object, string)>();
            foreach (var (target, method) in _persistent)
                copy._persistent.Add((target != null && map != null && map.TryGetValue(target, out var t) ? t : target, method));
            copy.ClearRuntime();
            return copy;
        }
        internal abstract void ClearRuntime();
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> _listeners = new List<UnityAction>();
        public UnityEvent() { }
        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        internal override void ClearRuntime() => _listeners = new List<UnityAction>();

        /// <summary>Persistent calls first, then runtime listeners, in the order added.</summary>
        public void Invoke()
        {
            InvokePersistent();
            foreach (var l in _listeners.ToArray()) l();
        }
    }
}
