// Stand-in for the Unity engine: the frame loop, Time, coroutines and their yield instructions, and Input.
// THE HOST'S HOOK: PlayerLoop.Step(deltaTime) runs one frame as Unity's player loop does: Start (once per
// behaviour), Update, coroutines waiting on null / WaitForSeconds / CustomYieldInstruction / AsyncOperation,
// the Animators, LateUpdate, deferred Destroy, then WaitForEndOfFrame coroutines.
// Input.SetKeyDown(key) (host) makes Input.GetKeyDown(key) true until the end of the next step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Unity's main-thread context: await continuations and async void exceptions posted to it run at the next
    /// PlayerLoop.Step (or the host's editor frame, RunPending); a callback that throws goes to Debug.LogException. The
    /// host installs it on the thread that steps frames (PlayerLoop.InstallSynchronizationContext), as Unity does before
    /// any script runs.
    /// </summary>
    public sealed class UnitySynchronizationContext : System.Threading.SynchronizationContext
    {
        static readonly Queue<KeyValuePair<System.Threading.SendOrPostCallback, object>> s_Pending = new Queue<KeyValuePair<System.Threading.SendOrPostCallback, object>>();

        public override void Post(System.Threading.SendOrPostCallback d, object state)
        {
            lock (s_Pending) s_Pending.Enqueue(new KeyValuePair<System.Threading.SendOrPostCallback, object>(d, state));
        }

        public override void Send(System.Threading.SendOrPostCallback d, object state) => d(state);

        /// <summary>The host's hook: runs the callbacks posted so far (and those they post), as a frame does.</summary>
        public static void RunPending()
        {
            while (true)
            {
                KeyValuePair<System.Threading.SendOrPostCallback, object> item;
                lock (s_Pending)
                {
                    if (s_Pending.Count == 0) return;
                    item = s_Pending.Dequeue();
                }
                try { item.Key(item.Value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static class PlayerLoop
    {
        /// <summary>The host's hook: installs Unity's main-thread context on the calling thread.</summary>
        public static void InstallSynchronizationContext()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(new UnitySynchronizationContext());
        }

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        /// <summary>The host's frame: advances Time by deltaTime seconds and runs one frame.</summary>
        public static void Step(float deltaTime)
        {
            UnitySynchronizationContext.RunPending();
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (var b in Engine.Behaviours())
                if (b is MonoBehaviour mb && !mb.m_Started && mb.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    if (Engine.Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            foreach (var b in Engine.Behaviours())
                if (b is MonoBehaviour mb && mb.m_Started && mb.isActiveAndEnabled) Engine.Send(mb, "Update");

            foreach (var c in Snapshot())
            {
                if (c.m_Done) continue;
                bool resume = false;
                switch (c.m_Kind)
                {
                    case Wait.NextFrame: resume = Time.frameCount > c.m_Frame; break;
                    case Wait.Seconds: resume = Time.frameCount > c.m_Frame && Time.time >= c.m_ResumeTime; break;
                    case Wait.Custom: resume = Time.frameCount > c.m_Frame && !((CustomYieldInstruction)c.m_Current).keepWaiting; break;
                    case Wait.Async: resume = ((AsyncOperation)c.m_Current).isDone; break;
                }
                if (resume) Advance(c);
            }

            foreach (var b in Engine.Behaviours())
                if (b is Animator a && a.isActiveAndEnabled) a.Advance(deltaTime);
            foreach (var b in Engine.Behaviours())
                if (b is MonoBehaviour mb && mb.m_Started && mb.isActiveAndEnabled) Engine.Send(mb, "LateUpdate");
            Engine.ProcessPendingDestroys();

            foreach (var c in Snapshot())
                if (!c.m_Done && c.m_Kind == Wait.EndOfFrame) Advance(c);
            Engine.ProcessPendingDestroys();
            Input.EndFrame();
        }

        static Coroutine[] Snapshot()
        {
            lock (s_Coroutines) return s_Coroutines.ToArray();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.IsAlive || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (owner.IsAlive ? owner.name : "null") + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Routine = routine };
            owner.m_Coroutines.Add(c);
            lock (s_Coroutines) s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null || c.m_Done) return;
            c.m_Done = true;
            c.m_Owner.m_Coroutines.Remove(c);
            lock (s_Coroutines) s_Coroutines.Remove(c);
        }

        /// <summary>Runs the routine up to its next yield and records what it waits on. A nested IEnumerator runs as
        /// a coroutine of its own; the waiting one resumes as soon as it ends.</summary>
        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                bool more;
                try
                {
                    more = c.m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    Finish(c);
                    return;
                }
                var current = c.m_Current = c.m_Routine.Current;
                c.m_Frame = Time.frameCount;
                switch (current)
                {
                    case null:
                        c.m_Kind = Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        c.m_Kind = Wait.Seconds;
                        c.m_ResumeTime = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.m_Kind = Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Kind = Wait.Nested;
                        other.m_Waiters.Add(c);
                        return;
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        c.m_Kind = Wait.Custom;
                        return;
                    case IEnumerator nested:
                        var child = StartCoroutine(c.m_Owner, nested);
                        if (child == null || child.m_Done) continue;
                        c.m_Kind = Wait.Nested;
                        child.m_Waiters.Add(c);
                        return;
                    case AsyncOperation _:
                        c.m_Kind = Wait.Async;
                        return;
                    default:
                        c.m_Kind = Wait.NextFrame;
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            StopCoroutine(c);
            foreach (var waiter in c.m_Waiters.ToArray())
                if (!waiter.m_Done) Advance(waiter);
        }

        internal enum Wait { NextFrame, Seconds, EndOfFrame, Custom, Async, Nested }
    }

    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        internal PlayerLoop.Wait m_Kind;
        internal object m_Current;
        internal int m_Frame;
        internal float m_ResumeTime;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>keepWaiting is asked when yielded and then once a frame, after Update.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Seconds;
        float m_WaitUntil = -1f;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + m_Seconds;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    /// <summary>A coroutine yielding it resumes once isDone. completed runs when the operation ends (on the thread
    /// that ends it), or at once for a handler added after the end.</summary>
    public class AsyncOperation : YieldInstruction
    {
        readonly object m_Lock = new object();
        volatile bool m_IsDone;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;
        public float progress => m_IsDone ? 1f : 0f;
        public event Action<AsyncOperation> completed
        {
            add
            {
                lock (m_Lock)
                {
                    if (!m_IsDone)
                    {
                        m_Completed += value;
                        return;
                    }
                }
                value(this);
            }
            remove { lock (m_Lock) m_Completed -= value; }
        }

        internal void SetDone()
        {
            Action<AsyncOperation> handlers;
            lock (m_Lock)
            {
                m_IsDone = true;
                handlers = m_Completed;
                m_Completed = null;
            }
            handlers?.Invoke(this);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            lock (s_Down) return s_Down.Contains(key);
        }

        /// <summary>Host's hook: the key counts as pressed down until the end of the next PlayerLoop.Step.</summary>
        public static void SetKeyDown(KeyCode key)
        {
            lock (s_Down) s_Down.Add(key);
        }

        internal static void EndFrame()
        {
            lock (s_Down) s_Down.Clear();
        }
    }
}
