// Stand-in for Unity's coroutine scheduler and yield instructions (Coroutine, WaitForSeconds, WaitForEndOfFrame, CustomYieldInstruction).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
        // Other stand-ins (e.g. AsyncOperation) override this: the coroutine waits while it is true, checked once a frame.
        internal virtual bool StillWaiting => false;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal Coroutines.Wait m_wait;
        internal int m_frame;            // frame of the last yield
        internal float m_until;          // WaitForSeconds
        internal object m_waitOn;        // YieldInstruction or CustomYieldInstruction polled each frame
        internal List<Coroutine> m_waiters;
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        internal enum Wait { NextFrame, Seconds, EndOfFrame, Child, Poll }

        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_running.Add(co);
            (owner.m_coroutines ??= new List<Coroutine>()).Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine up to its next real wait.
        internal static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                var owner = co.m_owner;
                if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy) { Stop(co); return; }
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                if (co.m_done) return;
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                object y = top.Current;
                co.m_frame = Time.frameCount;
                switch (y)
                {
                    case null: co.m_wait = Wait.NextFrame; return;
                    case WaitForSeconds w: co.m_wait = Wait.Seconds; co.m_until = Time.time + w.m_seconds; return;
                    case WaitForEndOfFrame _: co.m_wait = Wait.EndOfFrame; return;
                    case Coroutine child:
                        if (child.m_done) continue;
                        co.m_wait = Wait.Child;
                        (child.m_waiters ??= new List<Coroutine>()).Add(co);
                        return;
                    case CustomYieldInstruction cy:
                        if (!cy.keepWaiting) continue;
                        co.m_wait = Wait.Poll; co.m_waitOn = cy; return;
                    case YieldInstruction yi:
                        if (!yi.StillWaiting) { co.m_wait = Wait.NextFrame; return; }
                        co.m_wait = Wait.Poll; co.m_waitOn = yi; return;
                    case IEnumerator nested: co.m_stack.Push(nested); continue;
                    default: co.m_wait = Wait.NextFrame; return;
                }
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            s_running.Remove(co);
            co.m_owner.m_coroutines?.Remove(co);
            if (co.m_waiters == null) return;
            var waiters = co.m_waiters.ToArray();
            co.m_waiters = null;
            foreach (var w in waiters) if (!w.m_done && w.m_wait == Wait.Child) Advance(w);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner.m_coroutines == null || owner.m_coroutines.Count == 0) return;
            foreach (var co in owner.m_coroutines.ToArray()) Stop(co);
        }

        // The coroutine phase of a frame (after Update).
        internal static void ResumeFrame()
        {
            int frame = Time.frameCount;
            foreach (var co in s_running.ToArray())
            {
                if (co.m_done || co.m_frame >= frame) continue;
                bool ready = co.m_wait switch
                {
                    Wait.NextFrame => true,
                    Wait.Seconds => Time.time >= co.m_until - 1e-5f,   // float tolerance for the summed steps
                    Wait.Poll => co.m_waitOn is CustomYieldInstruction cy ? !cy.keepWaiting : !((YieldInstruction)co.m_waitOn).StillWaiting,
                    _ => false,
                };
                if (ready) { co.m_waitOn = null; Advance(co); }
            }
        }

        // The end-of-frame phase (after LateUpdate).
        internal static void ResumeEndOfFrame()
        {
            // Unity resumes end-of-frame waits only after cameras and GUI have rendered; with no
            // rendering here, they resume straight after the LateUpdate phase.
            foreach (var co in s_running.ToArray())
                if (!co.m_done && co.m_wait == Wait.EndOfFrame) Advance(co);
        }
    }
}
