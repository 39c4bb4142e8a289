// Stand-in for UnityEngine's coroutines: Coroutine, YieldInstruction, WaitForEndOfFrame, and the per-world
// scheduler (yield null = next frame after Update; WaitForEndOfFrame = after OnGUI of the same frame; a yielded IEnumerator or
// Coroutine is waited for; coroutines stop when their behaviour is destroyed or its GameObject is deactivated).
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn.Unity;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal int ResumeFrame;        // yield null: first frame it may resume in
        internal bool AtEndOfFrame;      // WaitForEndOfFrame
        internal Coroutine WaitingFor;
        internal Coroutine() { }
    }

    internal sealed class CoroutineRunner
    {
        readonly List<Coroutine> _running = new List<Coroutine>();

        /// <summary>
        /// Start runs the routine at once up to its first yield and does not check whether the
        /// owner's GameObject is active. Unity's StartCoroutine logs an error and starts nothing
        /// when the object is inactive. In this stub, such a coroutine is only killed at the next
        /// Resume, after its first step has already run.
        /// </summary>
        public Coroutine Start(EngineWorld w, MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            _running.Add(co);
            Step(w, co);
            return co;
        }

        // Runs the coroutine until its next yield, and records what it waits for.
        void Step(EngineWorld w, Coroutine co)
        {
            co.WaitingFor = null;
            co.AtEndOfFrame = false;
            while (!co.Done)
            {
                if (co.Owner._destroyed) { Finish(w, co); return; }
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { EngineWorld.LogException(ex); Finish(w, co); return; }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(w, co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner:
                        co.Stack.Push(inner);
                        continue;
                    case Coroutine other when !other.Done:
                        co.WaitingFor = other;
                        return;
                    case Coroutine _:
                        continue;
                    case WaitForEndOfFrame _:
                        co.AtEndOfFrame = true;
                        co.ResumeFrame = w.InFrame && w.Phase < EngineWorld.FramePhase.EndOfFrame ? w.FrameCount : w.FrameCount + 1;
                        return;
                    default:
                        co.ResumeFrame = w.FrameCount + 1;
                        return;
                }
            }
        }

        void Finish(EngineWorld w, Coroutine co)
        {
            if (co.Done) return;
            co.Done = true;
            co.Stack.Clear();
            _running.Remove(co);
            // Whoever waited for this one goes on at once.
            foreach (var waiter in _running.ToArray())
                if (waiter.WaitingFor == co && !waiter.Done) Step(w, waiter);
        }

        public void Resume(EngineWorld w, bool endOfFrame)
        {
            foreach (var co in _running.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || co.Owner._go == null || !co.Owner._go.activeInHierarchy) { Kill(co); continue; }
                if (co.WaitingFor != null) continue;
                if (co.AtEndOfFrame != endOfFrame || co.ResumeFrame > w.FrameCount) continue;
                Step(w, co);
            }
        }

        void Kill(Coroutine co)
        {
            co.Done = true;
            co.Stack.Clear();
            _running.Remove(co);
        }

        public void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.ToArray()) if (ReferenceEquals(co.Owner, owner)) Kill(co);
        }
        public void Clear() => _running.Clear();
    }
}
