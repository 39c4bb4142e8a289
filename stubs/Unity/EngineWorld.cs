// Host side of the UnityEngine stand-in: one EngineWorld is one player's running engine (objects, time, screen, input,
// cursor, audio heard), bound to the thread that runs it. Not seen by the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn.Unity
{
    /// <summary>
    /// One engine state bound to a thread. Host API:
    /// <list type="bullet">
    /// <item><c>new EngineWorld(persistentDataPath, screenWidth = 1920, screenHeight = 1080)</c> makes a fresh state and binds it to the calling thread (<see cref="Current"/>).</item>
    /// <item><c>Frame(deltaSeconds)</c> runs one frame: time advances; Start (before a behaviour's first Update), Update, coroutines
    /// (yield null), LateUpdate, OnGUI once per queued event (Event.current set), WaitForEndOfFrame coroutines,
    /// then objects destroyed during the frame are removed (OnDisable/OnDestroy).</item>
    /// <item><c>QueueEvent(Event)</c> queues an input event for the next frame's OnGUI. Event.mousePosition is in GUI space as Unity
    /// gives it: origin top-left, y down, i.e. y = Screen.height - (screen y, bottom-up). <c>ScreenToGui</c> converts.</item>
    /// <item><c>ScreenWidth</c>/<c>ScreenHeight</c>, <c>PersistentDataPath</c>/<c>StreamingAssetsPath</c>: what Screen and Application report.</item>
    /// <item><c>Objects</c>: every live object; <c>ClipsHeard</c>: clips passed to AudioSource.PlayOneShot, in order (the host may clear it).</item>
    /// <item><c>MakePrefab(GameObject)</c>: turns a hierarchy into a prefab asset (no scene, no messages, only Resources.FindObjectsOfTypeAll sees it).</item>
    /// <item><c>Shutdown()</c> destroys every object (OnDisable/OnDestroy) and unbinds the thread.</item>
    /// </list>
    /// Camera.main is the first enabled camera whose GameObject has tag "MainCamera". Random is seeded with 0 per world.
    /// </summary>
    public sealed class EngineWorld
    {
        [ThreadStatic] static EngineWorld _current;

        /// <summary>The world bound to the calling thread, or null.</summary>
        public static EngineWorld Current => _current;

        // The calling thread's world; a default one is made on first use so that engine types work without a host.
        internal static EngineWorld W => _current ?? new EngineWorld(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin"));

        public EngineWorld(string persistentDataPath, int screenWidth = 1920, int screenHeight = 1080)
        {
            PersistentDataPath = persistentDataPath;
            StreamingAssetsPath = System.IO.Path.Combine(persistentDataPath ?? "", "StreamingAssets");
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            RandomState = new UnityEngine.Random.State(0);
            _current = this;
        }

        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public string PersistentDataPath { get; set; }
        public string StreamingAssetsPath { get; set; }

        /// <summary>Clips played through AudioSource.PlayOneShot, oldest first.</summary>
        public List<AudioClip> ClipsHeard { get; } = new List<AudioClip>();
        /// <summary>The mixer group each of <see cref="ClipsHeard"/> was played on (null: the master output).</summary>
        public List<UnityEngine.Audio.AudioMixerGroup> GroupsHeard { get; } = new List<UnityEngine.Audio.AudioMixerGroup>();

        /// <summary>All live objects (scene objects, assets, prefabs), in creation order.</summary>
        public IEnumerable<Object> Objects
        {
            get
            {
                foreach (var o in _objects.ToArray()) if (!o._destroyed) yield return o;
            }
        }

        /// <summary>Queues an input event; the next Frame passes it to every OnGUI.</summary>
        public void QueueEvent(Event e) { if (e != null) _events.Enqueue(e); }

        /// <summary>Screen point (pixels, y up) to GUI point (y down), as used by Event.mousePosition.</summary>
        public Vector2 ScreenToGui(Vector2 screen) => new Vector2(screen.x, ScreenHeight - screen.y);

        public static void MakePrefab(GameObject root) => root.MarkAsset();

        public void Frame(float deltaSeconds)
        {
            if (_current != this)
            {
                if (_current != null) throw new InvalidOperationException("another EngineWorld is bound to this thread");
                _current = this;
            }
            if (_shut) throw new InvalidOperationException("EngineWorld was shut down");
            FrameCount++;
            UnscaledDeltaTime = Mathf.Max(0f, deltaSeconds);
            UnscaledTime += UnscaledDeltaTime;
            DeltaTime = UnscaledDeltaTime;
            Time += DeltaTime;
            InFrame = true;
            try
            {
                Phase = FramePhase.Update;
                RunStarts();
                foreach (var b in _behaviours.ToArray())
                    if (b.Runnable && b._started && b.Has(Messages.Update)) b.Send(Messages.Update);
                Phase = FramePhase.Coroutines;
                Coroutines.Resume(this, endOfFrame: false);
                Phase = FramePhase.LateUpdate;
                foreach (var b in _behaviours.ToArray())
                    if (b.Runnable && b._started && b.Has(Messages.LateUpdate)) b.Send(Messages.LateUpdate);
                Phase = FramePhase.Gui;
                int pending = _events.Count;
                for (int i = 0; i < pending; i++)
                {
                    var e = _events.Dequeue();
                    foreach (var b in _behaviours.ToArray())
                        if (b.Runnable && b._started && b.Has(Messages.OnGUI)) { CurrentEvent = e; b.Send(Messages.OnGUI); }
                }
                CurrentEvent = null;
                Phase = FramePhase.EndOfFrame;
                Coroutines.Resume(this, endOfFrame: true);
                Phase = FramePhase.Cleanup;
                FlushDestroys();
            }
            finally
            {
                Phase = FramePhase.Idle;
                InFrame = false;
                CurrentEvent = null;
            }
        }

        public void Shutdown()
        {
            if (_shut) return;
            var prev = _current;
            _current = this;
            try
            {
                foreach (var o in _objects.ToArray())
                    if (!o._destroyed && o is GameObject g && g._transform != null && g._transform._parent == null)
                        Object.DestroyNow(g);
                foreach (var o in _objects.ToArray()) if (!o._destroyed) Object.DestroyNow(o);
                _objects.Clear();
                _behaviours.Clear();
                Coroutines.Clear();
                _events.Clear();
            }
            finally
            {
                _shut = true;
                _current = prev == this ? null : prev;
            }
        }

        // ---- engine state (read by the UnityEngine types) ----
        internal enum FramePhase { Idle, Update, Coroutines, LateUpdate, Gui, EndOfFrame, Cleanup }
        internal FramePhase Phase;
        internal bool InFrame;
        bool _shut;
        internal int FrameCount;
        internal float Time, DeltaTime, UnscaledTime, UnscaledDeltaTime;
        internal Event CurrentEvent;
        readonly Queue<Event> _events = new Queue<Event>();
        internal CursorLockMode CursorLock = CursorLockMode.None;
        internal bool CursorVisible = true;
        internal RenderTexture ActiveRenderTexture;
        internal Material DefaultUiMaterial;
        internal UnityEngine.Random.State RandomState;
        internal readonly CoroutineRunner Coroutines = new CoroutineRunner();
        internal int NextId;

        internal readonly List<Object> _objects = new List<Object>();
        internal readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        readonly List<Object> _destroyQueue = new List<Object>();
        readonly List<MonoBehaviour> _startQueue = new List<MonoBehaviour>();

        internal void Register(Object o) { o._id = ++NextId; _objects.Add(o); }
        internal void Unregister(Object o)
        {
            // By reference: Object.Equals treats every destroyed object as equal to null.
            RemoveRef(_objects, o);
            if (o is MonoBehaviour b) { RemoveRef(_behaviours, b); RemoveRef(_startQueue, b); }
        }
        static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            for (int i = list.Count - 1; i >= 0; i--) if (ReferenceEquals(list[i], item)) { list.RemoveAt(i); return; }
        }
        internal void AddBehaviour(MonoBehaviour b) { _behaviours.Add(b); _startQueue.Add(b); }

        internal void QueueDestroy(Object o)
        {
            if (!_destroyQueue.Contains(o)) _destroyQueue.Add(o);
        }

        void RunStarts()
        {
            // Start runs once, before the behaviour's first Update, for behaviours that are enabled and active.
            for (int guard = 0; guard < 100 && _startQueue.Count > 0; guard++)
            {
                var batch = _startQueue.ToArray();
                bool any = false;
                foreach (var b in batch)
                {
                    if (b._destroyed) { RemoveRef(_startQueue, b); continue; }
                    if (!b.Runnable || b._started) continue;
                    b._started = true;
                    RemoveRef(_startQueue, b);
                    any = true;
                    b.SendStart();
                }
                if (!any) break;
            }
        }

        internal void FlushDestroys()
        {
            for (int guard = 0; guard < 100 && _destroyQueue.Count > 0; guard++)
            {
                var batch = _destroyQueue.ToArray();
                _destroyQueue.Clear();
                foreach (var o in batch) if (!o._destroyed) Object.DestroyNow(o);
            }
        }

        internal static void LogException(Exception ex)
        {
            if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
            // The frames of the reflection call that delivered the message are left out, as Unity shows only script frames.
            var frames = (ex.StackTrace ?? "").Split('\n')
                .Where(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_") && !l.Contains("UnityEngine.MonoBehaviour.Send"));
            Console.Error.WriteLine($"{ex.GetType().FullName}: {ex.Message}\n{string.Join("\n", frames).TrimEnd()}");
        }
    }
}
