// Stand-in for the Unity engine's coroutines and yield instructions (UnityEngine): Coroutine,
// YieldInstruction, WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, WaitForEndOfFrame,
// WaitForFixedUpdate, CustomYieldInstruction, AsyncOperation. Stepped by EngineLoop.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Step has no case for this, so it falls to the default and the coroutine resumes in the next
    /// frame's update phase, unlike Unity, which resumes it after the fixed-update step.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress is only ever 0 or 1 here, unlike Unity, where it rises through the load.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_completed += value; }
            remove { m_completed -= value; }
        }
        Action<AsyncOperation> m_completed;
        internal void Complete() { isDone = true; m_completed?.Invoke(this); m_completed = null; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        // What the coroutine waits for: null = next frame.
        internal enum Wait { Frame, Seconds, EndOfFrame, Other, Async, Task }
        internal Wait m_wait;
        internal float m_until;
        internal Coroutine m_other;
        internal AsyncOperation m_async;
        internal Task m_task;
        internal int m_frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner; m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_stack.Clear();
            m_owner?.m_coroutines.Remove(this);
        }

        // Whether the coroutine may resume in the given phase of the frame.
        internal bool Ready(bool endOfFrame, bool sameFrame = false)
        {
            if (m_done) return false;
            if (m_owner != null && (m_owner.m_destroyed || m_owner.m_gameObject == null || !m_owner.m_gameObject.activeInHierarchy)) { Stop(); return false; }
            if (m_frame == Time.frameCount && m_wait != Wait.EndOfFrame && !sameFrame) return false;
            switch (m_wait)
            {
                case Wait.Frame: return !endOfFrame;
                case Wait.Seconds: return !endOfFrame && Time.time >= m_until;
                case Wait.EndOfFrame: return endOfFrame;
                case Wait.Other: return !endOfFrame && (m_other == null || m_other.m_done);
                case Wait.Async: return !endOfFrame && (m_async == null || m_async.isDone);
                case Wait.Task: return !endOfFrame && (m_task == null || m_task.IsCompleted);
            }
            return false;
        }

        // Runs the routine up to its next yield.
        internal void Step()
        {
            m_frame = Time.frameCount;
            while (!m_done)
            {
                if (m_stack.Count == 0) { Finish(); return; }
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                var cur = top.Current;
                switch (cur)
                {
                    case null: m_wait = Wait.Frame; return;
                    case WaitForSeconds w: m_wait = Wait.Seconds; m_until = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: m_wait = Wait.EndOfFrame; return;
                    case Coroutine c: m_wait = Wait.Other; m_other = c; if (c.m_done) continue; c.m_waiters.Add(this); return;
                    case AsyncOperation a: m_wait = Wait.Async; m_async = a; if (a.isDone) { m_wait = Wait.Frame; } return;
                    // This stub waits for the Task to complete, unlike Unity, which treats a
                    // yielded Task like any unknown value and resumes the coroutine a frame later.
                    case Task t: m_wait = Wait.Task; m_task = t; return;
                    case IEnumerator e: m_stack.Push(e); continue;
                    default: m_wait = Wait.Frame; return;
                }
            }
        }

        void Finish()
        {
            m_done = true;
            m_stack.Clear();
            m_owner?.m_coroutines.Remove(this);
            // Coroutines that waited on this one go on at once, as in the engine.
            var waiters = m_waiters.ToArray();
            m_waiters.Clear();
            foreach (var w in waiters)
                if (!w.m_done && w.m_wait == Wait.Other && w.m_other == this && w.Ready(false, true)) w.Step();
        }
        readonly List<Coroutine> m_waiters = new List<Coroutine>();
    }
}
